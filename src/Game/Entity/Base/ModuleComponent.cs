/*
 * Places one component of a building module at its slot position, scaled by the building's visual
 * scale, and binds it to a controller. If the controller asks for an idle animation, the component
 * registers with the Scheduler, which then calls OnUpdate to spin the display in random bursts. A
 * combat controller sets the direction instead, through its OnDirectionChanged event. SetDirection
 * turns a direction in degrees into a display frame. Input is passed on to the owning module.
 */
using System;

using UnityEngine;

using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.Event;

using Game.Controllers;
using Game.Controllers.Interfaces;
using Game.Controllers.Combat;
using Game.Descriptor;
using Game.Descriptor.Combat;

namespace Game.Entity.Base
{
	public class ModuleComponent : ControlledEntity, ISchedule
	{
		// Fields
		protected Module mModule = null;
		protected SlotDescr.Slot mSlotData;
		protected Vector2 mRelativePos = Vector2.zero;
		protected bool mRegisteredForUpdate = false;
		protected float mSpinAnimRandWait = 0.0f;
		protected float mSpinDuration = 0.0f;
		protected float mSpinDelta = 0.0f;
		protected float mSpinLastDirection = 0.0f;

		// Properties
		public IComponentController CompController { get { return (mController as IComponentController); } }
		public Module ModuleOwner { get { return mModule; } }

		// Construction
		public ModuleComponent()
		{

		}
		/// <summary>
		/// Events are cleared before the controller is nulled, so SetDirection stays hooked to
		/// nothing. The Scheduler is unregistered only if this component registered.
		/// </summary>
		public override void Dispose()
		{
			base.Dispose();

			if (mController != null)
			{
				ClearControllerEvents();
				mController = null;
			}

			if (mRegisteredForUpdate)
			{
				mRegisteredForUpdate = false;

				Singleton<Scheduler>.Inst.Unregister(this);
			}
        }

		// Methods
		public virtual void InitComponent(Module module, IComponentController controller, SlotDescr.Slot slotData)
		{
			DebugUtils.Assert(controller != null);

            mModule = module;
			mSlotData = slotData;

			InitController((ObjectController)controller);

			// Set position in building
			Vector2 pos = slotData.Position.Val;
			// VisualScale acts as a percentage: slot (10, 20) with scale 50 gives (5, 10). Descr
			// must be a BuildingDescr, or this line throws a NullReferenceException.
			float scale = (module.Descr as BuildingDescr).VisualScale;
			pos.x *= (scale / 100.0f);
			pos.y *= (scale / 100.0f);
			this.Pos = pos;
			mRelativePos = pos;

			// The flag stops a second registration if InitComponent runs again.
			if (controller.DoIdleAnimation && !mRegisteredForUpdate)
			{
				mRegisteredForUpdate = true;
				Singleton<Scheduler>.Inst.Register(this);
				// The first spin starts after a random wait of 0 to 6 seconds.
				mSpinAnimRandWait = UnityEngine.Random.value * 6.0f;
			}

			CurrentContext["module"] = ">/" + mModule.ContextStr;
			this.UpdateState();
		}

		protected override void OnDisplayLoad(Lib.Engine.Graphics.Display.GfxDisplay disp, string dispUrl)
		{
			base.OnDisplayLoad(disp, dispUrl);
			// This applies the controller state again now that a display exists, so a combat
			// direction can pick the frame.
			this.UpdateController();
		}

		protected override void UpdateController()
		{
			base.UpdateController();

			if (mController == null)
				return;

			// If combat component, then use current direction
			if (mController is CombatComponentController)
				SetDirection((mController as CombatComponentController).Direction);
		}

		protected override void RegisterForControllerEvents()
		{
			base.RegisterForControllerEvents();

			// Register for combat component if need be
			if(mController is CombatComponentController)
				(mController as CombatComponentController).OnDirectionChanged += SetDirection;
		}
		protected override void ClearControllerEvents()
		{
			base.ClearControllerEvents();

			// Unregister for combat component if need be
			if (mController is CombatComponentController)
				(mController as CombatComponentController).OnDirectionChanged -= SetDirection;
		}

		// Events

		// Rotates display along direction
		private void SetDirection(float direction)
		{
			// % keeps the sign of the value, so 450 becomes 90 but -90 stays -90.
			direction = direction % 360.0f;
			mSpinLastDirection = direction;

			if (mCurrentDisplay != null)
			{
				// A direction of 90 maps to a frame progress of 0.25.
				mCurrentDisplay.SetFrameProgress((direction % 360.0f) / 360.0f);

				// Update hotspot and area
				this.HotSpot = mCurrentDisplay.HotSpot;

				// Only the size changes; the area keeps its position.
				Rect newArea = Area;
				newArea.width = mCurrentDisplay.Area.width;
				newArea.height = mCurrentDisplay.Area.height;
				this.Area = newArea;
			}
		}

		public bool OnUpdate(float dt)
		{
			if (IsDisposed || !mRegisteredForUpdate)
				return true;

			// Spin count down
			mSpinDuration -= dt;
			mSpinAnimRandWait -= dt;
			if (mSpinDuration > 0)
			{
				// With a delta of 120 degrees per second and dt of 0.05, the direction grows by 6
				// degrees.
				mSpinLastDirection += (mSpinDelta * dt);

				// Keep direction within frames
				while (mSpinLastDirection <= 0)
					mSpinLastDirection += 360.0f;

				SetDirection(mSpinLastDirection);
			}
			if (mSpinAnimRandWait <= 0.0f)
			{
				// Each spin lasts 0.2 to 2.2 seconds at 80 to 160 degrees per second, in a random
				// direction. The next wait is 3 to 9 seconds plus the spin's own length.
				mSpinDuration = UnityEngine.Random.value * 2.0f + 0.2f;
				mSpinDelta = ((UnityEngine.Random.value > 0.5f) ? 1.0f : -1.0f) * (UnityEngine.Random.value + 1.0f) * 80.0f;
				mSpinAnimRandWait = UnityEngine.Random.value * 6.0f + 3.0f + mSpinDuration;
			}

			return false; // don't unschedule
		}

		public void OnDone()
		{
			// Clearing the flag makes OnUpdate return true and stops Dispose from unregistering.
			mRegisteredForUpdate = false;
        }

		/// <summary>
		/// Returns false when there is no owning module.
		/// </summary>
		public override bool OnInputChanged(int action)
		{
			// Check for predefined actions
			if (mModule != null)
				return mModule.OnInputChanged(action);

			return false;
        }
    }
}
