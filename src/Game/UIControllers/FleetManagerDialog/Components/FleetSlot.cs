using Game.Controllers;
using Game.Controllers.Base;
using Game.UIControllers.TBar.Components;
using Lib.Engine.Components;
using UnityEngine;
using TBarHelper=Game.UIControllers.TBar.Components.TBarHelper;

namespace Game.UIControllers.FleetManagerDialog.Components
{
	/// <summary>
	/// An item slot is intended to be an item or component holder for the game.
	/// </summary>
	public class FleetSlot : ItemSlot
	{
		/// <summary>
		/// Defaults to None. FleetSlotGroup casts this to int to match fleet slot keys, and
		/// getSlotById returns only the first slot with a given id.
		/// </summary>
		public TBarHelper.FLEET_SLOTS mSlotId = TBarHelper.FLEET_SLOTS.None;

        public TBarHelper.FLEET_SLOTS SlotId {
            get {
                return mSlotId;
            }
            set {
                mSlotId = value;
            }
        }
	}
}
