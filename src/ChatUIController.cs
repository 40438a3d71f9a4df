/*
 * Drives an in-game chat panel with one tab per chat channel, a pool of reusable scrolling message
 * rows, and a few floating rows shown while the panel is collapsed. Init must run before anything
 * else: it builds both row pools, creates a ChatTab per channel, resets each channel's values in
 * the UI context, and hooks the tab, tween and per-frame callbacks. Server lines enter through
 * DispatchChat, which parses "channelId verb payload" and routes to handlers that update tab
 * history, context values and visible rows. Player input leaves through OnTextSubmit and
 * ProcessSlashCommand, which send command lines over the gateway connection. The ignored-player
 * list is shared by incoming message filtering, the rows' ignore buttons and the ignore commands.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using UnityEngine;

using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.ClientSettings;
using Lib.Engine.GameData;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.Event;
using Lib.Engine.Entity.UI.UIManagement;
using Game;
using Game.Comms.Base;
using Game.UIControllers.ChatDialog.Components;
using Game.UIControllers.ChatDialog.Data;
using Game.Controllers;
using Game.Entity;

public sealed class ChatUIController : DialogController
{ 
    /// <summary>
    /// These bracketed keys become display text through Context.Root.Process, either directly or
    /// through SystemMessage with resolveStringContext set, before they reach a row.
    /// </summary>
    private const string CHAT_DEFAULT_MESSAGE = "[/s.chat_begin_typing]";
    private const string SYS_MSG_NOT_IN_CHAT_CHANNEL = "[/s.chat_sys_msg_not_in_chat]";
    private const string SYS_MSG_HELP = "[/s.chat_sys_msg_help]";
    /// <summary>
    /// Two keys joined by a newline, so the Group tab's help shows the general help followed by the
    /// group help.
    /// </summary>
    private const string SYS_MSG_HELP_GROUP = "[/s.chat_sys_msg_help]\n[/s.chat_sys_msg_help_group]";
    private const string SYS_MSG_HELP_NO_IGNORE = "[/s.chat_sys_msg_help_no_ignore]";
    private const string SYS_MSG_HELP_GROUP_NO_IGNORE = "[/s.chat_sys_msg_help_no_ignore]\n[/s.chat_sys_msg_help_group]";
    private const string SYS_MSG_UNKNOWN_COMMAND = "[/s.chat_sys_msg_unknown_cmd]";
    private const string SYS_MSG_MUTED = "[/s.chat_sys_msg_muted]";
    private const string SYS_MSG_GROUP_INFO = "[/s.chat_sys_msg_grp_info]";
    private const string SYS_MSG_ALREADY_IN_GROUP = "[/s.chat_sys_msg_already_in_group]";
    private const string SYS_MSG_NO_SPACE_ALLOWED = "[/s.chat_sys_msg_grp_no_spaces]";
    private const string SYS_MSG_ALPHA_CHAR_ONLY = "[/s.chat_sys_msg_grp_alphanumeric]";
    private const string SYS_MSG_CHAR_LIMIT = "[/s.chat_sys_msg_grp_character_limit]";
    private const string SYS_MSG_JOIN_HELP = "[/s.chat_sys_msg_grp_join_help]";
    private const string SYS_MSG_NOT_IN_GROUP = "[/s.chat_sys_msg_grp_not_in_grp]";
    private const string SYS_MSG_CHN_DISCONNECTED = "[/s.chat_sys_msg_chn_disconnected]";
    private const string SYS_MSG_JOIN_SECTOR = "[/s.chat_sys_msg_chn_join_sector]";
    private const string SYS_MSG_JOIN_PLANET = "[/s.chat_sys_msg_chn_join_planet]";
    private const string SYS_MSG_JOIN_GROUP = "[/s.chat_sys_msg_chn_join_group]";
    private const string SYS_MSG_JOIN_ALLIANCE = "[/s.chat_sys_msg_chn_join_alliance]";
    private const string SYS_MSG_PLAYER_WELCOME = "[/s.chat_sys_msg_player_welcome]";
    private const string SYS_MSG_PLAYER_JOINED = "[/s.chat_sys_msg_player_joined]";
    private const string SYS_MSG_PLAYER_LEFT = "[/s.chat_sys_msg_player_left]";
    private const string SYS_MSG_UNKNOWN_USER_ID = "[/s.chat_sys_msg_unknown_user_id]";
    private const string SYS_MSG_PLAYER_IGNORED = "[/s.chat_sys_msg_ignored_user]";
    private const string SYS_MSG_PLAYER_UNIGNORED = "[/s.chat_sys_msg_unignored_user]";
    private const string SYS_MSG_MAX_IGNORED = "[/s.chat_sys_msg_full_ignore_list]";
    private const string SYS_MSG_PLAYER_LIST_TITLE = "[/s.chat_sys_msg_player_list_title]";
    private const string SYS_MSG_TYPE_NEXT_FOR_MORE = "[/s.chat_sys_msg_type_next_for_more]";
    private const string SYS_MSG_END_OF_LIST = "[/s.chat_sys_msg_end_of_list]";
    private const string SYS_MSG_NO_MORE_IGNORED = "[/s.chat_sys_msg_no_ignored_users]";

    /// <summary>
    /// MAX_MESSAGES sizes the row pool and each tab's history, so a full tab history can be shown
    /// without running out of rows; MAX_CHARACTERS caps the input field, outgoing text and every
    /// ChatMessageInfo body.
    /// </summary>
    public const int MAX_MESSAGES = 100;
    public const int MAX_CHARACTERS = 255;

    /// <summary>
    /// Tabs are indexed by casting ChatChannelType to int, so channel values 0 to 3 must map to the
    /// tab slots created in Init.
    /// </summary>
    private const int CHANNEL_TAB_COUNT = 4;

	private static Logger log = Log.GetLoggerForClass(typeof(ChatUIController));

    //
    // Serialized vars
    //
	[SerializeField] private int NumUsersToDisplayPerPage = 10;
    /// <summary>
    /// Duration of the alert sprite fades, both for the main alert here and for the alert sprite
    /// passed to each ChatTab.
    /// </summary>
    [SerializeField] private float FadeAlertTime = 0.5f;
    [SerializeField] private ContextPathComponent ContextPath;

	/// <summary>
	/// Number of floating rows created once in InitFloatingRowPool; zero or less turns floating
	/// messages off in AddFloatingMessage.
	/// </summary>
	[SerializeField] private int FloatingRowMax = 3;
	[SerializeField] private float FloatingRowFadeTime = 5f;
    /// <summary>
    /// With WebStyle, rows are laid out oldest at the top and newest at the bottom, and the scroll
    /// view is kept at the bottom. Otherwise the newest row is placed at the top and the view is
    /// kept at the top.
    /// </summary>
    [SerializeField] private bool WebStyle = true;
    /// <summary>
    /// Gates the /list, /ignore and /unignore commands, picks the help text variant, and makes
    /// OnIgnoreUser reject row requests; IgnoreIconEnabled also needs ShowIgnoreIcon.
    /// </summary>
    [SerializeField] private bool AllowIgnoreCommand = true;
    [SerializeField] private bool ShowIgnoreIcon = true;

	/// <summary>
	/// Local point that the expand and collapse code converts to screen space;
	/// OnPositionTweenUpdated moves the anchored button toward it as the container tweens.
	/// </summary>
	[SerializeField] private Vector3 ButtonOpenPosition;
	[SerializeField] private BoneAnchorComponent ButtonAnchor;
	[SerializeField] private Transform HudOffsetPoint;
	
	//Color info
	[SerializeField] private Color SysMsgColorInfo = Color.white;
	[SerializeField] private Color SysMsgColorError = Color.red;
	[SerializeField] private Color WhisperColour = Color.white;
	[SerializeField] private Color NormalColour = Color.white;
	[SerializeField] private Color AnnouncementColour = Color.white;
	[SerializeField] private Color PlayerNameColour = Color.black;
	
	[SerializeField] private UIScrollView ScrollView;
	[SerializeField] private TabControllerComponent TabController;
	[SerializeField] private TweenPosition ContainerAnimation;
	[SerializeField] private UIInput InputLabel;

	[SerializeField] private UIPanel RowPanel;
	[SerializeField] private GameObject RowPrefab;
	[SerializeField] private GameObject RowPoolRoot;
	[SerializeField] private Transform RowParent;
	[SerializeField] private UIWidget RowWidgit;
	[SerializeField] private Collider RowCollider;
	[SerializeField] private float RowSeparation = 0f;

	[SerializeField] private UISprite MainAlertSprite;
	[SerializeField] private UISprite SectorAlertSprite;
	[SerializeField] private UISprite PlanetAlertSprite;
	[SerializeField] private UISprite GroupAlertSprite;
	[SerializeField] private UISprite AllianceAlertSprite;

	[SerializeField] private UIWidget FloatingRowsHideWidgit;
	[SerializeField] private TweenAlpha FloatingRowsHideAnimator;
	[SerializeField] private GameObject FloatingRowPrefab;
	[SerializeField] private GameObject FloatingRowRoot;
	[SerializeField] private float FloatingRowSeparation = 0f;
	
	[SerializeField] private ChatHyperlinkContextMenuController HyperlinkMenuController;
	[SerializeField] private Transform DragIcon;
	[SerializeField] private UnityEventCallbackComponent DragUpdateComponent;

	//
	// Private vars
	//
	private bool mShowingAlertSprite = false;
	private BaseGatewayConnection mComms;

	/// <summary>
	/// True while the container is open; while it is set, floating messages and the main alert are
	/// suppressed.
	/// </summary>
	private bool mExpanded = false;

	private ChatTab[] mTabs;
	private ChatTab mActiveTab;
	
	/// <summary>
	/// Inactive pooled rows, parented under RowPoolRoot. Rows move between this stack and
	/// mVisibleRows and are never destroyed, so the two together hold the MAX_MESSAGES rows made by
	/// InitRowPool.
	/// </summary>
	private Stack<ChatRowController> mPendingRows;
	/// <summary>
	/// Active rows under RowParent in layout order; ContainerHeight positions them in this order.
	/// </summary>
	private List<ChatRowController> mVisibleRows;
	
	/// <summary>
	/// A fixed set of FloatingRowMax rows. Index 0 is the oldest and is the one reused for the next
	/// floating message.
	/// </summary>
	private List<ChatRowController> mVisibleFloatingRows;
	
	/// <summary>
	/// Players still waiting to be shown by /next; null when no list is being paged.
	/// </summary>
	private List<ChatPlayerInfo> mPlayerDisplayList;
	
	private Vector3 mTransformedButtonPosition = Vector3.zero;
	
	/// <summary>
	/// mStartPoint is the last accepted touch x in UI units; ProcessContainerDrag moves the
	/// container by the difference from it.
	/// </summary>
	private bool mContainerIsDragging = false;
	private float mStartPoint;

	private bool mRegistredForPositionTweenUpdate;
	/// <summary>
	/// Matches any character outside A-Z, a-z and 0-9, so IsMatch returning true means the group
	/// name is rejected.
	/// </summary>
	private readonly Regex mAlphaNumericTest = new Regex("[^A-Za-z0-9]");
	
	/// <summary>
	/// Both fields let AppendToInputBox replace its previous insertion instead of stacking a second
	/// one; they are cleared on submit.
	/// </summary>
	private string mMessageBeforeEdit = string.Empty;
	private string mMessageWithEdit = string.Empty;
	
	/// <summary>
	/// Replaced wholesale by server "list" replies and edited locally by the ignore and unignore
	/// paths; entries are compared by Id.
	/// </summary>
	private List<ChatPlayerInfo> mIgnoredPlayers = new List<ChatPlayerInfo>();

	private bool mScrollViewEnabled = true;

	/// <summary>
	/// Value of the "interface.floatingchat" client setting; when false, AddFloatingMessage shows
	/// nothing.
	/// </summary>
	private bool mSettings = true;
	
	/// <summary>
	/// Markup placed around text by WrapHyperlink.
	/// </summary>
	[SerializeField] private string HyperlinkBegin = string.Empty;
    [SerializeField] private string HyperlinkEnd = string.Empty;

	/// <summary>
	/// Holds at most the last ten touch x samples of a tray drag; OnTrayButtonUp reads the first
	/// and last of them to detect a swipe.
	/// </summary>
	private List<float> mDragSamplePoints = new List<float>();
	
	/// <summary>
	/// mIsDragging covers the hyperlink drag icon, separate from the container drag;
	/// mDragOriginalLocalPos restores the icon where the last drag left it.
	/// </summary>
	private bool mIsDragging = false;
	private Vector3 mDragOriginalLocalPos = Vector3.zero;

	private string mPlayerNameColourStr;

	private Context mContext;
	/// <summary>
	/// Resolves ContextPath under Context.Root on first use and caches it, so a later change to
	/// ContextPath is not picked up.
	/// </summary>
	private Context CurrentContext
	{
		get
		{
			if( mContext == null )
				mContext = Context.Root.Get( ContextPath.FullContextPath );
			return mContext;
		}
	}

    public bool IgnoreIconEnabled
    {
        get { return AllowIgnoreCommand && ShowIgnoreIcon; }
    }

	public Color PrivateMessageColour { get { return WhisperColour; } }
	public Color ChatMessasgeColour { get { return NormalColour; } }
	public Color AnnouncementMessageColour { get { return AnnouncementColour; } }

	public bool ScrollViewEnabled { get { return mScrollViewEnabled; } }

	public float HudOffset { get { return HudOffsetPoint == null ? 0f : HudOffsetPoint.localPosition.x; } }

	public string PlayerNameColourStr
	{
		get
		{
			// Built once into a six-digit hex RRGGBB string for colour markup. For example, a
			// colour of (1, 0.5, 0) gives 255, 127 and 0, which becomes "FF7F00".
			if( mPlayerNameColourStr == null )
			{
				int r = (int)(((int)(PlayerNameColour.r * 255)));
				int g = (int)(((int)(PlayerNameColour.g * 255)));
				int b = (int)(((int)(PlayerNameColour.b * 255)));
				mPlayerNameColourStr = new StringBuilder().Append(r.ToString("X2")).Append(g.ToString("X2")).Append(b.ToString("X2")).ToString();
			}
			return mPlayerNameColourStr;
		}
	}

	/// <summary>
	/// Reading this property also positions every visible row. Each row goes below the previous one
	/// by its Height plus RowSeparation, and the result is the total height. For example, three
	/// rows 20 high with separation 2 are placed at 0, -22 and -44, and 66 is returned.
	/// </summary>
	private int ContainerHeight
	{ 
		get
		{
			Vector3 pos = Vector3.zero;
			int visibleRowsCount = mVisibleRows.Count;
            if (WebStyle)
            {
                for (int i = 0; i < visibleRowsCount; ++i)
                {
                    ChatRowController row = mVisibleRows[i];
                    row.CachedTransform.localPosition = pos;
                    
                    pos.y = pos.y - (row.Height + RowSeparation);
                }
            }
            else
            {
                // Walking from the end of the list puts the most recently appended row at y = 0,
                // the top.
                for (int i = visibleRowsCount - 1; i >= 0; --i)
                {
                    ChatRowController row = mVisibleRows[i];
                    row.CachedTransform.localPosition = pos;
                    
                    pos.y = pos.y - (row.Height + RowSeparation);
                }
            }
			
			// The total includes a trailing RowSeparation after the last row.
			return (int)-pos.y;
		}
	}
	
	
 	/** SETUP ******************************************************************/
    public void Init( BaseGatewayConnection comms )
	{
        // The per-frame callback drives both kinds of drag. It is removed before it is added so
        // that calling Init again does not attach the handler twice.
        if (DragUpdateComponent == null)
        {
            DragUpdateComponent = gameObject.GetOrCreateComponent<UnityEventCallbackComponent>();
        }
       if (DragUpdateComponent != null)
        {
            DragUpdateComponent.OnUpdate -= DragUpdateComponent_OnUpdate;
            DragUpdateComponent.OnUpdate += DragUpdateComponent_OnUpdate;
        }
        mComms = comms;
		InputLabel.characterLimit = MAX_CHARACTERS;
		// The placeholder key is resolved once here, so it does not follow later changes to the
		// context.
		InputLabel.defaultText = Context.Root.Process(CHAT_DEFAULT_MESSAGE);
		// Both pool builders assert that their lists are still null and then drop their prefab, so
		// the pools can only be built on the first Init.
		InitRowPool(); //create the row objects
		InitFloatingRowPool();
		if( ScrollView != null )
        {
            if (WebStyle)
            {
                // The reset position points the view at the end where new rows appear: y = 1 for
                // the bottom-growing WebStyle layout, y = 0 for the top-growing one.
                ScrollView.relativePositionOnReset = new Vector2(0f, 1f);
            }
            else
            {
                ScrollView.relativePositionOnReset = new Vector2(0f, 0f);
            }
            ScrollView.ResetPosition();
        }
		
		//Create tab objects
		mTabs = new ChatTab[CHANNEL_TAB_COUNT];
		// Each index is cast to ChatChannelType; a channel with no case in the switch gets a tab
		// with a null alert sprite.
		for( int i = 0; i < CHANNEL_TAB_COUNT; ++i )
		{
			UISprite alertSprite = null;
			switch( (ChatChannelType)i )
			{
				case ChatChannelType.Group:		alertSprite = GroupAlertSprite;		break;
				case ChatChannelType.Planet:	alertSprite = PlanetAlertSprite;	break;
				case ChatChannelType.Sector:	alertSprite = SectorAlertSprite;	break;
				case ChatChannelType.Alliance: alertSprite = AllianceAlertSprite; break;
			}
			mTabs[i] = new ChatTab(this, (ChatChannelType)i, alertSprite, FadeAlertTime, MAX_MESSAGES);
		}

		//Do context binding
		Context context = CurrentContext;
		// Every enum name, not only the four tab channels, gets a child context with "connected"
		// set to 0 and an empty "id"; only Alliance also gets an empty "tag".
		string[] chTypeNames = Enum.GetNames( typeof(ChatChannelType) );
		foreach( string s in chTypeNames )
		{
			Context channelState = context.Get(s);
			channelState["connected"] = 0;
			channelState["id"] = string.Empty;
			
			if( s == ChatChannelType.Alliance.ToString() )
			{
				channelState["tag"] = string.Empty;
			}
		}
		
		//Set up callbacks
		TabController.OnTabEnabled += SetTab;
		
		//Add group message
		SystemMessage(ChatChannelType.Group, ChatMessageType.SystemInfo, SYS_MSG_GROUP_INFO, true, false);
		
		if( MainAlertSprite != null )
			MainAlertSprite.alpha = 0f;

		// The flag keeps the tween callbacks from being registered twice if Init runs again.
		if (ContainerAnimation != null && !mRegistredForPositionTweenUpdate)
        {
			mRegistredForPositionTweenUpdate = true;
			
			ContainerAnimation.OnUpdated += OnPositionTweenUpdated;
            // EventDelegate binds by method name, so renaming OnTweenFinished would silently break
            // this hook.
            ContainerAnimation.onFinished.Add(new EventDelegate(this, "OnTweenFinished"));
		}
		
		// UpdateChatMessagesSetting rereads the same setting when it changes.
		ClientSettingsManager.Inst.TryGetSetting("interface.floatingchat", out mSettings);
    }

	/// <summary>
	/// Does nothing before Init has supplied the connection. After that, it snaps the scroll view
	/// back if it was at the end, because rows may have been added while the panel was hidden.
	/// </summary>
	private void OnEnable()
	{
		if (mComms == null)
		{
			return;
		}
		// reset since chat content may be updated while tabs are hidden
		if( ScrollView != null && IsScrollbarAtExtremes() )
			ScrollView.ResetPosition();
	}

    /// <summary>
    /// Creates MAX_MESSAGES inactive rows under RowPoolRoot and subscribes each one's ignore
    /// request to OnIgnoreUser.
    /// </summary>
    private void InitRowPool()
	{
        DebugUtils.Assert( mPendingRows == null && mVisibleRows == null );
        mPendingRows = new Stack<ChatRowController>(MAX_MESSAGES);
        mVisibleRows = new List<ChatRowController>(MAX_MESSAGES);
        
        for(int i = 0; i < MAX_MESSAGES; ++i )
        {
            GameObject row = NGUITools.AddChild(RowPoolRoot, RowPrefab);
			row.SetActive(false);
			ChatRowController rowCont = row.GetComponent<ChatRowController>();
			rowCont.Init(this, ScrollView);
			rowCont.OnIgnoreUser += OnIgnoreUser;
			
			mPendingRows.Push(rowCont);
		}
		RowPrefab = null; //we're done with our prefab at this point
    }
	
	/// <summary>
	/// Floating rows stay active and are hidden by alpha 0; they are reused in place rather than
	/// pooled.
	/// </summary>
	private void InitFloatingRowPool()
	{
		DebugUtils.Assert( mVisibleFloatingRows == null && FloatingRowPrefab != null );
		mVisibleFloatingRows = new List<ChatRowController>();
		
		for(int i = 0; i < FloatingRowMax; i++ )
		{
			GameObject row = NGUITools.AddChild(FloatingRowRoot, FloatingRowPrefab);
			ChatRowController rowCont = row.GetComponent<ChatRowController>();
			rowCont.Init(this, ScrollView);
			rowCont.Widgit.alpha = 0f;
			
			mVisibleFloatingRows.Add(rowCont);
		}
		FloatingRowPrefab = null; //we're done with our prefab at this point
	}
	
	/// <summary>
	/// Appends into the caller's builder and returns that same builder, so calls can be chained.
	/// </summary>
	public StringBuilder WrapHyperlink(string hyperlink, StringBuilder builder)
	{
		return builder.Append(HyperlinkBegin).Append(hyperlink).Append(HyperlinkEnd);
	}
	
	public void UpdateChatMessagesSetting()
	{
		ClientSettingsManager.Inst.TryGetSetting("interface.floatingchat", out mSettings);
	}
	
	/** INTERFACE **************************************************************/
	
	public Color GetColorForSystemMessage(ChatMessageType msgType)
	{
		// Only the three system message types have colours; any other type logs a fatal error and
		// falls back to white.
		switch( msgType )
		{
			case ChatMessageType.SystemPlayerLine: return SysMsgColorInfo;
			case ChatMessageType.SystemInfo: return SysMsgColorInfo;
			case ChatMessageType.SystemError: return SysMsgColorError;
			default: 
                log.Fatal( "Unable to find colour for system message type: ", msgType);
                return Color.white;
		}
	}
	
	/// <summary>
	/// Compares by Id only, so two ChatPlayerInfo values with the same Id count as the same player.
	/// </summary>
	public bool IsPlayerIgnored(ChatPlayerInfo info)
	{
		for( int i = 0; i < mIgnoredPlayers.Count; i++ )
		{
			if( mIgnoredPlayers[i].Id == info.Id )
				return true;
		}
		return false;
	}
	
	/// <summary>
	/// Looks first in the ignored list, accepting only entries that are IsValid, then in the
	/// message history of each tab whose channel is valid. The first match wins. On failure it
	/// returns a default ChatPlayerInfo together with false.
	/// </summary>
	private bool TryGetPlayerInfoById( string id, out ChatPlayerInfo info )
	{
		//First go through our ignored list
		for( int i = mIgnoredPlayers.Count, j = 0; j < i; j++ )
		{
			if(mIgnoredPlayers[j].Id == id && mIgnoredPlayers[j].IsValid)
			{
				info = mIgnoredPlayers[j];
				return true;
			}
		}
		
		//Next go through our message history
		for( int tabIdx = 0; tabIdx < mTabs.Length; tabIdx++ )
		{
			ChatTab tab = mTabs[tabIdx];
			
			if( tab.ChannelInfo.IsValid )
			{
				foreach( ChatMessageInfo msgInfo in tab.Messages )
				{
					ChatPlayerInfo playerInfo = msgInfo.Player;
					if( playerInfo.Id == id )
					{
						info = msgInfo.Player;
						return true;
					}
				}
			}
		}
		
		info = new ChatPlayerInfo();
		return false;
	}
	
	/** UI CONTROL *************************************************************/
	
	private void SetTab(string tabName)
	{
		// Enum.Parse throws if the name is not a ChatChannelType. Selecting the tab that is
		// already active returns at once, so its rows are not rebuilt.
		ChatChannelType newTypeTab = (ChatChannelType)(int)Enum.Parse(typeof(ChatChannelType), tabName);
		if( ReferenceEquals(mActiveTab,null) == false )
		{
			if( mActiveTab.Channel == newTypeTab )
				return;
			
			//Not already the new state so set the previous one's state
			mActiveTab.OnDeactivate();
			mActiveTab = null;
		}
		if( ScrollView != null )
		{
			// Stopping the spring and the momentum keeps scroll motion from the old tab from
			// carrying into the new tab's content.
			ScrollView.DisableSpring();
			ScrollView.currentMomentum = Vector3.zero; 
		}

		ClearRows(); //remove old rows, put them back in the pool
		
		if( ((int)newTypeTab) >= 0 && ((int)newTypeTab) < mTabs.Length )
		{
			mActiveTab = mTabs[(int)newTypeTab];
			mActiveTab.OnActivate();
			// Rows are added without layout, and UpdateRowPositions lays them all out once
			// afterwards; the tab's history fits in the pool because both are sized by
			// MAX_MESSAGES.
			foreach( ChatMessageInfo msg in mActiveTab.Messages )
			{
				AddRow(msg, false, false);
			}
			UpdateRowPositions(true);

			// force reset when disable spring not effective to clip screen position
			ScrollView.ResetPosition();
		}
		else
		{
			log.Error( "Unable to set tab: ", newTypeTab);
		}
	}
	
	
	/// <summary>
	/// Always opens the hyperlink context menu; the location text is added to the input box only
	/// when requested.
	/// </summary>
	public void SetHyperlink(string location, ObjectController controller, bool appendHyperlinkToInputBox = true)
	{
		HyperlinkMenuController.ShowContext(location, controller);
        if (appendHyperlinkToInputBox)
        {
		    AppendToInputBox(location);
        }
	}

	/// <summary>
	/// With andSend, the text goes through OnTextSubmit, so it is sanitised and routed like typed
	/// input.
	/// </summary>
	public void SetInputBox( string msg, bool andSend = false )
	{
		InputLabel.value = msg;
		if( andSend )
			OnTextSubmit();
	}
	
	/// <summary>
	/// If the box still holds exactly what the last append produced, the new text replaces that
	/// append. For example, appending "A" to "hi " gives "hi A", and appending "B" next gives "hi
	/// B" rather than "hi AB". Once the user edits the text, the edited text becomes the new base.
	/// </summary>
	public void AppendToInputBox(string msg)
	{
		if( InputLabel.value == mMessageWithEdit )
			InputLabel.value = mMessageBeforeEdit + msg;
		else
		{
			mMessageBeforeEdit = InputLabel.value;
			InputLabel.value += msg;
		}
		mMessageWithEdit = InputLabel.value;
	}
	
	
	/** MESSAGE TO CONTROLLER **************************************************/
	private static readonly char[] SPLIT_CHARACTER_SPACE = new [] {' '};
	private static readonly char[] SPLIT_CHARACTER_COMMA = new[] { ',' };
	/// <summary>
	/// Returns the text after the first index + 1 tokens, assuming single spaces between them. For
	/// "grp_x say 123 hi", index 1 skips 5 + 1 and 3 + 1 characters, so Substring(10) returns "123
	/// hi". The assertion requires at least index + 2 tokens.
	/// </summary>
	private string GetAfterSplit(string source, string[] array, int index)
	{
		DebugUtils.Assert(array.Length > index + 1);
		
		int desiredId = 0;
		for(int i = 0; i <= index; i++)
		{
			//+1 accounts for the spaces
			desiredId += array[i].Length + 1; 
		}
		
		return source.Substring(desiredId);
	}
	
	/// <summary>
	/// Server lines take the form "&lt;channelId&gt; &lt;verb&gt; &lt;rest&gt;", split into at most
	/// four parts so the last part keeps its spaces. Fewer than three parts is logged as an error
	/// and nothing else happens.
	/// </summary>
	public void DispatchChat(string command)
	{
		string[] split = command.Split(SPLIT_CHARACTER_SPACE, 4);
		if(split.Length >= 3)
		{
			ChatChannelInfo chInfo = new ChatChannelInfo(split[0]);
			if(chInfo.IsValid)
			{
				switch( split[1] )
				{
					case "join":
						OnJoinChannel(chInfo, GetAfterSplit(command, split, 1));
					break;
					
					case "leave":
						OnLeaveChannel(chInfo, GetAfterSplit(command, split, 1));
					break;
					
					case "say":
						OnChatMessage(chInfo, GetAfterSplit(command, split, 1));
					break;
					
					case "list":
						OnIgnoredList(chInfo, GetAfterSplit(command, split, 1));
					break;
					
					case "group":
						OnMembersList(chInfo, GetAfterSplit(command, split, 1));
					break;
					
					case "mjoin":
						OnMemberJoin(chInfo, GetAfterSplit(command, split, 1));
					break;
					
					// Only mleave reads separate fields: split[2] is the player and split[3] the
					// reason, so it needs all four parts.
					case "mleave":
						//Expecting 4!
						if( split.Length == 4 )
							OnMemberLeave(chInfo, split[2], split[3]);
						else
							log.Error( "Invalid message format: ", command);
					break;
					
					case "muted":
						OnMuted(chInfo, split[2]);
					break;
					
					case "welcome":
					break;
					
					default: log.Error( "Unkown message type: ", split[1]);
					break;
				}
			}
			else
			{
				// An ignore-list reply may begin with a token that is not a channel id; the token
				// "full" also adds the full-list notice. Any other verb with an invalid channel id
				// is logged as an error.
				if(split[1] == "list")
				{
					// Replaces the ignored list without refreshing the row buttons or starting a
					// player list page.
					mIgnoredPlayers = ParsePlayersList(GetAfterSplit(command, split, 1));

					if (split[0] == "full")
					{
						SystemMessageCurrentTab(ChatMessageType.SystemInfo, SYS_MSG_MAX_IGNORED, true, false);
					}
				}
				else
				{
					log.Error( "Invalid channel Id: ", split[0]);
				}
			}
		}
		else
		{
			log.Error( "Invalid Message Format: ", command);
		}
	}
	
	/// <summary>
	/// Called after every local or server change to mIgnoredPlayers, so visible rows show the
	/// current ignore state.
	/// </summary>
	private void UpdateIgnoredUI()
	{
		foreach( ChatRowController row in mVisibleRows )
		{
			row.UpdateIgnoreButtonState();
		}
	}
	
	/// <summary>
	/// Splits on commas and drops every entry whose ChatPlayerInfo is not IsValid.
	/// </summary>
	private List<ChatPlayerInfo> ParsePlayersList(string str)
	{
		string[] playersStr = str.Split(SPLIT_CHARACTER_COMMA);
		List<ChatPlayerInfo> players = new List<ChatPlayerInfo>(playersStr.Length);
		for( int i = 0; i < playersStr.Length; ++i )
		{
			ChatPlayerInfo pInfo = new ChatPlayerInfo(playersStr[i]);
			if( pInfo.IsValid )
				players.Add(pInfo);
		}
		return players;
	}

	/// <summary>
	/// Bounds-checks the enum value against the tab array; an out-of-range value is logged and null
	/// is returned.
	/// </summary>
	private ChatTab GetChannelTab(ChatChannelType channelType)
	{
		if( ((int)channelType) >= 0 && ((int)channelType) < mTabs.Length )
		{
			return mTabs[(int)channelType];
		}
		log.Error( "Invalid channel: ", channelType);
		return null;
	}
	
	private ChatTab GetChannelTab(ChatChannelInfo chInfo)
	{
		if( chInfo.IsValid == false )
		{
			log.Error( "Invalid channel info");
			return null;
		}
		return GetChannelTab(chInfo.Channel);
	}

	/// <summary>
	/// Sets "connected" to 1 and "id" to the channel id in the context so bound UI can update, then
	/// rejoins the tab. If that tab is showing, its rows are cleared first. The join notice adds
	/// the channel id for every channel except Alliance.
	/// </summary>
	private void OnJoinChannel(ChatChannelInfo chInfo, string result)
	{
		ChatTab tab = GetChannelTab(chInfo);
		if( ReferenceEquals(tab,null) == false )
		{
			//Context update
			Context channelState = CurrentContext.Get(chInfo.Channel.ToString());
			channelState["connected"] = 1;
			channelState["id"] = chInfo.Id;
			
			//Tab update
			tab.OnJoinChannel(chInfo);
			
			if( ReferenceEquals(tab, mActiveTab) )
			{
				//Clear up the rows if we were displaying an inactive channel before
				ClearRows();
			}
			
			//System Msg
			string sysMsg;
			switch( tab.Channel )
			{
				case ChatChannelType.Planet:	sysMsg = Context.Root.Process(SYS_MSG_JOIN_PLANET) + chInfo.Id;		break;
				case ChatChannelType.Sector:	sysMsg = Context.Root.Process(SYS_MSG_JOIN_SECTOR) + chInfo.Id;		break;
				case ChatChannelType.Alliance:  sysMsg = Context.Root.Process(SYS_MSG_JOIN_ALLIANCE);				break;
				default: //for groups... 
					sysMsg = Context.Root.Process(SYS_MSG_JOIN_GROUP) + chInfo.Id;
				break;
			}
			
			SystemMessage(tab.Channel, ChatMessageType.SystemInfo, sysMsg, false, false );
		}
	}

	/// <summary>
	/// Resets only "connected"; "id" keeps its last value. Leaving Group clears its visible rows
	/// and posts the group info text again, while other channels get the disconnected notice.
	/// </summary>
	private void OnLeaveChannel(ChatChannelInfo chInfo, string reason)
	{
		ChatTab tab = GetChannelTab(chInfo);
		if( tab != null )
		{
			tab.OnLeaveChannel(chInfo);
			Context channelState = CurrentContext.Get(tab.Channel.ToString());
			channelState["connected"] = 0;
			
			if( tab.Channel == ChatChannelType.Group )
			{
				if( ReferenceEquals(tab, mActiveTab) )
				{
					//Clear up the rows if we were displaying this channel
					ClearRows();
				}
				SystemMessage(ChatChannelType.Group, ChatMessageType.SystemInfo, SYS_MSG_GROUP_INFO, true, false );
			}
			else
			{
				SystemMessage(tab.Channel, ChatMessageType.SystemInfo, SYS_MSG_CHN_DISCONNECTED, true, false );
			}
		}
	}

	/// <summary>
	/// Lines from ignored players are dropped before anything else happens. Bodies wrapped in
	/// braces are passed to ProcessChatCommand and are never displayed; OnTextSubmit turns braces
	/// into parentheses, so typed text cannot take this route.
	/// </summary>
	private void OnChatMessage(ChatChannelInfo chInfo, string str)
	{
		ChatTab tab = GetChannelTab(chInfo);
		if( tab != null )
		{
			ChatMessageInfo msg = new ChatMessageInfo(ChatMessageType.Chat, str, MAX_CHARACTERS);
			if( msg.IsValid == false )
			{
				log.Error( "Channel[", chInfo.ChId, "] invalid message format: ", str);
				return;
			}
			if( IsPlayerIgnored(msg.Player) )
				return;
				
			if (!string.IsNullOrEmpty(msg.UnsanitaryBody) && 
			    msg.UnsanitaryBody[0] == '{' && msg.UnsanitaryBody[msg.UnsanitaryBody.Length - 1] == '}')
			{
				ProcessChatCommand(msg);
				return;
			}
			
			// The message is always stored in its tab's history, gets a row only if that tab is
			// active, and is offered as floating text whatever the tab.
			tab.AddMessage(msg);
			if( ReferenceEquals(tab, mActiveTab) )
			{
				AddRow(msg, true, true);
			}
			
			AddFloatingMessage(msg, chInfo.Channel);
			
			// While collapsed, the first new message fades the main alert in; the flag keeps later
			// messages from restarting the fade.
			if( mExpanded == false && MainAlertSprite != null && mShowingAlertSprite == false )
			{
				mShowingAlertSprite = true;
				TweenAlpha.Begin(MainAlertSprite.gameObject, FadeAlertTime, 1f);
			}
		}
	}
	
	private void ProcessChatCommand(ChatMessageInfo msg)
	{
	}
	
	/// <summary>
	/// A server ignore list replaces the local list, refreshes the row buttons and starts paging
	/// through it in the active tab.
	/// </summary>
	private void OnIgnoredList(ChatChannelInfo chInfo, string str)
	{
		mIgnoredPlayers = ParsePlayersList(str);
		UpdateIgnoredUI();
		    
		StartPlayerListPage(mIgnoredPlayers);
	}
	
	/// <summary>
	/// Members are shown with the same pager and /next command as the ignore list, which replaces
	/// any list already being paged.
	/// </summary>
	private void OnMembersList(ChatChannelInfo chInfo, string str)
	{
		StartPlayerListPage(ParsePlayersList(str));
	}
	
	/// <summary>
	/// Only Group and Alliance announce joins. Alliance shows the name without its tag, the name is
	/// sanitised before display, and the notice is also shown as floating text.
	/// </summary>
	private void OnMemberJoin(ChatChannelInfo chInfo, string str) 
	{
		if( chInfo.Channel == ChatChannelType.Group || chInfo.Channel == ChatChannelType.Alliance)
		{
			ChatPlayerInfo info = new ChatPlayerInfo(str);
			if( info.IsValid == false )
			{
				log.Error( "Channel[", chInfo.ChId, "]: Invalid player info format: ", str);
				return;
			}
			
			if( IsPlayerIgnored(info) )
				return;
				
			string infoString = StringUtil.SanitiseUserStringForDisplay(chInfo.Channel == ChatChannelType.Alliance ? info.TaglessName : info.FullName, true);
			string msg = StringUtil.EmptyStringBuilder.Append(infoString).Append(' ').Append(Context.Root.Process(SYS_MSG_PLAYER_JOINED)).ToString();
			SystemMessage(chInfo.Channel, ChatMessageType.SystemInfo, msg, false, true);
		}
	}
	
	/// <summary>
	/// Same filtering and formatting as OnMemberJoin, using the left text instead.
	/// </summary>
	private void OnMemberLeave(ChatChannelInfo chInfo, string plInfo, string reason)
	{
		if( chInfo.Channel == ChatChannelType.Group || chInfo.Channel == ChatChannelType.Alliance)
		{
			ChatPlayerInfo info = new ChatPlayerInfo(plInfo);
			if( info.IsValid == false )
			{
				log.Error( "Channel[", chInfo.ChId, "]: invalid player info format: ", plInfo);
				return;
			}
			
			if( IsPlayerIgnored(info) )
				return;
				
			string infoString = StringUtil.SanitiseUserStringForDisplay(chInfo.Channel == ChatChannelType.Alliance ? info.TaglessName : info.FullName, true);
			string msg = StringUtil.EmptyStringBuilder.Append(infoString).Append(' ').Append(Context.Root.Process(SYS_MSG_PLAYER_LEFT)).ToString();
			SystemMessage(chInfo.Channel, ChatMessageType.SystemInfo, msg, false, true );
		}
	}

	/// <summary>
	/// The mute notice is shown as an error in the channel that reported it.
	/// </summary>
	private void OnMuted(ChatChannelInfo chInfo, string remainingSec) 
	{ 
		SystemMessage(chInfo.Channel, ChatMessageType.SystemError,  SYS_MSG_MUTED, true, false );
	}
	
	/// <summary>
	/// Skips invalid, ignored and local players. The sanitised name is wrapped in [RRGGBB]…[-]
	/// colour markup using PlayerNameColourStr.
	/// </summary>
	private void OnMemberWelcome(ChatChannelInfo chInfo, string plInfo)
	{
		ChatPlayerInfo info = new ChatPlayerInfo(plInfo);
		if( info.IsValid == false )
		{
			log.Error( "Channel[", chInfo.ChId, "]: Invalid player info format: ", plInfo);
			return;
		}
		if( IsPlayerIgnored(info) )
			return;
		if( info.IsLocalPlayer )
			return;

		string infoString = StringUtil.SanitiseUserStringForDisplay(chInfo.Channel == ChatChannelType.Alliance ? info.TaglessName : info.FullName, true);
		string msg = StringUtil.EmptyStringBuilder.Append('[').Append(PlayerNameColourStr).Append(']').Append(infoString).Append("[-] ").Append(Context.Root.Process(SYS_MSG_PLAYER_WELCOME)).ToString();
		SystemMessage(chInfo.Channel, ChatMessageType.SystemInfo, msg, false, true );
	}
	
	/** USER INPUT *************************************************************/
	
	public void OnExpandClick()
	{
		if( ContainerAnimation != null )
		{
			mExpanded = !mExpanded;
			
			if(mExpanded)
			{
				//Make sure the chat window shows up
                FloatingRowsHideAnimator.ResetToBeginning();
                FloatingRowsHideAnimator.PlayForward();
				ContainerAnimation.PlayForward();
				
				//Cache where our button is for the tween update
				mTransformedButtonPosition = UICamera.mainCamera.WorldToScreenPoint( gameObject.transform.TransformPoint(ButtonOpenPosition) );
				
				//Alert check
				if( MainAlertSprite != null && mShowingAlertSprite )
				{
					mShowingAlertSprite = false;
					TweenAlpha.Begin(MainAlertSprite.gameObject, FadeAlertTime, 0f);
				}
				if( ButtonAnchor != null )	ButtonAnchor.ConnectAnchor = false;
			}
			else
			{
				ContainerAnimation.PlayReverse();
				FloatingRowsHideWidgit.alpha = 1f;
				
				mTransformedButtonPosition = UICamera.mainCamera.WorldToScreenPoint( gameObject.transform.TransformPoint(ButtonOpenPosition) );
				
				for( int i = 0; i < mVisibleFloatingRows.Count; ++i )
				{
					mVisibleFloatingRows[i].Widgit.alpha = 0f;
					mVisibleFloatingRows[i].AlphaAnimator.enabled = false;
				}
				
				if( ButtonAnchor != null )	ButtonAnchor.ConnectAnchor = true;
			}
		}
	}

	/// <summary>
	/// f is the container's progress toward its open x. For example, with to.x = 300 and value.x =
	/// 150, f is 0.5, so the button is placed halfway between its anchor and the cached screen
	/// target, then converted back to local space.
	/// </summary>
	private void OnPositionTweenUpdated()
	{
		if( ButtonAnchor == null )	return;
		float f = ContainerAnimation.value.x / ContainerAnimation.to.x;
		
		Vector3 pos = ButtonAnchor.CurrentAnchorPosition;
		Vector3 tPos = new Vector3(pos.x + (f * (mTransformedButtonPosition.x - pos.x)), pos.y + (f * (mTransformedButtonPosition.y - pos.y)), 0f);
		ButtonAnchor.mAbsoluteTweenPosition = gameObject.transform.InverseTransformPoint( UICamera.mainCamera.ScreenToWorldPoint( tPos ) );
	}

	/// <summary>
	/// After a close finishes, clearing the absolute tween position hands the button back to its
	/// normal anchor position.
	/// </summary>
	private void OnTweenFinished()
	{
		if( ButtonAnchor == null )	return;
		
		if( ContainerAnimation.direction == AnimationOrTween.Direction.Reverse )
		{
			ButtonAnchor.mAbsoluteTweenPosition = Vector3.zero;
		}
	}
	
	/// <summary>
	/// Touch x is scaled by the UI root's pixel adjustment so that it is in the same units as the
	/// container's localPosition.
	/// </summary>
	public void OnTrayButtonDown()
	{
		if (DragUpdateComponent != null)
        {
            DragUpdateComponent.enabled = true;
        }
        mStartPoint = UICamera.lastTouchPosition.x * UIRoot.GetPixelSizeAdjustment(this.gameObject);
		
		mDragSamplePoints.Clear();
		mDragSamplePoints.Add(mStartPoint);
		mContainerIsDragging = true;
	}
	
	/// <summary>
	/// First syncs the tween factor to wherever the drag left the container, so the following
	/// PlayForward or PlayReverse continues from there. A net move of more than 50 units across the
	/// kept samples opens or closes the panel as a swipe; otherwise it snaps by halfway. For
	/// example, with to.x = 300, releasing at 140 closes it.
	/// </summary>
	public void OnTrayButtonUp()
	{
		if(mContainerIsDragging == false)
			return;
			
		float p = ContainerAnimation.transform.localPosition.x;
		ContainerAnimation.tweenFactor = p / ContainerAnimation.to.x;
		
		if( mDragSamplePoints.Count > 2 )
		{
			float totalDist = mDragSamplePoints[mDragSamplePoints.Count-1] - mDragSamplePoints[0];
			if( totalDist > 50f )
			{ //If you slide your finger to the right by more than max length play forward
				mContainerIsDragging = false;
				mExpanded = true;
				ContainerAnimation.PlayForward();
				return;
			}
			else if( totalDist < -50f )
			{
				mContainerIsDragging = false;
				mExpanded = false;
				ContainerAnimation.PlayReverse();
				return;
			}
		}
		mDragSamplePoints.Clear();
		mContainerIsDragging = false;
		if(p < ContainerAnimation.to.x/2f)
		{
			mExpanded = false;
			ContainerAnimation.PlayReverse();
		}
		else
		{
			mExpanded = true;
			ContainerAnimation.PlayForward();
		}
	}
	
	/// <summary>
	/// Toggles only if the pointer moved less than 1 unit since it went down, so releasing a drag
	/// does not also toggle.
	/// </summary>
	public void OnTrayButtonClick()
	{
		if(InputManager.Inst.GetDistanceFromDownPoint() < 1f )
		{
			OnExpandClick();
		}
	}
	
	/// <summary>
	/// Moves the container by the change since the last accepted point. A move that would leave the
	/// range 0 to to.x is rejected and mStartPoint is kept, so the container resumes once the
	/// finger comes back. For example, at x = 290 with to.x = 300, a +20 move is refused.
	/// </summary>
	private void ProcessContainerDrag()
	{
		if( mContainerIsDragging )
		{
			float x = UICamera.lastTouchPosition.x  * UIRoot.GetPixelSizeAdjustment(this.gameObject);
			mDragSamplePoints.Add(x);
			if( mDragSamplePoints.Count > 10 )
				mDragSamplePoints.RemoveAt(0);
			
			float moveDis = x - mStartPoint;
			Vector3 localPos = ContainerAnimation.transform.localPosition;
			localPos.x = localPos.x + moveDis;
			if( localPos.x >= 0f && localPos.x <= ContainerAnimation.to.x )
			{
				ContainerAnimation.transform.localPosition = localPos;
				mStartPoint = x;
			}
		}
	}
	
	/// <summary>
	/// Braces are replaced and markup is sanitised before the length is checked. The text is then
	/// cut to MAX_CHARACTERS. A leading '/' or '\' makes it a slash command; any other text goes to
	/// the active tab's channel, or shows the not-in-channel error if that channel is invalid.
	/// </summary>
	public void OnTextSubmit()
	{
		if( mActiveTab == null )
		{
			log.Error( "Tab not selected");
			return;
		}
		
		string message = InputLabel.value.Trim();
		message = message.Replace('{', '(').Replace('}', ')');
		
		//To prevent any malicous markup text e.g Something like this [color][urlfdgdfg][/url] would be rendered complete in the chat area
		message = StringUtil.SanitiseUserStringForDisplay(message, false);
		
		InputLabel.value = string.Empty;
		mMessageBeforeEdit = string.Empty; //clear these out after a message is submitted
		mMessageWithEdit = string.Empty;
		
		if( message.Length > 0 )
		{
			if( message.Length > MAX_CHARACTERS )
				message = message.Substring(0, MAX_CHARACTERS);

			if( message[0] == '/' || message[0] == '\\' )
            {
				ProcessSlashCommand(message);
            }
			else
			{
				log.Info( "Submit chat message: ", message);
				SendToChatServerOrElse(mActiveTab.ChannelInfo, message, null);
            }
		}
	}

	/// <summary>
	/// Pages through a copy, so removing shown entries does not shrink the caller's list, such as
	/// mIgnoredPlayers.
	/// </summary>
	private void StartPlayerListPage(List<ChatPlayerInfo> players)
	{
		mPlayerDisplayList = new List<ChatPlayerInfo>(players);
		NextPlayerPageList();
	}
	
	/// <summary>
	/// Adds a status line first, then up to one page of players, then the title. For example, with
	/// 23 players and a page of 10: two calls say "type next" and leave 13, then 3 remaining; the
	/// third call says end of list and sets the list to null. A further /next, or an empty list,
	/// shows the no-more text.
	/// </summary>
	private void NextPlayerPageList()
	{
		if( mPlayerDisplayList == null || mPlayerDisplayList.Count == 0 )
		{
			mPlayerDisplayList = null;
			SystemMessageCurrentTab(ChatMessageType.SystemInfo, SYS_MSG_NO_MORE_IGNORED, true, false);
			return;
		}
		
		int cnt = Mathf.Min(NumUsersToDisplayPerPage, mPlayerDisplayList.Count);
		if( mPlayerDisplayList.Count == cnt )
			SystemMessageCurrentTab(ChatMessageType.SystemInfo, SYS_MSG_END_OF_LIST, true, false);
		else
			SystemMessageCurrentTab(ChatMessageType.SystemInfo, SYS_MSG_TYPE_NEXT_FOR_MORE, true, false);
		while(cnt > 0)
		{
			--cnt;
			ChatPlayerInfo playerInfo = mPlayerDisplayList[0];
			mPlayerDisplayList.RemoveAt(0);
			SystemMessagePlayerLineCurrentTab(playerInfo);
		}
		
		SystemMessageCurrentTab(ChatMessageType.SystemInfo, SYS_MSG_PLAYER_LIST_TITLE, true, false);
		
		if( mPlayerDisplayList.Count == 0 )
			mPlayerDisplayList = null;
	}
	
	/// <summary>
	/// The first character, '/' or '\', is dropped and the rest is split on single spaces. Empty
	/// entries are kept, so repeated spaces count as extra parameters. The command word is matched
	/// case-insensitively.
	/// </summary>
	private void ProcessSlashCommand(string message)
	{
		string slashCmd = message.Substring(1).Trim();
		if( slashCmd.Length > 0 )
		{
			string[] param = slashCmd.Split(SPLIT_CHARACTER_SPACE);
			switch( param[0].ToLower() )
			{
				case "help":
				case "?":
					if( mActiveTab.Channel == ChatChannelType.Group )
						SystemMessageCurrentTab(ChatMessageType.SystemInfo, AllowIgnoreCommand ? SYS_MSG_HELP_GROUP : SYS_MSG_HELP_GROUP_NO_IGNORE, true, false);
					else
						SystemMessageCurrentTab(ChatMessageType.SystemInfo, AllowIgnoreCommand ? SYS_MSG_HELP : SYS_MSG_HELP_NO_IGNORE, true, false);
				break;
				
				// Refused while the Group channel is valid. A name must be a single alphanumeric
				// token of at most 20 characters; "/join Team1" sends "grp_Team1 /join". With no
				// name, the join help is shown.
				case "join":
					ChatTab groupTab = GetChannelTab(ChatChannelType.Group);
					if( groupTab != null )
					{
						if( groupTab.ChannelInfo.IsValid )
						{ //Already connected to channel
							SystemMessageCurrentTab(ChatMessageType.SystemError, SYS_MSG_ALREADY_IN_GROUP, true, false );
						}
						else if( param.Length > 2 )
						{ //No space is allowed in the group name 
							SystemMessageCurrentTab(ChatMessageType.SystemError, SYS_MSG_NO_SPACE_ALLOWED, true, false );
						}
						else if( param.Length == 2 )
						{
							if( mAlphaNumericTest.IsMatch(param[1]) )
							{ //The group name must only contain alphanumeric characters
								SystemMessageCurrentTab(ChatMessageType.SystemError, SYS_MSG_ALPHA_CHAR_ONLY, true, false );
							}
							else if( param[1].Length > 20 )
							{ //Group name exceeds character limit
								SystemMessageCurrentTab(ChatMessageType.SystemError, SYS_MSG_CHAR_LIMIT, true, false);
							}
							else 
							{
								SendToChatServer("grp_" + param[1], "/join");
							}
						}
						else
						{
							SystemMessageCurrentTab(ChatMessageType.SystemInfo, SYS_MSG_JOIN_HELP, true, false );
						}
					}
				break;
				
				// Sent on the group channel; if there is no valid group channel, the not-in-group
				// error is shown instead.
				case "leave":
					ChatTab g = GetChannelTab(ChatChannelType.Group);
					if( g != null )
					{
						SendToChatServerOrElse(g.ChannelInfo, "/leave", SYS_MSG_NOT_IN_GROUP);
					}
				break;
				
				// The request goes out on the active channel; the reply comes back through
				// DispatchChat as a "list" verb.
				case "list":
					if (AllowIgnoreCommand)
						SendToChatServerOrElse(mActiveTab.ChannelInfo, "/list");
					else
						SystemMessageCurrentTab(ChatMessageType.SystemError, Context.Root.Process(SYS_MSG_UNKNOWN_COMMAND) + message, false, false);
				break;
				
				// Missing user ids and disabled ignore commands both fall through to the
				// unknown-command error.
				case "ignore":
					if (AllowIgnoreCommand && param.Length > 1)
						IgnoreUserById(param[1], true, SYS_MSG_PLAYER_IGNORED);
					else
						SystemMessageCurrentTab(ChatMessageType.SystemError, Context.Root.Process(SYS_MSG_UNKNOWN_COMMAND) + message, false, false);
				break;
				
				case "unignore":
					if (AllowIgnoreCommand && param.Length > 1)
						IgnoreUserById(param[1], false, SYS_MSG_PLAYER_UNIGNORED);
					else
						SystemMessageCurrentTab(ChatMessageType.SystemError, Context.Root.Process(SYS_MSG_UNKNOWN_COMMAND) + message, false, false);
				break;
				
				case "group":
					ChatTab g2 = GetChannelTab(ChatChannelType.Group);
					if( g2 != null )
					{
						SendToChatServerOrElse(g2.ChannelInfo, "/group", SYS_MSG_NOT_IN_GROUP);
					}
				break;
				
				case "next":
					NextPlayerPageList();
				break;

				// Sends the home coordinate string as ordinary chat text on the active channel;
				// nothing is sent if the string is empty.
				case "base":
					string clientCoords = RootView.Inst.HomeClientCoords;
					if (!string.IsNullOrEmpty(clientCoords))
					{
						SendToChatServerOrElse(mActiveTab.ChannelInfo, clientCoords);
					}
				break;
				
				// Forwards the whole command text, including "/say", to the active channel.
				case "say":
					if (param.Length > 1)
						SendToChatServerOrElse(mActiveTab.ChannelInfo, message.Trim());
				break;
				
				// Both aliases are rebuilt into one "/pm <id> <text>" form: "/whisper bob hi
				// there" sends "/pm bob hi there". Fewer than three parts sends nothing.
				case "whisper":
				case "pm":
					//Send everything raw
					if( param.Length >= 3 )
					{
						string id = param[1];
						string msg = string.Join(" ", param, 2, param.Length-2);
						SendToChatServerOrElse(mActiveTab.ChannelInfo, StringUtil.EmptyStringBuilder.Append("/pm ").Append(id).Append(' ').Append(msg).ToString());
					}
				break;
				
				// The key is resolved on its own and the raw input is appended with
				// resolveStringContext false, so the player's text is never processed as context
				// markup.
				default:
					SystemMessageCurrentTab(ChatMessageType.SystemError, Context.Root.Process(SYS_MSG_UNKNOWN_COMMAND) + message, false, false);
				break;
			}
		}
		else
		{
			SystemMessageCurrentTab(ChatMessageType.SystemError, Context.Root.Process(SYS_MSG_UNKNOWN_COMMAND) + message, false, false);
		}
	}
	
	/** COMMS ******************************************************************/
	private void SendToChatServer(string chId, string msg)
	{
		mComms.SendChatCommand(StringUtil.EmptyStringBuilder.Append(chId).Append(' ').Append(msg).ToString());
	}

	/// <summary>
	/// After a send, the scroll view snaps to the end if its content is taller than the panel. For
	/// an invalid channel, sysMsg, or the not-in-channel key if none is given, is resolved and
	/// shown as an error in the active tab.
	/// </summary>
	private void SendToChatServerOrElse(ChatChannelInfo chInfo, string msg, string sysMsg = null)
	{
		if( chInfo.IsValid )
		{
			SendToChatServer(chInfo.ChId, msg);
			
			ScrollView.currentMomentum = Vector3.zero;
			if( ScrollView != null && ContainerHeight > RowPanel.height )
			{
				ScrollView.ResetPosition();
			}
		}
		else
		{
			if( sysMsg == null )
				sysMsg = SYS_MSG_NOT_IN_CHAT_CHANNEL;
			SystemMessageCurrentTab(ChatMessageType.SystemError, sysMsg, true, false );
		}
	}
	
	/// <summary>
	/// Requires an active tab, because it reads mActiveTab.Channel.
	/// </summary>
	private void SystemMessageCurrentTab(ChatMessageType messageType, string message, bool resolveStringContext, bool showOnFloatingText)
	{
		SystemMessage(mActiveTab.Channel, messageType, message, resolveStringContext, showOnFloatingText);
	}

	/// <summary>
	/// An invalid channel falls back to the active tab. The message is always stored in the tab's
	/// history, gets a row only when that tab is showing, and is offered as floating text only on
	/// request.
	/// </summary>
	private void SystemMessage(ChatChannelType channel, ChatMessageType messageType, string message, bool resolveStringContext, bool showOnFloatingText)
	{
		if( resolveStringContext )
			message = Context.Root.Process(message);
		
		ChatTab tab = GetChannelTab(channel);
		if( tab == null )
			tab = mActiveTab;
		
		ChatMessageInfo info = new ChatMessageInfo(messageType, message, MAX_CHARACTERS);
		tab.AddSystemMessage(info);
		if( mActiveTab == tab )
		{
			AddRow(info, true, true);
		}
		
		if (showOnFloatingText)
		{
			AddFloatingMessage(info, channel);
		}
	}

	private void SystemMessagePlayerLineCurrentTab(ChatPlayerInfo player)
	{
		SystemMessagePlayerLine(mActiveTab.Channel, player);
	}

	/// <summary>
	/// Builds a SystemPlayerLine message that carries the player together with the sanitised name,
	/// tagless for Alliance, following the same fallback and row rules as SystemMessage.
	/// </summary>
	private void SystemMessagePlayerLine(ChatChannelType channel, ChatPlayerInfo player)
	{
		ChatTab tab = GetChannelTab(channel);
		if( tab == null )
			tab = mActiveTab;
		
		string playerInfo = StringUtil.SanitiseUserStringForDisplay(channel == ChatChannelType.Alliance ? player.TaglessName : player.FullName, true);
	
		ChatMessageInfo info = new ChatMessageInfo(ChatMessageType.SystemPlayerLine, player, playerInfo, MAX_CHARACTERS);
		tab.AddSystemMessage(info);
		if( mActiveTab == tab )
		{
			AddRow(info, true, true);
		}
	}
	
	/// <summary>
	/// The id must resolve to a valid player who is not the local player. Ignoring adds the player
	/// and sends "/ignore" with the player's PlayerInfo; unignoring removes the first entry with a
	/// matching Id and sends "/allow &lt;Id&gt;". The confirmation is shown even when the list did
	/// not change.
	/// </summary>
	private void IgnoreUserById(string userId, bool ignoreUser, string systemMessage)
	{
		ChatPlayerInfo playerInfo;
		if( TryGetPlayerInfoById(userId, out playerInfo) && playerInfo.IsValidPlayer && !playerInfo.IsLocalPlayer )
		{
			if( ignoreUser )
			{
				if( IsPlayerIgnored(playerInfo) == false )
				{
					mIgnoredPlayers.Add(playerInfo);
					UpdateIgnoredUI();
					
					SendToChatServer("none", StringUtil.EmptyStringBuilder.Append("/ignore ").Append(playerInfo.PlayerInfo).ToString()); 
				}
			}
			else
			{
				if( IsPlayerIgnored(playerInfo) )
				{
					for( int i = 0; i < mIgnoredPlayers.Count; i++ )
					{
						if( mIgnoredPlayers[i].Id == playerInfo.Id )
						{
							mIgnoredPlayers.RemoveAt(i);
							break;
						}
					}
					
					UpdateIgnoredUI();
					
					SendToChatServer("none", StringUtil.EmptyStringBuilder.Append("/allow ").Append(playerInfo.Id).ToString()); 
				}
			}
			
			if( string.IsNullOrEmpty(systemMessage) == false )
			{
				string infoString = StringUtil.SanitiseUserStringForDisplay(playerInfo.FullName, true);
				string msg = StringUtil.EmptyStringBuilder.Append(infoString).Append(' ').Append(Context.Root.Process(systemMessage)).ToString();
				SystemMessageCurrentTab(ChatMessageType.SystemInfo, msg, false, false);
			}
		}
		else
		{
			SystemMessageCurrentTab(ChatMessageType.SystemError, SYS_MSG_UNKNOWN_USER_ID, true, false );
		}
	}
	
	/// <summary>
	/// Handles ignore requests from the rows. It uses the same add and remove steps as
	/// IgnoreUserById, but logs rejections instead of showing them and posts no confirmation.
	/// </summary>
	private void OnIgnoreUser(ChatPlayerInfo playerInfo, bool ignore)
	{
		if( AllowIgnoreCommand == false )
		{
			log.Error( "Ignore commands are currently disabled");
			return;
		}
		if( playerInfo.IsLocalPlayer )
		{
			log.Error( "Unable to ignore local player");
			return;
		}
		if( playerInfo.IsValidPlayer == false ) 
		{
			log.Error( "Unable to ignore invalid player");
			return;
		}
		
		if( ignore )
		{
			if( IsPlayerIgnored(playerInfo) == false )
			{
				mIgnoredPlayers.Add(playerInfo);
				UpdateIgnoredUI();
				
				SendToChatServer("none", StringUtil.EmptyStringBuilder.Append("/ignore ").Append(playerInfo.PlayerInfo).ToString()); 
			}
		}
		else
		{
			if( IsPlayerIgnored(playerInfo) )
			{
				for( int i = 0; i < mIgnoredPlayers.Count; i++ )
				{
					if( mIgnoredPlayers[i].Id == playerInfo.Id )
					{
						mIgnoredPlayers.RemoveAt(i);
						break;
					}
				}
				
				UpdateIgnoredUI();
				
				SendToChatServer("none", StringUtil.EmptyStringBuilder.Append("/allow ").Append(playerInfo.Id).ToString()); 
			}
		}
	}
	
	/** CHAT ROW HANDLING ******************************************************/
	private void ClearRows()
	{
		int visibileRows = mVisibleRows.Count;
		Transform oldParent = RowPoolRoot.transform;
		for(int i = 0; i < visibileRows; ++i )
		{
			ChatRowController row = mVisibleRows[i];
			row.CachedTransform.parent = oldParent;
			row.gameObject.SetActive(false);
			
			mPendingRows.Push(row);
		}
		mVisibleRows.Clear();
		
		// Force clip panel and scrollbar update
		if( ScrollView != null )
		{
			ScrollView.UpdateScrollbars(true);
			ScrollView.ResetPosition();
		}
	}
	
	/// <summary>
	/// True when the content fits in the panel, or when the scrollbar sits at the end where new
	/// rows appear: at or above 0.99 for WebStyle, at zero otherwise.
	/// </summary>
	private bool IsScrollbarAtExtremes()
	{
		return (ScrollView != null && ContainerHeight <= RowPanel.height) || (WebStyle && ScrollView.verticalScrollBar.value >= 0.99f) || (!WebStyle && ScrollView.verticalScrollBar.value <= float.Epsilon);
	}

	/// <summary>
	/// The scroll position is checked before the row is added, so the view follows new rows only if
	/// the user was already at the end. When the pool is empty, the oldest visible row at index 0
	/// is reused. The row is filled using the active tab's channel.
	/// </summary>
	private void AddRow(ChatMessageInfo info, bool updatePositions = true, bool addToEnd = true)
	{
		//Check to see if we are at the bottom of the scrollbar
		bool updatePos = updatePositions && IsScrollbarAtExtremes();
		
		//Get row, 
		ChatRowController row = null;
 		if( mPendingRows.Count > 0 )
		{
			row = mPendingRows.Pop();
		}
		else
		{
			row = mVisibleRows[0];
			mVisibleRows.RemoveAt(0);
		}
		if( addToEnd )
			mVisibleRows.Add(row);
		else
			mVisibleRows.Insert(0, row);
		
		//Set Data
		row.SetData(info, mActiveTab.Channel);
		
		//Enable 
		row.CachedTransform.parent = RowParent;
		row.gameObject.SetActive(true);
		
		if( updatePositions )
			UpdateRowPositions(updatePos);
	}
	
	/// <summary>
	/// Reading ContainerHeight lays out the rows. Scrolling is enabled only when the content is
	/// taller than the panel, and RowWidgit takes the content height so the scroll bounds match it.
	/// </summary>
	private void UpdateRowPositions(bool updatePos)
	{
		int h = ContainerHeight;
		
		EnableScrollView( h > RowPanel.height );
		
		RowWidgit.height = h;
		ScrollView.UpdateScrollbars(true);

		if( updatePos )
		{
			ScrollView.currentMomentum = Vector3.zero;
			ScrollView.ResetPosition();
		}
	}
	
	/** FLOATING ROW HANDLING **************************************************/
	private void AddFloatingMessage(ChatMessageInfo info, ChatChannelType channel)
	{
		if( mExpanded || !mSettings || FloatingRowMax <= 0 || info.Player.Id == Config.Inst.USER_ID )
            return;
	
		ChatRowController row = mVisibleFloatingRows[0];
		
		//Set Data and enable
		row.SetData(info, channel);
		row.Widgit.alpha = 1f;
		row.AlphaAnimator.duration = FloatingRowFadeTime;
		row.AlphaAnimator.ResetToBeginning();
		row.AlphaAnimator.PlayForward();
		
		//Update row vis list
		mVisibleFloatingRows.RemoveAt(0);
		mVisibleFloatingRows.Add(row);
		
		UpdateFloatingRowPositions();
	}

	/// <summary>
	/// Stacks rows upward from the newest. With heights of 20 and a separation of 5, the newest row
	/// sits at y = 25, the next at 50 and the oldest at 75.
	/// </summary>
	private void UpdateFloatingRowPositions()
	{
		Vector3 pos = Vector3.zero;
		for( int i = mVisibleFloatingRows.Count - 1; i >= 0; --i )
		{
			ChatRowController row = mVisibleFloatingRows[i];
			
			pos.y += row.Height + FloatingRowSeparation;
			row.CachedTransform.localPosition = pos;
		}
	}
	
	/// <summary>
	/// Acts only when the state changes. It toggles the panel collider and each visible row's
	/// scroll handling together.
	/// </summary>
	private void EnableScrollView(bool enabled)
	{
		if (mScrollViewEnabled == enabled)
		{
			return;
		}
		mScrollViewEnabled = enabled;
		RowCollider.enabled = enabled;

		int visibleRows = mVisibleRows.Count;
		for( int i = 0; i < visibleRows; ++i )
		{
			mVisibleRows[i].ScrollViewEnabled(enabled);
		}
	}

    /// <summary>
    /// The hyperlink icon drag takes precedence and follows the pointer 10 units above it;
    /// otherwise the container drag runs. With no drag active, the component disables itself, so it
    /// runs only during drags.
    /// </summary>
    private void DragUpdateComponent_OnUpdate()
    {
        if (mIsDragging)
        {
            Vector2 currentMoutPosition = InputManager.Inst.AbsoluteCurrentPosition;
            Vector3 screenPosition = new Vector3(currentMoutPosition.x, currentMoutPosition.y + 10f, DragIcon.position.z);
            DragIcon.position = UICamera.currentCamera.ScreenToWorldPoint(screenPosition);
        }
        else if (mContainerIsDragging)
        {
            ProcessContainerDrag();
        }
        else
        {
            if (DragUpdateComponent != null)
            {
                DragUpdateComponent.enabled = false;
            }
        }
    }

    /// <summary>
    /// Logs the click for analytics, then starts the icon drag from the position saved by the last
    /// release.
    /// </summary>
    public void OnStartDragClick()
    {
        RootView.Inst.LogUIElementClickAnalyticsEvent(DragIcon.gameObject); 
        mIsDragging = true;
        if (DragUpdateComponent != null)
        {
            DragUpdateComponent.enabled = true;
        }
        DragIcon.localPosition = mDragOriginalLocalPos;
    }

    /// <summary>
    /// If released over nothing, or over an object tagged "GameViewEntity", a combat view opens the
    /// combat context for the battle coordinate. Any other view asks the root view to chat the
    /// object under the pointer.
    /// </summary>
    public void OnDragRelease()
    {
        mIsDragging = false;
        if (DragUpdateComponent != null)
        {
            DragUpdateComponent.enabled = false;
        }
        mDragOriginalLocalPos = DragIcon.localPosition;
        if (UICamera.lastHit.collider == null || UICamera.lastHit.collider.gameObject.tag == "GameViewEntity")
        {

            //Check if player is chatting in battle
            if (RootView.Inst.CurrentView is CombatView )
            {
                CombatView battleView = (CombatView) RootView.Inst.CurrentView;
                CombatController battleController = battleView.BattleController;
                if (battleController != null && battleView != null && !string.IsNullOrEmpty(battleView.BattleLocClientCoordinate))
                {
                    HyperlinkMenuController.ShowCombatContext(battleView.BattleLocClientCoordinate, battleController);
                }
            }
            else
            {
                RootView.Inst.ChatObjectAtLocation(InputManager.Inst.AbsoluteCurrentPosition);
            }
        }
    }
	
	/// <summary>
	/// Clears the Planet and Sector histories and leaves Group and Alliance untouched; rows already
	/// on screen are not changed here.
	/// </summary>
	public void UpdateForRelocate()
	{
		for( int i = 0; i < mTabs.Length; i++ )
		{
			ChatTab tab = mTabs[i];
			if( tab.Channel == ChatChannelType.Planet || tab.Channel == ChatChannelType.Sector )
			{
				tab.Clear();
			}
		}
	}
	
	/// <summary>
	/// Only when the Alliance tab is showing does it ask the tab controller to select Sector.
	/// </summary>
	public void HideAlliances()
	{
		if( mActiveTab != null && mActiveTab.Channel == ChatChannelType.Alliance )
		{
			TabController.SetTab( ChatChannelType.Sector.ToString() );
		}
	}
}
