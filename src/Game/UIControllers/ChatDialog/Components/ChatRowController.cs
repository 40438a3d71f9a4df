using System;
using System.Text;
using System.Text.RegularExpressions;
using Game.Entity;
using Game.UIControllers.ChatDialog.Data;
using Lib.Core.Logging;
using Lib.Core.Utils;
using UnityEngine;
using Logger = Lib.Core.Logging.Logger;

namespace Game.UIControllers.ChatDialog.Components
{
	/// <summary>
	/// One line of the chat, on the row prefab that the ChatUIController pools: writes the line in the
	/// colours the controller sets (player name, private, announcement, system lines), marks the map
	/// coordinates in it as links that open that place on a click, and carries the ignore button of
	/// the player who said it.
	/// </summary>
	public class ChatRowController : MonoBehaviour
	{
		private static Logger log = Log.GetLoggerForClass(typeof(ChatRowController));

		// "mapId,x,y" as the views write a location into chat.
		private static readonly Regex COORDINATE_PATTERN = new Regex(@"\b(\d+),(-?\d+),(-?\d+)\b");

		[SerializeField] private UIWidget Widget;
		[SerializeField] private UILabel MessageLabel;
		[SerializeField] private TweenAlpha AlphaTween;
		[SerializeField] private UIDragScrollView DragScrollView;
		[SerializeField] private Collider RowCollider;
		[SerializeField] private GameObject IgnoreButton;
		[SerializeField] private UISprite IgnoreIcon;
		[SerializeField] private string IgnoredSpriteName = string.Empty;
		[SerializeField] private string NotIgnoredSpriteName = string.Empty;

		private ChatUIController mOwner;
		private Transform mCachedTransform;
		private ChatMessageInfo mInfo;
		private ChatChannelType mChannel = ChatChannelType.None;
		private string mHyperlink;

		/// <summary>The player asked to ignore (true) or stop ignoring (false) the player of this line.</summary>
		public event Action<ChatPlayerInfo, bool> OnIgnoreUser;

		public Transform CachedTransform
		{
			get
			{
				if (mCachedTransform == null)
				{
					mCachedTransform = transform;
				}
				return mCachedTransform;
			}
		}

		public UIWidget Widgit
		{
			get
			{
				if (Widget == null)
				{
					Widget = GetComponent<UIWidget>();
				}
				return Widget;
			}
		}

		public TweenAlpha AlphaAnimator
		{
			get
			{
				if (AlphaTween == null)
				{
					AlphaTween = GetComponent<TweenAlpha>();
				}
				return AlphaTween;
			}
		}

		/// <summary>Height of the row in pixels: the taller of the row widget and its text.</summary>
		public float Height
		{
			get
			{
				int height = Widgit != null ? Widgit.height : 0;
				if (MessageLabel != null && MessageLabel.height > height)
				{
					height = MessageLabel.height;
				}
				return height;
			}
		}

		public ChatMessageInfo Info { get { return mInfo; } }
		public ChatChannelType Channel { get { return mChannel; } }
		public string Text { get { return MessageLabel != null ? MessageLabel.text : string.Empty; } }

		/// <summary>The first location linked in the line, or null.</summary>
		public string Hyperlink { get { return mHyperlink; } }

		public void Init(ChatUIController owner, UIScrollView scrollView)
		{
			mOwner = owner;
			if (DragScrollView != null)
			{
				DragScrollView.scrollView = scrollView;
			}
			ScrollViewEnabled(owner != null && owner.ScrollViewEnabled);
		}

		public void SetData(ChatMessageInfo info, ChatChannelType channel)
		{
			mInfo = info;
			mChannel = channel;
			mHyperlink = null;

			StringBuilder text = new StringBuilder();
			switch (info.MessageType)
			{
				case ChatMessageType.PlayerLine:
					AppendPlayerLine(info, channel, text);
					break;
				default:
					AppendColour(text, mOwner.GetColorForSystemMessage(info.MessageType));
					text.Append(info.Body).Append("[-]");
					break;
			}

			if (MessageLabel != null)
			{
				MessageLabel.text = text.ToString();
			}
			if (RowCollider != null)
			{
				RowCollider.enabled = mHyperlink != null || (mOwner != null && mOwner.ScrollViewEnabled);
			}
			UpdateIgnoreButtonState();
		}

		/// <summary>Shows the ignore button on lines of other players, in its ignored or not-ignored look.</summary>
		public void UpdateIgnoreButtonState()
		{
			bool show = CanIgnore();
			if (IgnoreButton != null)
			{
				IgnoreButton.SetActive(show);
			}
			if (show && IgnoreIcon != null)
			{
				IgnoreIcon.spriteName = mOwner.IsPlayerIgnored(mInfo.Player) ? IgnoredSpriteName : NotIgnoredSpriteName;
			}
		}

		/// <summary>Rows take part in dragging the list only while it is longer than its panel.</summary>
		public void ScrollViewEnabled(bool enabled)
		{
			if (DragScrollView != null)
			{
				DragScrollView.enabled = enabled;
			}
		}

		/// <summary>The ignore button: toggle ignoring the player of this line.</summary>
		public void OnIgnoreClick()
		{
			if (!CanIgnore() || OnIgnoreUser == null)
			{
				return;
			}
			OnIgnoreUser(mInfo.Player, !mOwner.IsPlayerIgnored(mInfo.Player));
		}

		/// <summary>A click on the line opens the first location linked in it.</summary>
		public void OnClick()
		{
			if (string.IsNullOrEmpty(mHyperlink))
			{
				return;
			}
			Match match = COORDINATE_PATTERN.Match(mHyperlink);
			int mapId = int.Parse(match.Groups[1].Value);
			if (!RootView.Inst.IsValidMetaMapId(mapId))
			{
				log.Info("Chat link to a map that cannot be opened: ", mHyperlink);
				return;
			}
			Vector2 pos = new Vector2(int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value));
			RootView.Inst.NavigateToMetaViewCoords(mapId, pos, true);
		}

		private bool CanIgnore()
		{
			return mOwner != null && mOwner.IgnoreIconEnabled && mInfo.MessageType == ChatMessageType.PlayerLine
				&& mInfo.Player.IsValid && mInfo.Player.IsValidPlayer && !mInfo.Player.IsLocalPlayer;
		}

		private void AppendPlayerLine(ChatMessageInfo info, ChatChannelType channel, StringBuilder text)
		{
			ChatPlayerInfo player = info.Player;
			string name = StringUtil.SanitiseUserStringForDisplay(channel == ChatChannelType.Alliance ? player.TaglessName : player.FullName, true);
			text.Append('[').Append(mOwner.PlayerNameColourStr).Append(']').Append(name).Append("[-]: ");

			Color colour = mOwner.ChatMessasgeColour;
			if (info.Private)
			{
				colour = mOwner.PrivateMessageColour;
			}
			else if (info.Announcement)
			{
				colour = mOwner.AnnouncementMessageColour;
			}
			AppendColour(text, colour);
			AppendWithHyperlinks(info.Body, text);
			text.Append("[-]");
		}

		private void AppendWithHyperlinks(string body, StringBuilder text)
		{
			int last = 0;
			foreach (Match match in COORDINATE_PATTERN.Matches(body))
			{
				text.Append(body, last, match.Index - last);
				mOwner.WrapHyperlink(match.Value, text);
				if (mHyperlink == null)
				{
					mHyperlink = match.Value;
				}
				last = match.Index + match.Length;
			}
			text.Append(body, last, body.Length - last);
		}

		private static void AppendColour(StringBuilder text, Color colour)
		{
			text.Append('[')
				.Append(((int)(Mathf.Clamp01(colour.r) * 255f)).ToString("X2"))
				.Append(((int)(Mathf.Clamp01(colour.g) * 255f)).ToString("X2"))
				.Append(((int)(Mathf.Clamp01(colour.b) * 255f)).ToString("X2"))
				.Append(']');
		}
	}
}
