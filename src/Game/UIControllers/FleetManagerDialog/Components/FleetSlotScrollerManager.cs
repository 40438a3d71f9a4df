/*
 * Orders, picks and fills the fleet slot groups in the fleet manager's scroller. Numeric fleet ids
 * are zero-padded for sorting, the default group is the one with the lowest fleet id, and groups
 * for repairing or deployed fleets are locked when activated. When the dialog opens on a hull
 * being edited, each group is told to skip that hull while filling.
 */
using Game.Controllers.Base;
using Game.Controllers.Meta;
using Game.UIControllers.TBar.Components;
using UnityEngine;

namespace Game.UIControllers.FleetManagerDialog.Components
{
	public class FleetSlotScrollerManager : SlotScrollerManager
	{
		private int mDefaultFleetIndex = -1;
		public FleetManagerController mDialogController;
		
		protected override string SetSlotSortingName( BaseObjectController controller)
		{
			int numb = 0;

			if( int.TryParse(controller.Id, out numb))
			{
				// Padding to nine digits makes string order match numeric order: id 42 becomes
				// 000000042 and sorts before 000000100. Non-numeric ids sort as they are.
				return numb.ToString("000000000");
			}else{
				return controller.Id;
			}
		}
		
		public override void SelectDefaultSlotGroup()
		{
			if(mSlotGroups != null && mSlotGroups.Count > 0 && !mSelectingDefaultGroup)
			{
				// Computed once and cached; later calls reuse this index.
				if(mDefaultFleetIndex == -1){
					int lowestFleetId = -1; // can never be a valid value
					int targetIndex = -1;
					for(int i = 0; i < mSlotGroups.Count; i++){
						int value = System.Convert.ToInt32(mSlotGroups[i].Controller.Id.ToString());
						// -1 means no id seen yet; for ids 7, 3, 12, lowestFleetId ends at 3 and
						// targetIndex at 1.
						if(lowestFleetId == -1){
							lowestFleetId = value;
							targetIndex = i;
						}else{
							if(value < lowestFleetId){
								lowestFleetId = value;
								targetIndex = i;
							}
						}
					}
					mDefaultFleetIndex = targetIndex;
				}
				// Set before centring, so calls made while the group is centring do nothing.
				mSelectingDefaultGroup = true;
				mGroupSelector.CenterOn(mSlotGroups[mDefaultFleetIndex].transform);
			}
		}
		
		protected override void ActivateSlotGroup ()
		{
			FleetSlotGroup slotGroup = mGroupSelector.centeredObject.GetComponent<FleetSlotGroup>();
			
			BaseFleetController controller = slotGroup.Controller as BaseFleetController;
			
			// A centred group whose controller is not a fleet is not activated.
			if(controller != null ){
				base.ActivateSlotGroup ();
				if(controller.GetState() == BaseFleetController.STATE_REPAIRING ||
                    controller.GetState() == BaseFleetController.STATE_DEPLOYED)
				{
					slotGroup.EnableInteraction(false);
				}
			}
		}

		public override void SetSlotsContent(GameObject itemPrefab, ItemScrollerManager manager)
		{
			if(string.IsNullOrEmpty(mDialogController.EditingHullIdOnOpen)){
				base.SetSlotsContent(itemPrefab, manager);
			}else{
				for (int i = 0; i < mSlotGroups.Count; i++) {
					(mSlotGroups[i] as FleetSlotGroup).EditingHullOnOpen = mDialogController.EditingHullIdOnOpen;
					mSlotGroups[i].SetSlotsContent(itemPrefab, manager);
				}
			}
		}
	}
}
