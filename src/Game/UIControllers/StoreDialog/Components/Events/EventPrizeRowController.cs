/*
 * Drives one row of the event prize list: Init binds the row to its group's first prize, and a
 * background click queues the choose-reward popup, which gets the same controller and group once
 * it has loaded.
 */
using Lib.Core.Process;
using Lib.Core.Utils;
using Game.Controllers.Base;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using UnityEngine;

namespace Game.UIControllers.StoreDialog.Components.Events
{
	/// <summary>
	/// Controls the rows for the event prize list.
	/// </summary>
	public class EventPrizeRowController : MonoBehaviour
	{		
		[SerializeField]
		private ContextPathComponent Path;
		
		private DestroyCargoEventController mController;
		private DestroyCargoEventController.PrizeGroup mPrizeGroup;
		
		public void Init(DestroyCargoEventController controller, DestroyCargoEventController.PrizeGroup group)
		{
			mController = controller;
			mPrizeGroup = group;

			// The group must hold at least one prize; only the first prize's id is shown in the
			// row.
			Path.Path = mPrizeGroup.Prizes[0].PrizeId;
		}
		
		public void OnClickBackground()
		{
			var call = Call<GameObject>.Make(OnChooseRewardDialogLoad);

			Singleton<UIManager>.Inst.QueueDialog("ChooseReward", "UIAssets/Prefabs/UI/Popups/EventChooseReward.prefab", call, global::Game.Entity.RootView.LAYER_PRIMARY_DIALOGS, 0);
		}

		private void OnChooseRewardDialogLoad(GameObject obj)
		{
			var popup = obj.GetComponent<EventChooseRewardPopup>();
			popup.Init(mController, mPrizeGroup);
		}
    }
}
