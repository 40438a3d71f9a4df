using System.Collections.Generic;
using System.Linq;
using Game.UIControllers.ChatDialog.Data;
using UnityEngine;

namespace Game.UIControllers.ChatDialog.Components
{
	/// <summary>
	/// One channel tab of the chat: the channel it is joined to, the last lines said on it (at most
	/// the tab's maximum, oldest dropped first), and its alert sprite, which lights up when a player
	/// line arrives while another tab is shown.
	/// </summary>
	public class ChatTab
	{
		private readonly ChatChannelType mChannel;
		private readonly UISprite mAlertSprite;
		private readonly float mFadeAlertTime;
		private readonly int mMaxMessages;
		private readonly List<ChatMessageInfo> mMessages;

		private ChatChannelInfo mChannelInfo;
		private bool mActive;
		private bool mAlertShowing;

		public ChatTab(ChatUIController owner, ChatChannelType channel, UISprite alertSprite, float fadeAlertTime, int maxMessages)
		{
			mChannel = channel;
			mAlertSprite = alertSprite;
			mFadeAlertTime = fadeAlertTime;
			mMaxMessages = maxMessages;
			mMessages = new List<ChatMessageInfo>(maxMessages);
			mChannelInfo = new ChatChannelInfo(string.Empty);

			if (mAlertSprite != null)
			{
				mAlertSprite.alpha = 0f;
			}
		}

		public ChatChannelType Channel { get { return mChannel; } }

		/// <summary>The channel the tab is joined to; not valid while it is joined to none.</summary>
		public ChatChannelInfo ChannelInfo { get { return mChannelInfo; } }

		/// <summary>The lines of the tab, newest first: the chat puts each one it reads above those before it.</summary>
		public IEnumerable<ChatMessageInfo> Messages { get { return Enumerable.Reverse(mMessages); } }

		public int MessageCount { get { return mMessages.Count; } }

		/// <summary>A line a player said on the channel.</summary>
		public void AddMessage(ChatMessageInfo message)
		{
			Store(message);
			if (!mActive)
			{
				ShowAlert(true);
			}
		}

		/// <summary>A line of the client's own (join and leave notes, help, errors).</summary>
		public void AddSystemMessage(ChatMessageInfo message)
		{
			Store(message);
		}

		public void Clear()
		{
			mMessages.Clear();
		}

		public void OnActivate()
		{
			mActive = true;
			ShowAlert(false);
		}

		public void OnDeactivate()
		{
			mActive = false;
		}

		/// <summary>Joined a channel: the lines of any earlier channel go.</summary>
		public void OnJoinChannel(ChatChannelInfo channelInfo)
		{
			mChannelInfo = channelInfo;
			mMessages.Clear();
		}

		/// <summary>
		/// Left the channel. A group is gone once left, so its lines go with it; the lines of a
		/// sector, planet or alliance channel stay until the next one is joined.
		/// </summary>
		public void OnLeaveChannel(ChatChannelInfo channelInfo)
		{
			mChannelInfo = new ChatChannelInfo(string.Empty);
			if (mChannel == ChatChannelType.Group)
			{
				mMessages.Clear();
			}
		}

		private void Store(ChatMessageInfo message)
		{
			if (mMaxMessages > 0 && mMessages.Count >= mMaxMessages)
			{
				mMessages.RemoveAt(0);
			}
			mMessages.Add(message);
		}

		private void ShowAlert(bool show)
		{
			if (mAlertShowing == show)
			{
				return;
			}
			mAlertShowing = show;
			if (mAlertSprite != null)
			{
				TweenAlpha.Begin(mAlertSprite.gameObject, mFadeAlertTime, show ? 1f : 0f);
			}
		}
	}
}
