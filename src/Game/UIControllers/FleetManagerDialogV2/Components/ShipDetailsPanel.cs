/*
 * Drives the ship details panel of the fleet manager: it shows a paper-doll layout of the selected
 * ship and decides which of the refit, scrap and fleet buttons can be used. SetContext switches
 * the panel to a new ship, loads that ship's hull layout prefab asynchronously and subscribes to
 * its repair events. Update then waits a few frames before the doll's slots are filled.
 * UpdatePanel works out the button states from the ship's context, its fleet's state and whether
 * the ship factory is busy, and it is re-run on repairs, on factory state changes and on context
 * switches. The click handlers send refit, scrap, accelerate and cancel requests, or move the ship
 * into or out of its fleet.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Fleet;
using Game.Controllers.Managers;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.ShipFactory.Components;
using Game.UIControllers.TBar.Components;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.FleetManagerDialogV2.Components
{
    public class ShipDetailsPanel : DetailsPanel
    {
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(global::Game.UIControllers.FleetManagerDialog.Components.FleetDetailsPanel));

        public GameObject TriggerObject
        {
            get { return mTriggerObject; }
            set { mTriggerObject = value; }
        }

        /// <summary>
        /// Context path under which SetContext publishes the summed health of the shown ship, for
        /// the dialog's bindings to read.
        /// </summary>
        private const string FLEET_MANAGER_DIALOG = "dialog.fleetmanager.ship";

        public GameObject mButtonGroup;

        public GameObject mRefitBreadcrumb;

        public MultiStateButton mRefitButton;

        public MultiStateButton mScrapButton;

        public MultiStateButton mFleetButton;

        public GameObject mInfo;

        public Lib.Engine.Components.ContextPathComponent mFleetBind;

        public Lib.Engine.Components.ContextPathComponent mFleetButtonBind;

        public UIWidget mPaperDollContainer;

        public GameObject mEquipItemPrefab;

        public TabContent mTabContent;

        public Lib.Engine.Components.ContextPathComponent mRefitting;

        /// <summary>
        /// True whenever the ship factory's state tag is anything but "idle". Only
        /// UpdateShipFactoryState sets it.
        /// </summary>
        protected bool mShipFactoryBusy;

        /// <summary>
        /// Id that the factory reports under "constructingId" while in the "conship" state. It is
        /// null when the factory is idle or the value is missing, and other busy states leave it
        /// unchanged.
        /// </summary>
        protected string mCurrentBuildShipId;

        protected ModuleController mShipFactoryController;

        protected ModuleController mRepairYard;

        /// <summary>
        /// Id of the "EmptyHull" base object. A Fleet entry ending in this id is not looked up as a
        /// fleet, and the id is passed along when a ship is removed from its fleet.
        /// </summary>
        protected string mEmptyHullId;

        protected BaseShipController mBaseShipController;

        protected GameObject mCurrentPaperDoll;

        /// <summary>
        /// Slot group of the freshly instantiated paper doll, kept until OnHullInitComplete fills
        /// its slots.
        /// </summary>
        protected HullSlotGroup mLoadingGroup;

        /// <summary>
        /// Set once a doll prefab has been instantiated. While it is set, Update counts frames
        /// until the doll is initialised.
        /// </summary>
        protected bool mLoadingDoll;

        /// <summary>
        /// Number of frames waited since the doll was instantiated; the doll is initialised once
        /// this reaches 2.
        /// </summary>
        protected int mWaitCounter;

        /// <summary>
        /// Object that opened the panel. When the parent dialog is the hull selector, its Hull
        /// component is flagged on refit, scrap and fleet changes.
        /// </summary>
        protected GameObject mTriggerObject;

        /// <summary>
        /// Alpha given to the paper doll's layout image as soon as the doll is instantiated.
        /// </summary>
        public float mPaperDollLayoutImageAlpha = 0.45f;

        /// <summary>
        /// Caches the repair yard and the empty hull id, starts with the buttons disabled and the
        /// info hidden, then hooks the ship factory. The factory is hooked before the first
        /// UpdatePanel so that the busy flag is already known when the buttons are worked out.
        /// </summary>
        protected virtual void Awake()
        {
            mRepairYard = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard") as ModuleController;
            mEmptyHullId = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("EmptyHull").Id;
            mRefitButton.ButtonEnabled = false;
            if (mRefitBreadcrumb != null)
            {
                mRefitBreadcrumb.SetActive(false);
            }
            if (mScrapButton != null)
            {
                mScrapButton.ButtonEnabled = false;
            }
            mFleetButton.ButtonEnabled = false;
            mInfo.SetActive(false);
            RegisterShipFactory();
            UpdatePanel();

        }

        /// <summary>
        /// mDisposing is raised first so that any UpdatePanel triggered during teardown returns at
        /// once. The factory and base-object handlers are then removed so those controllers no
        /// longer call into a destroyed panel; removing OnNewBaseObject is harmless if it was never
        /// added.
        /// </summary>
        public override void OnDestroy()
        {
            mDisposing = true;
            mShipFactoryController.OnContextMenuStateChange -= OnShipFactoryStateChange;
            if (Singleton<RootView>.Inst.BaseControl != null)
            {
                Singleton<RootView>.Inst.BaseControl.OnNewBaseObject -= OnNewBaseObject;
            }
            base.OnDestroy();
        }

        /// <summary>
        /// Trace: OnHullLoaded resets the counter to 0, the next two frames raise it to 1 and then
        /// 2, and the third frame calls OnHullInitComplete. That call clears mLoadingDoll, which
        /// stops the counting.
        /// </summary>
        protected virtual void Update()
        {
            // potentially temporary terrible way to get controllers to be initialised before accessing them
            if (mLoadingDoll)
            {
                if (mWaitCounter == 2) // seems to be needed
                {
                    OnHullInitComplete();
                }
                else
                {
                    mWaitCounter++;
                }
            }
        }

        /// <summary>
        /// Acts only when the controller is a different object from the ship already shown;
        /// selecting the same ship again does nothing beyond the base call. If the new controller
        /// is not a BaseShipController, mBaseShipController becomes null and the panel is not
        /// refreshed here.
        /// </summary>
        public override void SetContext(global::Game.Controllers.Base.BaseObjectController controller)
        {
            base.SetContext(controller);
            // The dialog's health is shield plus armor: a ship with type.health 40 and
            // armor_health 60 publishes health 100 to the dialog context.
            int health = 0;
            if (mBaseShipController == null || mBaseShipController != controller)
            {
                // need to stop and start recieving updates based on a new ship
                if (mBaseShipController != null)
                {
                    // Unhooking the old ship keeps repairs of a ship that is no longer shown from
                    // refreshing this panel.
                    mBaseShipController.OnRepaired -= OnShipRepaired;
                }
                mBaseShipController = controller as global::Game.Controllers.Base.BaseShipController;
                if (mBaseShipController != null)
                {
                    LoadPaperDoll(mBaseShipController);
                    mBaseShipController.OnRepaired += OnShipRepaired;

                    // Health
                    int shieldHealth;
                    mBaseShipController.CurrentContext.TryGetValue("type.health", out shieldHealth);
                    health += shieldHealth;
                    int armorHealth;
                    mBaseShipController.CurrentContext.TryGetValue("armor_health", out armorHealth);
                    health += armorHealth;
                    Context root = Context.Root.Get(FLEET_MANAGER_DIALOG);
                    root["health"] = health;
                    // RegisterControllerEvents removes the handler before adding it, so the
                    // OnRepaired subscription made just above is not doubled.
                    if (!mRegistered)
                    {
                        RegisterControllerEvents();
                    }
                    UpdatePanel();
                }
            }
        }

        /// <summary>
        /// The previous doll is destroyed before the new load starts, so the old layout is gone
        /// before the new one arrives. The prefab path is built from the ship's type.type value;
        /// when that value is missing, no doll is loaded and the container stays empty.
        /// </summary>
        private void LoadPaperDoll(BaseShipController shipcont)
        {
            if (mCurrentPaperDoll != null)
            {
                NGUITools.Destroy(mCurrentPaperDoll);
                mCurrentPaperDoll = null;
            }
            string hullType;
            if (shipcont.CurrentContext.TryGetValue("type.type", out hullType))
            {
                Singleton<DataManager>.Inst.Load<BaseShipController>("UIAssets/Prefabs/HullLayouts/Flipped/" + hullType +  ".prefab", OnHullLoaded, shipcont);
            }
        }

        /// <summary>
        /// Instantiates the loaded prefab under the container and adjusts its depth relative to the
        /// container widget. If the prefab carries a HullSlotGroup, its layout image is dimmed and
        /// the group is marked as a paper doll. Slot filling is deferred: the two fields set at the
        /// end make Update call OnHullInitComplete a few frames later.
        /// </summary>
        protected virtual void OnHullLoaded(object obj, BaseShipController ship)
        {
            GameObject prefab = obj as GameObject;
            DebugUtils.Assert(obj != null);
            GameObject paperDoll = NGUITools.AddChild(mPaperDollContainer.gameObject, prefab);
            NGUITools.AdjustDepth(paperDoll, mPaperDollContainer.GetComponent<UIWidget>().depth);
            mCurrentPaperDoll = paperDoll;

            mLoadingGroup = mCurrentPaperDoll.GetComponent<HullSlotGroup>();

            if (mLoadingGroup != null)
            {
                mLoadingGroup.LayoutImage.alpha = mPaperDollLayoutImageAlpha;
                mLoadingGroup.PaperDoll = true;

            }
            mWaitCounter = 0;
            mLoadingDoll = true;

        }

        // only call this once all rendering and initialising is complete
        private void OnHullInitComplete()
        {
            // Clearing the flag first stops Update from calling this method again on later frames.
            mLoadingDoll = false;

            // should only be called once an instance is set
            if (mLoadingGroup != null)
            {
                // Fills the doll's slots from the panel's current ship, using the equip item
                // prefab for each item.
                mLoadingGroup.InitPaperDollSlots(mBaseShipController, mEquipItemPrefab);
            }


        }

        /// <summary>
        /// Subscribes only while the panel's ship is also the base panel's current controller.
        /// Removing the handler before adding it keeps exactly one OnShipRepaired subscription,
        /// however often this runs.
        /// </summary>
        protected override void RegisterControllerEvents()
        {
            if (mBaseShipController != null && mBaseShipController == mCurrentController)
            {
                mRegistered = true;
                mBaseShipController.OnRepaired -= OnShipRepaired;
                mBaseShipController.OnRepaired += OnShipRepaired;
                UpdatePanel();
            }
        }

        /// <summary>
        /// Clears the registered flag so that the next SetContext for a new ship registers again,
        /// and stops repair updates from this ship.
        /// </summary>
        protected override void DeregisterControllerEvent()
        {
            if (mBaseShipController != null)
            {
                mRegistered = false;
                mBaseShipController.OnRepaired -= OnShipRepaired;
            }
        }

        private void ReloadFleetId(bool inFleet)
        {
            mFleetBind.RefreshContext();
        }

        /// <summary>
        /// Works out the button states in priority order and returns at the first case that
        /// applies. With no ship or no context, all buttons are disabled. If the factory is
        /// building this ship, the buttons are swapped for the refitting display. A fleet that is
        /// in battle, destroyed, normal or repairing disables all buttons. Health below 1 leaves
        /// only the fleet button. Otherwise scrap and fleet are enabled, and refit is enabled
        /// unless the factory is busy and either the ship's mass is OK or the factory is repairing.
        /// </summary>
        protected virtual void UpdatePanel()
        {
            if (mDisposing)
            {
                return;
            }
            // Fetches the empty hull id again if it is still empty, because the fleet lookup below
            // is skipped without it.
            if (string.IsNullOrEmpty(mEmptyHullId))
            {
                mEmptyHullId = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("EmptyHull").Id;
            }

            string fleetId = string.Empty;
            string id = string.Empty;
            ProxyFleet fleet = null;
            if (mBaseShipController != null && mBaseShipController.CurrentContext != null)
            {
                // Needs mButtonGroup; without it, the panel falls through to the normal button
                // rules even while this ship is being built.
                if (mShipFactoryBusy && mCurrentBuildShipId == mBaseShipController.Id && mButtonGroup != null)
                {
                    mButtonGroup.SetActive(false);
                    // Points the refitting display at the ship factory's context, so its bindings
                    // read from the factory instead of from the ship.
                    mRefitting.Path = "/" + mShipFactoryController.FullContextStr;
                    mRefitting.gameObject.SetActive(true);
                    return;
                }
                else if (mButtonGroup != null && !mButtonGroup.activeSelf)
                {
                    mRefitting.gameObject.SetActive(false);
                    mButtonGroup.SetActive(true);
                }
                // The Fleet value is a dotted path whose last segment is looked up as the fleet's
                // base id; for example, "a.b.c" gives "c". An empty value skips every case below
                // and falls through to the diagnostic log.
                fleetId = mBaseShipController.CurrentContext.GetRawValue("Fleet") as string;
                if (!string.IsNullOrEmpty(fleetId))
                {
                    string[] str = fleetId.Split('.');
                    id = str[str.Length - 1];
                    // When the last segment equals the empty hull id, no fleet is looked up, so no
                    // fleet state can lock this ship's buttons.
                    if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(mEmptyHullId)
                        && id != mEmptyHullId)
                    {
                        fleet = Singleton<FleetManager>.Inst.GetFleetFromBaseId(id);
                        if (fleet != null)
                        {
                            string state = fleet.GetSimpleState();
                            // Any of these four fleet states locks the ship: all three buttons are
                            // disabled and the breadcrumb is hidden. Any other state falls through
                            // to the health check.
                            if (state == "battle"
                                || state == "destroyed"
                                || state == "normal"
                                || state == "repairing")
                            {
                                mScrapButton.ButtonEnabled = false;
                                mFleetButton.ButtonEnabled = false;
                                mRefitButton.ButtonEnabled = false;
                                if (mRefitBreadcrumb != null)
                                {
                                    mRefitBreadcrumb.SetActive(false);
                                }
                                return;
                            }
                        }
                    }
                    float health;
                    // A health value below 1, for example 0.5, leaves only the fleet button
                    // usable. When the value is missing, the ship falls through to the normal
                    // rules.
                    if (mBaseShipController.CurrentContext.TryGetValue("health", out health) && health < 1)
                    {

                        mScrapButton.ButtonEnabled = false;
                        mFleetButton.ButtonEnabled = true;
                        mRefitButton.ButtonEnabled = false;
                        if (mRefitBreadcrumb != null)
                        {
                            mRefitBreadcrumb.SetActive(false);
                        }
                        return;
                    }
                    mScrapButton.ButtonEnabled = true;
                    mFleetButton.ButtonEnabled = true;
                    // While the factory is busy with another ship, refit stays off if this ship's
                    // mass is OK or the factory is in its "repair" state. Otherwise refit is still
                    // allowed.
                    if (mShipFactoryBusy)
                    {
                        if (mBaseShipController.IsMassOk || mShipFactoryController.GetCurrentStateTag() == "repair")
                        {
                            mRefitButton.ButtonEnabled = false;
                            if (mRefitBreadcrumb != null)
                            {
                                mRefitBreadcrumb.SetActive(false);
                            }
                            return;
                        }
                    }
                    mRefitButton.ButtonEnabled = true;
                    if (mRefitBreadcrumb != null)
                    {
                        mRefitBreadcrumb.SetActive(true);
                    }
                    return;
                }
            }
            else
            {
                mScrapButton.ButtonEnabled = false;
                mFleetButton.ButtonEnabled = false;
                mRefitButton.ButtonEnabled = false;
                if (mRefitBreadcrumb != null)
                {
                    mRefitBreadcrumb.SetActive(false);
                }
                return;
            }
            // if this error is being output the button wont get set at any point! logging kept to investigate why this accurs
            log.Info("Hull.cs state not set issue with - BaseShipController:", mBaseShipController == null, " fleet:", string.IsNullOrEmpty(fleetId) ? "true" : fleetId, " Fleet Id:", string.IsNullOrEmpty(id) ? "true" : id,
                " EmptyHullId", string.IsNullOrEmpty(mEmptyHullId) ? "true" : mEmptyHullId, " proxyFleet:", fleet == null);
            // Reached only when the ship has a context but no Fleet value. In that case all
            // buttons end up disabled.
            mScrapButton.ButtonEnabled = false;
            mFleetButton.ButtonEnabled = false;
            mRefitButton.ButtonEnabled = false;
            if (mRefitBreadcrumb != null)
            {
                mRefitBreadcrumb.SetActive(false);
            }
        }

        /// <summary>
        /// Looks up the ship factory, subscribes to its state changes and reads its state once.
        /// This makes mShipFactoryBusy and mCurrentBuildShipId valid before the first UpdatePanel.
        /// </summary>
        private void RegisterShipFactory()
        {
            mShipFactoryController = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("ShipFactory") as global::Game.Controllers.Base.ModuleController;

            // The context data for this panel is across two contexts, listen for 
            // the ship factory coming on and off-line so we can swap out the binding
            mShipFactoryController.OnContextMenuStateChange += OnShipFactoryStateChange;
            UpdateShipFactoryState();
        }
        private void OnShipRepaired()
        {
            // Skips the refresh while the panel is inactive in the hierarchy.
            if (gameObject.activeInHierarchy)
            {
                UpdatePanel();
            }
        }
        // data is swithced across the contexts as we move on & off the module
        private void OnShipFactoryStateChange()
        {
            // Refreshes when the factory has gone idle, or when the factory was already busy
            // before this change and the ship's mass is not OK. Example: going from idle to busy
            // with mass not OK gives no refresh, while busy to busy with mass not OK does.
            bool shipFactoryBusyStateOld = mShipFactoryBusy;
            UpdateShipFactoryState();
            if (mShipFactoryBusy == false || (shipFactoryBusyStateOld && mBaseShipController != null && mBaseShipController.IsMassOk == false))
            {
                UpdatePanel();
            }
        }

        /// <summary>
        /// An "idle" tag clears the busy flag and the build id. Any other tag counts as busy, and
        /// "conship" also reads which ship is being constructed.
        /// </summary>
        private void UpdateShipFactoryState()
        {
            var shipFactoryState = mShipFactoryController.GetCurrentStateTag();
            // Check state, stop interacting with this hull if the factory is busy, we need to open the modules dialog

            if (shipFactoryState == "idle")
            {
                mShipFactoryBusy = false;
                mCurrentBuildShipId = null;
            }
            else
            {
                mShipFactoryBusy = true;
                if (shipFactoryState == "conship")
                {
                    var result = mShipFactoryController.CurrentContext.TryGetValue("constructingId", out mCurrentBuildShipId);
                    if (!result)
                    {
                        mCurrentBuildShipId = null;
                    }
                }


                // Refit is turned off at once when there is no ship, the mass is OK or the factory
                // is repairing, without waiting for UpdatePanel.
                if (mBaseShipController == null || mBaseShipController.IsMassOk || shipFactoryState == "repair")
                {
                    mRefitButton.ButtonEnabled = false;
                    if (mRefitBreadcrumb != null)
                    {
                        mRefitBreadcrumb.SetActive(false);
                    }
                }
            }
        }

        /// <summary>
        /// Works only from the base view. It disables refit, asks the ship to refit in the factory
        /// and waits for the base to announce a new object through OnNewBaseObject. It then flags
        /// the hull selector's hull as queued for refit, selects the fleet tab and disables the
        /// ship tab.
        /// </summary>
        public void OnRefitClick()
        {
            if (Singleton<RootView>.Inst.CurrentView is BaseView)
            {
                mRefitButton.ButtonEnabled = false;
                if (mRefitBreadcrumb != null)
                {
                    mRefitBreadcrumb.SetActive(false);
                }
                // Prime the base to spawn the factory and come up with the correct navigation for us
                Singleton<RootView>.Inst.BaseControl.OnNewBaseObject += OnNewBaseObject;

                // The base-object handler is hooked before RefitHull is called, so an
                // EditHullController announced in response to the request is not missed.
                mBaseShipController.RefitHull(Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("ShipFactory").Id, mBaseShipController.Id);

                // Huge hack - knowing about how the factory is navigated to is crazy here!
                
                if (mParentDialog is global::Game.UIControllers.HullSelector.HullSelectorController && mTriggerObject != null)
                {

                    // The GetComponent result is used without a check, so in the hull selector the
                    // trigger object must carry a Hull component.
                    global::Game.UIControllers.HullSelector.Components.Hull hull = mTriggerObject.GetComponent<global::Game.UIControllers.HullSelector.Components.Hull>();
                    hull.QuedForRefit = true;

                }
                // turn off the ability to choose other items while the factory is on
                if (mTabContent != null)
                {
                    // The tab group moves to the fleet tab before the ship tab is disabled, so the
                    // disabled tab is not left selected.
                    mTabContent.mTab.mTabGroupManager.SelectTabByString("fleet");
                    mTabContent.mTab.mTabGroupManager.EnableTab("ship", false);
                }
            }
        }
        /// <summary>
        /// Runs once per refit: the first EditHullController unhooks this handler, opens the ship
        /// factory for that controller and re-enables refit. Other new base objects are ignored and
        /// leave the handler hooked.
        /// </summary>
        private void OnNewBaseObject(global::Game.Controllers.Base.BaseObjectController obj)
        {
            if (obj is EditHullController)
            {
                Singleton<RootView>.Inst.BaseControl.OnNewBaseObject -= OnNewBaseObject;
                Singleton<RootView>.Inst.SpawnShipFactoryForEditController(obj as EditHullController, true);
                mRefitButton.ButtonEnabled = true;
                if (mRefitBreadcrumb != null)
                {
                    mRefitBreadcrumb.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Sends a recycle request for the base panel's current controller and flags the hull
        /// selector's hull as queued for scrap. The buttons are not changed here.
        /// </summary>
        public void OnScrapClick()
        {
            if (mCurrentController != null)
            {
                Singleton<RootView>.Inst.BaseComms.RecycleRequest(mCurrentController.Id);

                if (mParentDialog is global::Game.UIControllers.HullSelector.HullSelectorController && mTriggerObject != null)
                {
                    global::Game.UIControllers.HullSelector.Components.Hull hull = mTriggerObject.GetComponent<global::Game.UIControllers.HullSelector.Components.Hull>();
                    hull.QuedForScrap = true;
                }
            }
        }

        /// <summary>
        /// Toggles fleet membership and does nothing while the fleet button is disabled. For a ship
        /// in a fleet, it finds the fleet from the last segment of the Fleet path, finds the slot
        /// key holding this ship and removes the ship through the repair yard. For a ship not in a
        /// fleet, only the hull selector dialog is asked to add it; in any other parent dialog
        /// nothing happens.
        /// </summary>
        public void OnFleetClick()
        {
            if (mBaseShipController != null && mFleetButton.ButtonEnabled)
            {
                if (mBaseShipController.IsInFleet && mBaseShipController.CurrentContext != null)
                {
                    string fleetPath = mBaseShipController.CurrentContext.GetRawValue("Fleet") as string;
                    if (!string.IsNullOrEmpty(fleetPath))
                    {
                        string[] portions = fleetPath.Split('.');
                        BaseFleetController fleet = Singleton<RootView>.Inst.CurrentController.FindObj(portions[portions.Length - 1]) as BaseFleetController;
                        if (fleet != null)
                        {
                            var fleetShipsDict = fleet.getFleetShips();
                            // locate this ship in the fleet
                            foreach (KeyValuePair<int, global::Game.Controllers.Base.BaseShipController> kvPair in fleetShipsDict)
                            {
                                if (kvPair.Value.Id == mBaseShipController.Id)
                                {
                                    // The slot key is sent as a string together with the empty
                                    // hull id. Only the first matching slot is removed, because
                                    // the method returns right after.
                                    fleet.RemoveShipFromFleet(mRepairYard.Id, fleet.Id, kvPair.Key.ToString(), mEmptyHullId);
                                    mBaseShipController.SetInFleet(BaseShipController.NO_FLEET);

                                    // Leaving a fleet adds the hull id to the client settings; the
                                    // join branch below removes it again.
                                    Singleton<Lib.Engine.ClientSettings.ClientSettingsManager>.Inst.AddHull(mBaseShipController.Id);

                                    if (mParentDialog is global::Game.UIControllers.HullSelector.HullSelectorController && mTriggerObject != null)
                                    {
                                        global::Game.UIControllers.HullSelector.Components.Hull hull = mTriggerObject.GetComponent<global::Game.UIControllers.HullSelector.Components.Hull>();
                                        hull.mFleetID.SetActive(false);
                                        mFleetBind.gameObject.SetActive(false);
                                        mFleetButtonBind.RefreshContext();
                                    }

                                    return;
                                }
                            }
                        }
                    }
                }
                else if (mParentDialog is global::Game.UIControllers.HullSelector.HullSelectorController)
                {
                    Singleton<Lib.Engine.ClientSettings.ClientSettingsManager>.Inst.RemoveHull(mBaseShipController.Id);
                    (mParentDialog as global::Game.UIControllers.HullSelector.HullSelectorController).AddShipToFleet(mRepairYard.Id, mBaseShipController);
                }
            }
        }

        /// <summary>
        /// True only when there is a ship, that ship reports IsInFleet and its context exists.
        /// These are the same conditions under which OnFleetClick takes its removal branch.
        /// </summary>
        public bool CurrentShipInFleet()
        {
            if (mBaseShipController != null && mBaseShipController.IsInFleet
                && mBaseShipController.CurrentContext != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Both factory actions pass the factory's state tag read at click time, so they act on
        /// whatever process the factory is running then.
        /// </summary>
        public void OnRefitAccelClick()
        {
            Singleton<RootView>.Inst.BaseComms.AccelProcess(mShipFactoryController.Id, mShipFactoryController.GetCurrentStateTag());
        }

        public void OnCancelRefitClick()
        {
            Singleton<RootView>.Inst.OnCancelProcess(mShipFactoryController, mShipFactoryController.GetCurrentStateTag());
        }
    }
}
