/*
 * Status section of the fleet details view: picks one of three panels (damaged, deployed, ready)
 * from the fleet's state and enables the launch, recall and repair buttons to match. It listens to
 * two sources: the current fleet controller's state, mass, launch and equip events, and the base's
 * RepairYard events, which track whether a fleet repair is running and drive the repair overlay.
 * Launch, repair and recall clicks are passed to the FleetDetails view, while speeding up or
 * cancelling a repair goes straight to the base comms for the yard's repairfleet process.
 */
using Game.Controllers.Base;
using Game.Controllers.Interfaces;
using Game.Entity;
using Game.Controllers;
using Game.Controllers.Managers;
using Game.Controllers.Meta;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.TBar.Components;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.FleetManagerDialogV2.Components
{
    public class FleetDetailsPanelV2 : CostsPanel
    {
        public GameObject mDamagedPanel;
        public GameObject mDeployedPanel;
        public GameObject mReadyPanel;

        public GameObject mHeading;

        public TabContent mTabContent;

        public GameObject mRepairOverlay;

        public MultiStateButton mLaunchButton;
        public MultiStateButton mRecallButton;

        /// <summary>
        /// The FleetDetails view that launch, repair, recall and resource purchases are sent
        /// through.
        /// </summary>
        public FleetDetails mFleetController;

        /// <summary>
        /// Damaged, deployed and ready panels in that order; ShowPanel loops over mNumPanels
        /// entries.
        /// </summary>
        private GameObject[] mPanels;
        private int mNumPanels = 3;

        /// <summary>
        /// Collected from the damaged panel, inactive children included, and all disabled while a
        /// repair is running.
        /// </summary>
        protected MultiStateButton[] mRepairButtons;

        /// <summary>
        /// True while the repair yard has a fleet repair under way; drives the overlay and the
        /// repair buttons.
        /// </summary>
        protected bool mCurrentRepair;
        protected ModuleController mRepairYardController;

        private bool mInitialised;

        private void Awake()
        {
            Init();
        }

        /// <summary>
        /// Runs once; ShowPanel also calls it when it is reached before Awake.
        /// </summary>
        private void Init()
        {
            if (!mInitialised)
            {
                mPanels = new GameObject[mNumPanels];
                mPanels[0] = mDamagedPanel;
                mPanels[1] = mDeployedPanel;
                mPanels[2] = mReadyPanel;
                mRepairButtons = mDamagedPanel.GetComponentsInChildren<MultiStateButton>(true);
                RegisterRepairYard();
                mInitialised = true;
            }
        }

        /// <summary>
        /// A non-empty "repairs" value means a repair is already running; if the key is missing the
        /// flag stays false.
        /// </summary>
        protected virtual void RegisterRepairYard()
        {
            mRepairYardController = Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard") as ModuleController;
            mRepairYardController.OnBaseProperty += OnRepairYardProperty;
            mRepairYardController.OnActivityStart += OnRepairYardActivityStart;
            string repairs;
            if (mRepairYardController.CurrentContext.TryGetValue("repairs", out repairs))
            {
                mCurrentRepair = !string.IsNullOrEmpty(repairs);
            }

            if (mCurrentRepair)
            {
                mRepairOverlay.SetActive(true);
            }
        }

        /// <summary>
        /// Only a "repairfleet" activity sets the flag, but every activity start redraws the panel.
        /// </summary>
        public virtual void OnRepairYardActivityStart(string name)
        {
            if (name == "repairfleet")
            {
                mCurrentRepair = true;
            }
            UpdatePanel();
        }

        /// <summary>
        /// A repair ends when "repairing" becomes "None"; any other value leaves the flag and does
        /// not redraw.
        /// </summary>
        protected virtual void OnRepairYardProperty(string name, object value)
        {
            if (name == "repairing")
            {
                string res = value.ToString();
                if (res == "None")
                {
                    mCurrentRepair = false;
                    // Update panel.
                    UpdatePanel();
                }
            }
        }

        /// <summary>
        /// Detaches from the fleet and the repair yard; the mDisposing flag stops any later
        /// UpdatePanel.
        /// </summary>
        public override void OnDestroy()
        {
            mDisposing = true;
            DeregisterControllerEvent();
            mRepairYardController.OnBaseProperty -= OnRepairYardProperty;
            mRepairYardController.OnActivityStart -= OnRepairYardActivityStart;
        }

        /// <summary>
        /// Redraws at once from the new path.
        /// </summary>
        public override void SetContext(string context)
        {
            mContextPath.Path = context;
            UpdatePanel();
        }

        // events

        protected override void RegisterControllerEvents()
        {
            // Casts the current controller to BaseFleetController to reach OnEquip.
            mCurrentController.OnBaseProperty += OnBaseProperty;
            ((BaseFleetController)mCurrentController).OnEquip += OnFleetChanged;
        }

        /// <summary>
        /// Skips unsubscribing when no controller has been set.
        /// </summary>
        protected override void DeregisterControllerEvent()
        {
            if (mCurrentController != null)
            {
                mCurrentController.OnBaseProperty -= OnBaseProperty;
                ((BaseFleetController)mCurrentController).OnEquip -= OnFleetChanged;
            }
        }

        private void OnFleetChanged(EquipedComponent comp)
        {
            UpdatePanel();
        }

        /// <summary>
        /// Only these three properties change which panel or button state is shown.
        /// </summary>
        private void OnBaseProperty(string name, object value)
        {
            if (name == "state" || name == "mass" || name == "launch")
            {
                UpdatePanel();
            }
        }

        /// <summary>
        /// Returns without drawing when disposing, when no controller is set, or when it is not a
        /// fleet with a context.
        /// </summary>
        protected virtual void UpdatePanel()
        {
            if (mDisposing || mCurrentController == null)
            {
                return;
            }

            BaseFleetController fleet = mCurrentController as BaseFleetController;
            if (fleet != null && fleet.CurrentContext != null)
            {
                if (mHeading != null)
                {
                    mHeading.SetActive(true);
                }

                //set repair overlay on
                if (mRepairOverlay != null)
                {
                    if (mCurrentRepair)
                    {
                        NGUITools.SetActive(mRepairOverlay, true);
                    }
                    else
                    {
                        NGUITools.SetActive(mRepairOverlay, false);
                    }
                }

                float mass;
                fleet.CurrentContext.TryGetValue("mass", out mass);
                // Checked before the state: mass 0, including a missing "mass" key, hides every
                // panel whatever the state.
                if (mass == 0)
                {
                    ShowPanel(null);
                    return;
                }
                var state = fleet.GetState();
                if (state == BaseFleetController.STATE_READY)
                {
                    ShowPanel(mReadyPanel);
                    // Launch is enabled only when the fleet manager allows this fleet to launch.
                    if (Singleton<FleetManager>.Inst.CanLaunchFleet(fleet.Id))
                    {
                        EnableButton(mLaunchButton, true);
                    }
                    else
                    {
                        EnableButton(mLaunchButton, false);
                    }
                }
                else if (state == BaseFleetController.STATE_DAMAGED || state == BaseFleetController.STATE_REPAIRING)
                {
                    ShowPanel(mDamagedPanel);
                    for (int i = 0; i < mRepairButtons.Length; i++)
                    {
                        // Repair buttons are disabled while the yard is already repairing.
                        EnableButton(mRepairButtons[i], !mCurrentRepair);
                    }

                    int launch;
                    // With launch set to 1 the ready panel is shown next to the damaged one, so
                    // the damaged fleet can still be launched.
                    if (fleet.CurrentContext.TryGetValue("launch", out launch) && launch == 1)
                    {
                        if (mReadyPanel != null)
                        {
                            mReadyPanel.SetActive(true);    
                        }
                        if (Singleton<FleetManager>.Inst.CanLaunchFleet(fleet.Id))
                        {
                            EnableButton(mLaunchButton, true);
                        }
                        else
                        {
                            EnableButton(mLaunchButton, false);
                        }
                    }
                }
                else if (state == BaseFleetController.STATE_DEPLOYED)
                {
                    ShowPanel(mDeployedPanel);

                    string deployedFleetId = fleet.Id;
                    // Recall is enabled when there is no meta fleet, otherwise only when the meta
                    // fleet is available for interaction.
                    MetaFleetController metaFleet = Singleton<FleetManager>.Inst.GetFleetFromBaseId(deployedFleetId).MetaFleet;
                    if (metaFleet != null)
                    {
                        if (metaFleet.IsAvailableForInteraction())
                        {
                            EnableButton(mRecallButton, true);
                        }
                        else
                        {
                            EnableButton(mRecallButton, false);
                        }
                    }
                    else
                    {
                        EnableButton(mRecallButton, true);
                    }
                }
                else
                {
                    // Any other state hides every panel, and the overlay is set again from
                    // mCurrentRepair before returning.
                    ShowPanel(null);

                    //add repair overlay
                    if (mRepairOverlay != null)
                    {
                        UnityEngine.Debug.Log("repairoverlay: " + mCurrentRepair);
                        if (mCurrentRepair)
                        {
                            NGUITools.SetActive(mRepairOverlay, true);
                        }
                        else
                        {
                            NGUITools.SetActive(mRepairOverlay, false);
                        }
                    }
                    return;
                }
            }
        }

        protected virtual void EnableButton(MultiStateButton button, bool value)
        {
            button.ButtonEnabled = value;
        }

        /// <summary>
        /// null hides all panels; otherwise only the panel equal to visiblePanel is active, and
        /// null entries are skipped.
        /// </summary>
        protected virtual void ShowPanel(GameObject visiblePanel)
        {
            if (!mInitialised)
            {
                Init();
            }

            for (int i = 0; i < mNumPanels; i++)
            {
                if (mPanels[i] != null)
                {
                    if (visiblePanel == null)
                    {
                        mPanels[i].SetActive(false);
                    }
                    else
                    {
                        mPanels[i].SetActive(mPanels[i] == visiblePanel);
                    }
                }
            }
        }

        #region button click handlers

        /// <summary>
        /// The parent dialog closes right after the launch is sent.
        /// </summary>
        public void OnLaunchClick()
        {
            mFleetController.LaunchFleet();
            mParentDialog.Close();
        }

        /// <summary>
        /// 0 requests a normal repair; OnRepairInstantClick sends 1.
        /// </summary>
        public void OnRepairClick()
        {
            mFleetController.RepairFleet(0);
        }

        public void OnRepairInstantClick()
        {
            mFleetController.RepairFleet(1);
        }

        public void OnRecallClick()
        {
            mFleetController.RecallFleet();
        }

        /// <summary>
        /// This and OnCancelRepairClick act on the repair yard's "repairfleet" process, not on a
        /// particular fleet.
        /// </summary>
        public void OnInstantCompleteRepairClick()
        {
            Singleton<RootView>.Inst.BaseComms.AccelProcess(Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard").Id, "repairfleet");
        }

        public void OnCancelRepairClick()
        {
            Singleton<RootView>.Inst.BaseComms.CancelProcess(Singleton<RootView>.Inst.BaseControl.GetMainBaseObject("RepairYard").Id, "repairfleet");
        }

        #endregion

        /// <summary>
        /// Routes the inherited resource purchase to FleetDetails and always reports it as sent.
        /// </summary>
        protected override bool SendPurchaseResourcesCommand(BaseController baseControl)
        {
            mFleetController.BuyResourcesForRepair(baseControl);
            return true;
        }
    }
}
