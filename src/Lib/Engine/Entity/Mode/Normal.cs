/*
 * Default input mode. Each scheduler tick it counts down the hover delay and re-runs the hit test
 * at the current pointer position, so enter and leave events fire even while the pointer is still.
 * On a press it picks the down target; when only the root is hit, it falls back to the nearest map
 * object or ship within a radius. OnInputChanged offers each action in turn to the multi-select
 * gesture, that target, the UIManager, the back-button handler and the current view. The current
 * target it tracks also feeds GetDebugInfo.
 */
using System;
using System.Collections.Generic;
using Game;
using Game.Entity;
using Game.Entity.Combat;
using Game.Entity.Meta;

using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI.UIManagement;
using UnityEngine;
using Rect = UnityEngine.Rect;
using Vector2 = UnityEngine.Vector2;


using Lib.Engine.Entity.Script;
using Lib.Core.Process;
using Lib.Core.Logging;

using Lib.Engine.Entity.UI;
using Lib.Core.Data;
using System.Linq;

namespace Lib.Engine.Entity.Mode
{
	class Normal : Mode
	{
		public Normal(EntityManager owner) : base(owner) {
			mHoverDelay = 0f;
			mHoverPos.Set(0f, 0f);
			mHoverActive = false;
			
			if(SystemInfo.deviceType == DeviceType.Handheld)
			{
				// On handheld devices the ship hit radius scales with screen density, e.g. 320 dpi
				// gives 192 units; on other devices it stays at 50.
				mShipHitDistInches = Screen.dpi * 0.6f;
			}
		}

        //***********************************************************************

		private float mHoverDelay;
		private Vector2 mHoverPos;
		private bool mHoverActive;

		public bool HoverActive { get { return mHoverActive; } }
		
		private InputEvent mLastMoveEvent;	// Keep the last one so we can re-process all input since dialogs can pop up
											// without the user movign the mouse.
		private float mShipHitDistInches = 50f;
		
		//***********************************************************************
		// Inherited functions

		public override void Init()
		{
			// One registration each for ticks, pointer input and keyboard input; all of them route
			// back into this object's overrides.
			Singleton<Scheduler>.Inst.Register(this);
			Singleton<InputManager>.Inst.Register(this);
			Singleton<InputManager>.Inst.RegisterKeyboard(this);  
		}

        // Called when a tick happens

		public override bool OnUpdate(float dt) {
			// Hover processing (for tool tips)
			if (mHoverDelay >= 0f) {
				// The delay starts at zero, so the first tick drops it below zero and turns hover
				// on. After that it stays negative and this block is skipped until something sets
				// it back to zero or more.
				mHoverDelay -= dt;
				if (mHoverDelay < 0f) {
					mHoverActive = true;
					OnDelay();
				}
			}

			// Hit testing on every tick, not only on movement, lets focus follow dialogs that
			// appear under a pointer that has not moved.
			FindEntity(Singleton<InputManager>.Inst.AbsoluteCurrentPosition.x, Singleton<InputManager>.Inst.AbsoluteCurrentPosition.y);
			return false;
		}
		
		public override bool OnDelay() {
			return true;
		}
	
		// When this mode takes over
		public override bool OnEnter() { return false; }

		// When a new mode takes over
		public override bool OnLeave() { return false; }

		// Screen resize
		public override bool OnResize() { return Owner.EntityRoot.OnResize(); }

		/// <summary>
		/// Gets the debug info.
		/// </summary>
		/// <returns>The debug info.</returns>
		public override string GetDebugInfo() {
			// The builder is static and shared, so it is cleared before each use; ToString returns
			// a new string, so the caller's result is not affected by later calls.
			sb.Length = 0;
			sb.Append("Mouse: ");
			sb.Append(Singleton<InputManager>.Inst.AbsoluteCurrentPosition.x);
			sb.Append(",");
			sb.Append(Singleton<InputManager>.Inst.AbsoluteCurrentPosition.y);
			
			if (mInputCurrentTarget != null) {
				sb.Append("  Entity: ");
				sb.Append(mInputCurrentTarget.Id);
				
				sb.Append("  Rect: ");
				Rect r = mInputCurrentTarget.AbsArea;
				sb.Append( r.x );
				sb.Append( "," );
				sb.Append( r.y );
				sb.Append( "," );
				sb.Append( r.width );
				sb.Append( "," );
				sb.Append( r.height );
				
				
				sb.Append("  Pos: ");
				Vector2 pos = mInputCurrentTarget.Pos;
				sb.Append(pos.x);
				sb.Append(",");
				sb.Append(pos.y);

				sb.Append("  Depth: ");
				sb.Append(mInputCurrentTarget.Depth);
				
			}
			return sb.ToString();
		}


		public override bool OnKeyDown(KeyboardEvent e) {
			return false;
		}
		
		public override bool OnKeyUp(KeyboardEvent e) {
			return false;
		}

		//***********************************************************************
		
		// Return TRUE if there is a change.
		protected bool FindEntity(float x, float y)
		{
			Entity e = Owner.EntityRoot.FindAt(x, y);
			// Reference comparison: focus switches only when a different entity is hit, and after
			// a switch hover is marked inactive.
			if (e != mInputCurrentTarget)
			{
				SwitchFocus(e);
				if (mInputCurrentTarget.IsToolTip) {
					HoverReset();
				}
				mHoverActive = false;
				return true;
			}
			return false;
		}

		protected void SwitchFocus(Entity next)
		{
			// Builds the chain from each target through its parents. With no previous target the
			// old chain is empty, so nothing gets OnLeave and every entry of the new chain gets
			// OnEnter.
			List<Entity> stack1 = (mInputCurrentTarget != null) ? mInputCurrentTarget.GetSelfAndParents() : new List<Entity>();
			List<Entity> stack2 = next.GetSelfAndParents();
		
			// Circumvent GetSelfAndParents() result not having correct hierarchical order
			stack1.Reverse();
			// After reversing, both lists start from the outermost entity, so shared ancestors
			// line up at the front and can be stripped pairwise.
			stack2.Reverse();

			// Strip common entries
			while (stack1.Count > 0 && stack2.Count > 0) {
				// Example: moving from root>A>B to root>A>C strips root and A, leaving [B] and
				// [C]; B gets OnLeave, then C gets OnEnter.
				if (stack1[0] == stack2[0]) {
					stack1.RemoveAt(0);
					stack2.RemoveAt(0);
				} else {
					break;
				}
			}
		
			// The ones we are leaving...
			while (stack1.Count > 0) {
				// Leave events run outermost first, and only for entities whose HasEvents is set.
				if (stack1[0].HasEvents) {
					stack1[0].OnLeave();
				}
				stack1.RemoveAt(0);
			}
		
			// The ones we are entering
			mInputCurrentTarget = next;
			// Reversing again restores the GetSelfAndParents order, so enter events run in the
			// opposite order to the leave events.
			stack2.Reverse();
			while (stack2.Count > 0) {
				stack2[0].OnEnter();
				stack2.RemoveAt(0);
			}
		}

		// Searches for planets
		private Entity GetClosestEntityToScreenPoint(Vector2 screenPos, Type type)
		{
			Vector2 WorldPos = Vector2.zero;
			if(Singleton<RootView>.Inst.CurrentView != null)
			{
				Singleton<RootView>.Inst.CurrentView.ScreenToGamePos(screenPos.x,
		                                        screenPos.y,
		                                        Singleton<RootView>.Inst.CurrentView.ScrollCamera.camera,
		                                        out WorldPos.x,
		                                        out WorldPos.y);
			}
			
			// Searches around the converted game position with the input manager's hit radius for
			// the given type. With no current view, the search runs around the game origin.
			List<Entity> entityList = Owner.EntityRoot.FindAllInArea(WorldPos, Singleton<InputManager>.Inst.MetaHitDistInches, type, 6);
			if (entityList.Count == 1)
			{
				return entityList[0];
			}
			else if(entityList.Count > 1)
			{
				// With several hits the entity nearest by absolute position wins, and ties keep
				// the earlier entry. If every distance is 9999 or more, index stays 0 and the
				// first entry is returned.
				int index = 0;
				float distance = 9999.0f;
				for(int i = 0; i < entityList.Count; i++)
				{
					float tempDist = Vector2.Distance(entityList[i].AbsPos, WorldPos);
					if(tempDist < distance)
					{
						distance = tempDist;
						index = i;
					}
				}
				return entityList[index];
			}
			
			return null;
		}
		
		// Searches for ships
		private Ship GetClosestShipToScreenPoint(Vector2 screenPos)
		{
			Vector2 WorldPos = Vector2.zero;
			if(Singleton<RootView>.Inst.CurrentView != null)
			{
				Singleton<RootView>.Inst.CurrentView.ScreenToGamePos(screenPos.x,
		                                        screenPos.y,
		                                        Singleton<RootView>.Inst.CurrentView.ScrollCamera.camera,
		                                        out WorldPos.x,
		                                        out WorldPos.y);
			}
			
			// Same search as for planets, but with the mode's own ship radius and the Ship type,
			// so each result can be cast to Ship.
			List<Entity> shipList = Owner.EntityRoot.FindAllInArea(WorldPos, mShipHitDistInches, typeof(global::Game.Entity.Combat.Ship), 6);
			if (shipList.Count == 1)
			{
				return (Ship)shipList[0];
			}
			else if(shipList.Count > 1)
			{
				int index = 0;
				float distance = 9999.0f;
				for(int i = 0; i < shipList.Count; i++)
				{
					float tempDist = Vector2.Distance(shipList[i].AbsPos, WorldPos);
					if(tempDist < distance)
					{
						distance = tempDist;
						index = i;
					}
				}
				return (Ship)shipList[index];
			}
			
			return null;
		}
		
		protected void HoverReset() {
		}
		
		
		///// Input Events

		public override void OnDown() {
			// On a map view, a press on empty space (a hit on the root) is moved to the nearest
			// MetaObject within range, if there is one.
			if(Singleton<RootView>.Inst.CurrentView is MetaView)
			{
				mInputDownTarget = Owner.EntityRoot.FindAt(Singleton<InputManager>.Inst.AbsoluteDownPosition.x, Singleton<InputManager>.Inst.AbsoluteDownPosition.y);
				if(mInputDownTarget is Root)
				{
					Entity entity = GetClosestEntityToScreenPoint(Singleton<InputManager>.Inst.AbsoluteDownPosition, typeof(MetaObject));
					if (entity != null)
					{
						mInputDownTarget = entity;
					}
				}
			}
			else
			{
				//standard processing
				mInputDownTarget = Owner.EntityRoot.FindAt(Singleton<InputManager>.Inst.AbsoluteDownPosition.x, Singleton<InputManager>.Inst.AbsoluteDownPosition.y);
			}
			
			// A root hit that remains means empty space. The down target is cleared, except in a
			// combat view, where the nearest ship in range is taken instead.
			if(mInputDownTarget is Root)
			{
				mInputDownTarget = null;
				// Test for nearby entities using ship radius.
				if(Singleton<RootView>.Inst.CurrentView is CombatView)
				{
					Ship ship = GetClosestShipToScreenPoint(Singleton<InputManager>.Inst.AbsoluteDownPosition);
					if (ship != null)
					{
						mInputDownTarget = ship;
					}
				}
			}
		}

		/// <summary>
		/// Only a map view is told about movement; other views get nothing from this mode.
		/// </summary>
		public override void OnMove() {
			if(Singleton<RootView>.Inst.CurrentView is MetaView)
			{
				((MetaView)Singleton<RootView>.Inst.CurrentView).OnMove();
			}
		}

		public override void OnUp() {
		}
		
		private bool IsMultiObjectSelect(int action) {
			return (action == (int) GameCommands.MultiSelectStars);
		}
		
		private bool IsGoBackCommand(int action) {
			return (action == (int) NGUICommands.GoBackCommand);
		}
		
		/// <summary>
		/// The first handler that returns true consumes the action; the order below sets which
		/// layer wins when several could respond.
		/// </summary>
		public override bool OnInputChanged(int action) {
			// Handle multi-object selection action
			if (Singleton<RootView>.Inst.CurrentView != null) {
				
				// Gestures
				if(Singleton<RootView>.Inst.CurrentView is MetaView) {
			    	MetaView mapView = Singleton<RootView>.Inst.CurrentView as MetaView;
					if (IsMultiObjectSelect(action)) {
						return mapView.MultiObjectSelect();
					}
				}
			}

            //To ensure async requests such as purchasing get queued, we shouldn't check for the 
            //"locked" state here. Instead, the target's OnInputChanged should return false to 
            //indicate that the click event has failed if we are attempting to send multiple requests.
			if (Singleton<InputManager>.Inst.LockedEvent != this
				&& mInputDownTarget != null
				&& action != (int) NGUICommands.FingerUp
				&& mInputDownTarget.OnInputChanged(action))
			{
				return true;
			}

			// UIManager is asked before the error-message back handler, so an open dialog gets the
			// back command first.
			if (Singleton<UIManager>.Inst.ProcessInput(action)) {
				return true;
			} 
			 else if (IsGoBackCommand(action) && Singleton<UserFacingErrorMessage>.Inst.OnBackButtonPress()) {
				return true;
			}
			
			CommonView view = Singleton<RootView>.Inst.CurrentView;
			if (view != null) {
				if (view.OnSystemAction(action)) {
					return true;
				}

				// IgnoreEmptySpaceClick lets a view skip empty-space handling while still
				// receiving system actions.
				if (!view.IgnoreEmptySpaceClick && view.OnEmptySpaceAction(action)) {
					return true;
				}
			} 
			else if (IsGoBackCommand(action)) {
				// When there is no view, go back should still close popups.
				Singleton<UIManager>.Inst.CloseCurrentVisibleFullscreenDialog();
				return true;
			}
			
			// The base returns false, so an action no handler takes is reported as unhandled.
			return base.OnInputChanged(action);
		}
		
		/// <summary>
		/// The current view is told that the lock was lifted, and true is returned whether or not a
		/// view exists.
		/// </summary>
		public override bool OnLockRemoved() {
        	if (Singleton<RootView>.Inst.CurrentView != null) {
				Singleton<RootView>.Inst.CurrentView.OnLockRemoved();
			}
			return true;
		}
	}
}
