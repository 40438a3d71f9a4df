/*
 * Shows a ship factory item's level details. Below the stats it shows one of three things: a list
 * of prerequisites, a single research action (ResearchItem) or a blueprint purchase action
 * (BuyBlueprint). SetContext and RefreshPanel hide all three and call InitPanelVisuals, which
 * passes the item's comma-separated "dependsOn" ids to DisplayPreRequs. That method sorts each id
 * by its "filter" value and decides which of the three to show. Completion events from
 * ResearchItem and BuyBlueprint set mForceRefresh, so the next pass hides the prerequisites.
 * Research labs are gathered in Start in the same way ResearchItem does it, so the matching lab
 * can be passed to StartResearchingItem.
 */
using UnityEngine;
using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.Components;

using Game.Controllers.Base;
using Game.Controllers.Combat;
using Game.Entity;
using Game.Entity.Combat;
using Game.UIControllers.Common;
using Game.UIControllers.TBar;

namespace Game.UIControllers.ShipFactory.Components
{
	public class ShipFactoryItemLevelDetails : ItemStatsPanel
	{
		private enum PREREQ_TYPE
		{
			None,
			Blueprint,
			Research,
			Module,
			_LastDoNotUse
		}

		public GameObject mPreReqs;

		public ResearchItem mResearch;

		public BuyBlueprint mBlueprint;

		public GameObject mPrereqItemPrefab;

		public GameObject mPrereqBlueprintItemPrefab;

		public UIGrid mList;

		public ContextBindDispatchComponent mBindDispatchComp;

		private List<ModuleController> mResLabs;

		/// <summary>
		/// Rows created by AddPreRequisite, kept so that ClearPreReqsList can destroy them before
		/// the list is rebuilt.
		/// </summary>
		private List<PrerequisiteItem> mPreReqList = new List<PrerequisiteItem>();

		/// <summary>
		/// Set by a completion event. It makes the next InitPanelVisuals hide the prerequisites,
		/// and is cleared at the end of every pass.
		/// </summary>
		private bool mForceRefresh;

		/// <summary>
		/// The widget depth for new rows, computed once on first use and reused for every later
		/// row.
		/// </summary>
		private int mNextDepth = -1;

		private void Start()
		{
			mContextPath.OnContextChanged += RefreshPanel;
			mBindDispatchComp.OnBindUpdate += OnBindUpdate;
			ResearchItem.OnResearchStarted += ResearchStarted;
			ResearchItem.OnResearchComplete += OnResComplete;
			BuyBlueprint.OnBuyAllBlueprintPieces += OnResComplete;
			if (mResLabs == null)
			{
				mResLabs = new List<ModuleController>();
				List<ModuleController> modules = Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<ModuleController>();
				foreach (ModuleController item in modules)
				{
					Context context = Context.Root.Get(item.FullContextStr);
					if (context.TryGetValue("type.category", out string category) && !string.IsNullOrEmpty(category) && category == "research" && !(item is EditModuleController))
					{
						mResLabs.Add(item);
					}
				}
			}
		}

		public override void OnDestroy()
		{
			ResearchItem.OnResearchStarted -= ResearchStarted;
			mBindDispatchComp.OnBindUpdate -= OnBindUpdate;
			ResearchItem.OnResearchComplete -= OnResComplete;
			BuyBlueprint.OnBuyAllBlueprintPieces -= OnResComplete;
			base.OnDestroy();
		}

		/// <summary>
		/// Passes the lab whose tech type matches this item, or null when none matches.
		/// </summary>
		public void ResearchStarted()
		{
			if (CurrentItem != null)
			{
				(CurrentItem as ItemSlotTypeByContext).StartResearchingItem(GetCurentLab());
			}
		}

		/// <summary>
		/// Unlike ResearchItem.SetCurentLab, this returns the first matching lab, not the last.
		/// </summary>
		private ModuleController GetCurentLab()
		{
			if (Context.Root.TryGetValue(mContextPath.Path + ".techType", out string techType) && !string.IsNullOrEmpty(techType))
			{
				for (int i = 0; i < mResLabs.Count; i++)
				{
					mResLabs[i].CurrentContext.TryGetValue("type.techType", out string labTechType);
					if (!string.IsNullOrEmpty(labTechType) && labTechType == techType)
					{
						return mResLabs[i];
					}
				}
			}
			return null;
		}

		private void OnResComplete()
		{
			mForceRefresh = true;
			RefreshPanel();
		}

		private void OnBindUpdate(Context context)
		{
			RefreshPanel();
		}

		public void RefreshPanel()
		{
			mPreReqs.SetActive(value: false);
			mResearch.gameObject.SetActive(value: false);
			mBlueprint.gameObject.SetActive(value: false);
			InitPanelVisuals(mContextPath.Path);
		}

		public override void SetContext(string context)
		{
			mForceRefresh = false;
			mPreReqs.SetActive(value: false);
			mResearch.gameObject.SetActive(value: false);
			mBlueprint.gameObject.SetActive(value: false);
			mContextPath.Path = context;
			mStats.InitStatsList(context);
			InitPanelVisuals(context);
		}

		/// <summary>
		/// A "cb" value of 1, or a forced refresh, hides the prerequisites. Otherwise both
		/// "dependsOn" and "type" must be non-empty, or nothing beyond RefreshPanel's hiding
		/// happens.
		/// </summary>
		private void InitPanelVisuals(string context)
		{
			Context itemContext = Context.Root.Get(context);
			int completed = 0;
			itemContext.TryGetValue("cb", out completed);
			if (completed == 1 || mForceRefresh)
			{
				mPreReqs.SetActive(value: false);
			}
			else if (itemContext.TryGetValue("dependsOn", out string dependsOn) && itemContext.TryGetValue("type", out string typeName) && !string.IsNullOrEmpty(dependsOn) && !string.IsNullOrEmpty(typeName))
			{
				DisplayPreRequs(typeName, dependsOn);
			}
			mForceRefresh = false;
		}

		private void DisplayPreRequs(string typeName, string pReques)
		{
			// For example, "a,b" gives two ids. Technology entries may later add their own
			// dependencies to this same list.
			string[] ids = pReques.Split(new char[1]
			{
				','
			});
			List<string> prereqIds = new List<string>(ids);
			bool showList = false;
			bool techExpanded = false;
			List<string> itemContexts = new List<string>();
			List<string> detailContexts = new List<string>();
			// Research is chosen only while nothing else has been chosen. An incomplete blueprint
			// found later still overwrites it with Blueprint.
			PREREQ_TYPE prereqType = PREREQ_TYPE.None;
			string actionContext = string.Empty;
			string blueprintType = string.Empty;
			// The loop re-reads Count on each pass, so ids appended by a technology's expansion
			// are visited in turn. Because techExpanded is set once, at most one technology is
			// expanded.
			for (int i = 0; i < prereqIds.Count; i++)
			{
				Context prereq = Context.Root.Get(prereqIds[i]);
				// Ids with no context in the tree are skipped.
				if (!(prereq != null))
				{
					continue;
				}
				prereq.TryGetValue("filter", out string filter);
				if (filter.Contains("Blueprint"))
				{
					// For example, typeName "Frigate" looks up the blueprint "BLU_Frigate". When
					// it exists, its piece counts come from the blueprint's own context, not from
					// the prerequisite entry.
					BlueprintController blueprint = Singleton<RootView>.Inst.BaseControl.GetBlueprint("BLU_" + typeName);
					if (blueprint != null)
					{
						prereq = blueprint.CurrentContext;
						prereq.TryGetValue("type.pieces", out int pieces);
						prereq.TryGetValue("curPieces", out int curPieces);
						prereq.TryGetValue("type.type", out blueprintType);
						if (curPieces < pieces)
						{
							prereqType = PREREQ_TYPE.Blueprint;
							actionContext = "/" + prereqIds[i];
						}
					}
					else
					{
						prereq.TryGetValue("pieces", out int pieces);
						prereq.TryGetValue("cur", out int curPieces);
						prereq.TryGetValue("type", out blueprintType);
						if (curPieces < pieces)
						{
							prereqType = PREREQ_TYPE.Blueprint;
							actionContext = "/" + prereqIds[i];
						}
					}
					// The detail key "completedItem" makes AddPreRequisite use the blueprint row
					// prefab for this entry.
					itemContexts.Add("/" + (blueprint != null ? blueprint.FullContextStr : prereqIds[i]));
					detailContexts.Add("completedItem");
				}
				else if (filter.Contains("Technology"))
				{
					prereq.TryGetValue("cb", out int completed);
					// When no action has been chosen yet and this entry's "cb" is 1, it becomes
					// the Research action and is also added as a row.
					if (prereqType == PREREQ_TYPE.None && completed == 1)
					{
						prereqType = PREREQ_TYPE.Research;
						actionContext = "/" + prereqIds[i];
						detailContexts.Add("researchItem");
						itemContexts.Add("/" + prereqIds[i]);
						continue;
					}
					// The first technology not taken above is expanded instead of listed. Its own
					// "dependsOn" ids are appended and force the list view, even if that value is
					// empty, so that only techExpanded is set.
					if (!techExpanded)
					{
						if (prereq.TryGetValue("dependsOn", out string dependsOn) && !string.IsNullOrEmpty(dependsOn))
						{
							string[] subIds = dependsOn.Split(new char[1]
							{
								','
							});
							for (int j = 0; j < subIds.Length; j++)
							{
								prereqIds.Add(subIds[j]);
							}
							showList = true;
						}
						techExpanded = true;
						continue;
					}
					// Technologies after the expanded one, including any that were appended, are
					// listed as research rows.
					detailContexts.Add("researchItem");
					itemContexts.Add("/" + prereqIds[i]);
					continue;
				}
				// Any other kind of prerequisite with "cur" below 1 forces the list view.
				prereq.TryGetValue("cur", out int cur);
				if (!showList && cur < 1)
				{
					showList = true;
				}
				itemContexts.Add("/" + prereqIds[i]);
				detailContexts.Add(string.Empty);
			}
			// The list has priority over a single action. Research needs an action context, and
			// Blueprint also needs a non-empty blueprint type, or nothing is shown.
			if (showList)
			{
				ClearPreReqsList();
				for (int k = 0; k < itemContexts.Count; k++)
				{
					AddPreRequisite(itemContexts[k], detailContexts[k]);
				}
				mPreReqs.SetActive(value: true);
			}
			else if (prereqType != PREREQ_TYPE.None && !string.IsNullOrEmpty(actionContext))
			{
				if (prereqType == PREREQ_TYPE.Research)
				{
					mResearch.Init(actionContext);
					mResearch.gameObject.SetActive(value: true);
				}
				else if (!string.IsNullOrEmpty(blueprintType))
				{
					mBlueprint.Init(actionContext, blueprintType);
					mBlueprint.gameObject.SetActive(value: true);
				}
			}
			mList.repositionNow = true;
		}

		private void ClearPreReqsList()
		{
			if (mPreReqList.Count <= 0)
			{
				return;
			}
			// Removes rows from the end, so removing items does not shift the entries still to be
			// visited.
			for (int index = mPreReqList.Count - 1; index >= 0; index--)
			{
				PrerequisiteItem prerequisiteItem = mPreReqList[index];
				mPreReqList.Remove(prerequisiteItem);
				NGUITools.Destroy(prerequisiteItem.gameObject);
			}
		}

		private void AddPreRequisite(string context, string detailsContext)
		{
			GameObject prefab;
			// Blueprint rows use their own context as the details context as well.
			if (detailsContext == "completedItem")
			{
				prefab = mPrereqBlueprintItemPrefab;
				detailsContext = context;
			}
			else
			{
				prefab = mPrereqItemPrefab;
			}
			if (mNextDepth == -1)
			{
				mNextDepth = NGUITools.CalculateNextDepth(base.gameObject);
			}
			GameObject child = NGUITools.AddChild(mList.gameObject, prefab);
			NGUITools.AdjustDepth(child, mNextDepth);
			PrerequisiteItem item = child.GetComponent<PrerequisiteItem>();
			if (item != null)
			{
				item.Init(context, detailsContext);
				if (mPreReqList == null)
				{
					mPreReqList = new List<PrerequisiteItem>();
				}
				mPreReqList.Add(item);
			}
		}
	}
}
