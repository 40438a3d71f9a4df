/*
 * Tracks which components are equipped into a fleet's slots and mirrors them into the "slots"
 * context. Init sets up the slot context, an index and zeroed repair costs for each resource. An
 * "e" dispatch finds the component, equips it and raises OnFleetConfigurationChanged.
 * EquipComponent replaces whatever is in the same slot, writes a context reference, runs the
 * virtual hooks and events, and marks an available ship as part of this fleet. State checks read
 * the "state" context value, CalculateFleetXP blends total and top XP, and the fleet-control
 * methods forward requests to BaseComms or FleetManager.
 */
using System;
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.Comms;
using Game.Controllers.Interfaces;
using Game.Controllers.Managers;
using Game.Entity;
using Convert = System.Convert;
using IEnumerator = System.Collections.IEnumerator;

namespace Game.Controllers.Base
{
	public class BaseFleetController : BaseObjectController , IComponentController
	{
		private static Logger log = Log.GetLoggerForClass(typeof(BaseFleetController));
		
		public delegate void FleetConfigurationChanged(string equipId);
		public static event FleetConfigurationChanged OnFleetConfigurationChanged;
		/// <summary>
		/// Invoked when EquipComponent is called.
		/// </summary>
		public event Action<EquipedComponent> OnEquip;
		/// <summary>
		/// Invoked when an component is replaced by EquipComponent.
		/// </summary>
		public event Action<EquipedComponent, EquipedComponent> OnEquipmentChange; 
		
		public static string STATE_DEPLOYED = "deployed";
		public static string STATE_DOCKING = "docking";
		public static string STATE_READY = "ready";
		public static string STATE_DAMAGED = "damaged";
		public static string STATE_REPAIRING = "repairing";

		public static int MAX_SHIPS = 6;

		/// <summary>
		/// Maps each slot id to a "&gt;/" reference to the equipped component's full context.
		/// </summary>
		protected Context mSlotContext;
		/// <summary>
		/// EquipComponent keeps at most one entry per slot id.
		/// </summary>
		protected List<EquipedComponent> mEquipedComponents = new List<EquipedComponent>();

		public BaseFleetController ()
		{ }

		/// <summary>
		/// Maps each equipped ship's slot id, converted to an int, to the ship; components that are
		/// not ships are skipped.
		/// </summary>
		public Dictionary<int, BaseShipController> getFleetShips ()
		{
			Dictionary<int, BaseShipController> ships = new Dictionary<int, BaseShipController>();
			
			foreach (EquipedComponent component in mEquipedComponents)
			{
				if (component.Component is BaseShipController)
				{
					ships.Add(Convert.ToInt32(component.SlotId), (BaseShipController)component.Component);
				}
			}
			
			return ships;
		}
		
		public override void Init (BaseController controller, string context, bool isPlacement)
		{
			base.Init (controller, context, isPlacement);
			
			mSlotContext = CurrentContext.Get("slots");
			
			CurrentContext["index"] = 0;

            var valArr = StringUtil.EmptyStringBuilder;

            // Each resource type under "repair.cost" gets cost 0 and a ">/instances.base.<type>"
            // reference; for example, type "ore" gives ">/instances.base.ore". The shared builder
            // is emptied on each pass so earlier text does not carry over.
            var repairSubCtx = CurrentContext.Get("repair.cost");
            foreach (var repair in BaseController.RESOURCE_TYPES_ALL)
            {
                valArr.Length = 0;//reset builder

                var resSubCtx = repairSubCtx.Get(repair);
                resSubCtx["cost"] = 0;
                resSubCtx["resource"] = valArr.Append(">/instances.base.").Append(repair).ToString();
            }
        }

		public override void OnBasePropertySet (string name, object value)
		{
			// With a default language other than en_US, the name is passed through
			// FleetManager.ProcessFleetName, and the result goes both into the context and to the
			// base class.
			if (Config.Inst.DEFAULT_LANGUAGE != "en_US" && name == "name")
			{	
				value = FleetManager.Inst.ProcessFleetName((string)value);
				CurrentContext["name"] = value;
			}
			base.OnBasePropertySet(name, value);

			switch (name)
			{
			case "meta":
				MetaId = (int)value;
				break;
			case "miid":
				MetaInstanceId = (string)value;
				break;
			case "level":
				mLevel = (int)value;
				break;
			}
		}
		
		public string GetState ()
		{
			if (CurrentContext == null) {
				log.Error("Current Context is Null for " + Id);
			}
			string state;
			// state stays null when the context has no "state" value.
			CurrentContext.TryGetValue("state", out state);
			
			return state;
		}
		
		/// <summary>
		/// Any state other than "deployed", including null, counts as docked.
		/// </summary>
		public bool IsDocked ()
		{
			return (GetState() != "deployed");
		}
		
		public bool IsEmpty ()
		{
			return (GetState() == "empty");
		}
		
		public bool IsReparing ()
		{
			return (GetState() == "repairing");
		}
		
		/// <summary>
		/// A missing fleet mass or yard maximum counts as overweight; for example, mass 120 against
		/// a maximum of 100 gives true.
		/// </summary>
		public bool IsOverweight()
		{
			float massC, maxmass;
			if (CurrentContext.TryGetValue("mass", out massC)
			    && Context.Root.TryGetValue("instances.base.RepairYard.maxFleetMass", out maxmass))
			{
				if (massC > maxmass)
				{
					return true;
				}
			}
			else
			{
				return true;
			}
			return false;
		}
		
		private int mLevel = 0;
		
		private int mMetaId = 0;
		public int MetaId
		{
			get { return mMetaId; }
			// Raises OnMetaId only when the value actually changes.
			private set
			{
				if (mMetaId == value) return;
				mMetaId = value;
				if (OnMetaId != null)
				{
					OnMetaId(mMetaId);
				}
			}
		}
		public event Action<int> OnMetaId;
		private string mMetaInstanceId = string.Empty;
		public string MetaInstanceId
		{
			get { return mMetaInstanceId; }
			// Subscribers receive the new id first, then the old one.
			private set
			{
				if (mMetaInstanceId == value) return;
				string oldId = mMetaInstanceId;
				mMetaInstanceId = value;
				if (OnMetaInstanceId != null)
				{
					OnMetaInstanceId(mMetaInstanceId, oldId);
				}
			}
		}
		public event Action<string, string> OnMetaInstanceId;
		
		public int Level
		{
			get { return mLevel; }
		}
		
		public bool DoIdleAnimation
		{
			get { return false; }
		}
		
		public bool IsShield
		{
			get { return false; }
		}
		
		/// <summary>
		/// Checks tokens[0]; an "e" message carries the slot in tokens[2] and the component
		/// instance id in tokens[3].
		/// </summary>
		public override bool Dispatch (string[] tokens)
		{
			switch (tokens[0])
			{
			case "e":
				ResponseOnInstancePropertyEquip(tokens[2], tokens[3]);
				return true;
			}
			return base.Dispatch(tokens);
		}
		
		#region Equip Code
		private void ResponseOnInstancePropertyEquip(string slot, string inst)
		{
			IComponentController component = Controller.FindObj<IComponentController>(inst);
			DebugUtils.Assert(component != null, Id, ": Unable to find component '", inst, "', for equipping to slot: ", slot);
			EquipComponent(slot, component);
			if (OnFleetConfigurationChanged != null)
			{
				OnFleetConfigurationChanged(inst);
			}
		}
        protected virtual void OnComponentEquipped(IComponentController component)
        {
        }
        protected virtual void OnComponentUnEquipped(IComponentController component)
        {
        }
        /// <summary>
        /// Order: the new component's OnEquippedTo runs first. For an occupied slot,
        /// OnEquipmentChange(old, new) and OnComponentUnEquipped(old) run before the replacement.
        /// Then come the context reference, OnComponentEquipped, OnEquip and setFleet.
        /// </summary>
        public void EquipComponent(string slotId, IComponentController component)
		{
			EquipedComponent newEquipped = new EquipedComponent(slotId, component);
			
			int equipedCount = mEquipedComponents.Count;
			int dupIndex = -1;
			for (int i = 0; i < equipedCount; i++)
			{
				if (mEquipedComponents[i].SlotId == slotId)
				{
					dupIndex = i;
					break;
				}
			}
			newEquipped.Component.OnEquippedTo(this, slotId);
			if (dupIndex != -1)
			{
				EquipedComponent oldEquipped = mEquipedComponents[dupIndex];
				if (OnEquipmentChange != null)
				{
					OnEquipmentChange(oldEquipped, newEquipped);
				}
				OnComponentUnEquipped(oldEquipped.Component);
				mEquipedComponents[dupIndex] = newEquipped;
			}
			else
			{
				mEquipedComponents.Add(newEquipped);
			}
			mSlotContext.ClearData(slotId);
			mSlotContext[slotId] = ">/" + component.FullContextStr;
			
			OnComponentEquipped(newEquipped.Component);
			
			if (OnEquip != null)
				OnEquip(newEquipped);
            setFleet(newEquipped);
		}
        public void OnEquippedTo(IComponentController obj, string slotId)
        {
        }
        #endregion
        /// <summary>
        /// Total XP plus a weighted share of the gap up to MAX_SHIPS times the best XP. For
        /// example, XPs 100, 200 and 300 with weight 0.5 give a sum of 600 and a cap of 1800, so
        /// 600 + 1200 × 0.5 = 1200. Components without an "xp" value add nothing, and the result is
        /// truncated to int.
        /// </summary>
        public int CalculateFleetXP()
        {
            int xp_sum = 0;
            int xp_max = 0;

            const string weightProp = "global.vars.fleetXpWeight";
            float curXpWeight;
            Context.Root.TryGetValue(weightProp, out curXpWeight);

            foreach (EquipedComponent component in mEquipedComponents)
            {
                int xp;
                if (component.Component.CurrentContext.TryGetValue("xp", out xp))
                {
                    xp_sum += xp;

					if (xp > xp_max) {
						xp_max = xp;
					}
                }
            }
            
            int max = MAX_SHIPS * xp_max;
			float finalXp = xp_sum + (((float)max - xp_sum) * curXpWeight);
            return (int)finalXp;
        }

        /// <summary>
        /// Only ships whose IsAvailableShip is true are marked, using this fleet's Id converted to
        /// an int.
        /// </summary>
        private void setFleet(EquipedComponent newEquipment)
        {
            BaseShipController ship = newEquipment.Component as BaseShipController;
            if (ship != null && ship.IsAvailableShip)
            {
                ship.SetInFleet(Convert.ToInt32(Id));
            }
        }

        #region Fleet Control
        public void AddShipToFleet(string repairYardId, string fleetId, string slotIndex, string shipId)
		{
			RootView.Inst.BaseComms.FleetEquip(repairYardId, fleetId, slotIndex, shipId);
		}

        /// <summary>
        /// Removal uses the same FleetEquip request and puts the empty hull id into the slot.
        /// </summary>
        public void RemoveShipFromFleet(string repairYardId, string fleetId, string slotIndex, string emptyHullId)
		{
			RootView.Inst.BaseComms.FleetEquip(repairYardId, fleetId, slotIndex, emptyHullId);
        }

        public void LaunchFleet(string fleetId)
        {
			var fm = FleetManager.Inst;
            // Launches only when FleetManager allows it; otherwise nothing happens.
            if (fm.CanLaunchFleet(fleetId))
            {
                fm.LaunchFleet(fleetId);
            }
        }

        public void RepairFleet(string repairYardId, string fleetId, int instant)
        {
			RootView.Inst.BaseComms.Repair(repairYardId, fleetId, instant);
        }

        public void RecallFleet(string fleetId)
        {
			RootView.Inst.BaseComms.Recall(fleetId);
		}
		#endregion
	}
}
