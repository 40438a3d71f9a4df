/*
 * One tab per fleet in the fleet manager, and the tab group that orders and wires them. Each
 * FleetManagerFleetTab binds to its fleet's proxy context, mirrors the proxy's simple state on its
 * button, and swaps its health bar and details for a join-battle button while the fleet is in
 * battle. When selected, it hands its controller to the single FleetDetails view that every tab
 * shares and sets a selected flag of 1 in the controller's context. FleetManagerTabGroup names
 * tabs from their context index for sorting, assigns each tab its id and content, and can refresh
 * all tabs and the shared slots together.
 */
using System.Text;
using Game.Controllers.Base;
using Game.Controllers.Fleet;
using Game.Controllers.Managers;
using Game.UIControllers.Common;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.FleetManagerDialog;
using Game.UIControllers.TBar.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.FleetManagerDialogV2.Components
{
    public class FleetManagerFleetTab : Common.Tab.Tab
    {
        public MultiStateButton mButton;

        // Context path component.
        public ContextPathComponent mPath;

        // Dispatch component
        public ContextBindDispatchComponent mBindUpdate;

        public GameObject mItemPrefab;

        public ContextPathComponent mRepairing;

        public GameObject mHealthBarObject;

        public SimpleButton mJoinButton;

        public GameObject mDetailInfo;

        private BaseFleetController mController;

        /// <summary>
        /// Proxy for this fleet from the FleetManager; its context path and simple state feed the
        /// tab.
        /// </summary>
        private ProxyFleet mProxyFleet;

        private bool mForceUpdate;

        private FleetDetails mFleetDetails;

        // needed to track changes in state
        private string mOldState = "normal";

        /// <summary>
        /// Button state names; UpdateState compares them as strings with the proxy's simple state.
        /// </summary>
        private enum STATES
        {
            normal,
            battle,
            destroyed,
            dockedanddestroyed,
            docked,
            repairing,
            empty
        }

        public BaseFleetController Controller
        {
            get
            {
                return mController;
            }
        }

        // Use this for initialization
        protected virtual void Start()
        {
            // Bind updates drive UpdateState; the join button starts hidden until the fleet enters
            // battle.
            mBindUpdate.OnBindUpdate += UpdateState;
            mJoinButton.gameObject.SetActive(false);
        }

        /// <summary>
        /// Must run before the tab is selected or destroyed, since SelectTab and OnDestroy use
        /// mController without a null check.
        /// </summary>
        public void SetContextPath(BaseFleetController s)
        {
            mProxyFleet = Singleton<FleetManager>.Inst.GetFleetFromBaseId(s.Id);
            mPath.Path = mProxyFleet.FullContextStr;
            mController = s;
            mController.CurrentContext[Tab.OBJECT_SELECTED_CONTEXT] = 0;
        }

        protected virtual void OnDestroy()
        {
            // Removes the selected flag so it does not remain in the controller's context after
            // the tab is gone.
            mController.CurrentContext.ClearData(Tab.OBJECT_SELECTED_CONTEXT);
            mBindUpdate.OnBindUpdate -= UpdateState;
        }

        #region Bind Updates

        /// <summary>
        /// Unknown states show "normal" on the button. Layout changes only on a state change:
        /// entering battle shows the join button and hides health and details, leaving battle
        /// reverses that, and entering repairing points mRepairing at the yard's repairfleet
        /// context. Because of the else-if order, going straight from battle to repairing restores
        /// the bars without setting that path.
        /// </summary>
        public void UpdateState(Context context)
        {
            // While mForceUpdate is set, one update is skipped and the flag cleared.
            if (mProxyFleet != null && !mForceUpdate)
            {
                string tabState = mProxyFleet.GetSimpleState();

                if (mButton.HasState(tabState))
                {
                    mButton.SetState(tabState);
                }
                else
                {
                    mButton.SetState(STATES.normal.ToString());
                }

                if (mOldState != tabState)
                {
                    if (tabState == STATES.battle.ToString())
                    {
                        mJoinButton.gameObject.SetActive(true);
                        mHealthBarObject.SetActive(false);
                        mDetailInfo.SetActive(false);
                    }
                    else if (mOldState == STATES.battle.ToString())
                    {
                        mJoinButton.gameObject.SetActive(false);
                        mHealthBarObject.SetActive(true);
                        mDetailInfo.SetActive(true);
                    }
                    else if (tabState == STATES.repairing.ToString())
                    {
                        mRepairing.Path = "/instances.base.RepairYard.repairfleet";
                    }
                }

                mOldState = tabState;

                // While this tab is selected, the shared FleetDetails refreshes its slot states a
                // few frames later rather than at once.
                if (mSelected.Selected && mTabContentScript != null)
                {
                    if (mFleetDetails == null)
                    {
                        mFleetDetails = mTabContent.GetComponent<FleetDetails>();
                    }
                    mFleetDetails.DelayedSlotUpdate = true;	
                }
            }
            else if (mForceUpdate)
            {
                mForceUpdate = false;
            }
        }

        #endregion

        #region tab behavior overrides

        /// <summary>
        /// Selecting sets the context flag to 1 and loads this fleet into the shared FleetDetails;
        /// deselecting only sets the flag back to 0.
        /// </summary>
        public override void SelectTab(bool selected)
        {
            mSelected.Selected = selected;

            if (selected)
            {
                mController.CurrentContext[Tab.OBJECT_SELECTED_CONTEXT] = 1;
                if (mTabContentScript == null)
                {
                    mTabContentScript = mTabContent.GetComponent<TabContent>();
                }
                if (mTabContentScript != null)
                {
                    if (mFleetDetails == null)
                    {
                        mFleetDetails = mTabContent.GetComponent<FleetDetails>();
                    }
                    mFleetDetails.SetFleet(mController);
                }
            }
            else
            {
                mController.CurrentContext[Tab.OBJECT_SELECTED_CONTEXT] = 0;
            }
        }

        #endregion

        #region Button events

        public void OnJoinBattle()
        {
            Singleton<FleetManager>.Inst.JoinCombat(mProxyFleet);
        }

        #endregion
    }

    public class FleetManagerTabGroup : TabGroupManager
    {
        public TabContent mFleetDetails;

        /// <summary>
        /// Names each tab by its context ".index" followed by "000", so index 2 gives "2000" and
        /// leaves room for names sorted in between; a missing index gives "0000". The button's
        /// script id gets the bare index.
        /// </summary>
        public override void SortTabs()
        {
            for (int i = 0; i < mTabs.Length; i++)
            {
                int pos;
                Context.Root.TryGetValue(mTabs[i].mContextPath.Path + ".index", out pos);

                StringBuilder str = StringUtil.EmptyStringBuilder;
                str.Append(pos);
                str.Append("000"); // extend the number for later insertion of corerctly sorted fleet slots
                mTabs[i].name = str.ToString();

                FleetManagerFleetTab fmft = mTabs[i] as FleetManagerFleetTab;
                if (fmft != null)
                {
                    if (fmft.mButton != null)
                    {
                        fmft.mButton.gameObject.SetScriptId(pos.ToString());
                    }
                }
            }
            // Asks the layout grid to reposition using the new names.
            mLayouGrid.repositionNow = true;
        }

        /// <summary>
        /// Expects a FleetManagerFleetTab and a BaseFleetController; every tab gets the same
        /// FleetDetails object as its content.
        /// </summary>
        protected override Common.Tab.Tab SetUpTab(Common.Tab.Tab tab, BaseObjectController controller)
        {
            FleetManagerFleetTab fmft = tab as FleetManagerFleetTab;
            fmft.SetContextPath(controller as BaseFleetController);
            tab.mTabId = controller.Id.ToString();
            fmft.mTabContent = mFleetDetails.gameObject;
            return tab;
        }

        /// <summary>
        /// Refreshes each tab, whose UpdateState ignores the context argument, then the shared slot
        /// states; every tab must be a FleetManagerFleetTab.
        /// </summary>
        public void Refesh()
        {
            for (int i = 0; i < mTabs.Length; i++)
            {
                (mTabs[i] as FleetManagerFleetTab).UpdateState(null);
            }
            (mFleetDetails as FleetDetails).UpdateSlotStates();
        }
    }
}
