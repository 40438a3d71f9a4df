/*
 * Represents one research lab as a slot group. It follows its lab controller's state changes. When
 * the lab is already researching, SetSlotsContent puts the researching item into the first slot
 * and locks the slots. When research ends for an inactive group, the item is handed back through
 * the slot-group manager. While research runs, the mReseaching flag keeps every slot disabled.
 */
using UnityEngine;
using Lib.Core.Utils;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Profile;

using Lib.Engine;
using Lib.Engine.Components;
using Lib.Engine.GameData;

namespace Game.UIControllers.ResearchDialog.Components
{
	public class ResearchLab : TBar.Components.SlotGroup {
		public string mLab = null;
		
		/// <summary>
		/// Only set through SlotGroupManager. CancelResearching(false) uses it to return the item.
		/// </summary>
		private ResearchSlotGroupManager mSlotGroupManager;
		private ResearchItem mResearchingItem;
		private Controllers.Base.ModuleController mResearchController;
		
		private bool mReseaching;
		
		private string mPrevState = string.Empty;
		
		public ResearchSlotGroupManager SlotGroupManager{
			set{ mSlotGroupManager = value; }			
		}


        protected override void OnControllerSet()
        {
			mResearchController = (Controllers.Base.ModuleController)Controller;
            RegisterControllerEvents();
        }

        protected override void OnDestroy()
        {
            // mResearchController is only assigned in OnControllerSet, so that must have run
            // before this object is destroyed.
            mResearchController.OnContextMenuStateChange -= OnLabStateChange;
            base.OnDestroy();
        }

        private void OnLabStateChange()
        {
            // For an inactive group, a change from research to any other state ends research as
            // not cancelled, which returns the item. For the active group, leaving an upgrade
            // re-enables the slots.
            if (!mActiveGroup)
            {
                string nextState = mResearchController.GetCurrentStateTag();
                if (nextState != "research" && mPrevState == "research")
                {
                    CancelResearching(false);
                }
                mPrevState = nextState;
            }
            else
            {
                if(mPrevState == "upgrade")
                {
                    EnableSlots(true);
                }

                mPrevState = mResearchController.GetCurrentStateTag();
            }
           
        }

        private void RegisterControllerEvents()
        {
            mResearchController.OnContextMenuStateChange += OnLabStateChange;
            mPrevState = mResearchController.GetCurrentStateTag();
        }

		public override void SetSlotsContent ( GameObject itemPrefab, ItemScrollerManager manager )  
		{
			if(((Controllers.Base.ModuleController)Controller).GetCurrentStateTag() == "research")
			{
				
				// The first two characters of the raw "researching" value are dropped to form the
				// item's context path, so the value must be at least two characters long.
				string researching = (string)Controller.CurrentContext.GetRawValue("researching");
				
				// The researching item always occupies slot 0, which CancelResearching also hands
				// back.
				TBar.Components.ItemSlot slot = mSlots[0];
				if(slot != null)
				{
	            	GameObject itemObj = NGUITools.AddChild(slot.gameObject, itemPrefab);
					ResearchItem item = itemObj.GetComponent<ResearchItem>();
					if(item != null)
					{
						item.Init(researching.Substring(2), manager, slot);
		                NGUITools.AdjustDepth(itemObj, NGUITools.CalculateNextDepth(this.gameObject));
						slot.Occupied = item;
						item.SetResearching(true);
						mResearchingItem = item;
					}
				}
				
				mReseaching = true;
				EnableSlots(false);
			}
		}
		
		public void StartResearching(ResearchItem it){
			mResearchingItem = it;
			mResearchingItem.SetResearching(true);
			mReseaching = true;
			EnableSlots(false);
		}
		
		public void CancelResearching(bool canceled)
		{
			if(mResearchingItem == null)
			{
				return;
			}

			mResearchingItem.SetEnabled(true);

			// The flag must be cleared before EnableSlots(true). Otherwise the researching
			// override would keep every slot disabled.
			mReseaching = false;
			EnableSlots(true);

			if(!canceled)
            {
                // A local copy is kept because mResearchingItem is nulled before the hand-back
                // call.
                ResearchItem it = mResearchingItem;

                mResearchingItem.Manager.UpdateItemListStates(mResearchingItem);

				//This item should get its home back.
				mResearchingItem = null;

				mSlotGroupManager.OnItemPickedUpFromSlot((TBar.Components.Item)it, mSlots[0], true);
			}
		}

		public override void EnableSlots(bool enable)
		{
			// A request to enable while research runs disables the slots anyway. Alpha still
			// follows the requested value, though: for example, enable true during research gives
			// disabled slots at the active alpha.
			bool actualEnable = enable;
			if(enable && mReseaching)
			{
				actualEnable = false;
			}
			for(int i = 0; i < mSlots.Length; i++)
			{
				mSlots[i].EnableSlot(actualEnable);
			}
			
			// Without a UIWidget only the slots change. Disabled alpha applies only to a group
			// that is not active.
			if(mWidget == null)
			{
				mWidget = GetComponent<UIWidget>();
				if(mWidget == null)
				{
					return;
				}
			}
			
			if(enable)
			{
				mWidget.alpha = mActiveAlpha;
			}
			else if(!mActiveGroup)
			{
				mWidget.alpha = mDisabledAlpha;
			}
		}
	}
}
