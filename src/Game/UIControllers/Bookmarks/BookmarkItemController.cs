/*
 * Keeps the vertical list of bookmark rows and recent-attacker rows. Each add requests its prefab
 * from DataManager and records the request in a pending list, so repeat adds are ignored until the
 * load finishes. The load callback spawns the row, places it at its slot and shifts its depth.
 * Slots are 53 units apart going down, and removing a bookmark slides the remaining rows up to
 * close the gap. mBookmarkCount, the panel's view size and the row slots set the scroll offset,
 * including for a bookmark requested while its row was still loading.
 */
using System.Collections.Generic;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Bookmarks;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI.UIManagement;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace Game.UIControllers.Bookmarks {
	public class BookmarkItemController : MonoBehaviour {

		/// <summary>
		/// Vertical spacing between slots, also used as the row height when sizing the list for
		/// scrolling.
		/// </summary>
		private const float BOOKMARK_ITEM_OFFSET = 53.0f;

		private const string BOOKMARK_ITEM_PATH = "UIAssets/Prefabs/Bookmarks/BMItemV2.prefab";
		private const string RECENT_ATTACKER_ITEM_PATH = "UIAssets/Prefabs/Bookmarks/RAItemV2.prefab";

		public UIPanel mContainer;
		/// <summary>
		/// Target depth for a new row's root widget, set by Init and PushItems.
		/// </summary>
		private int mDepthModifier;

		/// <summary>
		/// Not derived from mItems. AddNewBookmark and RemoveBookmark adjust it, the BookmarkCount
		/// setter overwrites it, and SlideScrollerToBookmark sizes the list from it.
		/// </summary>
		private int mBookmarkCount;
		/// <summary>
		/// Next free slot, shared by bookmark and recent-attacker rows. It is taken when the load
		/// is requested, so rows keep request order even if loads finish out of order.
		/// </summary>
		private int mNextIndex;

		private List<BookmarkPanelItem> mItems = new List<BookmarkPanelItem>();
		private List<BookmarkController> mPendingList = new List<BookmarkController>();

		private List<RecentAttPanelItem> mRecAtItems = new List<RecentAttPanelItem>();
		private List<RecentAttackerData> mPendingAttackItems = new List<RecentAttackerData>();

		/// <summary>
		/// Bookmark asked for by OpenBookmarkWithId before its row existed. The load callback
		/// scrolls to it and clears it, and only the latest request is kept.
		/// </summary>
		string mPendingBookmarkId = string.Empty;

		// Use this for initialization

		void Start() {
		}

		// Update is called once per frame

		void Update() {
		}

		/// <summary>
		/// Adds a bookmark to the array. If this bookmarkid already exists in the array, do nothing.
		/// </summary>
		/// <param name='bookmark'>
		/// The bookmark data for this item.
		/// </param>
		public void AddBookmark(BookmarkController bookmark)
		{
			if(BookmarkItemPending(bookmark) || BookmarkItemExists(bookmark))
			{
				return;
			}

			// schedule the load, position the item when done loading
			Singleton<DataManager>.Inst.Load(BOOKMARK_ITEM_PATH, OnItemLoaded, bookmark, mNextIndex);
			// The slot is reserved now because the row is positioned only when the asynchronous
			// load returns with this index.
			mNextIndex++;
			mPendingList.Add(bookmark);
		}

		/// <summary>
		/// Adds a bookmark to the array similar to AddBookmark, but will push all items
		/// over when loaded in order to make room for it.
		/// </summary>
		/// <param name="bookmark"></param>
		public void AddNewBookmark(BookmarkController bookmark)
		{
			if(BookmarkItemPending(bookmark) || BookmarkItemExists(bookmark))
			{
				return;
			}

			// New bookmarks always load into slot 0, and the other rows move down when it arrives.
			// mNextIndex still grows, so later appended rows fall after them.
			Singleton<DataManager>.Inst.Load(BOOKMARK_ITEM_PATH, OnNewItemLoaded, bookmark, 0);
			mNextIndex++;
			mPendingList.Add(bookmark);
			mBookmarkCount++;
		}

		// recent attacker fun zone

		public void AddRecentAttackerItem(RecentAttackerData data)
		{
			// Recent attackers are deduplicated by battle id rather than by object.
			if(AttackerItemPending(data.battleId) || AttackerItemExists(data.battleId))
			{
				return;
			}

			Singleton<DataManager>.Inst.Load(RECENT_ATTACKER_ITEM_PATH, OnRecentAttackerItemLoad, data, mNextIndex);
			mNextIndex++;
			mPendingAttackItems.Add(data);
		}

		/// <summary>
		/// Resets the index of the next item in the array to that of the current amount of bookmark items.
		/// </summary>
		public void ResetIndex()
		{
			// For example, three rows make the next slot 3.
			mNextIndex = mItems.Count;
		}

		/// <summary>
		/// Initialization function. Initializes the controller's attributes for operation.
		/// </summary>
		/// <param name="depthMod">
		/// The depth that this controller and its children will adjust.
		/// </param>
		public void Init(int depthMod)
		{
			mDepthModifier = depthMod;
		}

		public void OnNewItemLoaded(object obj, BookmarkController bookmark, int index)
		{

			// A result that is not a GameObject is ignored, and the bookmark stays in
			// mPendingList.
			if(obj is GameObject)
			{
				for(int i=0;i<mItems.Count;i++)
				{
					// Each existing row slides one slot down to free slot 0 before the new row is
					// added.
					mItems[i].CommenceSlide(mItems[i].Index+1, IndexToPos(mItems[i].Index + 1));
				}

				GameObject prefab = obj as GameObject;

				mPendingList.Remove(bookmark);

				GameObject spawnObj = NGUITools.AddChild(this.gameObject, prefab);

				BookmarkPanelItem item = spawnObj.GetComponent<BookmarkPanelItem>();
				item.Init(bookmark, index, Call.Make<BookmarkPanelItem>(RemoveBookmark, item));
				Vector3 objectPos = new Vector3(0.0f, IndexToPos(index), item.transform.localPosition.z);
				item.transform.localPosition = objectPos;
				// Inserted at the front so the list order matches the slot order.
				mItems.Insert(0, item);

				// AdjustDepth adds the given amount to every widget in the row, so subtracting the
				// root's own depth lands the root on mDepthModifier. For example, a modifier of 20
				// and a prefab depth of 5 shift the row by 15. The row's root must carry a
				// UIWidget.
				NGUITools.AdjustDepth(item.gameObject, mDepthModifier - item.gameObject.GetComponent<UIWidget>().depth);

				if(item.Data.Id == mPendingBookmarkId)
				{
					mPendingBookmarkId = string.Empty;
					SlideScrollerToBookmark(item.Data.Id);
				}
			}
		}

		public void OnItemLoaded(object obj, BookmarkController bookmark, int index)
		{

			if(obj is GameObject)
			{
				GameObject prefab = obj as GameObject;

				mPendingList.Remove(bookmark);

				GameObject spawnObj = NGUITools.AddChild(this.gameObject, prefab);

				BookmarkPanelItem item = spawnObj.GetComponent<BookmarkPanelItem>();
				item.Init(bookmark, index, Call.Make<BookmarkPanelItem>(RemoveBookmark, item));
				Vector3 objectPos = new Vector3(0.0f, IndexToPos(index), item.transform.localPosition.z);
				item.transform.localPosition = objectPos;
				mItems.Add(item);

				NGUITools.AdjustDepth(item.gameObject, mDepthModifier - item.gameObject.GetComponent<UIWidget>().depth);

				if(item.Data.Id == mPendingBookmarkId)
				{
					mPendingBookmarkId = string.Empty;
					item.mBackgroundTween.PlayReverse();
					SlideScrollerToBookmark(item.Data.Id);
				}
			}
		}

		public void OnRecentAttackerItemLoad(object obj, RecentAttackerData data, int index)
		{
			if(obj is GameObject)
			{
				GameObject prefab = obj as GameObject;

				mPendingAttackItems.Remove(data);

				GameObject spawnObj = NGUITools.AddChild(this.gameObject, prefab);

				RecentAttPanelItem item = spawnObj.GetComponent<RecentAttPanelItem>();
				// Recent-attacker rows take no removal callback and are not counted in
				// mBookmarkCount.
				item.Init(data, index);
				Vector3 objectPos = new Vector3(0.0f, IndexToPos(index), item.transform.localPosition.z);
				item.transform.localPosition = objectPos;
				mRecAtItems.Add(item);

				NGUITools.AdjustDepth(item.gameObject, mDepthModifier - item.gameObject.GetComponent<UIWidget>().depth);
			}
		}

		public void RemoveBookmark(BookmarkPanelItem item)
		{
			// Both the object and the component are destroyed, and the row is dropped from mItems.
			// Every remaining row then slides to the slot equal to its list position. For example,
			// removing slot 1 of slots 0 to 2 moves the last row to slot 1 at y -53.
			NGUITools.Destroy(item.gameObject);
			mItems.Remove(item);
			NGUITools.Destroy(item);
			item = null;

			mBookmarkCount--;
			for(int i=0;i<mItems.Count;i++)
			{
				mItems[i].CommenceSlide(i, IndexToPos(i));
			}
		}

		BookmarkPanelItem FindBookmarkItemByBookmark(BookmarkController bookmark)
		{
			for(int i=0;i<mItems.Count;i++)
			{
				if(mItems[i].Data == bookmark)
				{
					return mItems[i];
				}
			}

			return null;
		}

		/// <summary>
		/// Matches by reference, as the other bookmark lookups here also do.
		/// </summary>
		bool BookmarkItemExists(BookmarkController bookmark)
		{
			for(int i=0;i<mItems.Count;i++)
			{
				if(mItems[i].Data == bookmark)
				{
					return true;
				}
			}
			return false;
		}

		bool AttackerItemExists(string battleId)
		{
			for(int i=0;i<mRecAtItems.Count;i++)
			{
				if(mRecAtItems[i].BattleId == battleId)
				{
					return true;
				}
			}
			return false;
		}

		bool AttackerItemPending(string battleInstanceId)
		{
			for(int i=0;i<mPendingAttackItems.Count;i++)
			{
				if(mPendingAttackItems[i].battleId == battleInstanceId)
				{
					return true;
				}
			}
			return false;
		}

		bool BookmarkItemPending(BookmarkController bookmark)
		{
			for(int i=0;i<mPendingList.Count;i++)
			{
				if(mPendingList[i] == bookmark) {return true;}
			}

			return false;
		}

		float IndexToPos(int index)
		{
			// Slots grow downward, so slot 3 sits at y -159.
			return -BOOKMARK_ITEM_OFFSET * index;
		}

		public void UpdateChildDepth(int depth)
		{
			// AdjustDepth is relative, so this adds depth to every row rather than setting it.
			for(int i=0;i<mItems.Count;i++)
			{
				NGUITools.AdjustDepth(mItems[i].gameObject, depth);
			}
		}

		public void RemoveAllBookmarksInstant()
		{
			// Always removes the front row until the list is empty, then returns the container to
			// y 0.
			while(mItems.Count > 0)
			{
				BookmarkPanelItem item = mItems[0];
				mItems.Remove(item);
				NGUITools.Destroy(item.gameObject);
				NGUITools.Destroy(item);
				item = null;
			}
			gameObject.transform.localPosition = new Vector2(gameObject.transform.localPosition.x, 0.0f);
		}

		public void RemoveAllRecentAttackersInstant()
		{
			while(mRecAtItems.Count > 0)
			{
				RecentAttPanelItem item = mRecAtItems[0];
				mRecAtItems.Remove(item);
				NGUITools.Destroy(item.gameObject);
				NGUITools.Destroy(item);
				item = null;
			}
			gameObject.transform.localPosition = new Vector2(gameObject.transform.localPosition.x, 0.0f);
		}

		public void OpenBookmarkWithId(string id)
		{
			bool isPresent = false;

			for(int i = 0; i < mItems.Count; i++)
			{
				// Scrolls to the matching row and plays its background tween in reverse. If no row
				// matches yet, the id is kept so the load callback can scroll to it later.
				if(mItems[i].Data.Id == id)
				{
					isPresent = true;
					SlideScrollerToBookmark(id);
					mItems[i].mBackgroundTween.PlayReverse();
				}
			}

			if(!isPresent)
			{
				mPendingBookmarkId = id;
			}
		}

		public void SlideScrollerToBookmark(string id)
		{
			//checking if the scroller is actually necessary and we're below the cap
			float bookmarksSize = mBookmarkCount * BOOKMARK_ITEM_OFFSET;
			float panelsSize = mContainer.GetViewSize().y;

			Vector2 newPos = new Vector2(gameObject.transform.localPosition.x, 0.0f);

			if(panelsSize > bookmarksSize)
			{
				gameObject.transform.localPosition = newPos;
			}
			else
			{
				for(int i=0;i<mItems.Count;i++)
				{
					if(mItems[i].Data.Id == id)
					{
						BookmarkPanelItem targetedItem = mItems[i];
						// Otherwise the container moves up by the row's offset to put the row at
						// the top, unless that would scroll past the end, in which case it stops
						// at list height minus panel height. For example, with 10 rows (530) and a
						// 200 panel, slot 2 gives 106, while slot 8 gives 200 + 424 ≥ 530, so 330.
						if(panelsSize + (targetedItem.Index) * BOOKMARK_ITEM_OFFSET < bookmarksSize)
						{
							newPos.y = -(targetedItem.gameObject.transform.localPosition.y);
						}
						else
						{
							newPos.y = bookmarksSize - panelsSize;
						}
					}
				}
				// With no matching id, the container still moves to y 0.
				gameObject.transform.localPosition = newPos;
			}
		}

		public int BookmarkCount
		{
			set { mBookmarkCount = value; }
		}

		public void SetRecentAttackersFunctionsLocked(bool locked)
		{
			for(int i = 0; i < mRecAtItems.Count; i++)
			{
				mRecAtItems[i].FunctionsLocked = locked;
			}
		}

		public void RefreshBookmarks()
		{
		}

		#region MyRegion
		/// <summary>
		/// Sets the depth modifier and adjusts the depth of all bookmark items by it
		/// </summary>
		/// <param name="depthMod"></param>
		public void PushItems(int depthMod)
		{
			// Stored for rows loaded later, while rows already present are shifted by depthMod as
			// a relative amount.
			mDepthModifier = depthMod;
			for(int i = 0; i < mItems.Count; i++)
			{
				NGUITools.AdjustDepth(mItems[i].gameObject, depthMod);
			}
		}

		#endregion
	}
}
