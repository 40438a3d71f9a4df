using System;
using System.Collections.Generic;
using Game.Controllers.Interfaces;
using Game.UIControllers.TBar.Components;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Controllers.Base
{
	// A hull of the player's base ("Hull"): a built ship, a hull type that the ship factory can build
	// (marked by the factory's hull.* properties), or the empty hull. It carries equipment in slots
	// ("e <id> <slot> <instance>"), can sit in a fleet (its fleet id, NO_FLEET when it sits in none)
	// and can be repaired. The ship factory's edit and refit instances are hulls too (EditHullController).
	public class BaseShipController : BaseObjectController, IComponentController
	{
		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(BaseShipController));

		public const int NO_FLEET = -1;
		public const string PROP_FLEET_ID = "fleetId";
		public const string TAG_EMPTY_HULL = "EmptyHull";

		// the hull categories callers tell apart (type.hullCategory); any other category reads as None
		public enum HULL_CATEGORIES
		{
			None,
			EmptyHull
		}

		protected List<EquipedComponent> mEquipedComponents = new List<EquipedComponent>();
		protected Context mSlotContext;

		private int mFleetId = NO_FLEET;
		private BaseFleetController mFleet;
		private bool mIsHull;
		private bool mRepairing;

		// the ship's fleet changed: true when it is free (in no fleet), as item lists enable it then
		public event Action<bool> OnSetInFleet;
		public event Action OnRepaired;
		public event Action<EquipedComponent> OnNewComponentEquiped;
		// the server refused to equip an item (its id)
		public event Action<string> OnEquipDenied;

		public HULL_CATEGORIES HullCategory
		{
			get
			{
				if (CurrentContext == null)
				{
					return HULL_CATEGORIES.None;
				}
				string tag;
				if (CurrentContext.TryGetValue("type.tag", out tag) && tag == TAG_EMPTY_HULL)
				{
					return HULL_CATEGORIES.EmptyHull;
				}
				string category;
				HULL_CATEGORIES result;
				if (CurrentContext.TryGetValue("type.hullCategory", out category) && !string.IsNullOrEmpty(category)
					&& Enum.TryParse(category, true, out result))
				{
					return result;
				}
				return HULL_CATEGORIES.None;
			}
		}

		// a built ship that can be put in a fleet (not a buildable hull type, not the empty hull)
		public bool IsAvailableShip
		{
			get { return !mIsHull && HullCategory != HULL_CATEGORIES.EmptyHull; }
		}

		public int FleetId
		{
			get { return mFleetId; }
		}

		public bool IsInFleet
		{
			get { return mFleetId != NO_FLEET; }
		}

		// the equipment does not weigh more than the hull carries
		public bool IsMassOk
		{
			get
			{
				float maxMass, mass;
				if (CurrentContext == null || !CurrentContext.TryGetValue("type.maxMass", out maxMass) || maxMass <= 0f)
				{
					return true;
				}
				CurrentContext.TryGetValue("mass", out mass);
				return mass <= maxMass;
			}
		}

		public bool IsShield
		{
			get { return false; }
		}

		public bool DoIdleAnimation
		{
			get { return false; }
		}

		public override void Init(BaseController controller, string context, bool isPlacement)
		{
			base.Init(controller, context, isPlacement);
			mSlotContext = CurrentContext.Get("slots");
			CurrentContext[PROP_FLEET_ID] = mFleetId;
		}

		// marks this hull as a type the ship factory builds, rather than a ship
		public void SetAsHull()
		{
			mIsHull = true;
		}

		public void SetInFleet(int fleetId)
		{
			int previous = mFleetId;
			mFleetId = fleetId;
			if (CurrentContext != null)
			{
				CurrentContext[PROP_FLEET_ID] = fleetId;
			}
			if (OnSetInFleet != null && previous != fleetId)
			{
				OnSetInFleet(!IsInFleet);
			}
		}

		// slot id -> equipped component
		public Dictionary<string, IComponentController> GetShipEquipment()
		{
			Dictionary<string, IComponentController> equipment = new Dictionary<string, IComponentController>();
			foreach (EquipedComponent equipped in mEquipedComponents)
			{
				equipment[equipped.SlotId] = equipped.Component;
			}
			return equipment;
		}

		// the kinds of slot the hull has, in the order the ship factory shows them
		public List<TBarHelper.SLOT_TYPE> GetSlotTypes()
		{
			List<TBarHelper.SLOT_TYPE> slotTypes = new List<TBarHelper.SLOT_TYPE>();
			if (GetNumSlotType("turretslots") > 0)
			{
				slotTypes.Add(TBarHelper.SLOT_TYPE.DC);
			}
			if (GetNumSlotType("armorslots") > 0)
			{
				slotTypes.Add(TBarHelper.SLOT_TYPE.AM);
			}
			if (GetNumSlotType("shieldslots") > 0)
			{
				slotTypes.Add(TBarHelper.SLOT_TYPE.HI);
			}
			if (GetNumSlotType("specialslots") > 0)
			{
				slotTypes.Add(TBarHelper.SLOT_TYPE.SP);
			}
			return slotTypes;
		}

		private int GetNumSlotType(string type)
		{
			int count;
			CurrentContext.TryGetValue(StringUtil.EmptyStringBuilder.Append("type.").Append(type).ToString(), out count);
			return count;
		}

		// builds the ship designed in the edit instance
		public void BuildShip(string editHullId, bool instant)
		{
			Controller.BaseComms.Accept(editHullId, instant);
		}

		// opens an edit instance of a hull type in the ship factory
		public void EditNewHull(string shipFactoryId, string hullId)
		{
			Controller.BaseComms.EditInst(shipFactoryId, hullId);
		}

		// opens a refit instance of a built ship in the ship factory
		public void RefitHull(string shipFactoryId, string shipId)
		{
			if (IsMassOk)
			{
				Controller.BaseComms.RefitInst(shipFactoryId, shipId);
			}
			else
			{
				Controller.BaseComms.RefitOverMassInst(shipFactoryId, shipId);
			}
		}

		public void EquipToHull(string editHullId, string slotId, string itemId)
		{
			Controller.BaseComms.Equip(editHullId, slotId, itemId);
		}

		public override bool Dispatch(string[] tokens)
		{
			if (tokens[0] == "e" && tokens.Length > 3)
			{
				IComponentController component = Controller.FindObj<IComponentController>(tokens[3]);
				if (component == null)
				{
					log.Error(Id, ": unable to find component '", tokens[3], "' to equip to slot ", tokens[2]);
					return true;
				}
				EquipComponent(tokens[2], component);
				return true;
			}
			return base.Dispatch(tokens);
		}

		public override bool DispatchEvent(string[] tokens)
		{
			if (tokens.Length > 4 && tokens[2] == "ad" && tokens[3].Contains("stk"))
			{
				if (OnEquipDenied != null)
				{
					OnEquipDenied(tokens[4]);
				}
				return true;
			}
			return base.DispatchEvent(tokens);
		}

		public override void OnBasePropertySet(string name, object value)
		{
			base.OnBasePropertySet(name, value);

			if (name == "repairing")
			{
				bool repairing = value != null && !string.IsNullOrEmpty(value.ToString());
				if (mRepairing && !repairing && OnRepaired != null)
				{
					OnRepaired();
				}
				mRepairing = repairing;
			}
		}

		public void EquipComponent(string slotId, IComponentController component)
		{
			EquipedComponent equipped = new EquipedComponent(slotId, component);
			component.OnEquippedTo(this, slotId);

			int index = mEquipedComponents.FindIndex(e => e.SlotId == slotId);
			if (index != -1)
			{
				mEquipedComponents[index] = equipped;
			}
			else
			{
				mEquipedComponents.Add(equipped);
			}

			mSlotContext.ClearData(slotId);
			mSlotContext[slotId] = ">/" + component.FullContextStr;

			if (OnNewComponentEquiped != null)
			{
				OnNewComponentEquiped(equipped);
			}
		}

		// the ship was put into a slot of a fleet; the fleet dialogs follow the "Fleet" link to it
		public void OnEquippedTo(IComponentController obj, string slotId)
		{
			CurrentContext.ClearData("Fleet");
			CurrentContext["Fleet"] = ">/" + obj.FullContextStr;
			CurrentContext["fleetSlot"] = slotId;
			WatchFleet(obj as BaseFleetController);
		}

		private void WatchFleet(BaseFleetController fleet)
		{
			if (mFleet != null)
			{
				mFleet.OnEquipmentChange -= OnFleetEquipmentChange;
			}
			mFleet = fleet;
			if (mFleet != null)
			{
				mFleet.OnEquipmentChange += OnFleetEquipmentChange;
			}
		}

		// the server put another item (the empty hull) into this ship's slot: unless the fleet keeps it in another slot, the ship has left it
		private void OnFleetEquipmentChange(EquipedComponent previous, EquipedComponent next)
		{
			if (previous.Component != this || next.Component == this)
			{
				return;
			}
			foreach (KeyValuePair<int, BaseShipController> slot in mFleet.getFleetShips())
			{
				if (slot.Value == this && slot.Key.ToString() != previous.SlotId)
				{
					return;
				}
			}
			CurrentContext.ClearData("Fleet");
			CurrentContext.ClearData("fleetSlot");
			if (mFleetId.ToString() == mFleet.Id)
			{
				SetInFleet(NO_FLEET);
			}
			WatchFleet(null);
		}

		public override void Dispose()
		{
			OnSetInFleet = null;
			OnRepaired = null;
			OnNewComponentEquiped = null;
			OnEquipDenied = null;
			WatchFleet(null);
			mEquipedComponents.Clear();
			mSlotContext = null;
			base.Dispose();
		}
	}
}
