using System;
using System.Collections.Generic;
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Logger = Lib.Core.Logging.Logger;

namespace Game.UIControllers.PlayerFeed
{
	/// <summary>
	/// Keeps the HUD notifications and decides which of them the NotificationDisplayController
	/// shows: those meant for the current game mode, most urgent first (lowest priority number,
	/// then oldest), at most MAX_DISPLAYED at a time.
	/// </summary>
	public class HUDNotificationManager : IDisposable
	{
		private static Logger log = Log.GetLoggerForClass(typeof(HUDNotificationManager));

		public const string DEFAULT_PREFAB_PATH = "UIAssets/Prefabs/UI/HUD/NotificationItem.prefab";
		public const int MAX_DISPLAYED = 5;

		private static readonly char[] MODE_SEPARATOR = new char[] { ',' };

		private List<HUDNotificationItem> mItems = new List<HUDNotificationItem>();
		private NotificationDisplayController mController;
		private string mGameMode = RootView.ViewType.Base.ToString();
		private bool mHUDReady;
		private bool mPurgeRequired;
		private int mNextId;

		public HUDNotificationManager()
		{
			UIEventController.onClearNotifications += ClearNotifications;
		}

		public NotificationDisplayController Controller
		{
			set
			{
				mController = value;
				DisplayAppropriateNotifications();
			}
		}

		/// <summary>The HUD that shows the list is up; nothing is shown while it is not.</summary>
		public bool HUDReady
		{
			get { return mHUDReady; }
			set
			{
				mHUDReady = value;
				DisplayAppropriateNotifications();
			}
		}

		/// <summary>All open notifications, in the order they were added.</summary>
		public List<HUDNotificationItem> Items
		{
			get { return mItems; }
		}

		public void SetGameMode(RootView.ViewType viewType)
		{
			mGameMode = viewType.ToString();
			mPurgeRequired = true;
			DisplayAppropriateNotifications();
		}

		/// <summary>
		/// Adds a notification. gameModes lists the RootView.ViewType names it shows in, separated by
		/// commas; priority orders the list (lower first); onClick runs when the player clicks it.
		/// For a unique notification, if one of the same type and id is already open, that one is returned
		/// and no second one is added.
		/// </summary>
		public HUDNotificationItem AddNotification(string noteType, string id, string message, string messageTarget,
			bool dismissAfterInteraction, bool autoDismiss, bool clearable, bool unique, float time, string gameModes,
			int priority, Call onClick = null, string prefabPath = DEFAULT_PREFAB_PATH, string contextPath = "",
			string frameworkResponseData = "")
		{
			if (unique)
			{
				HUDNotificationItem existing = FindItem(noteType, id);
				if (existing != null)
				{
					return existing;
				}
			}

			if (string.IsNullOrEmpty(prefabPath))
			{
				prefabPath = DEFAULT_PREFAB_PATH;
			}

			string[] modes = string.IsNullOrEmpty(gameModes) ? new string[0] : gameModes.Split(MODE_SEPARATOR, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < modes.Length; i++)
			{
				modes[i] = modes[i].Trim();
			}

			mNextId++;
			string uniqueId = StringUtil.EmptyStringBuilder.Append(noteType).Append('.').Append(id).Append('.').Append(mNextId).ToString();

			HUDNotificationItem item = new HUDNotificationItem(this, uniqueId, id, noteType, message, messageTarget,
				dismissAfterInteraction, autoDismiss, clearable, unique, time, modes, priority,
				onClick, prefabPath, contextPath ?? string.Empty, frameworkResponseData ?? string.Empty);
			mItems.Add(item);

			log.Info("Add notification. ID: ", uniqueId, ", NoteType: ", noteType, ", Message: ", message, ", MessageTarget: ", messageTarget);

			DisplayAppropriateNotifications();
			return item;
		}

		public void CloseItem(HUDNotificationItem item)
		{
			if (item == null || !mItems.Remove(item))
			{
				return;
			}

			if (mController != null)
			{
				mController.DisposeItem(item.ID);
			}
			item.MarkClosed();

			mPurgeRequired = true;
			DisplayAppropriateNotifications();
		}

		public void RemoveAllNotificationsByType(string noteType)
		{
			List<HUDNotificationItem> toClose = new List<HUDNotificationItem>();
			for (int i = 0; i < mItems.Count; i++)
			{
				if (mItems[i].NoteType == noteType)
				{
					toClose.Add(mItems[i]);
				}
			}
			CloseItems(toClose);
		}

		/// <summary>Places the notifications that belong on screen now and takes the others off.</summary>
		public void DisplayAppropriateNotifications()
		{
			if (mController == null || !mHUDReady)
			{
				return;
			}

			List<HUDNotificationItem> shown = GetDisplayList();

			// Purging also drops the display's pending loads, so only purge when something must go:
			// an item shown that no longer belongs on screen, or one closed or hidden since the last pass.
			if (mPurgeRequired || AnyDisplayedNotIn(shown))
			{
				mPurgeRequired = false;
				mController.PurgeItemsNotIn(shown);
			}

			for (int i = 0; i < shown.Count; i++)
			{
				HUDNotificationItem item = shown[i];
				int index = mController.GetIndexOfNotification(item);
				if (index == -1)
				{
					mController.CreateNotificationAtIndex(item, i);
				}
				else if (index != i)
				{
					mController.ShiftToIndex(item, i);
				}
			}
		}

		public void DEBUGSnapshot(string reason)
		{
			log.Info("------ HUDNotificationManager: ", reason, " - mode: ", mGameMode, ", ready: ", mHUDReady);
			for (int i = 0; i < mItems.Count; i++)
			{
				HUDNotificationItem item = mItems[i];
				log.Info("------ index: ", i, " - id: ", item.ID, " priority: ", item.Priority, " msg: ", item.Message, " msg target: ", item.MessageTarget);
			}
			if (mController != null)
			{
				mController.DEBUGSnapshot();
			}
		}

		public void Dispose()
		{
			UIEventController.onClearNotifications -= ClearNotifications;
			mController = null;
			mItems.Clear();
		}

		private bool AnyDisplayedNotIn(List<HUDNotificationItem> shown)
		{
			for (int i = 0; i < mItems.Count; i++)
			{
				if (!shown.Contains(mItems[i]) && mController.GetIndexOfNotification(mItems[i]) != -1)
				{
					return true;
				}
			}
			return false;
		}

		private List<HUDNotificationItem> GetDisplayList()
		{
			List<HUDNotificationItem> shown = new List<HUDNotificationItem>();
			for (int i = 0; i < mItems.Count; i++)
			{
				if (mItems[i].ShowsInMode(mGameMode))
				{
					shown.Add(mItems[i]);
				}
			}

			// List.Sort is not stable: order by priority, then by time, then by arrival.
			shown.Sort(delegate(HUDNotificationItem a, HUDNotificationItem b)
			{
				int cmp = a.Priority.CompareTo(b.Priority);
				if (cmp == 0)
				{
					cmp = a.Time.CompareTo(b.Time);
				}
				if (cmp == 0)
				{
					cmp = mItems.IndexOf(a).CompareTo(mItems.IndexOf(b));
				}
				return cmp;
			});

			if (shown.Count > MAX_DISPLAYED)
			{
				shown.RemoveRange(MAX_DISPLAYED, shown.Count - MAX_DISPLAYED);
			}
			return shown;
		}

		private HUDNotificationItem FindItem(string noteType, string scriptId)
		{
			for (int i = 0; i < mItems.Count; i++)
			{
				if (mItems[i].NoteType == noteType && mItems[i].ScriptID == scriptId)
				{
					return mItems[i];
				}
			}
			return null;
		}

		private void ClearNotifications()
		{
			List<HUDNotificationItem> toClose = new List<HUDNotificationItem>();
			for (int i = 0; i < mItems.Count; i++)
			{
				if (mItems[i].Clearable)
				{
					mItems[i].HasBeenRead = true;
					toClose.Add(mItems[i]);
				}
			}
			CloseItems(toClose);
		}

		private void CloseItems(List<HUDNotificationItem> toClose)
		{
			for (int i = 0; i < toClose.Count; i++)
			{
				mItems.Remove(toClose[i]);
				if (mController != null)
				{
					mController.DisposeItem(toClose[i].ID);
				}
				toClose[i].MarkClosed();
			}
			if (toClose.Count > 0)
			{
				mPurgeRequired = true;
				DisplayAppropriateNotifications();
			}
		}
	}
}
