/*
 * Controls the cost panel for researching one item in one lab module. InitResearchCostPanel binds
 * the lab and item and subscribes to the lab controller's state changes. It then shows one of
 * three layouts: upgrading, researching, or costs with buttons. Research, instant research,
 * accelerate, cancel and bulk resource purchase are sent through RootView's comms. Starts and
 * stops are reported through static events that every instance raises.
 */
using UnityEngine;
using Game.Entity;
using Game.Controllers;
using Game.Controllers.Base;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Profile;
using Lib.Core.Utils;

using Lib.Engine;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers;
using Game.UIControllers.TBar.Components;

namespace Game.UIControllers.ResearchDialog.Components
{
	public class ResearchCostPanel : CostsPanel {
		public delegate void ResearchStarted();
		public delegate void ResearchStopped(bool canceled);
		
		/// <summary>
		/// Static, so a subscriber hears starts and stops from every panel instance.
		/// </summary>
		public static event ResearchStarted OnResearchStarted;
		public static event ResearchStopped OnResearchStopped;
		
		public UIButton mInstantResearch;
		public GameObject mUpgradingPanel;
		public UIButton mResearch;
		public GameObject mResearchingPanel;
		public GameObject mCostPanel;
		public GameObject mConstructButtons;
		public ContextPathComponent mConstructingLabPath;
		
		private bool mCanceled = false;
		private ModuleController mResearchController;
		private string mLabId;
		private string mResItemId;
		private bool mLabCurrentResearch = false;
		
		private string mPrevState = string.Empty;
		
        /// <summary>
        /// Everything stays hidden and both buttons disabled until a lab and item are bound.
        /// </summary>
        private void Awake()
        {
			
			if(mInstantResearch != null)
			{
		        mInstantResearch.enabled = false;
		        mInstantResearch.UpdateColor(false,true);
			}
			
			if(mResearch != null)
			{
		        mResearch.enabled = false;
		        mResearch.UpdateColor(false,true);
			}
			
			mResearchingPanel.SetActive(false);
			mCostPanel.SetActive(false);
			mConstructButtons.SetActive(false);
			mUpgradingPanel.SetActive(false);
        }

        private void OnLabStateChange()
        {
            // Any state change whose new tag is not "research" raises OnResearchStopped, even if
            // research was not running before. mCanceled tells listeners whether the cancel button
            // caused it.
            string curState = mResearchController.GetCurrentStateTag();
            mLabCurrentResearch = curState == "research";
            if (!mLabCurrentResearch && OnResearchStopped != null)
            {
                OnResearchStopped(mCanceled);
            }

            mPrevState = curState;


            UpdateCostPanelState();
        }

        protected override void RegisterControllerEvents()
        {
            // mRegistered lets DeregisterControllerEvent skip the unsubscribe on the first Init,
            // when no controller has been bound yet.
            mRegistered = true;
            mResearchController.OnContextMenuStateChange += OnLabStateChange;
            // The state is captured at subscription so the panel layout is right before any change
            // event arrives.
            mPrevState = mResearchController.GetCurrentStateTag();
            mLabCurrentResearch = (mPrevState == "research");
            if (mLabCurrentResearch)
            {
                mResearchingPanel.SetActive(true);
                mCostPanel.SetActive(false);
                mConstructButtons.SetActive(false);
            }
        }

        protected override void DeregisterControllerEvent()
        {
            if (mRegistered)
            {
                mResearchController.OnContextMenuStateChange -= OnLabStateChange;
            }
        }

		public void InitResearchCostPanel(ModuleController controller, string resItemId)
		{
            // Drops the previous lab's subscription before rebinding, so re-initializing for
            // another lab does not leave the old handler attached.
            DeregisterControllerEvent();

			mConstructingLabPath.Path = "/" + controller.FullContextStr;
			mResearchController = controller;
			mLabId = controller.Id;
			mResItemId = resItemId;
			RegisterControllerEvents();
			UpdateCostPanelState();
		}

        public void UpdateCostPanelState()
        {
            string curVisibleState =mPrevState;
            // An upgrade tag takes precedence, showing only the upgrading panel. Otherwise, active
            // research shows the researching panel, and anything else shows costs and buttons.
            if (curVisibleState != "upgrade")
            {
                mUpgradingPanel.SetActive(false);

                if (mLabCurrentResearch)
                {
                    mResearchingPanel.SetActive(true);
                    mCostPanel.SetActive(false);
                    mConstructButtons.SetActive(false);
                }
                else
                {
                    mResearchingPanel.SetActive(false);
                    mCostPanel.SetActive(true);
                    mConstructButtons.SetActive(true);
                    UpdateButtonsState();
                }
            }
            else
            {
                mResearchingPanel.SetActive(false);
                mCostPanel.SetActive(false);
                mConstructButtons.SetActive(false);
                mUpgradingPanel.SetActive(true);
            }
        }
		
		public void UpdateButtonsState()
		{
			// Both the lab id and the item id are required. When either is missing, both buttons
			// are disabled and greyed. The enabling branch does not call UpdateColor.
			if(string.IsNullOrEmpty(mLabId) || string.IsNullOrEmpty(mResItemId))
			{
				if(mInstantResearch != null)
				{
			        mInstantResearch.enabled = false;
			        mInstantResearch.UpdateColor(false,true);
				}
				if(mResearch != null)
				{
			        mResearch.enabled = false;
			        mResearch.UpdateColor(false,true);
				}
				
			}
			else
			{
				if(mInstantResearch != null)
				{
			        mInstantResearch.enabled = true;
		        }
				if(mResearch != null)
				{
			        mResearch.enabled = true;
				}
			}
		}
		
		public void OnResearchClicked(){
			// Reset before the request, so a later stop event is not reported as a cancellation.
			mCanceled = false;
			RootView.Inst.BaseComms.BuildVia(mLabId, mResItemId, false);
			if(OnResearchStarted != null){
				OnResearchStarted();
			}
		}
		
		public void OnResearchInstantClicked(){
			mCanceled = false;
			RootView.Inst.BaseComms.BuildVia(mLabId, mResItemId, true);	
			
			if(OnResearchStarted != null){
				OnResearchStarted();
			}
		}


		public void OnAccelCurResearchClicked()
		{
			mCanceled = false;
			OnAccelCurProcessClicked();
		}

        public void OnCancelCurResearchClicked()
		{
			// Set before cancelling, so the stop raised by the resulting state change reports a
			// cancellation.
			mCanceled = true;
			OnCancelCurProcessClicked();
		}

		public void OnAccelCurProcessClicked(){
			// Passes the lab's current state tag, so whatever process is running is accelerated.
			RootView.Inst.BaseComms.AccelProcess(mLabId, mResearchController.GetCurrentStateTag());
		}
		
		public void OnCancelCurProcessClicked(){
			RootView.Inst.OnCancelProcess (mResearchController, mResearchController.GetCurrentStateTag());
		}

		protected override bool SendPurchaseResourcesCommand(Controllers.BaseController baseControl)
		{
			// Requests the resources for this lab and item, and returns true after sending.
			baseControl.BaseComms.PurchaseResourcesForResearch (mLabId, mResItemId);
			return true;
		}

		protected override void BulkBuyResourcesCompleted()
		{
			// A completed bulk purchase is reported as a research start.
			mCanceled = false;
			if(OnResearchStarted != null){
				OnResearchStarted();
			}
		}
	}
}
