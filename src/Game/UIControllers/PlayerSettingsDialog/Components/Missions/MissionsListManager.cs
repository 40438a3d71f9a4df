/*
 * Keeps the missions accordion in step with a set of mission context paths, and keys each tab by
 * the last dot-separated segment of its path. InitListFromData adds every path. ReloadList removes
 * tabs whose key is missing from the new paths and adds the ones not yet present. Alliance
 * missions, found through the path's type context, use their own tab prefab. After either call,
 * SortList gives each tab a name built from its state, type, display order and mission id, picks a
 * default tab if one is needed, and repositions the table.
 */
using Game.UIControllers.Common.AccordionList;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using System;
using System.Text;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Missions
{
	public class MissionsListManager : AccordionListManager
	{
		/// <summary>
		/// Group digits that lead each sort name: completed script, combat and other missions come
		/// first, then visible or read script, combat and other missions.
		/// </summary>
		private static int SCRIPT_COMPLETE_ORDER_INDEX = 0;
		private static int COMBAT_COMPLETE_ORDER_INDEX = 1;
		private static int COMPLETE_ORDER_INDEX = 2;
		private static int SCRIPT_ORDER_INDEX = 3;
		private static int COMBAT_ORDER_INDEX = 4;
		private static int BASEFLEET_ORDER_INDEX = 5;

		private static readonly string MISSION_TYPE_DEFAULT = "default";
		private static readonly string MISSION_TYPE_ALLIANCE = "alliance";

		[SerializeField]
		private GameObject mAllianceTabPrefab = null;

		[SerializeField] private TableRepositionComponent mTableReposition = null;

		// -- Method --
		public override void SortList()
		{
			int orderIndex = 0;
			int ind = 0;

			string[] itemNames = new string[mListItems.Count];

			foreach (KeyValuePair<string, AccordionListItem> item in mListItems)
			{
				Context context = Context.Root.Get(item.Value.mContextPath.Path);
				if (context != null)
				{
					string type;
					context.TryGetValue("type.category", out type);

					string missionState;
					context.TryGetValue("state", out missionState);

					int displayOrder;
					context.TryGetValue("type.displayorder", out displayOrder);

					string missionId;
					context.TryGetValue("type.missionId", out missionId);

					StringBuilder sb = StringUtil.EmptyStringBuilder;

					if (missionState == RewardMissionState.COMPLETE)
					{
						if (type == RewardMission.RewardMissionType.COMBAT)
						{
							orderIndex = COMBAT_COMPLETE_ORDER_INDEX;
						}
						else if (type == RewardMission.RewardMissionType.SCRIPT)
						{
							orderIndex = SCRIPT_COMPLETE_ORDER_INDEX;
						}
						else
						{
							orderIndex = COMPLETE_ORDER_INDEX;
						}
					}
					else if (missionState == RewardMissionState.VISIBLE|| missionState == RewardMissionState.READ)
					{
						if (type == RewardMission.RewardMissionType.COMBAT)
						{
							orderIndex = COMBAT_ORDER_INDEX;
						}
						else if (type == RewardMission.RewardMissionType.SCRIPT)
						{
							orderIndex = SCRIPT_ORDER_INDEX;
						}
						else
						{
							orderIndex = BASEFLEET_ORDER_INDEX;
						}
					}

					// Example: a complete combat mission with display order 3 and id M7 becomes
					// 130000_M7; a visible script mission with order 2 and id M9 becomes
					// 320000_M9.
					sb.Append(orderIndex);

					sb.Append(displayOrder);
					sb.Append("0000_");
					sb.Append(missionId);

					// The name goes on the tab object and into itemNames, which is used to pick
					// the default below.
					item.Value.name = sb.ToString();
					itemNames[ind] = sb.ToString();
					ind++;
				}
			}


			// When no valid default exists, the tab with the smallest name, compared ordinally and
			// ignoring case, becomes DefaultKey.
			if (string.IsNullOrEmpty(DefaultKey) || !mListItems.ContainsKey(DefaultKey))
			{
				Array.Sort(itemNames, System.StringComparer.OrdinalIgnoreCase);
				foreach (KeyValuePair<string, AccordionListItem> item in mListItems)
				{

					if (itemNames[0] == item.Value.name)
					{
						DefaultKey = item.Key;
						break;
					}
				}
			}

			if (mListItemTable != null)
			{
				mListItemTable.repositionNow = true;
			}

			if (mTableReposition != null)
			{
				mTableReposition.Reposition();
			}
		}


		public override void SelectItem(string name)
		{
			base.SelectItem(name);

			// Records the selected name under /hud.lastSelectedMission in the root context.
			Context.Root["/hud.lastSelectedMission"] = name;
		}

		public override void InitListFromData(string[] contexts)
		{
			if (!mInitialised) { Init(); }

			for (int i = 0; i < contexts.Length; ++i)
			{
				//use the security id string for api ids for mission debug buttons
				string[] contextIdArray = contexts[i].Split('.');

				AccordionListItem tempItem = null;

				string missionType = GetMissionTypeFromContext(contexts[i]);

				// Alliance missions get mAllianceTabPrefab; all others use the two-argument
				// AddListItem.
				if (missionType == MISSION_TYPE_ALLIANCE)
				{
					tempItem = AddListItem(mAllianceTabPrefab, contexts[i], contextIdArray[contextIdArray.Length - 1]);
				}
				else
				{
					tempItem = AddListItem(contexts[i], contextIdArray[contextIdArray.Length - 1]);
				}

				if (tempItem != null)
				{
					SetUpTab(tempItem,contexts[i]);
				}
			}

			SortList();
			// Set after SortList, so the default key has already been chosen.
			mSelectDefault = true;
		}

		public override void ReloadList(string[] contexts)
		{
			// Clearing DefaultKey makes SortList choose a default again from the new set.
			CloseCurrentSelected();
			DefaultKey = string.Empty;

			//remove missions that don't exist

			List<string> tempIdsToRemove = new List<string>();

			// Keys to drop are collected first, because removing from mListItems while enumerating
			// it would throw.
			foreach (KeyValuePair<string, AccordionListItem> currentItem in mListItems)
			{
				bool shouldRemove = true;
				// A tab survives if any new path ends in its key.
				for (int s = 0; s < contexts.Length; ++s)
				{
					string[] contextIdArray = contexts[s].Split('.');
					string securityId = contextIdArray[contextIdArray.Length - 1];

					if(currentItem.Key == securityId)
					{
						shouldRemove = false;
					}
				}
				if(shouldRemove)
				{
					tempIdsToRemove.Add(currentItem.Key);
				}
			}
			//destroying isn't guaranteed until the end of frame
			//removing the items from the prefab auto references them so we can no longer rely
			//on mListItems to remove items that haven't been destroyed
			for (int i = (tempIdsToRemove.Count - 1); i >= 0; i--)
			{
				AccordionListItem currentTab = mListItems[tempIdsToRemove[i]];

				mListItems.Remove(tempIdsToRemove[i]);
				NGUITools.Destroy(currentTab.gameObject);
			}

			//add missions that to aren't there

			for (int i = 0; i < contexts.Length; ++i)
			{

				string[] contextIdArray = contexts[i].Split('.');
				string securityId = contextIdArray[contextIdArray.Length - 1];

				// Only paths with no tab yet are added; existing tabs are kept as they are and not
				// rebuilt.
				if (!mListItems.ContainsKey(securityId))
				{
					AccordionListItem tempItem = null;

					string missionType = GetMissionTypeFromContext(contexts[i]);

					if (missionType == MISSION_TYPE_ALLIANCE)
					{
						tempItem = AddListItem(mAllianceTabPrefab, contexts[i], securityId);
					}
					else
					{
						tempItem = AddListItem(contexts[i], securityId);
					}

					if (tempItem != null)
					{
						SetUpTab(tempItem, contexts[i]);
					}
				}
			}

			SortList();
			mSelectDefault = true;
		}

		private string GetMissionTypeFromContext(string contextString)
		{
			string missionType;

			Context typeContext = Context.Root.Get(contextString + ".type");

			// A type context without missionType counts as default.
			if(!typeContext.TryGetValue("missionType", out missionType))
			{
				missionType = MISSION_TYPE_DEFAULT;
			}

			return missionType;
		}
	}
}
