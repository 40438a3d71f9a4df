/*
 * Builds the feed's scrolling list of FeedItem rows from a FeedManager. Init stores the manager
 * and scrollbar and subscribes to the manager's events. The first Update after Init or ForceUpdate
 * asks the manager to display its filtered packages, and the manager's OnListChanged event drives
 * UpdateList. UpdateList clears the rows and requests one prefab load per package. Each load
 * callback instantiates, initialises and places a row, and once every requested load has returned
 * the rows fade in one after another.
 */
using UnityEngine;
using System.Collections.Generic;

using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;

using Game.UIControllers.PlayerFeed;
using Game.Entity;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Feed
{
	public class PlayerFeedController : MonoBehaviour
	{
		private const int POS_VERTICAL_BUFFER = 10;
		private const int POS_INDENT = 0;
		private const int POS_HEIGHT = 40;
		private const string FEED_PATH = "UIAssets/Prefabs/UI/Dialogs/PlayerSettings/PlayerFeedItem.prefab";
		private const float FADE_IN_GAP = 0.03f;
	
		private FeedManager mManager;

		private UIScrollBar mScrollbar;
		public GameObject mFeedRoot;


		private int mItemHeight;
		private int mCurrentItemCount;
		private int mCurrentLoadedItems;

		private List<FeedItem> mItems = new List<FeedItem>();
	
		private bool mLoaded = false;

		/// <summary>
		/// Ids with a load in flight, and the list slot each should take; a repeated Id only
		/// updates its slot, so the callback places the row at its latest index.
		/// </summary>
		private List<string> mPendingIds = new List<string>();
		private Dictionary<string,int>mPendingSlots = new Dictionary<string, int>();

		private int mDepthModifier;

		[SerializeField] private GameObject mFeedUnavailableWarning = null;

		private bool mHeightInitialised;

		void OnDestroy()
		{
			Dispose ();
		}


		void Update()
		{
			if(mLoaded)
			{
				return;
			}

			// Without a manager this check repeats every frame; mLoaded then stops repeat displays
			// until ForceUpdate clears it.
			if(mManager != null)
			{
				mManager.DisplayFilteredPackages();
				mLoaded = true;
			}
		}

		//this also unregisters manager
		public void Dispose()
		{
			UnRegisterManager();
			mManager = null;
		}

		/// <summary>
		/// Unsubscribing first keeps the handlers from being added twice when Init runs again with
		/// the same manager.
		/// </summary>
		private void RegisterManager ()
		{
			UnRegisterManager();
			if(mManager != null)
			{
				mManager.OnListChanged += UpdateList;
				mManager.OnUpdateRequired += ForceUpdate;
				mManager.OnDestroyed += DestroyList;
			}
		}

		private void UnRegisterManager ()
		{
			if(mManager != null)
			{
				mManager.OnListChanged -= UpdateList;
				mManager.OnUpdateRequired -= ForceUpdate;
				mManager.OnDestroyed -= DestroyList;
			}
		}

		public void Init(FeedManager manager,UIScrollBar scrollBar)
		{
			mManager = manager;
			mScrollbar = scrollBar;
			mScrollbar.value = 0;

			RegisterManager();

			SetUnavailableWarning(!Singleton<RootView>.Inst.InitialPersistentEventsReceived);
		}

		private void SetUnavailableWarning(bool show)
		{
			if(mFeedUnavailableWarning!=null)
			{
				mFeedUnavailableWarning.SetActive(show);
			}
		}

		public void UpdateList(List<FeedItemPackage> filteredFeedList)
		{
			mItemHeight = POS_HEIGHT;

			ClearList ();

			mCurrentLoadedItems = 0;
			for(int i = 0;i < filteredFeedList.Count; i++)
			{
				CreateNotificationAtIndex(filteredFeedList[i], i);
			}
			mScrollbar.value = 0;

			mCurrentItemCount = filteredFeedList.Count;

			SetUnavailableWarning(!Singleton<RootView>.Inst.InitialPersistentEventsReceived);
		}


		public void CreateNotificationAtIndex(FeedItemPackage item,int index)
		{
			if(mPendingSlots.ContainsKey(item.Id))
			{
				mPendingSlots.Remove(item.Id);
			}
			
			mPendingSlots.Add(item.Id,index);

			if(mPendingIds.Contains(item.Id))
			{
				return;//no reason to ask again
			}

			Singleton<DataManager>.Inst.Load(FEED_PATH,OnFeedItemLoaded,item);
				
			mPendingIds.Add(item.Id);
		}

		private void OnFeedItemLoaded(object obj,FeedItemPackage item)
		{
			if(obj is GameObject)
			{
				int index = mPendingSlots[item.Id];

				GameObject obj1 = obj as GameObject;
				GameObject obj2 = NGUITools.AddChild(mFeedRoot.gameObject,obj1);
				FeedItem feedItem = obj2.GetComponent<FeedItem>();

				// The first row whose prefab height differs from the default sets the spacing;
				// mHeightInitialised keeps later rows from changing it.
				if(!mHeightInitialised && feedItem.mOverideItemHeight != mItemHeight)
				{
					mItemHeight = feedItem.mOverideItemHeight;
					mHeightInitialised = true;
				}

				feedItem.Init(this,item);

				Vector3 localPos = new Vector3(POS_INDENT,IndexToPos(index), 0);

				feedItem.transform.localPosition = localPos;
				NGUITools.AdjustDepth(feedItem.gameObject, mDepthModifier);
				mItems.Add(feedItem);
			}

			// Failed or non-GameObject loads still count, so the fade-in can start once every
			// request has returned.
			mPendingIds.Remove(item.Id);
			mPendingSlots.Remove(item.Id);

			mScrollbar.value = 0;

			mCurrentLoadedItems++;

			if(mCurrentLoadedItems == mCurrentItemCount)
			{
				FadeItemsIn();
			}
		}

		private void FadeItemsIn()
		{
			for(int i = 0; i < mItems.Count ;i++)
			{
				// Delays grow by 0.03 s per row: the first row waits 0.03 s, the third 0.09 s.
				mItems[i].FadeIn((FADE_IN_GAP) *(i+1));
			}
		}


		private void ClearList()
		{
			CloseAll(false);
		}

		private void DestroyList()
		{
			UnRegisterManager();
			CloseAll(true);
		}

		public void CloseAll(bool destroy)
		{
			while (mItems.Count > 0)
			{
				FeedItem item = mItems[0];
				mItems.RemoveAt(0);
			
				item.mAvatar = null;
				item.mFilterButton = null;
				item.mTimeStamp = null;
				item.mMessage = null;

				if (item.gameObject != null)
				{
					item.gameObject.SetActive(false);
				
					if(destroy==false)
					{
						NGUITools.Destroy(item.gameObject);
					}
				}

				item = null;
			
			}

		}

		/// <summary>
		/// Rows run downward from y = -POS_HEIGHT; with a height of 40 and the buffer of 10, index
		/// 0 sits at -40 and index 2 at -(40 + 50 * 2) = -140.
		/// </summary>
		private float IndexToPos(int index)
		{
			return -1 * (POS_HEIGHT + (POS_VERTICAL_BUFFER + mItemHeight) * index);
		}

		/// <summary>
		/// Toggles filtering: a click while any filter is set clears them all, otherwise only this
		/// feed type is shown.
		/// </summary>
		public void OnFilterClick(string filter)
		{
			if(mManager.FilterIsSet())
			{
				mManager.ClearFilters();
			}
			else
			{
				mManager.AddFilter(filter);
			}
		}

		/// <summary>
		/// The depth is stored so rows that finish loading later get the same adjustment.
		/// </summary>
		public void UpdateChildDepth(int depth)
		{
			for(int i = 0;i < mItems.Count; i++)
			{
				NGUITools.AdjustDepth(mItems[i].gameObject,depth);
			}

			mDepthModifier = depth;
		}

		/// <summary>
		/// Clearing mLoaded makes the next Update display the filtered packages again.
		/// </summary>
		public void ForceUpdate()
		{
			mLoaded = false;
		}
	}
}
