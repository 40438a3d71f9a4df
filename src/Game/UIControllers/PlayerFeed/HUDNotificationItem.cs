using System;
using Lib.Core.Process;

namespace Game.UIControllers.PlayerFeed
{
	/// <summary>
	/// One notification of the HUD notification list: what it says, where and how long it shows,
	/// and what a click on it does. Made by HUDNotificationManager.AddNotification; the
	/// NotificationItem on its prefab is the skin that shows it.
	/// </summary>
	public class HUDNotificationItem
	{
		private readonly HUDNotificationManager mManager;
		private readonly string mID;
		private readonly string mScriptID;
		private readonly string mNoteType;
		private readonly string mMessage;
		private readonly string mMessageTarget;
		private readonly bool mDismissAfterInteraction;
		private readonly bool mAutoDismiss;
		private readonly bool mClearable;
		private readonly bool mUnique;
		private readonly float mTime;
		private readonly string[] mGameModes;
		private readonly int mPriority;
		private readonly Call mOnClick;
		private readonly string mPrefabPath;
		private readonly string mContextPath;
		private readonly string mFrameworkResponseData;
		private bool mHasBeenRead;
		private bool mClosed;

		/// <summary>Raised once, when the notification leaves the list (clicked, timed out or closed by code).</summary>
		public event Action OnClose;

		public HUDNotificationItem(HUDNotificationManager manager, string id, string scriptId, string noteType, string message, string messageTarget,
			bool dismissAfterInteraction, bool autoDismiss, bool clearable, bool unique, float time, string[] gameModes, int priority,
			Call onClick, string prefabPath, string contextPath, string frameworkResponseData)
		{
			mManager = manager;
			mID = id;
			mScriptID = scriptId;
			mNoteType = noteType;
			mMessage = message;
			mMessageTarget = messageTarget;
			mDismissAfterInteraction = dismissAfterInteraction;
			mAutoDismiss = autoDismiss;
			mClearable = clearable;
			mUnique = unique;
			mTime = time;
			mGameModes = gameModes;
			mPriority = priority;
			mOnClick = onClick;
			mPrefabPath = prefabPath;
			mContextPath = contextPath;
			mFrameworkResponseData = frameworkResponseData;
		}

		/// <summary>Unique id of this notification in the list.</summary>
		public string ID { get { return mID; } }

		/// <summary>The id the caller gave it; scripts find the notification as "notification." + ScriptID.</summary>
		public string ScriptID { get { return mScriptID; } }

		/// <summary>The kind of notification ("Battle", "Alliance", "Research"...), which picks its icon.</summary>
		public string NoteType { get { return mNoteType; } }

		public string Message { get { return mMessage; } }
		public string MessageTarget { get { return mMessageTarget; } }

		/// <summary>A click (or a swipe) removes it; otherwise a click only runs its action.</summary>
		public bool DismissAfterInteraction { get { return mDismissAfterInteraction; } }

		/// <summary>It fades out by itself after a while.</summary>
		public bool AutoDismiss { get { return mAutoDismiss; } }

		/// <summary>The "clear notifications" gesture removes it.</summary>
		public bool Clearable { get { return mClearable; } }

		/// <summary>Only one open notification of this type and script id is kept.</summary>
		public bool Unique { get { return mUnique; } }

		public float Time { get { return mTime; } }
		public int Priority { get { return mPriority; } }
		public string PrefabPath { get { return mPrefabPath; } }
		public string ContextPath { get { return mContextPath; } }
		public string FrameworkResponseData { get { return mFrameworkResponseData; } }

		public bool HasBeenRead
		{
			get { return mHasBeenRead; }
			set { mHasBeenRead = value; }
		}

		/// <summary>True if the notification shows in the given game mode (a RootView.ViewType name).</summary>
		public bool ShowsInMode(string mode)
		{
			for (int i = 0; i < mGameModes.Length; i++)
			{
				if (mGameModes[i] == mode)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The player clicked it: run its action, and take it off the list unless it stays after
		/// interaction (a warning that only a later event closes).
		/// </summary>
		public void OnClickClose()
		{
			if (mClosed)
			{
				return;
			}
			mHasBeenRead = true;
			if (mOnClick != null)
			{
				mOnClick.Process();
			}
			if (mDismissAfterInteraction)
			{
				mManager.CloseItem(this);
			}
		}

		/// <summary>It faded out or was swiped away without a click: take it off the list.</summary>
		public void OnAutoClose()
		{
			mManager.CloseItem(this);
		}

		// Called by the manager when the item leaves its list.
		internal void MarkClosed()
		{
			if (mClosed)
			{
				return;
			}
			mClosed = true;
			if (OnClose != null)
			{
				OnClose();
			}
		}
	}
}
