/*
 * Declares RootView's event codes, UI layer numbers, and its references to comms connections,
 * controllers, managers and view state. Init stores the connections, creates the base controller,
 * hands it to FleetManager, creates the alliance controller, and then builds the notification and
 * feed managers. OnGameStateReady and OnDataReady run in later phases to localise strings, tell
 * the base controller data is ready, and request framework settings. The BaseInCombat setter
 * passes the combat flag to context data, the context menu, FleetManager, the fleet tabs and the
 * HUD. The popup helpers queue generic dialogs on the warning layer.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Lib.Core.Utils;
using Game.Comms;
using Game.Comms.Base;
using Game.Comms.Combat;
using Game.Comms.Framework;
using Game.Comms.Hydra;
using Game.Comms.Platform;
using Game.Comms.Sector;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Managers;
using Game.Descriptor;
using Game.Descriptor.Framework;
using Game.UIControllers.PlayerFeed;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Profile;
using Lib.Engine;
using Lib.Engine.Audio;
using Lib.Engine.Descriptor;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Event;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using Game.Utils;
using Lib.Engine.Analytics;
using GameData = Lib.Engine.GameData;

namespace Game.Entity
{
	public partial class RootView : Singleton<RootView>
	{
		/// <summary>
		/// Short codes compared with eventTokens[2] in CreatePersistentNotification; any two codes
		/// used as case labels in the same switch must differ, because duplicate case labels do not
		/// compile.
		/// </summary>
		public const string EVENT_BATTLESTARTED = "c";
		public const string EVENT_BATTLELOGLIST = "d";
		public const string EVENT_BATTLELOG = "blu";
		public const string EVENT_STORELOADED = "s";
		public const string EVENT_STORECLOSED = "sc";
		public const string EVENT_BATTLEENDED = "ce";
		public const string EVENT_VIEWBASE = "v";
		public const string EVENT_RELOADBASE = "rv";
		public const string EVENT_NAME_CHANGED = "nc";
		public const string EVENT_LAUNCHFLEET = "l";
		public const string EVENT_FLEETRETURN = "fr";
		public const string EVENT_REPAIRALLSTORE = "ra";
		public const string EVENT_REPAIRALLSTORECANCEL = "cra";
		public const string EVENT_REPAIRALLSTOREPURCHASED = "pra";
		public const string EVENT_LEVELUP = "lu";
		public const string EVENT_PURCHASED_COINS = "pc";
		public const string EVENT_UPGRADECOMPLETE = "uc";
		public const string EVENT_RESEARCHCOMPLETE = "rc";
		public const string EVENT_BLUEPRINTPIECE = "bpp";
		public const string EVENT_BLUEPRINTCOMPLETE = "bpc";
		public const string EVENT_MODULECOMPLETE = "mc";
		public const string EVENT_CONSTRUCTIONCOMPLETE = "cc";
		public const string EVENT_SHOW_CANCEL_SHIP_DIALOG = "scd";
		public const string EVENT_SHOW_CANCEL_MODULE_COMPONENT_DIALOG = "mcd";
		public const string EVENT_MISSION_COMPLETE = "mis";
		public const string EVENT_HIDE_MISSION = "hmis";
		public const string EVENT_MODULE_RECYCLE_DATA = "mrd";
		public const string EVENT_SHIP_RECYCLE_DATA = "srd";
		public const string EVENT_OPENCOINSSTORE = "bc";
		public const string EVENT_CLOSECOINSSTORE = "bcc";
		public const string EVENT_COINTRANSACTIONCOMPLETE = "ctc";
		public const string EVENT_CANCELCOINTRANSACTION = "cct";
		public const string EVENT_BULK_PURCHASE_RESOURCES = "bps";
		public const string EVENT_FWR_PRIZE_COLLECTED = "zc";
		public const string EVENT_ACTION_DENIED = "ad";
		public const string EVENT_MISSION_STORAGE_FULL = "ms";
		public const string EVENT_FEEDBATTLEREPORT = "bxr";
		public const string EVENT_MODULEEDITCOMPLETE = "ec";
		public const string EVENT_RELOCATE_SHOW = "sr";
		public const string EVENT_RELOCATE_COMPLETE = "rlc";
		public const string EVENT_RELOCATE_CONFIRM = "rlm";
		public const string EVENT_RECEIVED_FILTERED_PLANET_LIST_FOR_RELOCATION = "fpl";
		public const string EVENT_RELOCATE_NOTIFICATION = "rln";
		public const string EVENT_LANGUAGE_CHANGED = "lang";
		public const string EVENT_BLDQUEUEUNVAULABLE = "qu";

		private string mLocale = string.Empty;
		private Process mRelocateFreeProcess;
		private Process mRelocateInstProcess;
		private Process mRelocateTimeOutProcess;
		private const string RELOCATE_FAIL_FLEETOUT = "fleetout";
		private const string RELOCATE_FAIL_INPROGRESS = "inprogress";
		private const string RELOCATE_FAIL_DISABLED = "disabled";
		private const string RELOCATE_FAIL_EVENT = "event";

		private SoundInitParams mSoundInitParams_MissionComplete;

		//##mark Alliance Events
		public const string EVENT_ALLIANCE_INVITE = "iv";
		/// <summary>
		/// The alliance codes share the namespace of the codes above; for example, "cr" and "c" are
		/// distinct, as are "j" and "jf".
		/// </summary>
		public const string EVENT_ALLIANCE_CREATED = "cr";
		public const string EVENT_ALLIANCE_CREATE_FAILED = "crf";
		public const string EVENT_ALLIANCE_JOINED = "j";
		public const string EVENT_ALLIANCE_JOIN_FAILED = "jf";
		public const string EVENT_ALLIANCE_INVITE_REQUESTED = "jr";
		public const string EVENT_ALLIANCE_LEFT = "lf";
		public const string EVENT_ALLIANCE_KICKED = "ki";
		public const string EVENT_ALLIANCE_NAME_CHANGE_RESULT = "an";
		public const string EVENT_ALLIANCE_INVITE_REQUEST = "ivr";
		public const string EVENT_ALLIANCE_PROMOTED = "pro";
		public const string EVENT_ALLIANCE_DEMOTED = "dmo";
		public const string EVENT_ALLIANCE_OTHER_JOINED = "aj";
		public const string EVENT_ALLIANCE_OTHER_KICKED = "aki";
		public const string EVENT_ALLIANCE_OTHER_LEFT = "alf";
		public const string EVENT_ALLIANCE_CREATED_FEED = "acr";
		public const string EVENT_ALLIANCE_RANK_CHANGED = "ar";
		public const string EVENT_ALLIANCE_NAME_TAG_CHANGED = "ant";
		public const string EVENT_ALLIANCE_PRIVACY_CHANGED = "ap";
		public const string EVENT_ALLIANCE_NOTICE_EDIT_FAILED = "not";
		public const string EVENT_ALLIANCE_VOTE_STARTED = "avs";

		//##mark UI Elements
		public const string ID_INSTANT = "instant";
		public const string ID_CONTINUE = "continue";
		public const string ID_START = "start";

		private const int RELOCATE_TIMEOUT_DELAY = 305;

		//##mark UI Layers for dialogs
		public const int LAYER_DEBUG_TOOLS = 0;
		public const int LAYER_UNCLOSABLE_SYSTEM_DIALOG = 1;
		public const int LAYER_SYSTEM_DIALOGS = 2; // use this for dialogs that absolutely should not be lost
		public const int LAYER_PRIORITY_WARNING_DIALOGS = 35; // use this for prioritizing warning dialogs above the sub dialogs, but below the primary dialogs (for instance edit module dialog and traits dialog)
		public const int LAYER_WARNING_DIALOGS = 40; // dialogs that are opened above control room dialogs (instances where a dialog needs to open from another dialog). example, "Are you sure?" from AdjustProduction
		public const int LAYER_PRIMARY_SUB_DIALOGS = 45; // dialogs opened directly from a control room main dialog (Docks, Ship Shop, Research, etc). example, AdjustProductionDialog
		public const int LAYER_PRIMARY_DIALOGS = 50;
		public const int LAYER_CONTEXT_MENUS = 110;
		public const int LAYER_HUD_FLEET_TABS = 105;
		public const int LAYER_HUD = 100;
		public const int LAYER_HUD_CHAT = 80;
		public const int LAYER_TOOLTIPS = 130;
		public const int LAYER_SCENE = 160;
		public const int LAYER_TUTORIAL_SKIP = 200;
		public const int LAYER_TUTORIAL = 201;

		/// <summary>
		/// Maps 13 layer names to the layer constants above; an added layer that must be found by
		/// name needs an entry here too.
		/// </summary>
		private readonly Dictionary<string, int> mUILayerNameToLayer = new Dictionary<string, int>
                                                                       {
                                                                               { "DebugTools", LAYER_DEBUG_TOOLS },
                                                                               { "UnclosableSystemDialogs", LAYER_UNCLOSABLE_SYSTEM_DIALOG },
                                                                               { "SystemDialogs", LAYER_SYSTEM_DIALOGS },
                                                                               { "PriorityWarningDialogs", LAYER_PRIORITY_WARNING_DIALOGS },
                                                                               { "WarningDialogs", LAYER_WARNING_DIALOGS },
                                                                               { "PrimaryDialogs", LAYER_PRIMARY_DIALOGS },
                                                                               { "ContextMenus", LAYER_CONTEXT_MENUS },
                                                                               { "HUD", LAYER_HUD },
                                                                               { "ChatHUD", LAYER_HUD_CHAT },
                                                                               { "Tooltips", LAYER_TOOLTIPS },
                                                                               { "Scene", LAYER_SCENE },
                                                                               { "TutorialSkip", LAYER_TUTORIAL_SKIP },
                                                                               { "Tutorial", LAYER_TUTORIAL },
                                                                       };

		/// <summary>
		/// A static logger, shared by every part of this partial class.
		/// </summary>
		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(RootView));

		public event Action OnHudReady;
		public event Action OnStoreReady;

		//##mark local members
		private PreviousViewData mPreviousViewData = new PreviousViewData(ViewType.None, null);
		/// <summary>
		/// -1 means the level before the current one is not yet known; the first unread level-up
		/// event that carries it sets this value.
		/// </summary>
		private int mPreviousLevel = -1;

		/// <summary>
		/// Level values kept alongside the guest level-up handling.
		/// </summary>
		private int[] mGuestUpgradePromptLevels =
		{
			5, 10, 20
		};

		private bool mShowGameObjects;
		private TutorialStateType mTutorialState;
		private GameState mGameState;
		private CommonView mCurrentView;
		private object mCurrentInitParams;
		private BaseController mBaseController;
		private AllianceController mAllianceController;
		private CombatController mCombatController;
		private GameServiceProvider mGatewayComms;
		private HydraGatewayConnection mHydraComms;
		private FrameworkGatewayConnection mFrameworkComms;
		private IPlatformComms mPlatformComms;
		private BaseGatewayConnection mBaseComms;
		private SectorGatewayConnection mSectorComms;
		private BattleSocketConnection mBattleComms;
		private BattleReplayStream mBattleReplayStream;
		private RealtimeParameters<GlobalParams> mGlobalParams;

		private List<int> mAllowedWarpLocations = new List<int>();
		private List<int> mValidPlanets = new List<int>();

		private List<string> mPendingChatCommands = new List<string>();
		/// <summary>
		/// Pending battle result dialog callbacks, held in lists under a string key.
		/// </summary>
		private Dictionary<string, List<Call<global::Game.UIControllers.BattleReportDialog.BattleResultDialogController>>> mPendingBattleResultCalls = new Dictionary<string, List<Call<global::Game.UIControllers.BattleReportDialog.BattleResultDialogController>>>();

		/// <summary>
		/// -1 until the home planet is known; HomeClientCoords returns an empty string while it is
		/// -1.
		/// </summary>
		private int mHomePlanet = -1;
		private int mHomeSector = -1;
		private Vector2 mHomePlanetPos = Vector2.zero;

		private Dictionary<int, MetaConnectionInfo> mMetaConnections;

		private MetaConnectionHandle mAllowedWarpLocationRequestHandle;
		private List<MetaConnectionHandle> mWaitingForPlanetRequests;
		private List<Call> mPendingFeedCalls = new List<Call>();

		private string mCurrBattleId = string.Empty;
		private ViewType mRequestedViewType = ViewType.None;
		private ViewType mCurrentViewType = ViewType.None;
		private GameObject mNotificationPanel;
		private global::Game.UIControllers.LoadingScreen mLoadingScreen;
		private global::Game.UIControllers.PersistentBaseHUD.BaseHudController mPersistentBaseHUD;
		private global::Game.UIControllers.NotificationDisplayController mNotificationController;
		private ChatUIController mChatUI;
		private global::Game.UIControllers.ContextMenu.ContextMenuController mContextMenu;

		private Lib.Engine.GameData.Context mHomePlanetTypeContext;

		// This needs to be initialised to false as not all clients are required to have a server side base controller,
		// especially on PC builds (i.e.: CoreSection itself)
		private bool mBaseInCombat = false;

		private int mHomePlanetWidth;
		private int mHomePlanetHeight;
		private bool mWaitingForCombatResetCommand_HACK;
		private bool mWhatsNewHasBeenQueried = false;
		private bool mNewUserHasBeenQueried = false;
		private bool mContextMenuDisabled;
		private OverrideGridPlacementDelegate mOverrideGridPlacementFunction = null;

		private List<HUDNotificationItem> mMissionItems = new List<HUDNotificationItem>();
		private Dictionary<string, HUDNotificationItem> mBattleItems = new Dictionary<string, HUDNotificationItem>();
		private BasePlayerInfoController mPlayerInfo;
		private global::Game.UIControllers.BuyCoins.BuyCoinsDialogController mBuyCoinsUI;
		private global::Game.UIControllers.FleetTabs.FleetTabGroupController mFleetTabs;
		private DestroyCargoEventController mActiveEventController;
		private HUDNotificationItem mActiveEventNotification;

		/// I've kept the controller/spawner as two separate entities, as theoretically a design change could allow for multiple 'ways to rate'
		/// The controller side holds the checks that need to be run upon this type of user interaction occurring, whereas the 'Spawner' is just that, but without the design coupling in the rootview
		/// if this code is re-worked, it will be obsolete and is easy to remove as a result.
		private RateGameController mRateGameController;
		private global::Game.UIControllers.RateGame.RateGameDialogSpawnerProcess mRateGameDialogSpawner;
		private bool mHasTriggeredRateGame;
		private MetaConnectionHandleDisposedDelegate mOnMetaHandleClosed;
		public int DebugTextResourceInfo;
		public int DebugTextCPUTimingDisplayLevel;
		public int DebugTextNGUIInfo;

		private RootView.SetCurrentViewInfo mSetCurrentViewInfo;
		private global::Game.UIControllers.AllianceDialog.AllianceDialogController mAllianceUI;
		/// <summary>
		/// The meta-connection map and the handle-disposed delegate are created here, so they exist
		/// before Init. The delegate is kept in a field, so one delegate object is reused.
		/// </summary>
		public RootView()
		{
			mMetaConnections = new Dictionary<int, MetaConnectionInfo>();
			mOnMetaHandleClosed = OnMetaConnectionHandleDisposed;
			// Analytics click hooks are attached at construction, before Init runs.
			RegisterToGlobalAnalyticsEvents();
		}


		public global::Game.UIControllers.PersistentBaseHUD.BaseHudController HudController
		{
			get { return mPersistentBaseHUD; }
		}

		public global::Game.UIControllers.ContextMenu.ContextMenuController ContextMenu
		{
			get { return mContextMenu; }
		}

		public OverrideGridPlacementDelegate OverrideGridPlacementFunction
		{
			get { return mOverrideGridPlacementFunction; }
			set { mOverrideGridPlacementFunction = value; }
		}

		public bool BaseInCombat
		{
			get { return mBaseInCombat; }
			// The combat flag is private to set. Each assignment updates context data, hides the
			// context menu, informs FleetManager, refreshes the fleet tabs and tells the HUD, each
			// guarded where the UI part may not exist yet.
			private set
			{
				mBaseInCombat = value;

				// Mirrors the flag into context data as 1 or 0, for example true becomes 1, so
				// templates can read it.
				GameData.Context.Root["dialog.baseInCombat"] = (value) ? 1 : 0;

				log.Info("BASECOMBAT: mBaseInCombat:", mBaseInCombat);

				if (mContextMenu != null)
				{
					log.Info("BASECOMBAT: Hiding Context Menu");

					mContextMenu.Hide();
				}

				FleetManager.Inst.BaseInCombat(value);

				if (mFleetTabs != null)
				{
					log.Info("BASECOMBAT: Refreshing Fleet Tabs");

					mFleetTabs.Refresh();
				}

				if (mPersistentBaseHUD != null)
				{
					log.Info("BASECOMBAT: Informing HUD");

					mPersistentBaseHUD.OnBaseCombat(mBaseInCombat);
				}
			}
		}

		public ViewType CurrentViewType
		{
			get { return mCurrentViewType; }
		}

		/// <summary>
		/// A static field, shared by every instance and exposed through the MetaResetCount
		/// property.
		/// </summary>
		private static int mMetaResetCount = 0;

		public GlobalParams GlobalParams
		{
			// Valid only after Init has created mGlobalParams; a read before then throws.
			get { return mGlobalParams.Data; }
		}

		public TutorialStateType TutorialState
		{
			get { return mTutorialState; }
		}

		public ChatUIController ChatController
		{
			get { return mChatUI; }
		}

		public global::Game.UIControllers.LoadingScreen LoadingScreen
		{
			get { return mLoadingScreen; }
		}

		public BaseController BaseControl
		{
			get { return mBaseController; }
		}

		public RateGameController RateGameControl { get { return mRateGameController; } }

		public AllianceController AllianceControl
		{
			get { return mAllianceController; }
		}

		public CombatController CombatControl
		{
			get { return mCombatController; }
		}

		public DestroyCargoEventController EventController
		{
			get { return mActiveEventController; }
		}

		public HydraGatewayConnection HydraComms
		{
			get { return mHydraComms; }
		}

		public FrameworkGatewayConnection FrameworkComms
		{
			get { return mFrameworkComms; }
		}

		public IPlatformComms PlatformComms
		{
			get { return mPlatformComms; }
		}

		public BaseGatewayConnection BaseComms
		{
			get { return mBaseComms; }
		}

		public SectorGatewayConnection SectorComms
		{
			get { return mSectorComms; }
		}

		public IBattleComms BattleComms
		{
			get { return mBattleComms; }
		}

		public BattleReplayStream BattleReplayStream
		{
			get { return mBattleReplayStream; }
		}

		public Lib.Engine.GameData.Context HomePlanetTypeContext
		{
			get { return mHomePlanetTypeContext; }
		}

		public int HomePlanet
		{
			get { return mHomePlanet; }
		}

		public int HomeSector
		{
			get { return mHomeSector; }
		}

		public Vector2 HomePlanetPos
		{
			get { return mHomePlanetPos; }
		}

		public int HomePlanetWidth
		{
			get { return mHomePlanetWidth; }
		}

		public int HomePlanetHeight
		{
			get { return mHomePlanetHeight; }
		}

		public global::Game.UIControllers.Tooltip.TooltipUIController Tooltip
		{
			get { return mTooltip; }
		}

		private global::Game.UIControllers.Tooltip.TooltipUIController mTooltip;

		// set to true if shortcut keys are to be enabled
		public bool ShortcutKeysEnabled
		{
			get;
			set;
		}

		public global::Game.UIControllers.FleetTabs.FleetTabGroupController FleetTabs
		{
			get { return mFleetTabs; }
		}

		public int MetaResetCount
		{
			get { return mMetaResetCount; }
		}

		public bool ShowGameObjects
		{
			get { return mShowGameObjects; }
			set { mShowGameObjects = value; }
		}

		public bool InitialPersistentEventsReceived
		{
			get { return mInitialPersistentEventsReceived; }
		}

		public string HomeClientCoords
		{
			get
			{
				// Coordinates are produced only when the home planet is known and both of its
				// dimensions are positive; otherwise the result is an empty string.
				if (mHomePlanet != -1 && mHomePlanetWidth > 0 && mHomePlanetHeight > 0)
				{
					Vector2 clientCoord = MetaUtils.PlanetToUserCoord(mHomePlanetPos, mHomePlanetWidth, mHomePlanetHeight);
					// The result has the form "planet,x,y"; for example, planet 7 with user
					// coordinates (3, 4) gives "7,3,4".
					return StringUtil.EmptyStringBuilder.Append(mHomePlanet).Append(',').Append(clientCoord.x).Append(',').Append(clientCoord.y).ToString();
				}
				return string.Empty;
			}
		}

		public Call CallOnReturnToBase
		{
			get { return mCallOnReturnToBase; }
			set
			{
				mCallOnReturnToBase = value;
			}
		}

		public Call CallOnScriptTriggerConcluded
		{
			get { return mCallOnScriptTriggerConcluded; }
			set { mCallOnScriptTriggerConcluded = value; }
		}

		public MetaInitParams MetaInitParams
		{
			get { return mMetaInitParams; }
			set { this.mMetaInitParams = value; }
		}

		public string CurrBattleID { get { return this.mCurrBattleId; } }
		/// <summary>
		/// Keeps the part before the first '|'; for example, "abc|2" gives "abc", and an id with no
		/// '|' is returned whole.
		/// </summary>
		public string CurrBattleIDShort { get { return this.mCurrBattleId.Split('|')[0]; } }

		/// <summary>Returns 0 if player not loaded.</summary>
		public int PlayerLevel
		{ get { return this.mPlayerInfo == null ? 0 : this.mPlayerInfo.PlayerLevel; } }

		private Call mCallOnReturnToBase;
		private Call mCallIfBaseDamaged;
		private Call mCallOnScriptTriggerConcluded;
		private bool mInitialPersistentEventsReceived;
		private bool mUIManagerIsReady;
		private bool mCustomerSupportRequestsEnabled;
		private float mTimeFleetDepleted;
		private CombatInitParams mCombatInitParams;
		private MetaInitParams mMetaInitParams;
		private HUDNotificationManager mHUDNotificationManager;
		private FeedManager mFeedManager;
		private HUDNotificationItem mBaseBattleHudNotification;
		private HUDNotificationItem mNUSNotificationItem;
		private FrameworkPlayerSettingsDescr mFrameworkPlayerSettings;

		/// <summary>
		/// script trigger running on HUD/Base?
		/// </summary>
		public string ActiveScriptTrigger
		{
			get
			{
				// An empty string here makes ScriptTriggerRunning false both when no base is
				// loaded and when it has no script trigger controller.
				if (this.BaseControl == null)
				{
					return "";
				}

				ScriptTriggerController scriptTriggerController = this.BaseControl.FindFirstObj<ScriptTriggerController>();
				if (scriptTriggerController == null)
				{
					return "";
				}

				return scriptTriggerController.ActiveTrigger;
			}
		}

		/// <summary>
		/// has a script trigger activated and yet to complete?
		/// </summary>
		public bool ScriptTriggerRunning { get { return !string.IsNullOrEmpty(this.ActiveScriptTrigger); } }

		public HUDNotificationManager NotificationManager
		{
			get { return mHUDNotificationManager; }
		}

		public FeedManager FeedManager
		{
			get { return mFeedManager; }
		}

		public global::Lib.Engine.Descriptor.BackgroundSystemDescr BackgroundSystem { get; set; }

		public global::Game.Descriptor.PlanetMeshesDescr PlanetMeshes { get; set; }

		public FrameworkPlayerSettingsDescr FrameworkPlayerSettings
		{
			get { return mFrameworkPlayerSettings; }
		}

		public GameController CurrentController
		{
			get
			{
				// Returns null while no view is set, so callers must check before using the
				// controller.
				if (mCurrentView == null)
					return null;
				return mCurrentView.Controller;
			}
		}

		public CommonView CurrentView
		{
			get { return mCurrentView; }
		}

		public CombatInitParams CombatParams
		{
			get
			{
				return mCombatInitParams;
			}
		}

		public void EnabledDownloadingScreen(bool enable)
		{
			if (LoadingScreen != null)
				LoadingScreen.SetDownloading(enable);
		}

		public void EnableLoadingScreen(ViewType viewType)
		{
			// Runs on the main thread through ThreadManager, so it can be called from any thread;
			// the null check happens when the closure runs.
			ThreadManager.Inst.RunInMainThread(() =>
			{
				if (LoadingScreen == null)
					return;

				LoadingScreen.Enable(viewType);
			});
		}

		public void DisableLoadingScreen()
		{
			// The FPS buckets are reset at once on the calling thread, before the queued hide
			// runs.
			PerformanceManager.Inst.ResetFPSBuckets();

			ThreadManager.Inst.RunInMainThread(() =>
			{
				if (LoadingScreen == null)
					return;

				LoadingScreen.Disable();
			});
		}

		/// <summary>
		/// Must run before the data-driven methods: CreatePersistentNotification does nothing until
		/// the managers created at its end exist, and GlobalParams needs mGlobalParams.
		/// </summary>
		public void Init(IPlatformComms platformComms, GameServiceProvider gatewayComms, FrameworkGatewayConnection frameworkComms, HydraGatewayConnection hydraComms, BaseGatewayConnection baseComms,
				SectorGatewayConnection sectorComms, GameState gameState, global::Game.UIControllers.LoadingScreen loadingScreen)
		{
			ShowGameObjects = true;

			mGlobalParams = new RealtimeParameters<GlobalParams>("GameAssets/GlobalParamsPrefab");
			ShortcutKeysEnabled = true;

			mPlatformComms = platformComms;

			// component connections
			this.mGatewayComms = gatewayComms;
			this.mHydraComms = hydraComms;
			this.mFrameworkComms = frameworkComms;
			this.mBaseComms = baseComms;
			this.mSectorComms = sectorComms;
			this.mGameState = gameState;
			this.mLoadingScreen = loadingScreen;

			// The base controller is created and initialised before FleetManager receives it; the
			// handlers below are attached only after Init, so anything raised inside Init is not
			// seen here.
			this.mBaseController = new BaseController(mBaseComms);
			this.mBaseController.Init();

			FleetManager.Inst.Init(mBaseController);

			this.mBaseController.OnNewBaseObject += this.OnNewBaseObject;
			this.mBaseController.OnInitialDataLoaded += this.OnInitialBaseDataLoaded;

			this.mAllianceController = new AllianceController();
			this.mAllianceController.Init();

			// The subscription is removed before it is added, so a repeated Init leaves only one
			// subscription on this static event.
			BaseAllianceInviteController.OnNewAllianceInvite -= this.OnNewAllianceInvite;
			BaseAllianceInviteController.OnNewAllianceInvite += this.OnNewAllianceInvite;

			// The notification and feed managers are created last, once the controllers they
			// report on exist.
			InitHUDNotificationManager();

			// Init feed manager
			InitFeedManager();
		}

		/// Logs click button analytics events and UI input analytics events
		private void RegisterToGlobalAnalyticsEvents()
		{
			// Unsubscribes first, so a repeated call leaves exactly one subscription on each of
			// the three static click events.
			UnregisterFromGlobalAnalyticsEvents();
			UIEventTrigger.OnAnyTriggerClick += LogUIElementClickAnalyticsEvent;
			UIButton.OnAnyButtonClick += LogUIElementClickAnalyticsEvent;
			UIInput.OnAnyInputClick += LogUIElementClickAnalyticsEvent;
		}

		private void UnregisterFromGlobalAnalyticsEvents()
		{
			UIEventTrigger.OnAnyTriggerClick         -= LogUIElementClickAnalyticsEvent;
			UIButton.OnAnyButtonClick                -= LogUIElementClickAnalyticsEvent;
			UIInput.OnAnyInputClick                  -= LogUIElementClickAnalyticsEvent;
		}

		public void OnGatewayAuthenticated()
		{
		}

		public void OnGameStateReady()
		{
        // make sure the date, time, and time ago strings match this game's language
        StringUtil.ProcessLocalisedTimeValues();

		VEGA_NAME = GameData.Context.Root.Process("[/s.vega]");
		}

		public void OnDataReady()
		{
			// Runs in this order: device-specific strings, the base controller's data-ready step,
			// and then the framework settings request.
			DataManager.Inst.InitDeviceSpecificStrings();

			this.mBaseController.OnDataReady();

			this.SendFrameworkPlayerSettingsRequest();
		}

		public void LogUIElementClickAnalyticsEvent(GameObject obj)
		{
			DebugUtils.Assert(obj != null, "Unable to trigger click analytics as game object is null");

			// Describes the clicked object by its hierarchy path, and logs it under two event
			// names with different flag pairs.
			string elementDesc = StringUtil.EmptyStringBuilder.AppendHierarchy(obj).ToString();
			AnalyticsService.Inst.LogEvent("unity_click", new AnalyticEventData[] { new AnalyticEventData("event_type", "button_pressed"), new AnalyticEventData("target_id", elementDesc) }, true, false);
			AnalyticsService.Inst.LogEvent("ui_input", new AnalyticEventData[] { new AnalyticEventData("event", "tap"), new AnalyticEventData("element", elementDesc) }, false, true);
		}

		/// <summary>
		/// Keeps "vega" until OnGameStateReady resolves the localised value.
		/// </summary>
		public string VEGA_NAME = "vega";

		public void AddPopupDialog(string tag, string contextStr, Call<GameObject> callback, string contextPath = "", string backButtonCallback = "", string prefab = "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab")
		{
			// The tag goes through GetGenericPopupTag, and the context string, callback, context
			// path and back-button callback are bound into the load callback for
			// OnContextPopupLoaded.
			UIManager.Inst.QueueDialog(GetGenericPopupTag(tag), prefab, Call<GameObject>.Make<string, Call<GameObject>, string, string>(OnContextPopupLoaded, contextStr, callback, contextPath, backButtonCallback), LAYER_WARNING_DIALOGS);
		}

		public void AddUnclosablePopupDialog(string tag, string contextStr, Call<GameObject> callback, string contextPath = "")
		{
			// Unlike AddPopupDialog, this takes no back-button callback or prefab argument and
			// uses OnUnClosablePopupLoaded, but it queues on the same warning layer.
			UIManager.Inst.QueueDialog(GetGenericPopupTag(tag), "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", Call<GameObject>.Make<string, Call<GameObject>, string>(OnUnClosablePopupLoaded, contextStr, callback, contextPath), LAYER_WARNING_DIALOGS);
		}
	}
}
