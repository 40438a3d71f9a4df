/*
 * Runs the relocation dialog: a friends tab and a random tab, plus free and instant relocate
 * buttons. Its state lives in the shared "/dialog.relocate" context, where the friend picker
 * writes target.id. UpdateContext enables the buttons from the two remaining-time values and
 * whether a target is needed and chosen. It runs on Init, on each show and on every tab switch.
 * Either relocate button stores the current tab as target.type and asks RootView to purchase the
 * relocation.
 */
using UnityEngine;
using Lib.Engine;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.UIControllers;
using Lib.Engine.Entity.UI.UIManagement;
using Game.UIControllers.Common.MultiStateButton;
using Game.Entity;
using Lib.Core.Utils;

namespace Game.UIControllers.Relocation{
	public class RelocationController : DialogController
	{
		private const string TARGET_FRIENDS = "friends";
		private const string TARGET_RANDOM = "random";
		private const string TARGET_NOT_DETERMINED = "-1";
		
		private const string CONTEXT_STR = "/dialog.relocate";
		/// <summary>
		/// The selected tab is shown with the button's "normal" state, and the other tab with
		/// "unselected".
		/// </summary>
		private const string TAB_STATE_SELECTED = "normal";
		private const string TAB_STATE_UNSELECTED = "unselected";
		
		public MultiStateButton mFriendTab;
		public MultiStateButton mRandomTab;
		
		public UILabel mMessageFriend;
		public UILabel mMessageRandom;
		
		public MultiStateButton mBtnRelocateFree;
		public MultiStateButton mBtnRelocateInst;
		public MultiStateButton mBtnFriendSelector;
		
		public UILabel mFreeButtonTimer;
		public UILabel mInstButtonTimer;
		
		private string mCurrentTab = TARGET_FRIENDS;
		private Context mContext;
		
		/// <summary>
		/// Holds "-1" while no friend is chosen. It is refreshed from target.id on each
		/// UpdateContext.
		/// </summary>
		private string mTargetPlayerId = TARGET_NOT_DETERMINED;
		
		public GameObject mAvatar;
		
		void Start(){
		
		}
		
		void Update(){
		
		}
		
		public void OnFriendTabSelect(){
			if(mCurrentTab == TARGET_FRIENDS){ return;}
			mCurrentTab = TARGET_FRIENDS;
			
			SetTabState();
		}
		
		public void OnRandomTabSelect(){
			if(mCurrentTab == TARGET_RANDOM){ return;}
			mCurrentTab = TARGET_RANDOM;
			
			SetTabState();
		}
		
		public void Init(){
			mContext = Context.Root.Get(CONTEXT_STR);
			// The target is reset before the first UpdateContext, so a fresh dialog opens on the
			// friends tab with both relocate buttons disabled.
			mContext["target.id"] = TARGET_NOT_DETERMINED;
			mContext["target.name"] = "Select Friend";
			mContext["target.location"] = string.Empty;
			mContext["target.level"] = string.Empty;
			
			UpdateContext();
			mCurrentTab = TARGET_FRIENDS;
			SetTabState();
		}
		
		protected override void OnShow()
		{
			// Re-reads the context on show so a friend chosen in the picker enables the buttons
			// when this dialog reappears.
			UpdateContext();
			base.OnShow();
		}
		
		public void UpdateContext()
		{
			int freeTime = -1, instTime = -1;
			mContext.TryGetValue("freeTimeRemaining.rem", out freeTime);
			mContext.TryGetValue("instTimeRemaining.rem", out instTime);
			
			mContext.TryGetValue("target.id", out mTargetPlayerId);
			
			// The random tab never needs a target. The friends tab needs target.id to be something
			// other than "-1".
			bool targetEnabler = mCurrentTab != TARGET_FRIENDS || mTargetPlayerId != TARGET_NOT_DETERMINED;
			
			// Only one relocate button can be enabled. With freeTime 0, the free button follows
			// the target check and instant is off. With freeTime non-zero and instTime 0, instant
			// follows the target check. Otherwise both are off.
			if(freeTime == 0){
				mBtnRelocateFree.ButtonEnabled = targetEnabler;
				mBtnRelocateInst.ButtonEnabled = false;
			}else{
				mBtnRelocateFree.ButtonEnabled = false;
				if (instTime == 0)
				{
					mBtnRelocateInst.ButtonEnabled = true && targetEnabler;
				}
				else
				{
					mBtnRelocateInst.ButtonEnabled = false;
				}
			}
		}
		
		
		
		
		private void SetTabState(){
			mMessageFriend.gameObject.SetActive(mCurrentTab == TARGET_FRIENDS ? true : false);
			mMessageRandom.gameObject.SetActive(mCurrentTab == TARGET_RANDOM ? true : false);
			
			if(mCurrentTab == TARGET_FRIENDS){
				mFriendTab.SetState(TAB_STATE_SELECTED);
				mRandomTab.SetState(TAB_STATE_UNSELECTED);
			}else{
				mFriendTab.SetState(TAB_STATE_UNSELECTED);
				mRandomTab.SetState(TAB_STATE_SELECTED);
			}
			
			// Switching tabs changes the target check, so the buttons are recomputed before the
			// friend-picker button is shown or hidden.
			UpdateContext();
			mBtnFriendSelector.gameObject.SetActive(mCurrentTab == TARGET_FRIENDS);
		}
		
		public void OnFriendSelectorClick(){
			RootView.Inst.SpawnRelocFriendSelector();
		}

		public void OnRelocateFreeClick()
        {
			// Stores "friends" or "random" as target.type before the purchase request. The free
			// and instant handlers do the same thing.
			mContext["target.type"] = mCurrentTab;

            RootView.Inst.PurchaseRelocate();
			
		}
		
		public void OnRelocateInstClick(){
			mContext["target.type"] = mCurrentTab;
			
            RootView.Inst.PurchaseRelocate();
		}
		
		public void OnTargetPlayerButtonClick()
		{
			
		}
		
		
		protected override void OnDestroy()
		{
			if(this.gameObject != null){
				// The controller destroys its own GameObject before the base teardown.
				NGUITools.Destroy(this.gameObject);
			}
			
			base.OnDestroy();
		}
	}
}
