/*
 * Base controller for a component fitted to a ship or module; it keeps the component's context
 * linked to its holder and turns server ComponentState updates into direction changes and view
 * messages. Init reads the type context to flag shield components. OnEquippedTo records the holder
 * and slot when the component is equipped. ProcessState normalises the direction and emits weapon
 * messages only when the fire status changes. Audio lookups answer from the type.soundLookup
 * context entry and from the FirstPlay flag.
 */
using Game.Controllers.Interfaces;
using game.combat.comms;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Engine.GameData;
using System;
using UnityEngine;

namespace Game.Controllers.Combat
{
	public class CombatComponentController : CombatObjectController, IComponentController
	{
		public event Action<float> OnDirectionChanged;
		public virtual bool IsShield {
			get {
				return mIsShield;
			}
		}
		public virtual bool IsComponent {
			get {
				return mIsComponent;
			}
		}
		public virtual bool IsEquipment {
			get {
				return mIsEquipment;
			}
		}
		public virtual bool DoIdleAnimation {
			get {
				return false;
			}
		}
		public float Direction {
			get {
				return mDirection;
			}
			protected set {
				if(mDirection == value) {
					return;
				}
				mDirection = value;
				if ( OnDirectionChanged != null ) {
					OnDirectionChanged(mDirection);
				}
			}
		}
		private float mDirection;
		private bool mIsShield;
		private bool mIsComponent;
		private bool mIsEquipment;
		protected game.combat.comms.ComponentState.FireStatus mCurrentState;
		public bool FirstPlay = false;
		public CombatComponentController() : base() {
		}
		public override void Init (CombatController controller, string context)
		{
			base.Init(controller, context);
			Context typeContext = CurrentContext.Get("type");
			// This is kind of strange :s
			string s;
			string type;
			// Only a type tagged Component whose type string starts with SHI_ is flagged as a
			// shield; any missing entry leaves the flag false.
			if(typeContext.TryGetValue("tag", out s)) {
				if(s == "Component") {
					if(typeContext.TryGetValue("type", out type)) {
						if(type.StartsWith("SHI_")) {
							mIsShield = true;
						}
					}
				}
			}
		}

		public virtual void OnEquippedTo(IComponentController obj, string slotId) {
			if(obj is IModuleController) {
				// A module holder is linked under "module" and any other holder under "ship", each
				// as a ">/" path to the holder's full context.
				CurrentContext["module"] = ">/" + obj.FullContextStr;
			} else {
				CurrentContext["ship"] = ">/" + obj.FullContextStr;
			}
			// The first two characters form the short slot id, so slotId must have at least two
			// characters; for example, a full id starting with HA gives HA.
			string siSlotId = slotId.Substring(0, 2);
			CurrentContext["slotId"] = siSlotId;
			CurrentContext["fullSlotId"] = slotId;
			// We just default this to the game SlotId, allows us to override if we need to
			if(CurrentContext.Exists("slotType") == null) {
				CurrentContext["slotType"] = ">/objects." + siSlotId;
			}
		}
		public virtual void ProcessState(game.combat.comms.ComponentState state) {
			if(state.directionSpecified) {
				// We need to do a little bit of processing to make sure values are relative so we can do the kinds
				// of comparisons between angles that we need down the line
				// - relative magnitude: 0 <= x < 360
				// - in degrees
				Direction = (state.direction * Mathf.Rad2Deg + 360f) % 360f;
			}
			// Fire events if require
			bool hasStateChange = state.fireSpecified && mCurrentState != state.fire;
			if(hasStateChange) {
				// The status is recorded even when no message is sent, so a repeat of the same
				// status is not treated as a change.
				mCurrentState = state.fire;
				string slotId;
				if(!CurrentContext.TryGetValue("slotId", out slotId)) {
					slotId = string.Empty;
				}
				// Components in slot HA never emit weapon messages, and statuses other than
				// PERFORM, PRE and POST send nothing.
				if(slotId != "HA") {
					switch (mCurrentState) {
					case game.combat.comms.ComponentState.FireStatus.PERFORM:
						OnMessageForViewRecieved(MessageForView.WeaponFire, this);
						break;
					case game.combat.comms.ComponentState.FireStatus.PRE:
						OnMessageForViewRecieved(MessageForView.WeaponWarmup, this);
						break;
					case game.combat.comms.ComponentState.FireStatus.POST:
						OnMessageForViewRecieved(MessageForView.WeaponAfter, this);
						break;
					}
				}
			}
		}
		public override bool HasAudioProperty (string key, string value)
		{
			switch(key) {
			case "category":
				string val;
				return CurrentContext != null && CurrentContext.TryGetValue("type.soundLookup", out val) && val == value;
			case "first":
				return FirstPlay;
			default:
				return base.HasAudioProperty(key, value);
			}

		}
		public string SoundLookupCategory() {
			string val;
			CurrentContext.TryGetValue("type.soundLookup", out val);
			return val;
		}
	}
}
