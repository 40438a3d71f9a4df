/*
 * Builds the event tab of the store: on Start it finds the cargo event controller, adds one prize
 * row per prize group and subscribes to the controller's disposal, refund and storage events.
 * Converting leftover resources is a round trip: with no unclaimed prizes the click calls
 * TryClaimResources(0), a later OnRefundDataSent brings up a confirm dialog whose ok calls
 * TryClaimResources(1), and an OnStorageEvent brings up a warning whose yes calls
 * TryClaimResources(2). Only one such popup is tracked at a time, and a new one closes the old.
 * The event store music is toggled on Start and again on destroy.
 */
using System;
using System.Collections.Generic;

using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using Game.UIControllers.Common.Tab;
using Game.Entity;
using Game.Controllers.Base;

using UnityEngine;

namespace Game.UIControllers.StoreDialog.Components.Events
{
	public class EventTabContent : TabContent
	{
		[SerializeField]
		private GameObject SingleRewardRow;
		[SerializeField]
		private GameObject DoubleRewardRow;
		[SerializeField]
		private UITable ItemTable;
		
		private DestroyCargoEventController mController;
		
		private List<EventPrizeRowController> mPrizeRows;

		/// <summary>
		/// The confirm or warning popup that is currently open; cleared when it is answered,
		/// replaced, or the controller goes away.
		/// </summary>
		private GenericPopupDialogController mConvertResourcesPopup;
		
		private void RegisterForControllerEvents()
		{
			ClearControllerEvents();
			
			if (mController != null)
			{
				mController.OnDisposed += OnEventDestroyed;
				mController.OnRefundDataSent += LoadConfirmResourcesDialog;
				mController.OnStorageEvent += OnPotentialLostResources;
			}
		}

		private void ClearControllerEvents()
		{
			if (mController != null)
			{
				mController.OnDisposed -= OnEventDestroyed;
				mController.OnRefundDataSent -= LoadConfirmResourcesDialog;
				mController.OnStorageEvent -= OnPotentialLostResources;
			}
		}
		
		private void OnEventDestroyed()
		{
			// Drops the subscriptions and any open popup, so that no later answer reaches the
			// disposed controller.
			ClearControllerEvents();
			ClearConvertResourcePopup();
			
			mController = null;
		}
		
		private void OnDestroy()
		{
			Singleton<AudioStateMixer>.Inst.ToggleEventStoreMusic();
			ClearControllerEvents();
			ClearConvertResourcePopup();
		}
		
		private void ClearConvertResourcePopup()
		{
			if (mConvertResourcesPopup != null)
			{
				mConvertResourcesPopup.Close();
				mConvertResourcesPopup = null;
			}
		}
		
		private void Start()
		{
			// Paired with the same toggle in OnDestroy.
			Singleton<AudioStateMixer>.Inst.ToggleEventStoreMusic();
			ClearControllerEvents();
			mController = Singleton<RootView>.Inst.BaseControl.FindFirstObj<DestroyCargoEventController>();
			
			DebugUtils.Assert(mController != null, "Event controller missing");
			RegisterForControllerEvents();
			
			mController.RefreshActiveTiers();
			
			// New rows are adjusted to a depth above the table's current widgets.
			int depth = NGUITools.CalculateNextDepth(ItemTable.gameObject);
			
			mPrizeRows = new List<EventPrizeRowController>();
			
			List<DestroyCargoEventController.PrizeGroup> groups = mController.PrizeGroups;
			int numPrizeGroups = groups.Count;
			for(int i = 0; i < numPrizeGroups; i++)
			{
				DestroyCargoEventController.PrizeGroup group = groups[i];

				GameObject prefab = SingleRewardRow;
				if(group.Prizes.Count > 1)
				{
					prefab = DoubleRewardRow;
				}

				GameObject newRow = NGUITools.AddChild(ItemTable.gameObject, prefab);
				// Zero-padded names such as 000 and 001 keep child name order equal to group
				// order, e.g. 010 sorts after 009.
				newRow.name = i.ToString("000");
				EventPrizeRowController controller = newRow.GetComponent<EventPrizeRowController>();
				controller.Init(mController, group);
				NGUITools.AdjustDepth(newRow, depth);
				
				mPrizeRows.Add(controller);
			}
			
			ItemTable.repositionNow = true;
		}
		
		public void OnClickConvertResources()
		{
			if (mController == null)
			{
				return;
			}
			
			// action trigger check for unclaimed prizes
			if (mController.HasUnclaimedPrizes())
			{
				// While prizes remain unclaimed, a generic message box is shown instead of
				// starting the conversion.
				Singleton<RootView>.Inst.AddPopupDialog("cep", "/dialog.messagebox.cep", null, mController.FullContextStr, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
			}
			else
			{
				mController.TryClaimResources(0);
			}
		}

		private void LoadConfirmResourcesDialog(int remainingPoints)
		{
			var call = Call<GameObject>.Make(OnConfirmResourcesDialogLoad);
			
			Singleton<UIManager>.Inst.QueueDialog("ConvertResources", "UIAssets/Prefabs/UI/Popups/EventConfirmResources.prefab", call, RootView.LAYER_WARNING_DIALOGS, 0);
		}

		private void OnConfirmResourcesDialogLoad(GameObject obj)
		{
			ClearConvertResourcePopup();
			
			mConvertResourcesPopup = obj.GetComponent<GenericPopupDialogController>();
			
			// The dialog is queued and loads later, so the controller may already be gone; in that
			// case the loaded popup is closed at once.
			if (mController == null || mController.IsDisposed)
			{
				mConvertResourcesPopup.Close();
				mConvertResourcesPopup = null;
				return;
			}
			
			// Initialize generic messagebox
			mConvertResourcesPopup.Init( "[/s.events_dialog_refund]", "[/s.dialog_convertpoints_body]", Call<GameObject>.Make(OnConfirmResources), 2, mController.FullContextStr, false);
		
			// The buttons are named ok and cancel, and OnConfirmResources acts only on ok.
			mConvertResourcesPopup.AddButton( GenericPopupDialogController.ButtonType.GenBlue, "[/s.events_dialog_refund]", string.Empty, "ok");
			mConvertResourcesPopup.AddButton( GenericPopupDialogController.ButtonType.GenBlue, "[/s.contextbutton_cancel:U]", string.Empty, "cancel");			
		}

		private void OnConfirmResources(GameObject obj)
		{
			mConvertResourcesPopup = null;
			if (obj.name == "ok" && mController != null)
			{
				mController.TryClaimResources(1);
			}
		}
		
		private void OnPotentialLostResources()
		{
			ClearConvertResourcePopup();
			
			var call = Call<GameObject>.Make(OnPotentialLostResourcesLoaded);
			
			Singleton<UIManager>.Inst.QueueDialog("ConvertResourcesLostStorage", "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", call, RootView.LAYER_WARNING_DIALOGS, 0);
		}
		
		private void OnPotentialLostResourcesLoaded(GameObject obj)
		{
			ClearConvertResourcePopup();
			
			mConvertResourcesPopup = obj.GetComponent<GenericPopupDialogController>();
			
			if (mController == null || mController.IsDisposed)
			{
				mConvertResourcesPopup.Close();
				mConvertResourcesPopup = null;
				return;
			}
			
			mConvertResourcesPopup.Init( "/dialog.messagebox.nesevt",
				Call<GameObject>.Make(OnConfirmLostResources), mController.FullContextStr);
		}
		
		/// <summary>
		/// Only a button named yes, in any letter case, continues the conversion.
		/// </summary>
		private void OnConfirmLostResources(GameObject obj)
		{
			mConvertResourcesPopup = null;
			if (obj.name.Equals("yes", StringComparison.OrdinalIgnoreCase))
			{
				mController.TryClaimResources(2);
			}
		}
	}
}
