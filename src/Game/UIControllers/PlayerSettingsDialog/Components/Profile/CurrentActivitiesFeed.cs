/*
 * Lists the base's running build-queue processes as animated rows. Start creates a row for each
 * buildqueues entry whose type is set and not none, and subscribes ReloadList to that entry's
 * module. ReloadList slides out rows whose queue entry has ended and moves them to mRemovingItems.
 * The tween's finish callback, DestroyItem, then destroys those rows and lets the table
 * reposition. A placeholder shows while no rows remain.
 */
using Game.Entity;
using Game.Controllers.Base;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using System.Collections.Generic;
using UnityEngine;

using Game.UIControllers.Common;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Profile
{
	public class CurrentActivitiesFeed : MonoBehaviour
	{
		public ContextPathComponent mContextPath;
		public GameObject mCurActivityPrefab;
		public UITable mLayoutTable;
		public GameObject mNoProcesses;

		private List<ModuleController> mSubscribedModules;

		private List<CurrentActivityItem> mItemContexts;

		private List<CurrentActivityItem> mRemovingItems;

		//cached so it can be removed from the tween's finished list again
		private EventDelegate mOnTweenFinished;

		/// <summary>
		/// Depth offset for new rows, computed once from the table so the rows draw above widgets
		/// already there.
		/// </summary>
		private int mNextAvailDepth = 0;

		// -- Method --
		private void Start()
		{
			if(mNextAvailDepth == 0)
			{
				mNextAvailDepth = NGUITools.CalculateNextDepth(mLayoutTable.gameObject);
			}

			Context buildQueuesContext = Context.Root.Get("buildqueues");

			mContextPath.Path = "/buildqueues";
			
			mRemovingItems = new List<CurrentActivityItem>();
			// One delegate is shared by every removal tween, so DestroyItem can detach it again.
			mOnTweenFinished = new EventDelegate(this, "DestroyItem");

			foreach (string key in buildQueuesContext.Keys)
			{
				string type;
				if (buildQueuesContext.TryGetValue(key + ".type", out type))
				{
					if (!string.IsNullOrEmpty(type) && type != "none")
					{
						ModuleController module = Singleton<RootView>.Inst.BaseControl.GetCurrentBuildingModule(key);
						CreateCurrentActivity(key, module);
						module.OnContextMenuStateChange += ReloadList;
						
						if(mSubscribedModules == null)
						{
							mSubscribedModules = new List<ModuleController>();
						}

						mSubscribedModules.Add(module);
					}
				}
			}

			if(mItemContexts == null || mItemContexts.Count == 0)
			{
				if(mNoProcesses != null)
				{
					mNoProcesses.SetActive(true);
				}
			}
		}

		private void OnDestroy()
		{
			if(mSubscribedModules != null)
			{
				for(int i = 0; i < mSubscribedModules.Count; ++i)
				{
					mSubscribedModules[i].OnContextMenuStateChange -= ReloadList;
				}
			}

		}

		private void ReloadList()
		{
			Context buildQueuesContext = Context.Root.Get("buildqueues");

			// Walks backwards because rows are removed from mItemContexts inside the loop.
			for (int k = mItemContexts.Count - 1; k >= 0 ; --k)
			{
				string type;
				// A row goes when its entry's type is missing, empty or none.
				if (!buildQueuesContext.TryGetValue(mItemContexts[k].mContextPath.Path + ".type", out type) || string.IsNullOrEmpty(type) || type == "none")
				{
					Vector3 currentPos = mItemContexts[k].transform.localPosition;

					mItemContexts[k].mTween.from = currentPos;
					// Slides the row 830 units right of where it is, for example from x 0 to x
					// 830.
					mItemContexts[k].mTween.to = new Vector3(currentPos.x + 830f, currentPos.y, currentPos.z);
					mItemContexts[k].mTween.onFinished.Add(mOnTweenFinished);
					CurrentActivityItem removed = mItemContexts[k];
					mRemovingItems.Add(removed);
					mItemContexts.Remove(removed);
					removed.mTween.PlayForward();
				}
			}

			if(mItemContexts != null && mNoProcesses != null)
			{
				mNoProcesses.SetActive(mItemContexts.Count == 0);
			}
		}

		private void DestroyItem()
		{
			// Runs when a removal tween finishes and destroys every row then waiting in
			// mRemovingItems; it also drops each row's module from mSubscribedModules.
			for(int i = mRemovingItems.Count -1; i >= 0 ; --i)
			{
				ModuleController module = Singleton<RootView>.Inst.BaseControl.GetCurrentBuildingModule(mRemovingItems[i].mContextPath.Path);
				mSubscribedModules.Remove(module);

				CurrentActivityItem item = mRemovingItems[i];
				item.mTween.onFinished.Remove(mOnTweenFinished);

				mRemovingItems.Remove(item);
			
				NGUITools.Destroy(item.gameObject);

				mLayoutTable.repositionNow = true;
			}
		}

		private void CreateCurrentActivity(string path, ModuleController module)
		{
			GameObject current = NGUITools.AddChild(mLayoutTable.gameObject, mCurActivityPrefab);
			CurrentActivityItem activityItem = current.GetComponent<CurrentActivityItem>();

			// AdjustDepth adds its amount to every widget in the row, so a root depth of 2 and an
			// offset of 10 shift the row's widgets by 12.
			NGUITools.AdjustDepth(current, current.GetComponent<UIWidget>().depth + mNextAvailDepth);
			activityItem.mStretch.container = mLayoutTable.gameObject;
			activityItem.mStretch.enabled = true;

			if (activityItem != null)
			{
				activityItem.mContextPath.Path = path;

				string processKey = string.Empty;

				// The first substring match decides the label and icon path; for build paths the
				// module's state tag tells an upgrade from new construction. A path that matches
				// none gets an empty label key.
				if (path.Contains("build"))
				{
					if(module.GetCurrentStateTag() == "upgrade")
					{
						processKey = "[/s.activity_upgrade]";
						activityItem.mIconContext.Path = "building.type.upgradesTo";
					}
					else
					{
						processKey = "[/s.activity_construct]";
						activityItem.mIconContext.Path = "building.type";
					}
					
				}
				else if (path.Contains("edit"))
				{
					processKey = "[/s.activity_equip]";
					activityItem.mIconContext.Path = "building.type";
				}
				else if (path.Contains("research"))
				{
					processKey = "[/s.activity_research]";
					activityItem.mIconContext.Path = "building.researching.researchItem";
				}
				else if (path.Contains("shipconstruction"))
				{
					processKey = "[/s.activity_construct_ship]";
					activityItem.mIconContext.Path = "building.constructing";
				}
				else if (path.Contains("repair"))
				{
					processKey = "[/s.activity_repair]";
					activityItem.mIconContext.Path = "building.repairing.leadship.type";
				}

				activityItem.mProcessNameLabel.SetText(processKey);

				if (mItemContexts == null)
				{
					mItemContexts = new List<CurrentActivityItem>();
				}
				mItemContexts.Add(activityItem);
			}

			// Repositions the table so the new row takes its place.
			mLayoutTable.repositionNow = true;
		}
	}
}
