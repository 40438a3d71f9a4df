/*
 * Manages a dialog with two tabs, tracked as a mode string. "BM" lists the BookmarkController
 * objects found under the base view, and "RA" lists RecentAttackerData entries built from
 * game-data context paths. Init must run first, because it fetches the child
 * BookmarkItemController that every other method passes its work to. Switching tabs clears the
 * other tab's items at once and rebuilds the new one. The show, add and update methods do nothing
 * unless their tab is the current mode, so calls meant for the hidden tab are dropped.
 */
using Game.Controllers.Base;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.Bookmarks
{
	public class BookmarkDialogController : DialogController
	{
		private const float BOOKMARK_PANEL_TOGGLE_TIME = 0.15f;

		private const string BOOKMARK_MODE_BOOKMARKS = "BM";

		private const string BOOKMARK_MODE_RECENT_ATTACKERS = "RA";

		private const string BOOKMARK_MODE_UPDATE_RECENT_ATTACKERS = "URA";

		public GameObject mBookmarkContainer;

		private BookmarkItemController mBookmarkItemController;

		/// <summary>
		/// Starts in "BM", matching the tab states Init sets, so a first click on the bookmark tab
		/// does nothing.
		/// </summary>
		private string mBookmarkMode = "BM";

		private global::Game.Entity.RootView.ViewType mCurrentView;

		public Common.MultiStateButton.MultiStateButton mRecentAttackerBtn;

		public Common.MultiStateButton.MultiStateButton mBookmarkBtn;

		private Lib.Engine.Audio.SoundInitParams mSoundInitParams_BookmarksOpen;

		private void Start()
		{
		}

		private void Update()
		{
		}

		public void Init()
		{
			// Looked up only here; every later method dereferences it, so calling them before Init
			// throws.
			this.mBookmarkItemController = this.mBookmarkContainer.GetComponentInChildren<BookmarkItemController>();
			this.mRecentAttackerBtn.SetState("normal");
			this.mBookmarkBtn.SetState("TabSelected");
			// The sound parameters are fetched once and reused on later Init calls, but the sound
			// plays on every Init.
			if (this.mSoundInitParams_BookmarksOpen == null)
			{
				this.mSoundInitParams_BookmarksOpen = Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst.GetSoundFromBankName("uibuttonbasebookmarks", null);
			}
			Lib.Core.Utils.Singleton<Lib.Engine.Audio.AudioEngine>.Inst.Play(this.mSoundInitParams_BookmarksOpen);
			// Items start at the next free depth above this dialog so they draw over its widgets.
			this.mBookmarkItemController.Init(NGUITools.CalculateNextDepth(base.gameObject));
		}

		public void OpenBookmarkWithId(string id)
		{
			// Switching tab first makes sure the bookmark list is built before the item controller
			// is asked to open one of its entries.
			if (this.mBookmarkMode != "BM")
			{
				this.OnBookmarkTabClick();
			}
			this.mBookmarkItemController.OpenBookmarkWithId(id);
		}

		public void OnBookmarkTabClick()
		{
			// Repeat clicks on the active tab are ignored, so the list is not rebuilt.
			if (this.mBookmarkMode != "BM")
			{
				this.mBookmarkMode = "BM";
				this.mRecentAttackerBtn.SetState("normal");
				this.mBookmarkBtn.SetState("TabSelected");
				// The other tab's items are removed before the new list is built, so the two lists
				// never share the container.
				this.ClearRecentAttackers();
				this.ShowBookmarks();
			}
		}

		public void OnRecentAttackersTabClick()
		{
			if (this.mBookmarkMode != "RA")
			{
				this.mBookmarkMode = "RA";
				this.mRecentAttackerBtn.SetState("TabSelected");
				this.mBookmarkBtn.SetState("normal");
				this.ClearBookmarks();
				this.ShowRecentAttackers();
			}
		}

		public void ShowBookmarks()
		{
			if (this.mBookmarkMode != "BM")
			{
				return;
			}
			this.mBookmarkItemController.ResetIndex();
			List<BookmarkController> list = new List<BookmarkController>();
			foreach (BookmarkController current in Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<BookmarkController>())
			{
				list.Add(current);
			}
			// Sorts by Id parsed as an integer, highest first: Ids "3", "10", "7" give 10, 7, 3,
			// where a string sort would put "7" first. A non-numeric Id makes int.Parse throw a
			// FormatException.
			list.Sort(delegate(BookmarkController n1, BookmarkController n2)
			{
				int firstId = int.Parse(n1.Id);
				return int.Parse(n2.Id).CompareTo(firstId);
			});
			// The total is set before any item is added.
			this.mBookmarkItemController.BookmarkCount = list.Count;
			foreach (BookmarkController current2 in list)
			{
				this.mBookmarkItemController.AddBookmark(current2);
			}
			list = null;
		}

		public void AddBookmark(BookmarkController bookmark)
		{
			// Bookmarks created while the RA tab is showing are not added here; they appear when
			// ShowBookmarks runs on the next switch back.
			if (this.mBookmarkMode == "BM")
			{
				this.mBookmarkItemController.AddNewBookmark(bookmark);
			}
		}

		public void RemoveBookmark(BookmarkController data)
		{
			if (this.mBookmarkMode != "BM")
			{
				return;
			}
			if (data == null)
			{
				return;
			}
		}

		public void UpdateRecentAttackers()
		{
			// Rebuilds the RA list from the context only while that tab is showing.
			if (this.mBookmarkMode != "RA")
			{
				return;
			}
			this.ClearRecentAttackers();
			this.ShowRecentAttackers();
		}

		private void ShowRecentAttackers()
		{
			if (this.mBookmarkMode != "RA")
			{
				return;
			}
			this.mBookmarkItemController.ResetIndex();
			List<RecentAttackerData> list = new List<RecentAttackerData>();
			Lib.Engine.GameData.Context context = Lib.Engine.GameData.Context.Root.Get("dialog.bookmarks");
			string recentAttackers = string.Empty;
			// The value is a comma-separated list of context paths, one per entry.
			context.TryGetValue("recentattackers", out recentAttackers);
			string[] entries = recentAttackers.Split(new char[]
			{
				','
			});
			for (int i = 0; i < entries.Length; i++)
			{
				// Reading stops at the first empty entry, so a trailing comma ends the list:
				// "p.a.12,p.b.34," gives two entries, and an empty value gives none.
				if (entries[i] == string.Empty)
				{
					break;
				}
				string entryPath = entries[i];
				Lib.Engine.GameData.ContextNode contextNode = Lib.Engine.GameData.Context.Root.Get(entryPath);
				string[] pathParts = entryPath.Split(new char[]
				{
					'.'
				});
				// The battle id is the last dot-separated part of the path, for example "34" for
				// "p.b.34".
				string battleId = pathParts[pathParts.Length - 1];
				string attackerName = string.Empty;
				string attackerId = string.Empty;
				string winnerId = string.Empty;
				int attackCount = -1;
				contextNode.TryGetValue("attackerId", out attackerId);
				contextNode.TryGetValue("winnerId", out winnerId);
				contextNode.TryGetValue("attackcount", out attackCount);
				// The shown name comes from the "winner" field when attackerId equals winnerId,
				// and from "loser" otherwise.
				if (attackerId == winnerId)
				{
					contextNode.TryGetValue("winner", out attackerName);
				}
				else
				{
					contextNode.TryGetValue("loser", out attackerName);
				}
				// Underscores become spaces, so "Red_Fleet" becomes "Red Fleet". The name is then
				// written back to the node so context-bound widgets can read it.
				attackerName = attackerName.Replace('_', ' ');
				contextNode["attackerName"] = attackerName;
				if (attackCount > 1)
				{
					contextNode["attackCount"] = attackCount;
				}
				else
				{
					contextNode["attackCount"] = attackCount;
				}
				RecentAttackerData recentAttackerData = new RecentAttackerData();
				recentAttackerData.battleId = battleId;
				recentAttackerData.playerName = attackerName;
				recentAttackerData.timesAttacked = attackCount;
				recentAttackerData.playerId = attackerId;
				list.Add(recentAttackerData);
			}
			for (int j = 0; j < list.Count; j++)
			{
				this.mBookmarkItemController.AddRecentAttackerItem(list[j]);
			}
			list.Clear();
			list = null;
		}

		private void ClearRecentAttackers()
		{
			this.mBookmarkItemController.RemoveAllRecentAttackersInstant();
		}

		private void ClearBookmarks()
		{
			this.mBookmarkItemController.RemoveAllBookmarksInstant();
		}

		public void SetRecentAttackersFunctionsLocked(bool locked)
		{
			this.mBookmarkItemController.SetRecentAttackersFunctionsLocked(locked);
		}

		protected override void OnDestroy()
		{
			// Both lists are removed before the reference is dropped, whichever tab was showing.
			this.mBookmarkItemController.RemoveAllBookmarksInstant();
			this.mBookmarkItemController.RemoveAllRecentAttackersInstant();
			this.mBookmarkItemController = null;
			base.OnDestroy();
		}

		public override void OnDepthLayerChanged(int depth)
		{
			// Items are pushed one layer above the dialog's new depth, keeping the same
			// above-the-dialog placement that Init sets up.
			this.mBookmarkItemController.PushItems(depth + 1);
			base.OnDepthLayerChanged(depth);
		}
	}
}
