/*
 * Makes a dialog track one target on each LateUpdate: a grid cell, a GameObject, a UIWidget or an
 * Entity. Each Set...Target method stores its target in a weak reference and picks the matching
 * update delegate. That delegate repositions the dialog or, for widget targets, the assigned
 * widget, which can also be resized. Grid targets also need Init to supply the iso transform
 * first, or nothing moves. Subclasses hook OnSizeChanged and GetAttachPositionFromWidget.
 */
using System;
using Game.Entity;
using Game.Utils;
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Utils;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.Script
{
    public class FollowEntityDialog : ScriptedDialogController
    {        private static Logger log = Log.GetLoggerForClass(typeof(FollowEntityDialog));

		[SerializeField]
		bool ResizeToTarget;

		[SerializeField]
		UIWidget WidgitToPosition;

		Action mUpdateDelegate;
		/// <summary>
		/// Weak references let the target be collected. Once it is gone, the delegate keeps running
		/// but returns early.
		/// </summary>
		System.WeakReference mTargetRef;
		System.WeakReference mIsoRef;
		Vector2 mTargetGridPos = Vector2.zero;

		IsoCartXForms GetIso()
		{
			if (mIsoRef == null || !mIsoRef.IsAlive)
			{
				mIsoRef = null;
				return null;
			}

			return mIsoRef.Target as IsoCartXForms;
		}

		T GetTarget<T>() where T : class
		{
			// The warning is logged only on the first failed lookup, because the reference is then
			// cleared and later calls skip the log.
			if (mTargetRef == null || !mTargetRef.IsAlive || mTargetRef.Target == null)
			{
				if (mTargetRef != null)
					log.Warn("[", GetType().Name, "] Target has been garbage collected");
				mTargetRef = null;
				return null;
			}

			return mTargetRef.Target as T;
		}

		protected virtual void Start()
		{
			
		}

		protected virtual void LateUpdate()
		{
			// Running in LateUpdate places the dialog after ordinary Update calls have moved the
			// target this frame.
			if (mUpdateDelegate != null)
				mUpdateDelegate();
		}

		protected virtual void OnSizeChanged(int height, int width)
		{

		}

		public void Init(IsoCartXForms trans)
		{
			if (trans != null)
				mIsoRef = new System.WeakReference(trans);
			else
				mIsoRef = null;
		}

		void UpdateGridPos()
		{
			IsoCartXForms trans = GetIso();
			if (trans == null)
				return;

			// Converts the stored grid cell to its isometric centre, then to display coordinates,
			// before attaching.
			Vector2 pos = trans.cartGridToIsoCellCenter(mTargetGridPos, 1.0f, 1.0f);
			float x = 0, y = 0;
			RootView.Inst.CurrentView.ToDisplayPos(pos.x, pos.y, out x, out y);
			NGUIHelper.AttachToWorldPosition(gameObject, new Vector3(x, y, 0));
		}

		void UpdateGameObjectPos()
		{
	        GameObject target = GetTarget<GameObject>();
			if (target == null)
				return;
			transform.position = target.transform .position;
		}

		void UpdateWidgitPosAndSize()
		{
	        UIWidget target = GetTarget<UIWidget>();
			if (target == null || WidgitToPosition == null)
				return;

			// Only the assigned widget moves, not this dialog's own transform.
			WidgitToPosition.transform.position = GetAttachPositionFromWidget(target);
			if (ResizeToTarget)
			{
				// Sizes never drop below the widget's minimums: a target 40 wide with minWidth 64
				// gives a width of 64.
				WidgitToPosition.width = Mathf.Max(target.width, WidgitToPosition.minWidth);
				WidgitToPosition.height = Mathf.Max(target.height, WidgitToPosition.minHeight);
				OnSizeChanged(WidgitToPosition.height, WidgitToPosition.width);
			}
		}

		protected virtual Vector3 GetAttachPositionFromWidget(UIWidget target)
		{
			Vector3 [] corners = target.worldCorners;
			// The default attach point is the target's centre, halfway across and halfway up its
			// world corners.
			return new Vector3(corners[0].x + (corners[3].x - corners[0].x) * 0.5f, corners[0].y + (corners[1].y - corners[0].y) * 0.5f, 0.0f);
		}

		void UpdateEntityPos()
		{
			Lib.Engine.Entity.Entity entity = GetTarget<Lib.Engine.Entity.Entity>();
			if (entity == null)
				return;
			NGUIHelper.AttachToWorldPosition(gameObject, entity.AbsArea.center);
		}

		public void SetGridPosTarget(Vector2 pos)
		{
			// Clears any object target, so only the grid position is tracked.
			mUpdateDelegate = UpdateGridPos;
			mTargetRef = null;
			mTargetGridPos = pos;
		}

		public void SetGameObjectTarget(GameObject target)
		{
			DebugUtils.Assert(target != null);

			// Widget mode is chosen only when a widget to position is assigned and the target has
			// a UIWidget. Otherwise this dialog's transform copies the target's world position.
			if (WidgitToPosition != null)
			{
				UIWidget widget = target.GetComponent<UIWidget>();
				if (widget != null)
				{
					mUpdateDelegate = UpdateWidgitPosAndSize;
					mTargetRef = new System.WeakReference(widget);
					return;
				}
			}

			mUpdateDelegate = UpdateGameObjectPos;
			mTargetRef = new System.WeakReference(target);
		}

		public void SetEntityTarget(Lib.Engine.Entity.Entity entity)
		{
			DebugUtils.Assert(entity != null);

			mUpdateDelegate = UpdateEntityPos;
			mTargetRef = new System.WeakReference(entity);
		}
	}
}
