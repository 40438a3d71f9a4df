/*
 * Keeps a world-space hint icon over one module while the script trigger named by a code is
 * outstanding. Init checks its inputs, binds to that trigger's context, splits the trigger's
 * visual dependencies into trigger codes and mission ids, and subscribes to the trigger system,
 * module, module controller and missions controller. Nearly every event funnels into
 * UpdateIconState, which decides whether the icon is active. Completion of the own trigger, or
 * disposal of the module or trigger system, closes the dialog, and Update rescales and repositions
 * the icon every frame.
 */
namespace Game.UIControllers.TutorialBreadcrumb
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	using global::Game.Controllers;
	using global::Game.Controllers.Base;
	using global::Game.Entity;
	using global::Game.Entity.Base;
	using global::Game.Utils;

	using Lib.Core.Utils;
	using Lib.Engine.Components;
	using Lib.Engine.Entity.UI.UIManagement;
	using Lib.Engine.GameData;

	using UnityEngine;

	public sealed class TutorialBreadcrumbDialogController : DialogController
	{
		#region Serialized Fields

		[SerializeField]
		private UIWidget BreadcrumbIcon;

		#endregion

		#region Fields

		private ScriptTriggerController mController;

		private BaseController mBaseController;

		private MissionsController mMissionController;

		private BaseView mView;

		private Module mModule;

		private ModuleController mModuleController;

		private string mScriptCode;

		private float mInitialWidth;

		private float mInitialHeight;

		private Context mCurrentContext;

		private string[] mScriptTriggerVisualDepends;

		private string[] mMissionVisualDepends;

		/// <summary>
		/// Added to the module area's center to give the world position the icon is attached to.
		/// </summary>
		[SerializeField]
		private Vector2 IconOffset = Vector3.zero;

		#endregion

		#region Public Methods

		/// <summary>
		/// If the base controller, its trigger system, or a live module with a ModuleController is
		/// missing, the dialog closes with no fields set and no events subscribed.
		/// </summary>
		public void Init(BaseView view, string code, Module module, bool createHidden)
		{
			if (Singleton<RootView>.Inst.BaseControl == null || Singleton<RootView>.Inst.BaseControl.ScriptTriggerSystem == null
				|| module == null || module.IsDisposed || !(module.Controller is ModuleController))
			{
				this.Close();
				return;
			}

			this.mScriptCode = code;
			this.mModule = module;
			this.mModuleController = module.Controller as ModuleController;
			this.mView = view;
			this.mController = Singleton<RootView>.Inst.BaseControl.ScriptTriggerSystem;
			this.mBaseController = Singleton<RootView>.Inst.BaseControl;
			this.mMissionController = this.mBaseController.FindFirstObj<MissionsController>();
			// Captured once, so zoom scaling in Update always divides the original size rather
			// than an already scaled one.
			this.mInitialWidth = this.BreadcrumbIcon.width;
			this.mInitialHeight = this.BreadcrumbIcon.height;

			// The path is "/" + trigger system context + ".triggers." + code; it also becomes this
			// object's context, so bound children read that trigger's data.
			var path = StringUtil.EmptyStringBuilder.Append('/').Append(this.mController.FullContextStr).Append(".triggers.").Append(this.mScriptCode).ToString();
			this.mCurrentContext = Context.Root.Get(path);
			this.gameObject.SetContext(path);

			string visualDepends;
			if (this.mCurrentContext.TryGetValue("type.visualDepends", out visualDepends) && !string.IsNullOrEmpty(visualDepends))
			{
				// Entries starting with "MIS_" are mission ids and the rest are trigger codes;
				// "a,MIS_b" gives triggers ["a"] and missions ["MIS_b"]. An empty list is stored
				// as null, which UpdateIconState treats as no dependency of that kind.
				var split = visualDepends.Split(new []{ ','});
				var scriptSplit = new List<string>(split.Length);
				var missionSplit = new List<string>(1);

				foreach (var str in split)
				{
					if (str.StartsWith("MIS_"))
					{
						missionSplit.Add(str);
					}
					else
					{
						scriptSplit.Add(str);
					}
				}

				if (scriptSplit.Count > 0)
				{
					this.mScriptTriggerVisualDepends = scriptSplit.ToArray();
				}
				else
				{
					this.mScriptTriggerVisualDepends = null;
				}

				if (missionSplit.Count > 0)
				{
					this.mMissionVisualDepends = missionSplit.ToArray();
				}
				else
				{
					this.mMissionVisualDepends = null;
				}
			}
			else
			{
				this.mScriptTriggerVisualDepends = null;
				this.mMissionVisualDepends = null;
			}

			// Runs after the lists are set, because new base objects are listened for only when
			// mission dependencies exist.
			this.RegisterToControllerEvents();

			// Computes the icon state once before any event fires, then positions the icon before
			// applying the requested hidden state.
			this.OnIsPoweredChanged(this.mModuleController.IsPowered);
			this.Update();
			this.UIManagerHide(createHidden);
		}

		#endregion

		#region Methods

		/// <summary>
		/// Unsubscribing has to come before the references are nulled, since ClearControllerEvents
		/// needs them to find the handlers to remove.
		/// </summary>
		protected override void OnDestroy()
		{
			this.ClearControllerEvents();

			this.mController = null;
			this.mBaseController = null;
			this.mMissionController = null;
			this.mModule = null;
			this.mModuleController = null;
			this.mView = null;
			this.mCurrentContext = null;
			this.mScriptTriggerVisualDepends = null;
			this.mMissionVisualDepends = null;

			base.OnDestroy();
		}

		/// <summary>
		/// Clears first, so calling this again never leaves a handler attached twice.
		/// </summary>
		private void RegisterToControllerEvents()
		{
			this.ClearControllerEvents();

			if (this.mController != null)
			{
				this.mController.OnDisposed += this.Close;
				this.mController.OnScriptTriggerComplete += this.OnScriptTriggerComplete;
			}

			if (this.mModule != null)
			{
				this.mModule.OnDisposed += this.Close;
				this.mModule.OnSelect += this.UpdateIconState;
				this.mModule.OnDeselect += this.UpdateIconState;
				this.mModule.OnVisualStateChanged += this.OnModuleVisualStateChanged;
			}

			if (this.mModuleController != null)
			{
				this.mModuleController.OnIsPoweredChanged += this.OnIsPoweredChanged;
				this.mModuleController.OnStateChanged += this.OnModuleStateChanged;
			}

			if (this.mMissionVisualDepends != null && this.mBaseController != null)
			{
				this.mBaseController.OnNewBaseObject += this.OnNewBaseObject;
			}

			this.RegisterToMissionsController();
		}

		private void RegisterToMissionsController()
		{
			this.UnregisterFromMissionsController();

			if (this.mMissionController == null)
			{
				return;
			}

			this.mMissionController.OnDisposed += this.OnMissionControllerDisposed;
			this.mMissionController.OnMissionsChanged += this.OnMissionsChanged;
		}

		private void ClearControllerEvents()
		{
			if (this.mController != null)
			{
				this.mController.OnDisposed -= this.Close;
				this.mController.OnScriptTriggerComplete -= this.OnScriptTriggerComplete;
			}

			if (this.mModule != null)
			{
				this.mModule.OnDisposed -= this.Close;
				this.mModule.OnSelect -= this.UpdateIconState;
				this.mModule.OnDeselect -= this.UpdateIconState;
				this.mModule.OnVisualStateChanged -= this.OnModuleVisualStateChanged;
			}

			if (this.mModuleController != null)
			{
				this.mModuleController.OnIsPoweredChanged -= this.OnIsPoweredChanged;
				this.mModuleController.OnStateChanged -= this.OnModuleStateChanged;
			}

			// Removed unconditionally; removing a handler that was never added leaves a C# event
			// unchanged.
			if (this.mBaseController != null)
			{
				this.mBaseController.OnNewBaseObject -= this.OnNewBaseObject;
			}

			this.UnregisterFromMissionsController();
		}

		private void UnregisterFromMissionsController()
		{
			if (this.mMissionController == null)
			{
				return;
			}

			this.mMissionController.OnDisposed -= this.OnMissionControllerDisposed;
			this.mMissionController.OnMissionsChanged -= this.OnMissionsChanged;
		}

		/// <summary>
		/// Moves the handlers to a newly created missions controller, so its mission changes keep
		/// reaching the icon.
		/// </summary>
		private void OnNewBaseObject(BaseObjectController obj)
		{
			if (obj is MissionsController)
			{
				this.UnregisterFromMissionsController();
				this.mMissionController = (MissionsController)obj;
				this.RegisterToMissionsController();
			}
		}

		private void OnMissionControllerDisposed()
		{
			this.UnregisterFromMissionsController();
			this.mMissionController = null;
		}

		private void OnMissionsChanged()
		{
			this.UpdateIconState();
		}

		/// <summary>
		/// Completing this breadcrumb's own trigger closes it; completing a listed dependency only
		/// recomputes the icon.
		/// </summary>
		private void OnScriptTriggerComplete(string code)
		{
			if (code == this.mScriptCode)
			{
				this.Close();
			}
			else if (this.mScriptTriggerVisualDepends != null && this.mScriptTriggerVisualDepends.Contains(code))
			{
				this.UpdateIconState();
			}
		}

		private void OnModuleStateChanged(string obj)
		{
			this.UpdateIconState();
		}

		private void OnIsPoweredChanged(bool isPowered)
		{
			this.UpdateIconState();
		}

		private void OnModuleVisualStateChanged(string newState)
		{
			this.UpdateIconState();
		}

		[ContextMenu("Update Icon State")]
		private void UpdateIconState()
		{
			var isPowered = false;
			var isDamaged = false;
			var isSelected = this.mModule != null && this.mModule.IsSelected;
			var isIdle = false;
			var hasScriptTriggerPendingCompletion = false;
			var hasMissionPendingCompletion = false;

			var scriptTriggerVisualDepends = this.mScriptTriggerVisualDepends;
			var missionVisualDepends = this.mMissionVisualDepends;

			if (this.mModuleController != null && !this.mModuleController.IsDisposed)
			{
				isPowered = this.mModuleController.IsPowered;
				isDamaged = this.mModuleController.Health < 1f;

				var stateTag = this.mModuleController.GetCurrentStateTag();
				isIdle = (stateTag == "idle") || (stateTag == "prod");
			}

			// This flag ends true when none of the listed triggers is pending, and stays false
			// when triggers are listed but there is no trigger system.
			if (scriptTriggerVisualDepends != null)
			{
				if (this.mController != null)
				{
					hasScriptTriggerPendingCompletion = true;

					foreach (var visualDepend in scriptTriggerVisualDepends)
					{
						if (this.mController.IsTriggerPendingCompletion(visualDepend))
						{
							hasScriptTriggerPendingCompletion = false;
							break;
						}
					}
				}
			}
			else
			{
				hasScriptTriggerPendingCompletion = true;
			}

			// A mission fails if its context is missing, has no state or has any state but
			// "visible" or "read". With missions listed but no missions controller, the icon stays
			// hidden.
			if (missionVisualDepends != null)
			{
				if (this.mMissionController != null)
				{
					hasMissionPendingCompletion = true;

					foreach (var visualDepend in missionVisualDepends)
					{
						var missionContext = this.mMissionController.CurrentContext.Exists(visualDepend) as Context;
						string state;
						if (missionContext == null || !missionContext.TryGetValue("state", out state) || state != "visible" && state != "read")
						{
							hasMissionPendingCompletion = false;
							break;
						}
					}
				}
				else
				{
					hasMissionPendingCompletion = false;
				}
			}
			else
			{
				hasMissionPendingCompletion = true;
			}

			this.BreadcrumbIcon.gameObject.SetActive(isPowered && !isSelected && !isDamaged && isIdle && hasScriptTriggerPendingCompletion && hasMissionPendingCompletion);
		}

		public override void Show()
		{
			base.Show();
			this.UpdateIconState();
		}

		/// <summary>
		/// Width and height are divided by one plus the zoom and truncated; an initial width of 64
		/// gives 64 at zoom 0 and 32 at zoom 1.
		/// </summary>
		private void Update()
		{
			var currentView = Singleton<RootView>.Inst.CurrentView;
			var scroll = currentView != null ? currentView.ScrollCamera : null;
			if (this.mModule != null && !this.mModule.IsDisposed && scroll != null)
			{
				// Scale icon size based on zoom level.
				var zoom = scroll.GetZoom();
				this.BreadcrumbIcon.width = (int)(this.mInitialWidth / (1 + zoom));
				this.BreadcrumbIcon.height = (int)(this.mInitialHeight / (1 + zoom));

				this.gameObject.AttachToWorldPosition(this.mModule.AbsArea.center + this.IconOffset);
			}
		}

		/// <summary>
		/// Does nothing until a successful Init has set the module and view.
		/// </summary>
		public void OnClickBreadcrumb()
		{
			if (this.mModule != null && this.mView != null)
			{
				this.mView.SetContextMenuTarget(this.mModule);
			}
		}

		#endregion
	}
}
