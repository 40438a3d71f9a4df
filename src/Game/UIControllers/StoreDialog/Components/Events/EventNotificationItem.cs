/*
 * Runs a HUD notification for the cargo event: it takes the event controller from RootView at Init
 * and dismisses itself once that controller is disposed or if there was none. Clicking it opens
 * the store dialog on the event tab while the event has started, and otherwise shows an OK popup
 * saying the event cannot be reached yet.
 */
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.PlayerFeed;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.UIControllers.StoreDialog.Components.Events
{
	public class EventNotificationItem : NotificationItem
	{
		private DestroyCargoEventController mController;
		
		public override void Init( HUDNotificationItem item, float dismissalTime, int currentIndex )
		{
			base.Init(item, dismissalTime, currentIndex);
			mController = Singleton<RootView>.Inst.EventController;
			RegisterForControllerEvents();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			ClearControllerEvents();
			mController = null;
		}

		private void RegisterForControllerEvents()
		{
			// Unsubscribing first keeps a repeated Init from adding the handler twice.
			ClearControllerEvents();
			
			if (mController != null)
			{
				mController.OnDisposed += OnControllerDisposed;
			}
		}

		private void ClearControllerEvents()
		{
			if (mController != null)
			{
				mController.OnDisposed -= OnControllerDisposed;
			}
		}
		
		protected override void Update()
		{
			base.Update();

			// mController is set only in Init and cleared in OnDestroy, so this dismisses items
			// created when RootView had no event controller.
			if (mController == null)
			{
				Dismiss();
			}
		}

		private void OnControllerDisposed()
		{
			Dismiss();
		}

		public override void OnBarClick()
		{
			base.OnBarClick();
			
			// If controller event is active then show the event notif.
			if (mController != null && mController.EventStarted)
			{
				// open the store dialog
				Singleton<RootView>.Inst.SpawnStoreDialog("event", string.Empty);
			}
			else // Show info dialog that says event is not yet accessible.
			{				
				var buttons = new GenericPopupDialogController.ButtonSetup[]
				{
					new GenericPopupDialogController.ButtonSetup
					{
						buttonType = GenericPopupDialogController.ButtonType.GenBlue
						, id = "ok"
						, label = "[/s.ok:U]"
					}
				};
				
				Singleton<RootView>.Inst.AddPopupDialog("locatemodulefail", "[/s.dialog_mr_title]",
				                                   "[/s.events_notif_earlyclick]", buttons, null, true,
				                                   false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
			}
		}
	}
}
