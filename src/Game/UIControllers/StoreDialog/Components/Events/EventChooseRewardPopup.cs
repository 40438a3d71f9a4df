/*
 * Shows a popup where the player picks one prize from a prize group of the cargo event controller.
 * Init activates the layout whose slot count equals the group's prize count, binds each slot to
 * its prize id, fills the slot's prerequisite rows from the prize context and wires its claim
 * button. A claim click passes the group id and prize id to the controller's TryClaimPrize and
 * then closes the popup.
 */
using UnityEngine;
using System;
using System.Text;
using Lib.Core.Utils;
using Game.Entity;
using Game.Controllers.Base;
using Lib.Engine.GameData;
using Lib.Engine.Components;
using Lib.Core.Logging;
using Game.UIControllers.StoreDialog.Components;
using Lib.Engine.Entity.UI.UIManagement;

namespace Game.UIControllers.StoreDialog.Components.Events
{
	public sealed class EventChooseRewardPopup : DialogController
	{
		/// <summary>
		/// Alternative layouts, one per possible prize count; Init activates those that match the
		/// group and hides the rest, so if none matches nothing is shown.
		/// </summary>
		[SerializeField]
		private PrizeUISetup[] ComponentSetup;

		private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(EventChooseRewardPopup));
		
		
		private DestroyCargoEventController mController;
		private DestroyCargoEventController.PrizeGroup mPrizeGroup;
		
		
		[Serializable]
		public class PrizeComponents : Lib.Core.TaldevexObject
		{
			public ContextPathComponent ContextPath;
			public global::Game.UIControllers.Common.StatsList Stats;
			public UIEventTrigger ClaimButton;
			public global::Game.UIControllers.ShipFactory.Components.PrerequisiteItem[] PrereqItems;
		}
		
		[Serializable]
		public class PrizeUISetup
		{
			public GameObject RootObject;
			public PrizeComponents[] Items;
		}

		public void Init(DestroyCargoEventController controller, DestroyCargoEventController.PrizeGroup prizeGroup)
		{
			mController = controller;
			mPrizeGroup = prizeGroup;

			int numItems = mPrizeGroup.Prizes.Count;

			foreach(PrizeUISetup setup in ComponentSetup)
			{
				// A layout is used only when its slot count equals the prize count exactly, e.g. a
				// two-prize group activates a two-slot layout and hides a one-slot one.
				if(setup.Items.Length == numItems)
				{
					setup.RootObject.SetActive(true);
					for(int i = 0; i < numItems; i++)
					{		 
						DestroyCargoEventController.ContextAndPath prizeData = mPrizeGroup.Prizes[i];
						PrizeComponents itemSetup = setup.Items[i];
						
						LoadPrereqs(prizeData.ContextVal, itemSetup.PrereqItems);
						itemSetup.ContextPath.Path = prizeData.PrizeId;
						// prizeData is declared inside the loop, so each lambda captures its own
						// prize; the group id is read from the field when the click happens.
						itemSetup.ClaimButton.onClick.Add(new EventDelegate(() => {
							log.Info("Claim reward: ", prizeData.PrizeId);
							mController.TryClaimPrize(mPrizeGroup.GroupId, prizeData.PrizeId);
							Close();
						}));
					}
				}
				else
				{
					setup.RootObject.SetActive(false);
				}
			}
		}
		
		private void LoadPrereqs(Context prizeContext, global::Game.UIControllers.ShipFactory.Components.PrerequisiteItem[] preReqItems)
		{
			if(preReqItems == null || preReqItems.Length == 0 || prizeContext == null)
			{
				return;
			}

			string type;
			string dependsOn;
			
			// Rows are filled only when the prize context has a reward type and a non-empty
			// comma-separated dependsOn list; otherwise the rows keep their current state.
			if (prizeContext.TryGetValue("reward.type", out type) && prizeContext.TryGetValue("reward.completedItem.dependsOn", out dependsOn) && !string.IsNullOrEmpty(dependsOn))
			{
				string[] items = dependsOn.Split(new char[] {','}, System.StringSplitOptions.RemoveEmptyEntries);
				// Each slot takes the next entry ending with the reward type, and index then moves
				// past it: with type ship and list a.ship,b.module,c.ship, slot 0 gets a.ship,
				// slot 1 skips b.module and gets c.ship, and slot 2 runs past the end and is
				// hidden.
				for(int i = 0, index = 0; i < preReqItems.Length; i++, index++)
				{
					// Search for an entry that matches the context id.
					while(index < items.Length && !items[index].EndsWith(type))
					{
						index++;
					}
				
					var itemToFind = index < items.Length ? items[index] : null;
					// An entry is used only if it resolves to an existing Context; otherwise, or
					// past the end of the list, the slot is hidden. Shown slots get the entry path
					// with a leading slash.
					var contextItem = itemToFind != null ? Context.Root.Exists(itemToFind) as Context : null;
				
					// If something is wrong or out of bounds just skip the row.
					if (contextItem != null)
					{
						NGUITools.SetActive(preReqItems[i].gameObject, true);
						preReqItems[i].Init(StringUtil.EmptyStringBuilder.Append('/').Append(itemToFind).ToString(), string.Empty);
					}
					else
					{
						NGUITools.SetActive(preReqItems[i].gameObject, false);
					}
				}
			}
		}

		private string LoadStatistics(Context prizeContext)
		{
			var stats = string.Empty;
			
			// Load the stat row context.
			if (prizeContext.TryGetValue("stats", out stats) && !string.IsNullOrEmpty(stats))
			{
				return stats;
			}
			else if (prizeContext.TryGetValue("reward.completedItem.stats", out stats) && !string.IsNullOrEmpty(stats))
			{
				var statsRootContext = Context.Root.Get("dialog.stats." + stats);
				var sb = StringUtil.EmptyStringBuilder;
				var contextPath = new StringBuilder("row");
				string row;
				
				for (int i = 1; statsRootContext.TryGetValue(contextPath.Append(i).ToString(), out row) && !string.IsNullOrEmpty(row); i++)
				{
					sb.Append(row).Append('\n');
					contextPath.Length = 3; // Keep Row
				}
				
				string result = sb.ToString();
				
				prizeContext["stats"] = result;
				
				return result;
			}
			
			return string.Empty;
		}
	}
}
