/*
 * Sets up the fleet manager dialog. Init clears the summary values in the "dialog.fleetmanager"
 * context, builds one tab per fleet found under the base controller and hooks the ship factory.
 * When a start fleet id is supplied, default tab selection is turned off and Update selects that
 * fleet's tab a few frames after Init. A double click on an occupied fleet slot runs the ship
 * status panel's fleet action, and OnDestroy removes the event handlers.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Managers;
using Game.Entity;
using Game.UIControllers.FleetManagerDialogV2.Components;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.FleetManagerDialogV2
{

    public class FleetManagerControllerV2 : DialogController
    {
        private const string FLEET_MANAGER_DIALOG = "dialog.fleetmanager";

        public FleetManagerTabGroup mFleetTabGroupManager;

        public FleetDetails mFleetDetailsPanel;

        public GameObject mItemPrefab;

        private BaseController mController;
        private bool mInitialised;
        private bool mSetFleet;
        private bool mSet;

        private ModuleController mShipFactoryCont;

        private int mWait;

        private string mStartFleetId = string.Empty;
        public string StartFleetId
        {
            // An empty value leaves mSetFleet as it was; only a non-empty id asks Update to select
            // a tab.
            set
            {
                mStartFleetId = value;
                if (!string.IsNullOrEmpty(value))
                {
                    mSetFleet = true;
                }
            }
        }

        public BaseController Controller
        {
            get { return mController; }
        }
        protected override void Awake()
        {
            Common.Tab.Tab.OnTabDoubleClicked += HandleOnTabDoubleClicked;
        }
        /// <summary>
        /// Selects the start tab only once. After Init, the first two frames raise mWait to 1 and
        /// then 2, and the third frame selects the tab and sets mSet, so this block does not run
        /// again.
        /// </summary>
        void Update()
        {
            if (mSetFleet && !mSet)
            {
                if (mInitialised && mWait >= 2)
                {
                    mFleetTabGroupManager.SelectTabByString(mStartFleetId);
                    mSet = true;
                }
                else if (mInitialised && mWait < 2)
                {
                    mWait++;
                }
            }
        }

        public void Init(string id)
        {
            StartFleetId = id;

            // Zeroes the dialog's fleet and ship summary values so that nothing from an earlier
            // opening is shown.
            Context root = Context.Root.Get(FLEET_MANAGER_DIALOG);
            root["fleet.dps"] = 0;
            root["fleet.health"] = 0;
            root["fleet.shield"] = 0;
            root["ship.health"] = 0;


            mController = Singleton<RootView>.Inst.BaseControl;
            mShipFactoryCont = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("ShipFactory") as ModuleController;

            List<BaseFleetController> fleets = new List<BaseFleetController>();
            foreach (var fleet in Controller.FindAllObjectsOf<BaseFleetController>())
            {
                fleets.Add(fleet);
            }
            // StartFleetId is assigned at the top of Init, so mSetFleet is already known here. A
            // requested fleet turns off the default tab, leaving Update to choose the tab.
            mFleetTabGroupManager.mSelectDefaultTab = !mSetFleet;
            mFleetTabGroupManager.InitTabsFromControllers(fleets.ToArray());
            RegisterShipFactory();
            mInitialised = true;

            IsDismissable = true;
        }

        /// <summary>
        /// Reacts only to FleetSlotV2 tabs whose Occupied item is present, and hands off to the
        /// status panel's fleet click.
        /// </summary>
        void HandleOnTabDoubleClicked(Common.Tab.Tab selectedTab)
        {
            if (selectedTab is FleetSlotV2)
            {
                FleetSlotV2 clickedSlot = ((FleetSlotV2)selectedTab);
                if (clickedSlot.Occupied)
                {
                    mFleetDetailsPanel.mShipStatus.OnFleetClick();
                }
            }
        }
        private void RegisterShipFactory()
        {
            if (mShipFactoryCont == null)
            {
                mShipFactoryCont = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("ShipFactory") as ModuleController;
            }
            mShipFactoryCont.OnContextMenuStateChange += OnShipFactoryStateChange;
        }
        private void OnShipFactoryStateChange()
        {
        }
        /// <summary>
        /// The tab double-click event is reached through the Tab type rather than an instance, so
        /// it must be unhooked here; otherwise it keeps calling this dialog after it is destroyed.
        /// </summary>
        protected override void OnDestroy()
        {
            if (Controller != null)
            {
                foreach (BaseShipController ship in Controller.FindAllObjectsOf<BaseShipController>())
                {
                    ship.OnDisposing -= OnShipDisposed;
                }
            }
            if (mShipFactoryCont != null)
            {
                mShipFactoryCont.OnContextMenuStateChange -= OnShipFactoryStateChange;
            }

            Common.Tab.Tab.OnTabDoubleClicked -= HandleOnTabDoubleClicked;
        }

        /// <summary>
        /// Passes straight through to the tab group manager's refresh.
        /// </summary>
        public void RefreshDialogStates()
        {
            mFleetTabGroupManager.Refesh();
        }

        private void OnShipDisposed(ObjectController obj)
        {
            obj.OnDisposing -= OnShipDisposed; // Well, kind of useless, but let's be safe anyway
        }

    }
}
