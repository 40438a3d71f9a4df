/*
 * Shows a fixed set of ship stats for an EditHullController and recomputes their variation each
 * time the hull reports a newly equipped component.
 */
using UnityEngine;

using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Interfaces;
using Game.UIControllers.Common;

namespace Game.UIControllers.ShipFactoryDialog.Components
{
    public class ShipFactoryStatsList : ModifiableStatsList
    {
        EditHullController mShipController;

        public override void SetController(BaseObjectController mBaseObjectController)
        {
            mShipController = mBaseObjectController as EditHullController;

            // The keys are set before base.SetController and CacheStatsList run.
            mModifiableValues = new string[]{"dps",
                    "speed",
                    "mapSpeed",
                    "armor_health",
                    "shield_health",
                    "rotation_speed",
                    "strafe_speed",
                    "cargo_capacity",
                    "fleetlvl6"}; 
            base.SetController(mBaseObjectController);
            CacheStatsList();
        }

        protected override void RegisterControllerEvents()
        {
            mShipController.OnNewComponentEquiped += OnEquipChange;
        }

        protected override void DeregisterControllerEvents()
        {
            // The null check lets deregistration run safely before any controller has been set.
            if (mShipController != null)
                mShipController.OnNewComponentEquiped -= OnEquipChange;
        }

        /// <summary>
        /// Ignores which component changed and recomputes the whole list.
        /// </summary>
        private void OnEquipChange(EquipedComponent component)
        {
            UpdateStatsListVariation();
        }
    }
}
