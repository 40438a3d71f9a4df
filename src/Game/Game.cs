/*
 * Runs the client's whole life cycle from one persistent MonoBehaviour: start-up, internet and
 * maintenance checks, login, data loading, gateway connection and authentication, routing of base
 * server messages, per-frame updates, and staged teardown and reconnect. Control moves from Start
 * and Update through a chain of callbacks. A verified internet connection leads to
 * InitialiseGameCore and the maintenance JSON, then account login, PostInit's multi-stage loads,
 * the gateway connect and authentication, and finally the base request once both OnGameReady and
 * GetBaseOnGameReady have run. Shared state is the static Inst, the comms objects rebuilt by
 * InitComms, mGameState, and flags that guard one-time steps. Every disconnection goes through
 * OnCommsDisconnection, which hops to the main thread and sets a disposing state that Update
 * advances one stage per frame; the stored callback, usually ReconnectComms, then repeats the
 * login path.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Runtime.InteropServices;
using Game.Comms.Base;
using Game.Comms.Hydra;
using System.Globalization;
using Lib.Core.Logging;
using Game.Entity;
using Game.Comms.Framework;
using Lib.Core.Converter;
using Lib.Core.Process;
using MiniJSON;
using Lib.Engine.Analytics;
using Lib.Core.Profile;
using Lib.Core.Logging.Targets;
using Lib.Core.Data;
using Lib.Engine.Descriptor;
using Game.Leaderboard;
using System.Text;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using Game.UIControllers.AllianceDialog.Components.Join;
using Lib.Engine.ClientSettings;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI;
using Lib.Engine.Script;
using Lib.Engine.Comms;
using Lib.Engine.Graphics;
using Lib.Engine.Utils;
using Game.Utils;
using Lib.Engine.Audio;
using Game.Descriptor;
using Game.Comms.Platform;
using Game.Controllers.Managers;
using System.Net;
using Game.Comms.Sector;
using com.belvora.net.proto;
using Game.Data;
using System.IO;
using GameDataContext = Lib.Engine.GameData.Context;


namespace Game
{
	 /// <summary>
	 /// Implements the base, Hydra and sector messenger interfaces so the comms objects built in
	 /// InitComms, which receive this instance as a constructor argument, can call back into it;
	 /// the single instance survives scene loads and is published through Inst once Start runs.
	 /// </summary>
	 public class Game : MonoBehaviour, IBaseMessenger, Comms.Hydra.IHydraMessenger, Comms.Sector.ISectorMessenger
	{
		
		
		/// <summary>
		/// Parameterless callback used by CallbackDelay and StartDelayedCallback to run code after
		/// a delay in seconds.
		/// </summary>
		public delegate void SimpleDelayedCallback();
		
		
		/// <summary>
		/// Name of the data context node under which ResponseOnGameFlags stores each server flag as
		/// a key/value pair.
		/// </summary>
		public const string GAME_FLAG_CONTEXT = "gameflags";
		
		public const string STANDARD_DISCONNECT_MESSAGE = "dc";
		
		public const string UNABLE_TO_CONNECT_TO_COMBAT_MESSAGE = "bdc";
		
		public const string DISCONNECTED_FROM_COMBAT_MESSAGE = "bcl";
		
		public const string GAME_TIMEOUT_MESSAGE = "to";
		
		public const string NO_INTERNET_MESSAGE = "ni";
		
		public const string ACCOUNT_LINK_SUCCESSFUL_MESSAGE = "alinkc";
		
		public const string ID_UPDATE = "update";
		
		private const string SERVICE_PAGE_ERROR_TAG = "ERROR";
		
		public const int PING_DURATION_GATEWAY = 50;
		
		public const int PING_GATEWAY_TIMEOUT_EXTRA = 40;
		
		private const int PING_DURATION_BASE = 300;
		
		private const float INTERNET_CHECK_TIMEOUT = 5f;
		
		private const int MAX_MAINTENANCE_STATUS_ATTEMPTS = 3;
		
		private const float MSC_MainGameInit_Timeout = 60f;
		
		private const float MSC_GameStateLoaded_Timeout = 60f;
		
		private const float LOADING_TEXT_UPDATE_INTERVAL = 5f;
		
		/// <summary>
		/// Assigned in Start rather than Awake, so Inst stays null for any code that reads it
		/// before this component's Start has run.
		/// </summary>
		private static Game mInst;
		
		private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(Game));
		
		/// <summary>
		/// UTC time taken in Start and reset to 0 in OnDestroy, so a zero value means the game has
		/// not started or has been destroyed.
		/// </summary>
		public static long GAME_START_TIMESTAMP = 0L;
		
		public static bool GameHasQuit = false;
		
		/// <summary>
		/// Raised with the raw parameter string each time BuyCreditsCallbackFromJS is called;
		/// nothing is raised when there are no subscribers.
		/// </summary>
		public event Action<string> OnBuyCoinsJSMessage;
		
		/// <summary>
		/// Set by GetBaseOnGameReady. PostInit uses it to skip the one-time loads on a reload,
		/// UpdateLoadingText uses it to stop cycling, and OnApplicationPause ignores pauses until
		/// it is true.
		/// </summary>
		private bool mStartFinished;
		
		/// <summary>
		/// True while a disconnection is being handled or a combat error dialog is open.
		/// OnCommsDisconnectMainThread and OnCombatServerFail ignore further calls while it is set,
		/// and it is cleared by the final dispose stage, ReconnectComms or
		/// CloseConnectionErrorDialog.
		/// </summary>
		private bool mReconnectOpen;
		
		/// <summary>
		/// Makes RequestInitialBase send its requests once per connection; the final dispose stage
		/// clears it so the next login can request the base again.
		/// </summary>
		private bool mHasRequestedBase;
		
		private bool ENABLE_LOCALISATION = true;
		
		/// <summary>
		/// Inactivity limit in seconds. 600 gives 600000 ms through GAME_TIMEOUT_MILLIS and a
		/// timeout message reading 600/60 = 10 minutes.
		/// </summary>
		private int GAME_TIMEOUT = 600;
		
		/// <summary>
		/// Time of the last pause or resume, in TimeManager seconds; OnCommsDisconnection(string,
		/// string) compares against it to turn a disconnect right after resume into a plain reload.
		/// </summary>
		private float mLastResumeTime;
		
		/// <summary>
		/// Counts maintenance requests against MAX_MAINTENANCE_STATUS_ATTEMPTS; only ReconnectComms
		/// resets it to 0, so the first start gets three tries in total across retries.
		/// </summary>
		private int mMaintenanceStatusAttempts;
		
		/// <summary>
		/// Callback to run once the maintenance checks pass; ProceedWithLogin takes it and clears
		/// it before running it.
		/// </summary>
		private Lib.Core.Process.Call mMaintenanceCallback;
		
		/// <summary>
		/// Shared by both multi-stage timeout handlers and not cleared anywhere in this class, so
		/// only the first timeout in a run triggers a reload and any later one shows the exit
		/// error.
		/// </summary>
		private bool mMSC_FailedOnce;
		
		/// <summary>
		/// Set in OnGameStateLoaded.
		/// </summary>
		private bool mMSCFinished_GameState;
		
		/// <summary>
		/// Set in OnGameReady so the MainGameInit timeout handler can tell the load already
		/// finished, and so GetBaseOnGameReady knows it may request the base. The final dispose
		/// stage clears it.
		/// </summary>
		private bool mMSCFinished_MainGameInit;
		
		public GameObject UIRoot;
		
		public UILayerPanelData[] UILayers;
		
		public GameObject EntityGameObjectRoot;
		
		public global::Game.UIControllers.LoadingScreen LoadingScreen;
		
		public GameObject[] HideOnDebugConsole;
		
		/// <summary>
		/// Current teardown stage. While it is not None, Update runs one stage per frame through
		/// DisposeCommsInternal and skips the normal game update.
		/// </summary>
		private GameDisposingState mDisposingState;
		
		/// <summary>
		/// Callback stored by OnCommsDisconnectMainThread and run once the final dispose stage has
		/// rebuilt the game core.
		/// </summary>
		private Lib.Core.Process.Call mCallOnDisposeComplete;
		
		/// <summary>
		/// Gateway connection that the framework, base, sector and Hydra connections are layered
		/// on. It is replaced by InitComms and set to null under mSetGatewayCommsLock in the first
		/// dispose stage.
		/// </summary>
		private Comms.GameServiceProvider mGatewayComms;
		
		private Comms.Framework.FrameworkGatewayConnection mFrameworkComms;
		
		private Comms.Base.BaseGatewayConnection mBaseComms;
		
		private Comms.Sector.SectorGatewayConnection mSectorComms;
		
		private Comms.Hydra.HydraGatewayConnection mHydraComms;
		
		private Comms.Platform.IPlatformComms mPlatformComms;
		
		private GameState mGameState;
		
		private Dictionary<string, string> mABTestDataConfig;
		
		/// <summary>
		/// Child calls of the MainGameInit multi-stage callback created in PostInit; each handler
		/// disposes its own call with SafeDispose when its load finishes.
		/// </summary>
		private MultiStageCallback mOnBackgroundLoaded;
		
		private MultiStageCallback mOnPlanetLoaded;
		
		private MultiStageCallback mOnFxManagerLoaded;
		
		private MultiStageCallback mOnDataPreloaderDone;
		
		private MultiStageCallback mOnABDataLoaded;
		
		private bool mKochavaEnabled;
		
		private System.Action mGameReloadCallback;
		
		/// <summary>
		/// Keep-alive process registered with the Scheduler on the first gateway connection; it is
		/// disposed in the first dispose stage, so the next connection creates a new one.
		/// </summary>
		private RepeatingProcess mPingOtherServices;
		
		/// <summary>
		/// One-shot inactivity timer. Its callback runs on a thread-pool thread, which is why the
		/// disconnect path it starts marshals back to the main thread.
		/// </summary>
		private System.Threading.Timer mGameTimeoutThreaded;
		
		/// <summary>
		/// Last InputManager input time seen by InternalUpdate; a change in that value pushes the
		/// inactivity timer back by the full timeout.
		/// </summary>
		private float mGameTimeoutLastInputTime;
		
		private bool mFacebookPendingLogin;
		
		private bool mDeviceSent;
		
		private bool mIsNewUser;
		
		private PerformanceSample mGameUpdatePerformanceSample;
		
		private PerformanceSample mSchedulerPerformanceSample;
		
		private PerformanceSample mGatewayCommsPerformanceSample;
		
		private PerformanceSample mRegistrationPerformanceSample;
		
		private PerformanceSample mInputPerformanceSample;
		
		private PerformanceSample mRootViewPerformanceSample;
		
		private PerformanceSample mScriptManagerPerformanceSample;
		
		private PerformanceSample mAudioMixerPerformanceSample;
		
		private Dictionary<string, object> mMaintenanceData;
		
		/// <summary>
		/// Guards creation, event unhooking and disposal of mGatewayComms, and the clearing of its
		/// repeating messages, between the main thread and other threads that report
		/// disconnections.
		/// </summary>
		private object mSetGatewayCommsLock = new object();
		
		/// <summary>
		/// Handle of an active repeating send; Empty means none is active, and
		/// OnGatewayAuthenticationComplete clears a valid handle before starting a new one so that
		/// pings do not pile up across re-authentication.
		/// </summary>
		private Lib.Engine.Comms.RepeatingSendHandle mPingGatewaySendHandle = Lib.Engine.Comms.RepeatingSendHandle.Empty;
		
		private Lib.Engine.Comms.RepeatingSendHandle mPingBaseSendHandle = Lib.Engine.Comms.RepeatingSendHandle.Empty;
		
		private Lib.Engine.Comms.RepeatingSendHandle mPingFrameworkSendHandle = Lib.Engine.Comms.RepeatingSendHandle.Empty;
		
		private bool mApplicationHasFocus = true;
		
		public static Game Inst { get { return mInst; } }
		
		/// <summary>
		/// Converts GAME_TIMEOUT from seconds to the milliseconds System.Threading.Timer expects.
		/// </summary>
		private int GAME_TIMEOUT_MILLIS { get { return GAME_TIMEOUT * 1000; } }
		public System.Action GameReloadCallback {get {return mGameReloadCallback;}set {mGameReloadCallback = value;}}
		
		public bool IsNewUser { get { return mIsNewUser; } }
		
		public bool ApplicationHasFocus { get { return mApplicationHasFocus; } }
		
		public Comms.Platform.IPlatformComms PlatformComms { get { return mPlatformComms; } }
		
		public Dictionary<string, string> ABTestDataConfig { get { return mABTestDataConfig; } }
		/// <summary>
		/// Reads from mGameState, which exists only after InitialiseGameCore has run.
		/// </summary>
		public float CoinScalar {get {return mGameState.CoinScalar;}}
		
		/// <summary>
		/// Created in Start and polled from Update until it succeeds or times out; it is then
		/// disposed and set to null.
		/// </summary>
		InternetConnectionTest mInternetConnectionTest;
		
		bool mInternetConnectionVerified = false;
		
		/// <summary>
		/// Set once the HTTP fallback request to the maintenance URL has returned, whether or not
		/// it succeeded; after that UpdateInitialInternetCheck does no more work.
		/// </summary>
		bool mBackupInternetCheckPerformed = false;
		public void SetCostDiscountEnabled(bool enabled)
		{
		mGameState.SetCostDiscountEnabled(enabled);
		}


		/// <summary>
		/// Needs the A/B configuration to have arrived: mABTestDataConfig is null until the
		/// server's "abt" message is handled, and again after the final dispose stage. Unknown test
		/// names return "default".
		/// </summary>
		public string GetABTestConfig(string testName)
		{
		if(mABTestDataConfig.ContainsKey(testName))
		{
		return mABTestDataConfig[testName];
}

		return "default";
}

		void RegisterDynamicMethods()
		{
		// This is required cause the construction of these classes fails when using the data file loader as they won't be considered to have valid constructors on release
		new SortedArrayOfConverter<AtlasDescr.SpriteInfo>();
		new FromStringOfConverter<AtlasDescr.SpriteInfo>();

		new ArrayDictionaryConverter<string>();
		new KeyValueArrayConverter<string>();
		new List<KeyValuePair<string,string>>();

		// The objects and arrays built here are thrown away, and only the calls matter. Position
		// is reset to 0 before each SerializeArrayOfStructs so every call works from the start of
		// the same 1 KB buffer.
		var buffer = new byte[1024]; 
		var writer = new System.IO.MemoryStream(buffer);
		
		var data = new Lib.Core.Data.Reader(writer);
		writer.Position = 0;

		var data2 = new AtlasDescr.SpriteInfo[1];
		data.SerializeArrayOfStructs(data2);

		writer.Position = 0;
		var data3 = new AtlasDescr.Frame[1];
		data.SerializeArrayOfStructs(data3);

		writer.Position = 0;
		var data4 = new Lib.Engine.Descriptor.BackgroundSystemDescr.Element[1];
		data.SerializeArrayOfStructs(data4);

		writer.Position = 0;
		var data5 = new Lib.Engine.Descriptor.BackgroundSystemDescr.BackgroundViewport[1];
		data.SerializeArrayOfStructs(data5);

		writer.Position = 0;
		var data6 = new Lib.Engine.Descriptor.FxList.Asset[1];
		data.SerializeArrayOfStructs(data6);

		writer.Position = 0;
		var data7 = new Lib.Engine.Descriptor.FxObjectDescr.FxObjectKeyframe[1];
		data.SerializeArrayOfStructs(data7);
		writer.Position = 0;
		var data8 = new global::Game.Descriptor.Combat.SlotDescr.Global[1];
		data.SerializeArrayOfStructs(data8);

		writer.Position = 0;
		var data9 = new global::Game.Descriptor.Combat.SlotDescr.Frame[1];
		data.SerializeArrayOfStructs(data9);

		writer.Position = 0;
		var data10 = new global::Game.Descriptor.Combat.SlotDescr.Slot[1];
		data.SerializeArrayOfStructs(data10);

		writer.Position = 0;
		var data11 = new AtlasDescr.SpriteInfo[1];
		data.SerializeArrayOfStructs(data11);

		writer.Position = 0;
		var data12 = new AtlasDescr.Frame[1];
		data.SerializeArrayOfStructs(data12);

		writer.Position = 0;
		var data13 = new FleetLevelRange[1];
		data.SerializeArrayOfStructs(data13);

		var def = new global::Game.Descriptor.Meta.MetaObjectDescr();
		def.FxPlacements = new global::Game.Descriptor.FxPlacementDescr[1];
}

		void RegisterFonts()
		{
		Gfx gfx = Gfx.Inst;
		// Fonts are keyed by family name and size, so "Scriber Bold" is registered three times at
		// 15, 17 and 20.
		gfx.RegisterFont("debug", "font/debug/descriptor.txt", 17f);
		gfx.RegisterFont("Scriber Bold", "font/scriber_bold_15/descriptor.txt", 15f);
		gfx.RegisterFont("Scriber Bold", "font/scriber_bold_17/descriptor.txt", 17f);
		gfx.RegisterFont("Scriber Bold", "font/scriber_bold_20/descriptor.txt", 20f);
		gfx.RegisterFont("Titilium Semibold", "font/titilium_semibold_15/descriptor.txt", 15f);
		gfx.RegisterFont("Titilium Semibold", "font/titilium_semibold_17/descriptor.txt", 17f);
}

		void InitGfx()
		{
		RegisterFonts();
}

		void InitBackground()
		{
		// Loads asynchronously. OnBackgroundSystemLoad stores the result on RootView and completes
		// the OnBackgroundLoaded stage of MainGameInit.
		DescrManager.Inst.Load("background/descriptors/backgrounds_unity.txt", Call<Descr>.Make(OnBackgroundSystemLoad));
}

		void InitPlanet()
		{
		DescrManager.Inst.Load("sector/planetmeshes/planetmeshes.txt", Call<Descr>.Make(OnPlanetMeshesLoad));
}

		/// <summary>
		/// On the first start, the planet and background descriptors are loaded only once the FX
		/// manager reports it is loaded. On a reload PostInit starts them directly, because this
		/// stage is not created again.
		/// </summary>
		void OnFxManagerLoaded()
		{
		InitPlanet();
		InitBackground();
		Lib.Core.Process.Disposable.SafeDispose(ref mOnFxManagerLoaded);
		LoadingScreen.ItemFinishedLoading(0.5f);
}

		/// <summary>
		/// Completes the preloader stage of MainGameInit and moves the loading bar a full item.
		/// </summary>
		void OnDataPreloaderDone()
		{
		Lib.Core.Process.Disposable.SafeDispose(ref mOnDataPreloaderDone);
		LoadingScreen.ItemFinishedLoading(1f);
}

		void OnBackgroundSystemLoad(Descr descr)
		{
		// A descriptor of the wrong type becomes null through the as-cast and trips the assert
		// below. The stage is still disposed afterwards, so MainGameInit does not wait forever.
		RootView.Inst.BackgroundSystem = (descr as BackgroundSystemDescr);
		DebugUtils.Assert(RootView.Inst.BackgroundSystem != null);
		Lib.Core.Process.Disposable.SafeDispose(ref mOnBackgroundLoaded);
		LoadingScreen.ItemFinishedLoading(0.5f);
}

		void OnPlanetMeshesLoad(Descr descr)
		{
		RootView.Inst.PlanetMeshes = (descr as PlanetMeshesDescr);
		DebugUtils.Assert(RootView.Inst.PlanetMeshes != null);
		Lib.Core.Process.Disposable.SafeDispose(ref mOnPlanetLoaded);
		LoadingScreen.ItemFinishedLoading(0.5f);
}

		void Awake()
		{
		// Keeps this GameObject, and with it the whole game controller, alive across scene loads.
		DontDestroyOnLoad(this.gameObject);
		log.Info("Game.cs - Awake Called");
}

		string GetCDNPath()
		{
		string pathToBundles;
		if(string.IsNullOrEmpty(Config.Inst.CDN_URL))
		{
		pathToBundles = BasePath.Path;
		log.Info("bundle url = " + BasePath.Path);
}
		else
		{
		string assetBundlesFolderName = "assets/bundles/" + DataManager.Inst.GetPlatformToken() + "/";
		pathToBundles = Config.Inst.CDN_URL + assetBundlesFolderName;
		log.Info("bundle url = " + pathToBundles);
}

		return pathToBundles;
}

		/// <summary>
		/// The order matters: InitialiseLogger runs Config.Inst.Init before PreInit reads Config
		/// through GetCDNPath. UpdateLoadingText starts its 5-second text cycle, and the internet
		/// test is created last so that Update can begin polling it.
		/// </summary>
		void Start()
		{
		log.Info("Game.cs - Start Called");
		mInst = this;
		
		GAME_START_TIMESTAMP = OSTime.GetUTCTime();
		ThreadManager.Inst.Init();
		InitialiseLogger();
		UpdateLoadingText();
		PreInit();
		
		mInternetConnectionTest = new InternetConnectionTest();
		mInternetConnectionTest.Init();
}

		public void DEBUG_SetGameTimeout(int timeInSeconds)
		{
}

		void InitialiseLogger()
		{
		Config.Inst.Init();
		Log.AddTarget(new HockeyAppLogTarget());
		Log.SetTimestampIncluded(Config.Inst.LOG_INCLUDE_TIMESTAMP);
		
		log.Info("Generating ApplicationInfo string from Main Thread");
		log.Info("Application Info: ", Services.Inst.ApplicationInfoString);
		log.Info("InitialiseLogger Complete");
}

		void PreInit()
		{
		RegisterDynamicMethods();
		ProfanityFilter.Inst.Init();
		// hideInput stops the mobile keyboard's extra text field from showing, and a sleep timeout
		// of -1 is Unity's NeverSleep, so the screen does not dim during play.
		TouchScreenKeyboard.hideInput = true;
		Screen.sleepTimeout = -1;
		
		// Builds "final/beta/android" for the version log line below.
		string version = "default";
		version = "final";
		version += "/beta";
		version += "/android";
		log.Info("VC client version: " + Config.BUILD_MARK + " [" + version + "]");
		
		// Initialize platform comms
		var i = DeviceInformation.Inst;
		
		// Splitting this into a different file, so that the registration file
		// does not change between individual desktop games
		Registration.Init(GetCDNPath());
		ExpressionRegistration.RegisterExpressions();
		GameInputMap.Init();
		InputManager.Inst.Init();
		AudioEngine.Inst.Init();
		InitUIManager();
		// The other samples are children of Game.Update, so they can be read as parts of one
		// frame; they must exist before Gfx.Init receives the parent sample and before
		// InternalUpdate first runs.
		mGameUpdatePerformanceSample = Lib.Core.Profile.PerformanceManager.Inst.CreatePerformanceSample("Game.Update");
		mSchedulerPerformanceSample = Lib.Core.Profile.PerformanceManager.Inst.CreatePerformanceSample("Scheduler", mGameUpdatePerformanceSample);
		mGatewayCommsPerformanceSample = Lib.Core.Profile.PerformanceManager.Inst.CreatePerformanceSample("GatewayComms", mGameUpdatePerformanceSample);
		mRegistrationPerformanceSample = Lib.Core.Profile.PerformanceManager.Inst.CreatePerformanceSample("Registration", mGameUpdatePerformanceSample);
		mInputPerformanceSample = Lib.Core.Profile.PerformanceManager.Inst.CreatePerformanceSample("Input", mGameUpdatePerformanceSample);
		mRootViewPerformanceSample = Lib.Core.Profile.PerformanceManager.Inst.CreatePerformanceSample("RootView", mGameUpdatePerformanceSample);
		mScriptManagerPerformanceSample = Lib.Core.Profile.PerformanceManager.Inst.CreatePerformanceSample("Script", mGameUpdatePerformanceSample);
		mAudioMixerPerformanceSample = Lib.Core.Profile.PerformanceManager.Inst.CreatePerformanceSample("AudioMixer", mGameUpdatePerformanceSample);
		
		Gfx.Inst.Init(mGameUpdatePerformanceSample);
		EntityManager.Inst.EntityGameObjectRoot = EntityGameObjectRoot;
		
		// UNITY 4.3 asks for this to be null or populated before setting delegate functions
		UICamera.genericEventHandler = gameObject;
		InitGfx();
}
		
		/// <summary>
		/// Runs once, from InternetConnectionTestSuccess. It uploads stored crash reports and turns
		/// on the analytics component attached to the "_Kochava Analytics" GameObject when it can
		/// be found. It then builds the game core and starts login, through the maintenance check
		/// when a maintenance URL is configured.
		/// </summary>
		public void OnInternetVerified()
		{
		CrashReporter.UploadCrashReports();
		
		var gameObject = GameObject.Find("_Kochava Analytics");
		if(gameObject)
		{
		var kochava = gameObject?gameObject.GetComponent<Kochava>():null;
		if(kochava != null)
		{
		kochava.enabled = true;
		log.Info("Kochava: app id [" + (kochava!=null?kochava.kochavaAppId:"null") + "] debug " + (kochava!=null?(kochava.debugMode?"true":"false"):"null"));
		this.mKochavaEnabled = true;
}
else
{
		log.Warn("Cannot find Kochava on _Kochava Analytics GameObject");
}
}
else
{
		log.Warn("Kochava GameObject not found - _Kochava Analytics");
}

		InitialiseGameCore();
		
		if(string.IsNullOrEmpty(Config.Inst.MAINTENANCE_URL))
		{
		InitUserAccount();
}
		else
		{
		// InitUserAccount becomes the maintenance callback and runs only after the version and
		// maintenance checks in the downloaded JSON pass.
		GrabMaintenanceData(Call.Make(InitUserAccount));
}
}

		public void InitUIManager()
		{
		// Finds the panel of the UILayers entry whose Name matches, skipping null entries and
		// entries without a panel; when nothing matches, the queue is rooted on UIRoot.
		Func<string, GameObject> createDialogQueueDisplayRoot = name =>
		{
		foreach(var layer in Game.Inst.UILayers)
		{
		if(layer != null)
		{
		if(layer.Panel != null)
		{
		if(layer.Name == name)
		{
		return layer.Panel.gameObject;
} 
}
}
}
		return UIRoot;
};

		var uiManager = UIManager.Inst;
		
		// Register all the main queues
		uiManager.AddQueue(new DialogQueue(RootView.LAYER_DEBUG_TOOLS, createDialogQueueDisplayRoot("DebugTools"),
		(DialogQueue.Settings.IsDebugLayer | 
		DialogQueue.Settings.CanBeDisabled)));
		
		// UnclosableSystemDialogs
		uiManager.AddQueue(new DialogQueue(RootView.LAYER_UNCLOSABLE_SYSTEM_DIALOG, createDialogQueueDisplayRoot("UnclosableSystemDialogs"),
		(DialogQueue.Settings.IsFullscreen | 
		DialogQueue.Settings.DialogsHideLowerPriorityDialogs | 
		DialogQueue.Settings.ImmuneToViewSwitchClosure)));
		
		uiManager.AddQueue(new DialogQueue(RootView.LAYER_SYSTEM_DIALOGS, createDialogQueueDisplayRoot("SystemDialogs"),
		(DialogQueue.Settings.IsFullscreen | 
		DialogQueue.Settings.DialogsHideLowerPriorityDialogs | 
		DialogQueue.Settings.CanBeDisabled)));

		uiManager.AddQueue(new DialogQueue(RootView.LAYER_PRIORITY_WARNING_DIALOGS, createDialogQueueDisplayRoot("PriorityWarningDialogs"),
		DialogQueue.Settings.UserSpawnedDialogLayer | 
		DialogQueue.Settings.IsFullscreen | 
		DialogQueue.Settings.DialogsHideLowerPriorityDialogs | 
		DialogQueue.Settings.CanBeDisabled));

		uiManager.AddQueue(new DialogQueue(RootView.LAYER_WARNING_DIALOGS, createDialogQueueDisplayRoot("WarningDialogs"),
		DialogQueue.Settings.UserSpawnedDialogLayer | 
		DialogQueue.Settings.IsFullscreen | 
		DialogQueue.Settings.CanBeDisabled));
		
		uiManager.AddQueue(new DialogQueue(RootView.LAYER_PRIMARY_SUB_DIALOGS, createDialogQueueDisplayRoot("PrimarySubDialogs"),
		DialogQueue.Settings.UserSpawnedDialogLayer | 
		DialogQueue.Settings.IsFullscreen | 
		DialogQueue.Settings.CanBeDisabled));
		
		uiManager.AddQueue(new DialogQueue(RootView.LAYER_PRIMARY_DIALOGS, createDialogQueueDisplayRoot("PrimaryDialogs"),
		DialogQueue.Settings.UserSpawnedDialogLayer | 
		DialogQueue.Settings.IsFullscreen | 
		DialogQueue.Settings.DialogsHideLowerPriorityDialogs | 
		DialogQueue.Settings.CanBeDisabled));
		
		uiManager.AddQueue(new DialogQueue(RootView.LAYER_SCENE, createDialogQueueDisplayRoot("Scene"),
		DialogQueue.Settings.HUDLayer | 
		DialogQueue.Settings.IgnoreSubPriorities | 
		DialogQueue.Settings.CanBeDisabled));
		
		uiManager.AddQueue(new DialogQueue(RootView.LAYER_CONTEXT_MENUS, createDialogQueueDisplayRoot("ContextMenus"),
		DialogQueue.Settings.HUDLayer | 
		DialogQueue.Settings.CanBeDisabled));
		
		uiManager.AddQueue(new DialogQueue(RootView.LAYER_TOOLTIPS, createDialogQueueDisplayRoot("Tooltips"),
		DialogQueue.Settings.HUDLayer));
		
		uiManager.AddQueue(new DialogQueue(RootView.LAYER_HUD_FLEET_TABS, createDialogQueueDisplayRoot("HUDFleetTabs"),
		DialogQueue.Settings.HUDLayer | 
		DialogQueue.Settings.CanBeDisabled));
		
		uiManager.AddQueue(new DialogQueue(RootView.LAYER_HUD_CHAT, createDialogQueueDisplayRoot("HUDChat"),
		DialogQueue.Settings.HUDLayer | 
		DialogQueue.Settings.CanBeDisabled));
		
		uiManager.AddQueue(new DialogQueue(RootView.LAYER_HUD, createDialogQueueDisplayRoot("HUD"),
		DialogQueue.Settings.HUDLayer | 
		DialogQueue.Settings.CanBeDisabled));
		
		uiManager.AddQueue(new DialogQueue(RootView.LAYER_TUTORIAL_SKIP, createDialogQueueDisplayRoot("TutorialSkip"),
		DialogQueue.Settings.HUDLayer | 
		DialogQueue.Settings.IgnoreSubPriorities | 
		DialogQueue.Settings.IsModalDialogTutorialLayer));
		
		uiManager.AddQueue(new DialogQueue(RootView.LAYER_TUTORIAL, createDialogQueueDisplayRoot("Tutorial"),
		DialogQueue.Settings.HUDLayer | 
		DialogQueue.Settings.IsModalDialogTutorialLayer));

		// Called only after every queue is registered, so the UI manager sees the complete set of
		// layers.
		uiManager.OnGameReady();
}

		/// <summary>
		/// Runs after internet verification and again in the final dispose stage, so every
		/// reconnect gets a fresh language setup, new comms objects, a new GameState and a
		/// re-initialised RootView and ScriptManager.
		/// </summary>
		public void InitialiseGameCore()
		{
		AudioStateMixer.Inst.Init();
		
		if(ENABLE_LOCALISATION)
		{
		// The language comes from a saved PlayerPrefs value if it is in Config.LanguageList.
		// Failing that, it comes from the mapped system language, which is then saved. If neither
		// applies, Config's existing default is kept.
		if(PlayerPrefs.HasKey("game.locale") && IsLanguageValid(PlayerPrefs.GetString("game.locale")))
		{
		Config.Inst.DEFAULT_LANGUAGE = PlayerPrefs.GetString("game.locale");
		// The culture name swaps the underscore for a hyphen, so "en_US" becomes CultureInfo
		// "en-US".
		Config.Inst.CURRENT_CULTURE = new System.Globalization.CultureInfo(Config.Inst.DEFAULT_LANGUAGE.Replace('_','-'));
		Localization.instance.currentLanguage = Config.Inst.DEFAULT_LANGUAGE;
		log.Info("LOCALE : Loading PlayerPrefs Locale: ", Config.Inst.DEFAULT_LANGUAGE);
}
		else if(Config.SystemLanguageMapping.ContainsKey(Application.systemLanguage))
		{
		Config.Inst.DEFAULT_LANGUAGE = Config.LanguageList[Config.SystemLanguageMapping[Application.systemLanguage]];
		Config.Inst.CURRENT_CULTURE = new System.Globalization.CultureInfo(Config.Inst.DEFAULT_LANGUAGE.Replace('_','-'));
		
		// saving default language - so server validation won't reference to undefined value
		PlayerPrefs.SetString("game.locale", Config.Inst.DEFAULT_LANGUAGE);
		PlayerPrefs.Save();
		
		Localization.instance.currentLanguage = Config.Inst.DEFAULT_LANGUAGE;
		log.Info("LOCALE : Loading System Locale: ", Config.Inst.DEFAULT_LANGUAGE);
}
}
		else
		{
		// check player prefs to see if we're overriding set the language between builds
		if(PlayerPrefs.HasKey("game.locale") && IsLanguageValid(PlayerPrefs.GetString("game.locale")))
		{
		Config.Inst.DEFAULT_LANGUAGE = PlayerPrefs.GetString("game.locale");
		Config.Inst.CURRENT_CULTURE = new System.Globalization.CultureInfo(Config.Inst.DEFAULT_LANGUAGE.Replace('_','-'));
		Localization.instance.currentLanguage = Config.Inst.DEFAULT_LANGUAGE;
}
		else
		{
		Config.Inst.DEFAULT_LANGUAGE = "en_US";
		Config.Inst.CURRENT_CULTURE = new System.Globalization.CultureInfo(Config.Inst.DEFAULT_LANGUAGE.Replace('_','-'));
		Localization.instance.currentLanguage = Config.Inst.DEFAULT_LANGUAGE;
} }
		
		// InitComms must come before RootView.Init and ScriptManager.Init, because both take the
		// comms objects it creates.
		InitComms();
		mGameState = new GameState();
		RootView.Inst.Init(mPlatformComms, mGatewayComms, mFrameworkComms, mHydraComms, mBaseComms, mSectorComms, mGameState, LoadingScreen);
		var sManager = ScriptManager.Inst;
		sManager.Init(mBaseComms);
		sManager.RegisterLibrary<global::Game.Script.ScriptFunctionCommonLibrary>("common", true);
		sManager.RegisterLibrary<global::Game.Script.ScriptFunctionBaseLibrary>("base", false);
		sManager.RegisterLibrary<global::Game.Script.ScriptFunctionCombatLibrary>("combat", false);
		sManager.RegisterLibrary<global::Game.Script.ScriptFunctionMetaLibrary>("meta", false);
		LeaderboardRequestManager.Inst.Init(mSectorComms);
}

		/// <summary>
		/// Each call before the limit stores the callback and sends one request; the failure
		/// handler calls back in here with the same callback. After three attempts it tears down
		/// comms, and the callback shows the maintenance failure dialog instead.
		/// </summary>
		private void GrabMaintenanceData(Lib.Core.Process.Call callback)
		{
		log.Info("GrabMaintenanceData");
		if(mMaintenanceStatusAttempts < MAX_MAINTENANCE_STATUS_ATTEMPTS)
		{
		mMaintenanceCallback = callback;
		
		mMaintenanceStatusAttempts++;
		log.Info("Loading maintenance attempt: ",mMaintenanceStatusAttempts," |  url: ",Config.Inst.MAINTENANCE_URL);
		// The current UTC time is added as a query value, so each attempt requests a different
		// URL.
		Services.Inst.WebService.Load(0, Config.Inst.MAINTENANCE_URL + "?timestamp=" + OSTime.GetUTCTime().ToString(),
		new WebService.WWWRequestCallback(OnMaintenanceCheckSuccess),
		new WebService.WWWRequestCallback(OnMaintenanceCheckFailed));
}
		else
		{
		RootView.Inst.DisableLoadingScreen();
		log.Remote("Failed to get Maintenance Status","Could not grab maintenance info from ",Config.Inst.MAINTENANCE_URL," after ",MAX_MAINTENANCE_STATUS_ATTEMPTS,"attempts");
		OnCommsDisconnection("Failed to get Maintenance Status. Please check your internet connection.", Call.Make(SpawnMaintenanceFailedDialog));
}
}

		void SpawnMaintenanceFailedDialog()
		{
		UserFacingErrorMessage.Inst.ShowMessage("pre_failed_maint_long", true);
		UserFacingErrorMessage.Inst.ShowButton("pre_accept", new EventDelegate(MaintenanceFailedReloadPressed));
		UserFacingErrorMessage.Inst.AutoQuitOnBackButton = true;
}

		/// <summary>
		/// Reload goes through ReconnectComms, which resets the attempt counter, so the user gets
		/// three fresh attempts.
		/// </summary>
		void MaintenanceFailedReloadPressed()
		{
		UserFacingErrorMessage.Inst.RemoveMessage();
		ReloadGame("Retry Maintenance Grab");
}

		private void OnMaintenanceCheckFailed(WebService.Request req)
		{
		log.Error("Maintenance Check Failed: ", req.www.error);
		GrabMaintenanceData(mMaintenanceCallback);
}

		/// <summary>
		/// A response that is not a JSON object stops the flow with an error message and no retry.
		/// A valid one goes through gateway extraction, the version check, the maintenance flag and
		/// the client IP, in that order.
		/// </summary>
		private void OnMaintenanceCheckSuccess(WebService.Request req)
		{
		string response = req.www.text;
		log.Info("Maintenance Check Successful got string: ",response);
		LoadingScreen.ItemFinishedLoading(0.5f);
		mMaintenanceData = MiniJSON.Json.Deserialize(response) as Dictionary<string, object>;
		
		if(mMaintenanceData == null)
		{
		log.Error("cannot parse data to json");
		LoadingScreen.Disable();
		UserFacingErrorMessage.Inst.ShowMessage("pre_error_long", false);
		return;
}
		
		ExtractGatewayDataFromMaintenanceData();
}

		/// <summary>
		/// Extract gateway data from the maintenance data
		/// </summary>
		private void ExtractGatewayDataFromMaintenanceData()
		{
		log.Info("ExtractGatewayDataFromMaintenanceData");
		
		object gatewaySSLIP;
		object gatewaySSLHost;
		StringBuilder issuesBuilder = new StringBuilder();

		// GATEWAY DATA EXTRACTION
		if(mMaintenanceData.TryGetValue("gatewaySSL", out gatewaySSLIP) && mMaintenanceData.TryGetValue("gatewaySSLHost", out gatewaySSLHost))
		{
		var gatewaySSLip = (string)gatewaySSLIP;
		var gatewaySSLhost = (string)gatewaySSLHost;

		if(!string.IsNullOrEmpty(gatewaySSLip) && gatewaySSLip != SERVICE_PAGE_ERROR_TAG && !string.IsNullOrEmpty(gatewaySSLhost) && gatewaySSLhost != SERVICE_PAGE_ERROR_TAG)
		{
		log.Info("Gateway IP SSL - ", gatewaySSLip, " | gateway hostname ssl - ", gatewaySSLhost);
		Config.Inst.GATEWAY_SERVER_IP_SSL = gatewaySSLip;
		Config.Inst.GATEWAY_SERVER_HOSTNAME_SSL = gatewaySSLhost;
}
		else
		{
		issuesBuilder.Append("Parameter is null or empty. gatewaySSLIP - ").Append(gatewaySSLip).Append(" | gatewaySSLHostName - ").Append(gatewaySSLhost).Append('\n');
}
}
		else
		{
		issuesBuilder.Append("No gatewaySSL or gatewaySSLHost in MaintenanceData\n");
}

		// Any collected issue stops login at an error message, because ConnectGateway would
		// otherwise use gateway settings that were never set.
		if(!string.IsNullOrEmpty(issuesBuilder.ToString()))
		{
		log.Remote("INVALID MAINTENANCE DATA","Could not grab Gateway Data from Maintenance String: ",issuesBuilder);
		LoadingScreen.Disable();
		UserFacingErrorMessage.Inst.ShowMessage("pre_error_long", false);
}
		else
		{
		DoMinVersionCheck();
}
}

		/// <summary>
		/// minVersion must look like "v&lt;hard&gt;.v&lt;soft&gt;"; the first character of each
		/// part is dropped before parsing. For example, "v3.v12" gives hard 3 and soft 12. A client
		/// at 3.14 passes, while 3.10 (soft too low) or 4.20 (hard must be equal) shows the update
		/// dialog.
		/// </summary>
		private void DoMinVersionCheck()
		{
		log.Info("DoMinVersionCheck");
		object val;
		if(mMaintenanceData.TryGetValue("minVersion", out val))
		{
		string minVersion = val as string;
		log.Info("minVersion: ", minVersion, " buildVersion: v", Config.CLIENT_HARD_VERSION, ".v", Config.CLIENT_SOFT_VERSION);
		string[] versionSplit = minVersion.Split(new char[]{'.'});
		bool minVersionOK = false;
		if(versionSplit.Length == 2)
		{
		int hardVersion;
		int softVersion;
		if(int.TryParse(versionSplit[0].Remove(0,1), out hardVersion)
		&& int.TryParse(versionSplit[1].Remove(0,1), out softVersion))
		{
		log.Info("MinVersion Parse Successful. HardVersion: ", hardVersion, " SoftVersion: ", softVersion);
		
		if(Config.CLIENT_HARD_VERSION == hardVersion)
		{
		if(Config.CLIENT_SOFT_VERSION >= softVersion)
		{
		minVersionOK = true;
}
		else
		{
		log.Error("Soft Version ",Config.CLIENT_SOFT_VERSION," is less than minimum version ",softVersion);
}
}
		else
		{
		log.Error("Hard Version ",Config.CLIENT_HARD_VERSION," must equal ",hardVersion);
}
}
		else
		{
		log.Error("Cannot parse Min Version ", minVersion, " into type int hardVersion, softversion");
}
}

		// A malformed version or a version that fails the check blocks login at the update dialog,
		// while a missing minVersion field only logs and continues.
		if(!minVersionOK)
		{
		ShowMinVersionDialog();
		return;
}

		DoMaintenanceCheck();
}
		else
		{
		log.Remote("Invalid Maintenance Data","No 'minVersion' field found in Maintenance Data");
		DoMaintenanceCheck();
}
}

		private void DoMaintenanceCheck()
		{
		log.Info("DoMaintenanceCheck");
		object val;
		if(mMaintenanceData.TryGetValue("maintenance", out val))
		{
		log.Info("maintenance = ", val);
		// When maintenance is on, the flow stops here with a message that quits on back. The
		// MaintenancePageBypass component added to this GameObject can resume login through
		// OnMaintenancePageBypassed.
		if(Convert.ToBoolean(val))
		{
		RootView.Inst.DisableLoadingScreen();
		UserFacingErrorMessage.Inst.ShowMessage("pre_maintenance", false);
		
		// User can't do anything at this point since we're in maintenance with no acceptible login
		UserFacingErrorMessage.Inst.AutoQuitOnBackButton = true;
		
		MaintenancePageBypass bypass = gameObject.AddComponent<MaintenancePageBypass>();
		bypass.Init(OnMaintenancePageBypassed);
		return;
}
}
		else
		{
		log.Remote("Invalid Maintenance Data","No 'maintenance' field found in Maintenance Data");
}
		
		CompleteMaintenanceStatusCheck();
}

		private void CompleteMaintenanceStatusCheck()
		{
		log.Info("CompleteMaintenanceStatusCheck");
		object val;
		// An empty or missing clientIp leaves Config.CLIENT_IP unchanged; that value is later sent
		// with gateway authentication.
		if(mMaintenanceData.TryGetValue("clientIp", out val))
		{
		string clientIp = val as string;
		log.Info("clientIp: ", val);
		if(!string.IsNullOrEmpty(clientIp))
		{
		Config.Inst.CLIENT_IP = clientIp;
}
}
		else
		{
		log.Warn("No clientIp found in Maintenance Data");
}
		
		LoadingScreen.ItemFinishedLoading(0.5f);
		
		log.Info("MaintenanceStatusCheckComplete");
		
		ProceedWithLogin();
}

		private void ProceedWithLogin()
		{
		if(mMaintenanceCallback != null)
		{
		// The field is cleared before the call runs, so anything the callback starts cannot run
		// the same callback a second time.
		Lib.Core.Process.Call temp = mMaintenanceCallback;
		mMaintenanceCallback = null;
		temp.Process();
}
		else
		{
		log.Error("No Maintenance Callback is set");
}
}

		/// <summary>
		/// The accept button opens the configured store page and quits the application, so the user
		/// cannot continue on an old build.
		/// </summary>
		private void ShowMinVersionDialog()
		{
		RootView.Inst.DisableLoadingScreen();
		
		UserFacingErrorMessage.Inst.ShowMessage("pre_new_version_details", false);
		UserFacingErrorMessage.Inst.ShowButton("pre_accept", new EventDelegate(GoToApplicationUpdatePage));
		UserFacingErrorMessage.Inst.AutoQuitOnBackButton = true;
}

		private void OnMinVersionSkipped(GameObject go)
		{
		log.Info("OnMinVersionSkipped. response: ", go.name);
		
		if(go.name == "ok")
		{
		DoMaintenanceCheck();
}
		else if(go.name == ID_UPDATE)
		{
		GoToApplicationUpdatePage();
}
}

		private void GoToApplicationUpdatePage()
		{
		log.Info("GoToApplication");
		log.Info("Open URL - ", Config.Inst.GOOGLE_PLAY_URL);
		Application.OpenURL(Config.Inst.GOOGLE_PLAY_URL);
		Application.Quit();
}

		void OnMaintenancePageBypassed()
		{
		UserFacingErrorMessage.Inst.RemoveMessage();
		InitUserAccount();
}

		void InitUserAccount()
		{
		InitUserAccount(true);
}

		/// <summary>
		/// useDefaultLogin is true on normal starts and false when ReloadToAccountSelectionDialog
		/// reconnects; OnUserSwitchedAndNeedsReconnect is registered so that an account change
		/// reloads the game.
		/// </summary>
		void InitUserAccount(bool useDefaultLogin)
		{
		UserAccountManager.Inst.InitAccountLogin(useDefaultLogin, OnUserLoggedIn);
		UserAccountManager.Inst.SetUserChangedCallback(OnUserSwitchedAndNeedsReconnect);
}

		/// <summary>
		/// The identity is stored in Config before PostInit, because OnGatewayConnectionChanged
		/// later authenticates with those Config values.
		/// </summary>
		void OnUserLoggedIn(SocialNetwork network, string authType, string authData, string trackingIds)
		{
		LoadingScreen.ItemFinishedLoading(1f);
		Config.Inst.SetPlayerIdentity(network, authType, authData, trackingIds);
		PostInit();
}

		void OnUserSwitchedAndNeedsReconnect(SocialNetwork network, string authType, string authData, string trackingIds)
		{
		Config.Inst.SetPlayerIdentity(network, authType, authData, trackingIds);
		ReloadGame("GameCenter user changed");
}
		
		/// <summary>
		/// With localisation on, the language is sent to the framework as JSON, e.g. "de_DE"
		/// becomes {"language":"de_DE"}, and the answer arrives in ResponseOnSetLanguage. With it
		/// off, the value is saved locally and the game reloads.
		/// </summary>
		public void SaveLanguageToServer(string language)
		{
		if(ENABLE_LOCALISATION)
		{
		log.Info("LOCALE : Sending ", language, " to framework");
		RootView.Inst.FrameworkComms.SetLanguage(StringUtil.EmptyStringBuilder.Append("{\"language\":\"").Append(language).Append("\"}").ToString());
}
		else
		{
		PlayerPrefs.SetString("game.locale", language);
		PlayerPrefs.Save();
		ReloadGame("New Language");
} }
		
		/// <summary>
		/// A language equal to the current one does nothing. A different valid language is saved,
		/// applied, and followed by a reload. "unset" pushes the local default back to the server,
		/// and any other value is ignored.
		/// </summary>
		public void ResponseOnSetLanguage(string language)
		{
		log.Info("LOCALE : ResponseOnSetLanguage: ", language);
		
		if(!ENABLE_LOCALISATION) return;
		
		if(Config.Inst.DEFAULT_LANGUAGE == language)
		{
		return;
}

		if(IsLanguageValid(language))
		{
		PlayerPrefs.SetString("game.locale", language);
		PlayerPrefs.Save();
		Localization.instance.currentLanguage = language;
		Config.Inst.DEFAULT_LANGUAGE = language;
		Config.Inst.CURRENT_CULTURE = new System.Globalization.CultureInfo(Config.Inst.DEFAULT_LANGUAGE.Replace('_','-'));
		log.Info("LOCALE : Language changed.  Now set to ", language, ".");
		ReloadGame("New Language");
}
		else if(language == "unset")
		{
		log.Info("LOCALE : Language unset, saving ", Config.Inst.DEFAULT_LANGUAGE, " to server.");
		SaveLanguageToServer(Config.Inst.DEFAULT_LANGUAGE);
} }
		
		/// <summary>
		/// Linear, case-sensitive match against Config.LanguageList.
		/// </summary>
		public bool IsLanguageValid(string language)
		{
		for(int i = 0; i < Config.LanguageList.Length; i++)
		{
		if(Config.LanguageList[i] == language)
		{
		return true;
}
}
		
		return false;
}
		
		/// <summary>
		/// Tears comms down and, once disposal finishes, reconnects with the default login.
		/// </summary>
		public void ReloadGame(string reason)
		{
		OnCommsDisconnection(reason, Call.Make(ReconnectComms, (GameObject)null, true));
}
		
		/// <summary>
		/// Builds the MainGameInit multi-stage callback that ends in OnGameReady. Background and
		/// planet stages are always created. On the first start there are also the data preloader,
		/// FX manager and game entity stages. With a server, there are the A/B data stage and a
		/// nested GameStateLoad callback, whose completion also connects the gateway.
		/// </summary>
		void PostInit()
		{
		log.Info("OnPostInit");
		GameDataContext.Init();
		Preloader preloader = new Preloader();
		
		using(var multiCB = MultiStageCallback.Create("MainGameInit", OnGameReady))
		{
		// If MainGameInit has not finished 60 seconds after this point, the timeout handler
		// reloads once and shows an exit error on any later timeout.
		StartCoroutine(CallbackDelay(this.OnElapsed_MultiStageCallbackTimerFor_MainGameInit, MSC_MainGameInit_Timeout));
		
		mOnBackgroundLoaded = multiCB.CreateChildCall("OnBackgroundLoaded");
		mOnPlanetLoaded = multiCB.CreateChildCall("OnPlanetLoaded");
		if(!mStartFinished)
		{
		mOnDataPreloaderDone = multiCB.CreateChildCall("OnDataPreloaderDone");
		mOnFxManagerLoaded = multiCB.CreateChildCall("OnFxManagerLoaded");
		Gfx.Inst.FxManager.OnLoaded(Call.Make(OnFxManagerLoaded));
		preloader.Init(Call.Make(OnDataPreloaderDone), PreloaderList.PreloadList());
		EntityManager.Inst.Load("game/Game.txt", Call<Lib.Engine.Entity.Entity>.Make(OnGameLoaded, multiCB.CreateChildCall("game/Game.txt")));
}
		else
		{
		InitPlanet();
		InitBackground();
}
		
		if(Config.Inst.USE_SERVER)
		{
		// This stage is disposed only in OnGameABDataLoaded, which runs after the server's "abt"
		// message, so MainGameInit cannot finish until the gateway is connected and authenticated.
		mOnABDataLoaded = multiCB.CreateChildCall("OnABDataLoaded");

		using(var gameStateLoadCB = MultiStageCallback.Create<MultiStageCallback>("GameStateLoad", OnGameStateLoaded, multiCB.CreateChildCall("OnGameStateLoaded")))
		{
		log.Info("Begin GameStateLoad MultiStageCallback");

		// Load any overrides for the datamanager FIRST. Defaults to datamanager normal behaviour if no overrides exist
		if(!mStartFinished) DescrManager.Inst.Load("platformoverrides/DataManagerOverrides.txt", Call<Descr>.Make(OnOverrideDataLoaded, gameStateLoadCB.CreateChildCall("OnLoadOverrideDescr")));
		ClientSettingsManager.Inst.Init(mBaseComms, "config/load/SavedSettingsCfg.txt", gameStateLoadCB.CreateChildCall("ClientSettings"));
		
		// Either loads text descriptors plus the locale's AllTextMaster.txt, or one binary pack
		// whose name has "_" and the language appended, e.g. "<pack>_en_US".
		if(Config.Inst.DISABLE_BINARY_GAME_STATE)
		{
		mGameState.LoadObjectList("config/load/ClientCfg.txt", gameStateLoadCB.CreateChildCall("ClientCfg"));
		mGameState.LoadLocaleData("config/localization/" + Config.Inst.DEFAULT_LANGUAGE + "/AllTextMaster.txt", gameStateLoadCB.CreateChildCall("AllTextMaster"));
}
		else
		{
		DataManager.Inst.Load(DataManager.Inst.GetDescriptorPackUrl(DataManager.GAME_STATE_PACK_FILENAME + "_" + Config.Inst.DEFAULT_LANGUAGE), Call<System.Object>.Make(OnGameStateDataLoaded, gameStateLoadCB.CreateChildCall("GameStatePack")));
}
} }
}
}

		public void StartDelayedCallback(SimpleDelayedCallback callback, float time)
		{
		StartCoroutine(CallbackDelay(callback, time));
}

		/// <summary>
		/// Waits the given time in Unity's scaled time and then runs the callback once; the
		/// coroutine is owned by this MonoBehaviour.
		/// </summary>
		protected IEnumerator CallbackDelay(SimpleDelayedCallback callback, float time)
		{
		YieldInstruction timeDelay = new WaitForSeconds(time);
		
		yield return timeDelay;
		callback();
}


		/// <summary>
		/// Does nothing if MainGameInit finished in time. The first timeout logs pending requests
		/// and reloads the game. A later timeout disables the loading screen and shows an error
		/// whose only button quits.
		/// </summary>
		void OnElapsed_MultiStageCallbackTimerFor_MainGameInit()
		{
		if(this.mMSCFinished_MainGameInit)
		{
		// If we have the result already, don't call callback
		return;
}
		
		// if timer has been elapsed
		DataManager.Inst.LogPendingRequests();
		MultiStageCallback.LogDebugInfo();
		if(!this.mMSC_FailedOnce)
		{
		log.Remote("MultiStageCallback Timed out(FIRST TIME)","MainGameInit has taken ",MSC_MainGameInit_Timeout," seconds @",Time.time);
		ReloadGame("MainGameInit MSC Timed Out");
		
		this.mMSC_FailedOnce = true;
return;
}

		log.Remote("MultiStageCallback Timed out","MainGameInit has taken ",MSC_MainGameInit_Timeout," seconds @",Time.time);
		
		LoadingScreen.Disable();
		UserFacingErrorMessage.Inst.ShowMessage("pre_error", false);
		UserFacingErrorMessage.Inst.ShowButton("pre_exit",new EventDelegate(GameQuit));
		
		UserFacingErrorMessage.Inst.AutoQuitOnBackButton = true;
}


		void OnElapsed_MultiStageCallbackTimerFor_GameStateLoaded()
		{
		if(this.mMSCFinished_GameState)
		{
		// If we have the result already, don't call callback
		return;
}
		
		// if timer has been elapsed
		DataManager.Inst.LogPendingRequests();
		MultiStageCallback.LogDebugInfo();
		if(!this.mMSC_FailedOnce)
		{
		log.Remote("MultiStageCallback Timed out(FIRST TIME)","GameStateLoaded has taken ",MSC_GameStateLoaded_Timeout," seconds @",Time.time);
		ReloadGame("GameStateLoaded MSC Timed Out");
		
		this.mMSC_FailedOnce = true;
return;
}

		log.Remote("MultiStageCallback Timed out","GameStateLoaded has taken ",MSC_GameStateLoaded_Timeout," seconds @",Time.time);
		
		LoadingScreen.Disable();
		UserFacingErrorMessage.Inst.ShowMessage("pre_error", true);
		UserFacingErrorMessage.Inst.ShowButton("pre_exit",new EventDelegate(GameQuit));
		
		UserFacingErrorMessage.Inst.AutoQuitOnBackButton = true;
}

		/// <summary>
		/// Shows the next loading text and schedules itself again after
		/// LOADING_TEXT_UPDATE_INTERVAL; the cycle ends on the first tick after mStartFinished
		/// becomes true.
		/// </summary>
		void UpdateLoadingText()
		{
		if(mStartFinished)
		{
		return;
}

		LoadingScreen.NextLoadingText();
		StartCoroutine(CallbackDelay(this.UpdateLoadingText, LOADING_TEXT_UPDATE_INTERVAL));
}

		void OnDestroy()
		{
		GAME_START_TIMESTAMP = 0;
}
		
		public void BuyCreditsCallbackFromJS(string param)
		{
		if(OnBuyCoinsJSMessage != null)
		{
		OnBuyCoinsJSMessage(param);
}
}
		
		/// <summary>
		/// Takes platform launch data as a JSON dictionary. socialNetwork must be present and parse
		/// as an integer, or the method logs a fatal error and stops. The other keys are optional,
		/// and missing or null ones read as empty strings.
		/// </summary>
		public void SetPlayerInfo(Dictionary<string, object> jsonData)
		{
		log.Info("SetPlayerInfo");
		
		// Platform Information
		Func<string, string> tryStringParse = (key) =>
		{
		object val;
		if(jsonData.TryGetValue(key, out val) && val != null)
		{
		return val.ToString();
}
		return string.Empty;
};
		
		object snObject;
		if(!jsonData.TryGetValue("socialNetwork",out snObject) || snObject == null)
		{
		log.Fatal("Social network not found in json data");
return;
}

		int snInt;
		if(!int.TryParse(snObject.ToString(),out snInt))
		{
		log.Fatal("Social network is not a number: ",snObject);
return;
}
		
		SocialNetwork network = (SocialNetwork)snInt;
		
		string signedRequest = tryStringParse("signed_request");
		string accessToken = tryStringParse("access_token");
		string kixignedRequest = tryStringParse("kixigned_request");
		
		string authType = string.Empty;
		string authData = string.Empty;

		string trackingIds = tryStringParse("tracking_ids");
		// Credentials are chosen in priority order: signed_request, then kixigned_request, then
		// access_token. The identity is stored only when one of them is non-empty.
		if(!string.IsNullOrEmpty(signedRequest))
		{
		authType = "signed_request";
		authData = signedRequest;
}
		else if(!string.IsNullOrEmpty(kixignedRequest))
		{
		authType = "kixigned_request";
		authData = kixignedRequest;
}
		else if(!string.IsNullOrEmpty(accessToken))
		{
		authType = "access_token";
		authData = accessToken;
}

		if(network == SocialNetwork.FACEBOOK)
		{
		UserAccountManager.Inst.CurrentAccountType = UserAccountManager.AccountType.FACEBOOK;
}
		else if(network == SocialNetwork.BELVORA)
		{
		UserAccountManager.Inst.CurrentAccountType = UserAccountManager.AccountType.BELVORA;
}
		
		if(!string.IsNullOrEmpty(authType) && !string.IsNullOrEmpty(authData))
		{
		if(mPlatformComms != null && mPlatformComms is Comms.Platform.Implementation.WebPlatformComms)
		{
		(mPlatformComms as Comms.Platform.Implementation.WebPlatformComms).SetPlatformType(network);
}
		Config.Inst.SetPlayerIdentity(network, authType, authData, trackingIds);
} else log.Error("AuthType or AuthData is not valid. Type: ", authType, " | Data: ", authData, " | trackingIds: ", trackingIds);
		
		// Server Information
		string environment = tryStringParse("environment");
		string hockeyAppId = tryStringParse("hockeyapp_id");
		Config.Inst.SetEnvironment(environment, hockeyAppId);
		
		// Hosts and port lists are passed through as raw strings; Config does the parsing.
		string connectionHost = tryStringParse("gatewayHost");
		string connectionPorts = tryStringParse("gatewaySocketPorts");
		string combatHost = tryStringParse("combatHost");
		string combatPorts = tryStringParse("combatSocketPorts");
		string gameurl = tryStringParse("gameurl");
		Config.Inst.SetServerHosts(connectionHost, combatHost, gameurl);
		Config.Inst.SetServerPorts(connectionPorts, combatPorts);
		Config.Inst.SetAWS(tryStringParse("aws_access_key"), tryStringParse("aws_secret_key"), tryStringParse("aws_root_url"), tryStringParse("aws_target_bucket"));
		Config.Inst.SetAvatarsBucket(tryStringParse("avatars_bucket"));
		Config.Inst.SetMaintenanceURL(tryStringParse("maintenanceURL"));
		
		DataManager.Inst.Init(GetCDNPath());
}

		// GameState reusable methods
		public void OnGameStateDataLoaded(object obj, MultiStageCallback callback)
		{
		using(callback)
		{
		byte[] bytes = (byte[])obj;
		// Wrap the data in a stream for the data reader to read
		using(MemoryStream stream = new MemoryStream(bytes))
		{
		// Initialize the data reader
		using(Reader reader = new Reader(stream))
		{
		mGameState.Serialize(reader);
} }	 }		
		DataManager.Inst.RemoveDescriptorPack("gamestate");
}

		/// <summary>
		/// Runs when every GameStateLoad child has finished. The gateway connect is made inside the
		/// using block, so the OnGameStateLoaded stage of MainGameInit completes only after Connect
		/// has been called.
		/// </summary>
		void OnGameStateLoaded(MultiStageCallback onComplete)
		{
		mMSCFinished_GameState = true;
		log.Info("OnGameStateLoaded");
		using(onComplete)
		{
		ConnectGateway();
}
		
		GameDataContext.Root["platformInfo.device"] = "android";
		RootView.Inst.OnGameStateReady();
		
		InputManager.Inst.WriteControlSchemeContext();
}

		private void ConnectGateway()
		{
		if(Config.Inst.USE_SERVER)
		{
		log.Info("Game State Loaded");
		log.Info("Gateway config  ", Config.Inst.GATEWAY_SERVER_HOSTNAME_SSL, " - ", Config.Inst.GATEWAY_SERVER_IP_SSL, ":", Config.Inst.GATEWAY_SERVER_PORTS_SSL[0]);
		// Uses the SSL host and IP that ExtractGatewayDataFromMaintenanceData wrote into Config;
		// the log shows only the first configured port.
		mGatewayComms.Connect(Config.Inst.GATEWAY_SERVER_HOSTNAME_SSL, Config.Inst.GATEWAY_SERVER_IP_SSL, Config.Inst.GATEWAY_SERVER_PORTS_SSL);
}
}

		void OnDescrLoaded(Descr d)
		{
}

		/// <summary>
		/// Completion callback of the ABConfigLoad multi-stage callback, so it runs once
		/// LoadABTestOverrides has finished; it then finishes the A/B stage of MainGameInit.
		/// </summary>
		private void OnGameABDataLoaded()
		{
		DataManager.Inst.RemoveDescriptorPack("config");
		log.Info("AB Test Data Loaded");
		mGameState.SetupPostABStaticData();
		Lib.Core.Process.Disposable.SafeDispose(ref mOnABDataLoaded);
		LoadingScreen.ItemFinishedLoading(1f);		
}

		void OnOverrideDataLoaded(Descr descr, MultiStageCallback callback)
		{
		using(callback)
		{
		// A null descriptor leaves DataManager without overrides, but the using block still
		// completes the stage.
		if(descr != null)
		{
		var overrideDescr = descr as global::Game.Descriptor.DataManagerOverridesDescr;
		DataManager.Inst.SetDataOverrides(overrideDescr.GetOverrides());
} }
}

		private void OnGameLoaded(Lib.Engine.Entity.Entity e, MultiStageCallback onComplete)
		{
		if(LoadingScreen != null)
		{
		LoadingScreen.ItemFinishedLoading(1f);
}
		
		log.Info("OnGameLoaded");
		// The game entity is attached under EntityRoot before Init, and the stage completes after
		// both steps.
		using(onComplete)
		{
		EntityManager.Inst.EntityRoot.AddChild(e);
		e.Init();
}
}

		/// <summary>
		/// Builds one "client_info" analytics event from a fresh BugContext, plus system,
		/// application and graphics quality dictionaries; it is sent after each gateway
		/// authentication.
		/// </summary>
		private void SendClientInfo()
		{

		var bugAttachment = Lib.Core.Logging.Targets.BugContext.Create();
		AnalyticsService.Inst.LogEvent("client_info", new AnalyticEventData[] {
		new AnalyticEventData("uuid", bugAttachment.uuid),
		new AnalyticEventData("arc", bugAttachment.arch),
		new AnalyticEventData("os", bugAttachment.os),
		new AnalyticEventData("ip", bugAttachment.ip),
		new AnalyticEventData("process", bugAttachment.process),
		new AnalyticEventData("buildMark", bugAttachment.buildMark),
		new AnalyticEventData("systemInfo", Services.Inst.SystemInfoDictionary),
		new AnalyticEventData("appInfo", Services.Inst.ApplicationInfoDictionary),
		new AnalyticEventData("model", bugAttachment.model),
		new AnalyticEventData("buildId", bugAttachment.buildId),
		new AnalyticEventData("developmentBuild", bugAttachment.developmentBuild),
		new AnalyticEventData("userId", bugAttachment.userId),
		new AnalyticEventData("sessionId", bugAttachment.sessionId),
		new AnalyticEventData("clientSessionGUID", bugAttachment.clientSessionGUID),
		new AnalyticEventData("socialNet", bugAttachment.socialNet),
		new AnalyticEventData("environment", bugAttachment.environment),
		new AnalyticEventData("date", bugAttachment.date),
		new AnalyticEventData("gameUpTime", bugAttachment.gameUpTime),
		new AnalyticEventData("frameIndex", bugAttachment.FrameIndex),
		new AnalyticEventData("qualitySettings", GfxQualitySettings.Inst.QualitySettingsDictionary()),
		new AnalyticEventData("bundleId", bugAttachment.bundleId),
		new AnalyticEventData("version", bugAttachment.version)
		});
}

		/// <summary>
		/// OnGameReady and GetBaseOnGameReady can finish in either order. Whichever runs second
		/// calls RequestInitialBase, because each checks the other's flag.
		/// </summary>
		private void OnGameReady()
		{
		mMSCFinished_MainGameInit = true;
		log.Info("GetBaseOnGameReady");
		RootView.Inst.OnDataReady();
		RootView.Inst.BaseControl.RefreshInstancesContext();
		if(mStartFinished)
		{
		log.Info("GetBaseOnGameReady\n");
		RequestInitialBase();
}
}
		
		public void GetBaseOnGameReady()
		{
		if(mMSCFinished_MainGameInit)
		{
		log.Info("GetBaseOnGameReady\n");
		RequestInitialBase();
}
		mStartFinished = true;
}

		void RequestInitialBase()
		{
		if(mHasRequestedBase) return;
		
		mHasRequestedBase = true;
		mBaseComms.GetBase();
		mBaseComms.RequestBattleLog();
		RootView.Inst.RequestBaseView();
}

		/// <summary>
		/// On connect, it starts the keep-alive process if there is none, marks the current port as
		/// working, and requests authentication with the identity held in Config. A disconnect
		/// notification only logs here.
		/// </summary>
		void OnGatewayConnectionChanged(bool isConnected)
		{
		log.Info("OnGatewayConnectionChanged: isConnected = ", isConnected);
		if(isConnected)
		{
		if(mPingOtherServices == null)
		{
		mPingOtherServices = new RepeatingProcess(Call.Make(SendKeepAliveOtherServices), PING_DURATION_BASE);
		Scheduler.Inst.Register(mPingOtherServices);
}
		
		GatewayConnection.CurrentPortSuccessful = true;
		
		log.Info("Connected to gateway, requesting authentication");
		mGatewayComms.Authenticate(
		mPlatformComms.PlatformType,
		Config.Inst.SOCIAL_NETWORK,
		Config.Inst.AUTH_TYPE,
		Config.Inst.AUTH_DATA,
		Config.Inst.CLIENT_IP,
		Config.Inst.TRACKING_IDS
		);
}
}
		
		/// <summary>
		/// Passed to OnLoginFailed as the retry path: it stores the new identity and authenticates
		/// again over the existing connection.
		/// </summary>
		public void ReauthenticateGateway(SocialNetwork network, string authType, string authData, string trackingIds)
		{
		Config.Inst.SetPlayerIdentity(network, authType, authData, trackingIds);
		OnGatewayConnectionChanged(true);
}
		
		void SendKeepAliveOtherServices()
		{
		RootView.Inst.SendMetaKeepAlive(Time.time.ToString());
}
		
		/// <summary>
		/// timeleft is in seconds, and a missing or unparseable value counts as 0, which shows the
		/// permanent text. For example, 93784 s shows "1 days 2 hours 3 minutes", and the leftover
		/// 4 seconds are dropped.
		/// </summary>
		void ShowSuspendedAuthMessage(Dictionary<string, object> jsonData)
		{
		//parse time remaining
		object period = null;
		int timeLeft;
		if(jsonData == null || !jsonData.TryGetValue("timeleft", out period) || period == null || !int.TryParse(period.ToString(), out timeLeft))
		{
		timeLeft = 0;
		log.Remote("ERROR.Game.ShowSuspendedAuthMessage.Parse","Failed to parse timeLeft parameter: ",period);
}
		
		string suspensionString;
		if(timeLeft == 0)
		{
		suspensionString = "You have been suspended permanently";
}
		else
		{
		TimeSpan span = new TimeSpan(0, 0, timeLeft);
		
		StringBuilder builder = StringUtil.EmptyStringBuilder;
		builder.Append("You have been suspended.\nRemaining: ");
		if(span.Days > 0)
		{
		builder.Append(span.Days).Append(" days ");
}
		
		if(span.Hours > 0)
		{
		builder.Append(span.Hours).Append(" hours ");
}
		
		if(span.Minutes > 0)
		{
		builder.Append(span.Minutes).Append(" minutes");
}
		
		suspensionString = builder.ToString();
}
		
		log.Info("User suspended: ", suspensionString);
		// The dialog is added only after comms have been torn down, so the unclosable popup is
		// what remains on screen.
		OnCommsDisconnection("User Suspended", Call.Make(() => { RootView.Inst.DisableLoadingScreen(); RootView.Inst.AddUnclosablePopupDialog("SUSPENDED_USER", "ATTENTION", suspensionString, string.Empty); }));
}
		
		void ShowInstallFailedMessage()
		{
		RootView.Inst.DisableLoadingScreen();
		
		GenericPopupDialogController.ButtonSetup[] buttonSetups = new GenericPopupDialogController.ButtonSetup[]{
		new GenericPopupDialogController.ButtonSetup(){ buttonType = GenericPopupDialogController.ButtonType.GenBlue, id = "Retry", label = "[/s.retry]", isBackButtonDefault = true
}};
		
		RootView.Inst.AddPopupDialog("InstallFailed", "[/s.retry:U]", "[/s.install_failed]", buttonSetups, Call<GameObject>.Make(OnInstallFailedRetry), true);
}
		
		/// <summary>
		/// Resets LoginCancelled so the retried login is not treated as cancelled, then reconnects
		/// with the default login.
		/// </summary>
		void OnInstallFailedRetry(GameObject obj)
		{
		UserAccountManager.Inst.LoginCancelled = false;
		ReconnectComms(obj, true);
}
		
		/// <summary>
		/// Runs after a successful authentication, directly or after a refresh token is accepted.
		/// It connects to the base, restarts the gateway, base and framework keep-alives, sends
		/// client info, and arms the inactivity timer. It also tells the platform layer the player
		/// id, firing install tracking for new players.
		/// </summary>
		void OnGatewayAuthenticationComplete(string playerId, bool isNew)
		{
		log.Info("Gateway authentication complete. PlayerId: ", playerId, ", IsNew: ", isNew);
		
		LoadingScreen.ItemFinishedLoading(1f);
		
		Config.Inst.SetPlayerId(playerId);
		ResponseOnConnectedBase();
		
		if(mPingGatewaySendHandle.IsValid)
		{
		mGatewayComms.ClearRepeatingMessage(mPingGatewaySendHandle);
		mPingGatewaySendHandle = Lib.Engine.Comms.RepeatingSendHandle.Empty;
}
		mPingGatewaySendHandle = mGatewayComms.SendPingRepeating(PING_DURATION_GATEWAY);
		
		if(mPingBaseSendHandle.IsValid)
		{
		mBaseComms.ClearRepeatingMessage(mPingBaseSendHandle);
		mPingBaseSendHandle = Lib.Engine.Comms.RepeatingSendHandle.Empty;
}
		mPingBaseSendHandle = mBaseComms.PingRepeating(PING_DURATION_BASE);

		if(mPingFrameworkSendHandle.IsValid)
		{
		mGatewayComms.ClearRepeatingMessage(mPingFrameworkSendHandle);
		mPingFrameworkSendHandle = Lib.Engine.Comms.RepeatingSendHandle.Empty;
}
		mPingFrameworkSendHandle = mFrameworkComms.KeepAliveRepeating(PING_DURATION_BASE);

		mGatewayComms.SendPing();
		
		SendKeepAliveOtherServices();
		SendClientInfo();
		
		mGameTimeoutLastInputTime = InputManager.Inst.LastInputTime;
		// Period Infinite makes the timer fire once, GAME_TIMEOUT_MILLIS after the last input;
		// InternalUpdate pushes it back on new input.
		if(mGameTimeoutThreaded != null)
		{
		mGameTimeoutThreaded.Change(GAME_TIMEOUT_MILLIS, System.Threading.Timeout.Infinite);
}
		else
		{
		mGameTimeoutThreaded = new System.Threading.Timer(OnGameTimeoutThreaded_Elapsed, null, GAME_TIMEOUT_MILLIS, System.Threading.Timeout.Infinite);
}

		mPlatformComms.SetPlayerId(playerId);
		if(isNew)
		{
		mPlatformComms.CallInstallPixels(playerId);
		mIsNewUser = true;
}
		
		UserAccountManager.Inst.SaveLoginPreference();
		UserAccountManager.Inst.Clear();
		RootView.Inst.OnGatewayAuthenticated();
}
		
		/// <summary>
		/// Runs on a thread-pool thread. It ends the session with the timeout message, which after
		/// the resume-window check is handled through the main-thread disconnect path.
		/// </summary>
		void OnGameTimeoutThreaded_Elapsed(object state)
		{
		log.Info("Game timeout threaded timer has triggered");
		if(mGameTimeoutThreaded == null)
		{
		log.Remote("ERROR.Game.OnGameTimeoutThreaded","Recieved game timeout from a null object");
		return;
}
		OnCommsDisconnection("Game: User inactive for " + (GAME_TIMEOUT/60) + " minutes", GAME_TIMEOUT_MESSAGE);
}
		
		/// <summary>
		/// A framework reply that accepts the refresh token completes authentication; a rejection
		/// disconnects with the standard message.
		/// </summary>
		void OnRefreshTokenSentResponse(FrameworkResponse resp, string playerId, bool isNew)
		{
		log.Info("Refresh Token Sent. Success: ", resp.Successful, ", Data: ", resp.Data);
		
		if(resp.Successful)
		{
		OnGatewayAuthenticationComplete(playerId, isNew);
}
		else
		{
		OnCommsDisconnection("Invalid refresh token", STANDARD_DISCONNECT_MESSAGE);
}
}
		
		void OnRefreshTokenReceived(string refreshToken, string playerId, bool isNew)
		{
		log.Info("Received refresh token");
		Dictionary<string, object> tokenData = new Dictionary<string, object>();
		tokenData.Add("auth_code", refreshToken);
		tokenData.Add("auth_platform", Config.Inst.SOCIAL_NETWORK.ToString());
		mFrameworkComms.PutAuthorisationCode(Json.Serialize(tokenData), Call<FrameworkResponse>.Make(OnRefreshTokenSentResponse, playerId, isNew));
}
		
		/// <summary>
		/// The server's code string has the form "CODE|data", where the optional data part is JSON.
		/// Success codes fall through to the successful flag, while failure codes return early with
		/// their own handling. An unknown code is logged and the flag decides.
		/// </summary>
		void OnGatewayAuthenticated(AuthenticationResponse response)
		{
		bool successful = response.authenticated;
		string playerId = response.playerid;
		bool isNew = response.isNew;

		// Record auth platform in game context
		string authPlatform = Config.Inst.SOCIAL_NETWORK.ToString();
		GameDataContext.Root["platformInfo.authPlatform"] = authPlatform;
		// Stores the platform name and a localisation token built from it; a network named X gives
		// "[/s.X]".
		GameDataContext.Root["platformInfo.authPlatformStr"] = StringUtil.EmptyStringBuilder.Append("[/s.").Append(authPlatform).Append(']').ToString();

		string responseCode = response.codeSpecified ? response.code : null;
		log.Info("ResponseCode: ", responseCode);

		string code = null, data = null;
		if(!string.IsNullOrEmpty(responseCode))
		{
		// Everything before the first '|' is the code and the rest is data; for example,
		// "SUSPENDED|{\"timeleft\":60}" gives code SUSPENDED with a JSON payload, and a string
		// without '|' is all code.
		int i = responseCode.IndexOf('|');
		if(i >= 0)
		{
		code = responseCode.Substring(0, i);
		if(i < responseCode.Length)
		{
		data = responseCode.Substring(i+1);
}
		else
		{
		data = null;
}
}
		else
		{
		code = responseCode;
		data = null;
}
}
		
		log.Info("Authentication Response. Success: ", successful, ", PlayerId: ", playerId, ", IsNew: ", isNew, ", Code: ", code, ", Data: ", data);
		Dictionary<string, object> jsonData = null;
		
		if(!string.IsNullOrEmpty(data))
		{
		jsonData = MiniJSON.Json.Deserialize(data) as Dictionary<string, object>;
}
		
		if(!string.IsNullOrEmpty(code))
		{
		switch(code.ToUpper())
		{
		case "LOGIN_SUCCESS":
		{
		log.Info("Received successfull login from framework");
break;
}
		case "LOGIN_SUCCESS_GUEST":
		{
		log.Info("Login Successful - Guest");
		UserAccountManager.Inst.SaveGuestToken(data);
break;
}
		case "INVALID_LOGIN":
		{
		log.Info("Framework returned invalid login");
		UserAccountManager.Inst.ClearLoginPreference();
		UserAccountManager.Inst.LoginCancelled = false;
		UserAccountManager.Inst.OnLoginFailed("Gateway Authentication returned false", true, ReauthenticateGateway);
return;
}
		case "SUSPENDED":
		{
		log.Info("User is currently suspended");
		UserAccountManager.Inst.ClearLoginPreference();
		ShowSuspendedAuthMessage(jsonData);
return;
}
		case "INSTALL_FAILURE":
		{
		log.Remote("ERROR.Game.OnGatewayAuthenticated.InstallFailure", "Unable to install user to game");
		UserAccountManager.Inst.ClearLoginPreference();
		OnCommsDisconnection("Failed gateway authentication", Call.Make(ShowInstallFailedMessage));
return;
}
		case "REFRESH_TOKEN_EXPIRED":
		{
		log.Info("Requesting refresh token");
		// Authentication is deferred here: the account layer fetches a new auth code, and
		// OnRefreshTokenReceived sends it to the framework before completing. If the fetch fails,
		// the game reloads to account selection.
		UserAccountManager.Inst.RequestAuthCode(Call<string>.Make(OnRefreshTokenReceived, playerId, isNew), Call.Make<string>(ReloadToAccountSelectionDialog, "Failed request for refresh token"));
return;
}
		default:
		log.Remote("ERROR.Game.OnGatewayAuthenticated.LoginCode", "Unknown login code: ", code);
break;
}
}

		if(successful)
		{
		OnGatewayAuthenticationComplete(playerId, isNew);
}
		else
		{
		log.Info("Login failed but no response code specified");
		UserAccountManager.Inst.ClearLoginPreference();
		UserAccountManager.Inst.LogoutFromAccount();
		UserAccountManager.Inst.LoginCancelled = false;
		UserAccountManager.Inst.OnLoginFailed("Gateway Authentication returned false", true, ReauthenticateGateway);
}
}
		
		/// <summary>
		/// The message goes into the dialogs.svrbroadcast context that the dialog reads, and the
		/// current time is added to the dialog id so that each broadcast gets its own popup.
		/// </summary>
		void OnGatewayBroadcastMessage(string msg)
		{
		string contextMsg = "dialogs.svrbroadcast";
		var contextNode = GameDataContext.Root.Get(contextMsg);
		contextNode["msg"] = msg;

		RootView.Inst.AddPopupDialog("svrbroadcast" + Time.time, "/dialog.messagebox.svrbroadcast", (Call<GameObject>)null, contextMsg);
}
		
		void OnFontLoaded(Descr d)
		{
		FontDescr font = (FontDescr)(d);
		DescrManager.Inst.Load(font.Url, Call<Descr>.Make(OnFontDataLoaded, font));
}
		
		void OnFontDataLoaded(Descr bitmap, FontDescr font)
		{
}
		
		void OnAtlasLoaded(Descr d)
		{
}
		
		void OnDamageSlotsLoaded(Descr d)
		{
}
		
		public void DispatchBProxy(string msg)
		{
		log.Info("bispatchBProxy: [", msg, "]");
		RootView.Inst.DispatchBProxy(msg);
}

		public void DispatchChat(string command)
		{
		log.Info("dispatchChat: [", command, "]");
		RootView.Inst.DispatchChat(command);
}

		public void DispatchAlliance(string command)
		{
		log.Info("dispatchAlliance: [", command, "]");
		RootView.Inst.DispatchAlliance(command);
}

		/// <summary>
		/// Errors thrown while handling a meta message are caught and reported remotely, so one bad
		/// message does not break the caller's receive loop.
		/// </summary>
		public void DispatchMeta(string fullMsg, string[] tokens, int mapId)
		{
		log.Info("dispatchMeta[", mapId, "]: [", fullMsg, "]");
		
		try
		{
		RootView.Inst.DispatchMeta(tokens, mapId);
}
		catch(Exception e)
		{
		log.Remote("CRITICAL.Game.DispatchMeta","Failed processing message [",mapId,"]: ",fullMsg," Error: ",e);
}
}

		/// <summary>
		/// tokens[0] selects the command, and the handled commands return early; "*" and "#" are
		/// dropped. Anything unmatched that does not start with a space is offered to ScriptManager
		/// first, then to RootView. An empty token array does nothing, and any exception is caught
		/// and reported remotely.
		/// </summary>
		public void DispatchBase(string[] tokens)
		{
		try
		{
		if(tokens.Length > 0)
		{
		log.Info("dispatchBase: [", string.Join(",", tokens), "]");

		switch(tokens[0])
		{
		case "*":
		{
return;
}
		case"#":
		{
return;
}
		case "r":
		{
		ResponseOnPlayerBaseConnected();
return;
}
		case "abt":
		ResponseOnABConfig(tokens[1], tokens[2]);
return;
		case "cgf":
		ResponseOnGameFlags(tokens);
		return;
		case "s":
		{
		ResponseOnBaseSetInstancePropertyString(tokens[1], tokens[2], tokens[3]);
return;
}
		case "s64":
		{
		ResponseOnBaseSetInstancePropertyString(tokens[1], tokens[2], Encode.UTF8(tokens[3]));
return;
}
		case "i":
		{
		ResponseOnBaseSetInstanceProperty(tokens[1], tokens[2], int.Parse(tokens[3]));
return;
}
		case "f":
		{
		// Parsed with the invariant culture, so "1.5" reads the same on devices whose locale uses
		// a comma as the decimal mark.
		ResponseOnBaseSetInstanceProperty(tokens[1], tokens[2], float.Parse(tokens[3], CultureInfo.InvariantCulture));
return;
}
		case "b":
		{
		// Any value other than "0" is stored as 1.
		ResponseOnBaseSetInstanceProperty(tokens[1], tokens[2], tokens[3] != "0"? 1 : 0);
return;
}
		case "cls":
		{
		ResponseOnClientSettingMessage(tokens);
return;
}
		case "clsj":
		{
		ResponseOnClientSettingMessageFull(tokens);
return;
}
		case "ral":
		{
		ResponseOnRecentAttackersListRequested(tokens);
return;
}
}

		if(tokens[0][0] != ' ') // commands with response ids aren't passed to scripts
		{
		// Some messages get passed on to the base view for processing
		if(!ScriptManager.Inst.Dispatch(tokens))
		{
		RootView.Inst.DispatchBase(tokens);
}
}
}
}
		catch(System.Exception e)
		{
		log.Remote("CRITICAL.Game.DispatchBase","Failed processing message: ",string.Join(",", tokens)," Error: ", e);
}
}

		/// <summary>
		/// Each token after the first is "name:value"; for example, "cgf","pvp:1","chat:0" sets
		/// gameflags.pvp to "1" and gameflags.chat to "0", and empty tokens are skipped.
		/// </summary>
		private void ResponseOnGameFlags(string[] tokens)
		{
		GameDataContext returnContext = GameDataContext.Root.Get(GAME_FLAG_CONTEXT);
		
		for(int i = 1; i < tokens.Length; i++)
		{
		if(tokens[i].Length > 0)
		{
		string[] splitFlag = tokens[i].Split(new char[]{':'});
		DebugUtils.Assert(splitFlag.Length == 2);
		returnContext[splitFlag[0]] = splitFlag[1];
}
}
}

		/// <summary>
		/// Accepts only the first "abt" message per connection. Both arguments are ';'-separated
		/// "test:group" pairs, stored in mABTestDataConfig and the config.ab context. The
		/// data-affecting pairs alone go to GameState as overrides, and ABConfigLoad completes the
		/// A/B stage when that load finishes.
		/// </summary>
		private void ResponseOnABConfig(string dataAffectingSplits, string nonDataAffectingSplits)
		{
		log.Info("ResponseOnABConfig");
		
		if(mABTestDataConfig != null)
		{
		// already setup
		return;
}
		
		var SplitTests = new Action<Dictionary<string, string>, string[], GameDataContext, string>((dictionary, tokens, context, logPrefix) => 
		{
		foreach(var entry in tokens)
		{
		if(!string.IsNullOrEmpty(entry))
		{
		log.Info(logPrefix, "A/B Config: ", entry);
		string[] keyValue = entry.Split(new char[]{':'});
		// Dictionary.Add throws on a repeated test name; the exception reaches DispatchBase's
		// catch.
		dictionary.Add(keyValue[0], keyValue[1]);

		if(context != null)
		{
		context[keyValue[0]] = keyValue[1];
 } }	} });
		
		// This callback will be called once all of the data has been loaded and is ready to be sent to the Game System
		using(var multiCallback = MultiStageCallback.Create("ABConfigLoad", OnGameABDataLoaded))
		{
		GameDataContext context = GameDataContext.Root.Get("config.ab");
		string[] tokensDataAffectingSplits = dataAffectingSplits.Split(new char[]{';'});
		string[] tokensDataNotAffectingSplits = nonDataAffectingSplits.Split(new char[]{';'});

		mABTestDataConfig = new Dictionary<string, string>();

		SplitTests(mABTestDataConfig, tokensDataAffectingSplits, context, string.Empty);
		SplitTests(mABTestDataConfig, tokensDataNotAffectingSplits, context, string.Empty);

		Dictionary<string,string> defaultDichotomousAssignments = new Dictionary<string,string>();
		SplitTests(defaultDichotomousAssignments, tokensDataAffectingSplits, null, "[data] ");

		mGameState.LoadABTestOverrides(defaultDichotomousAssignments, multiCallback.CreateChildCall("LoadABOverrides"));
} }

		/// <summary>
		/// Builds the context key, "instances.&lt;category&gt;.&lt;id&gt;.&lt;name&gt;" for
		/// instance properties or "objects.&lt;id&gt;.&lt;name&gt;" otherwise. The existing node is
		/// cleared when either the new value or the stored value starts with '&gt;', so a value
		/// that redirects, or used to, is replaced cleanly.
		/// </summary>
		private string CheckForRedirect(string instanceCategory, string id, string name, string value, bool isInstanceProperty)
		{
		string contextKey;
		var sb = StringUtil.SharedStringBuilder;
		sb.Length = 0;
		if(isInstanceProperty)
		{
		contextKey = sb.Append("instances.").Append(instanceCategory).Append('.').Append(id).Append('.').Append(name).ToString();
}
		else
		{
		contextKey = sb.Append("objects.").Append(id).Append('.').Append(name).ToString();
}
		
		var val = GameDataContext.Root.GetRawValue(contextKey);
		if((value != string.Empty && value[0] == '>') || (val is string && !string.IsNullOrEmpty((string)val) && ((string)val)[0] == '>'))
		{
		log.Info("New Context for Redirect: ", value, " is (or was) a redirect.  Clearing: ", contextKey, ". Existing Raw Value: ", val);
		
		// Clear the context
		GameDataContext.Root.ClearData(contextKey);
}
		return contextKey;
}

		private void ResponseOnBaseSetInstancePropertyString(string id, string name, string value)
		{
		// An id whose first character is a digit is an instance; anything else is an object. For
		// example, ("42","hp") in base gives instances.base.42.hp, and ("ship","hp") gives
		// objects.ship.hp.
		bool isInstanceProperty = id[0] >= '0' && id[0] <= '9';
		GameDataContext.Root[CheckForRedirect("base", id, name, value, isInstanceProperty)] = value;
		
		RootView.Inst.OnBasePropertySet(id, name, value, isInstanceProperty);
}
		
		private void ResponseOnAllianceSetInstancePropertyString(string id, string name, string value)
		{
		bool isInstanceProperty = id[0] >= '0' && id[0] <= '9';
		GameDataContext.Root[CheckForRedirect("alliance", id, name, value, isInstanceProperty)] = value;
		
		RootView.Inst.OnAlliancePropertySet(id, name, value, isInstanceProperty);
}

		/// <summary>
		/// Unlike the string setters, this one writes the value without redirect handling; it
		/// returns the instance/object choice so the caller can report it to RootView.
		/// </summary>
		private bool ResponseOnSetInstanceProperty(string instanceCategory, string id, string name, object value)
		{
		StringBuilder stringBuilder = StringUtil.SharedStringBuilder;
		stringBuilder.Length = 0;
		bool isInstanceProperty = id[0] >= '0' && id[0] <= '9';
		if(isInstanceProperty)
		{
		GameDataContext.Root[stringBuilder.Append("instances.").Append(instanceCategory).Append('.').Append(id).Append('.').Append(name).ToString()] = value;
}
		else
		{
		GameDataContext.Root[stringBuilder.Append("objects.").Append(id).Append('.').Append(name).ToString()] = value;
}
		return isInstanceProperty;
}

		private void ResponseOnBaseSetInstanceProperty(string id, string name, object value)
		{
		bool isInstanceProperty = ResponseOnSetInstanceProperty("base", id, name, value);
		RootView.Inst.OnBasePropertySet(id, name, value, isInstanceProperty);
}

		private void ResponseOnAllianceSetInstanceProperty(string id, string name, object value)
		{
		bool isInstanceProperty = ResponseOnSetInstanceProperty("alliance", id, name, value);
		RootView.Inst.OnAlliancePropertySet(id, name, value, isInstanceProperty);
}
		
		/// <summary>
		/// Puts back the commas between tokens 2 onward, e.g. ["cls","audio","a","b"] gives
		/// category "audio" and settings "a,b".
		/// </summary>
		private void ResponseOnClientSettingMessage(string[] tokens)
		{
		string category = tokens[1];
		string settings = string.Join(",", tokens, 2, tokens.Length - 2);

		ClientSettingsManager.Inst.LoadServerSetting(category, settings);
}
		
		private void ResponseOnClientSettingMessageFull(string[] tokens)
		{
		ClientSettingsManager.Inst.LoadServerSettingsFromJSON(string.Join(",", tokens, 1, tokens.Length - 1));
}

		/// <summary>
		/// Each token is "baseId:count"; the first empty token ends the list. For example,
		/// "7:3","9:1" sets attack counts 3 and 1 and stores "instances.base.7,instances.base.9,"
		/// for the bookmarks dialog, which is refreshed if it is open.
		/// </summary>
		private void ResponseOnRecentAttackersListRequested(string[] tokens)
		{
		StringBuilder stringBuilder = new StringBuilder();
		for(int i = 1; i < tokens.Length; i++)
		{
		if(tokens[i] == string.Empty) break;

		string[] tokenSplit = tokens[i].Split(new char[]{':'});
		string contextPath = "instances.base." + tokenSplit[0];
		string attackCount = tokenSplit[1];
		ContextNode attackerContext = GameDataContext.Root.Get("instances.base." + tokenSplit[0]);
		attackerContext["attackcount"] = attackCount;
		stringBuilder.Append(contextPath).Append(",");
}
		GameDataContext bookmarks = GameDataContext.Root.Get("dialog");
		bookmarks["bookmarks.recentattackers"] = stringBuilder.ToString();
		DialogPackage bookmarksPackage = RootView.Inst.BookmarksPackage;
		if(bookmarksPackage != null && bookmarksPackage.Dialog is global::Game.UIControllers.Bookmarks.BookmarkDialogController)
		{
		((global::Game.UIControllers.Bookmarks.BookmarkDialogController)bookmarksPackage.Dialog).UpdateRecentAttackers();
}
}
		
		void ResponseOnConnectedBase()
		{
		log.Info("Connecting player: " + Config.Inst.USER_ID);
		// Called right after Config.SetPlayerId in OnGatewayAuthenticationComplete; the base
		// server answers with an "r" token, which leads to ResponseOnPlayerBaseConnected.
		mBaseComms.ConnectToBase(Config.Inst.USER_ID);
}
		
		/// <summary>
		/// Reports the device type and current graphics tier to the base server, then sends the
		/// push device token if it has not been sent yet.
		/// </summary>
		void ResponseOnPlayerBaseConnected()
		{
		log.Info("Player connected to the base server");
		
		string graphicsTier = Gfx.Inst.QualitySettings.CurrentDevice.ToString();
		string deviceType = null;
		deviceType = "android";
		
		mBaseComms.SendDeviceType(deviceType, graphicsTier);
		
		RecordDeviceToken();
}
		
		private void Update()
		{
		// Queued main-thread work, such as the disconnect hop, runs first. During teardown the
		// frame only advances one dispose stage and skips the game update.
		ThreadManager.Inst.UpdateMainThread();
		
		if(mDisposingState != GameDisposingState.None)
		{
		DisposeCommsInternal();
		return;
}
		
		if(!mInternetConnectionVerified && mInternetConnectionTest != null)
		{
		UpdateInitialInternetCheck();
}
		
		InternalUpdate();
}
		
		
		/// <summary>
		/// Polls the connection test until it succeeds or 5 seconds of run time have passed. Once
		/// the HTTP fallback has returned, this stops; once the test has been disposed, Update
		/// stops calling it.
		/// </summary>
		private void UpdateInitialInternetCheck()
		{
		if(mBackupInternetCheckPerformed)
		{
		return;
}
		
		// Timeout the initial check at 5 seconds
		if(Time.time > INTERNET_CHECK_TIMEOUT)
		{
		InternetConnectionTestFailed();
		return;
}
		
		if(mInternetConnectionTest.Update())
		{
		InternetConnectionTestSuccess();
}
}

		private void InternetConnectionTestSuccess()
		{
		log.Info("InternetConnectionTestSuccess");
		mInternetConnectionVerified = true;
		if(mInternetConnectionTest != null)
		{
		mInternetConnectionTest.Dispose();
		mInternetConnectionTest = null;
}

		OnInternetVerified();
}

		private void InternetConnectionTestFailed()
		{
		log.Info("InternetConnectionTestFailed");
		if(mInternetConnectionTest != null)
		{
		mInternetConnectionTest.Dispose();
		mInternetConnectionTest = null;
}

		// The first failure tries one HTTP request to the maintenance URL. If that also fails, or
		// there is no URL, this calls InternetConnectionTestSuccess anyway, so start-up continues
		// and later steps report any real connection problem.
		if(!mBackupInternetCheckPerformed)
		{
		log.Info("Try backup internet check: ",Config.Inst.MAINTENANCE_URL);
}
		
		//Lets check this server as well!
		if(!mBackupInternetCheckPerformed && !string.IsNullOrEmpty(Config.Inst.MAINTENANCE_URL))
		{
		Services.Inst.WebService.Load(0, Config.Inst.MAINTENANCE_URL + "?timestamp=" + OSTime.GetUTCTime().ToString(), 
		new WebService.WWWRequestCallback(ServiceEndPointHTTPCheckSuccess),
		new WebService.WWWRequestCallback(ServiceEndPointHTTPCheckFailed));
}
		else
		{
		InternetConnectionTestSuccess();
}
}

		private void ServiceEndPointHTTPCheckSuccess(WebService.Request req)
		{
		mBackupInternetCheckPerformed = true;
		log.Info("ServiceEndPointHTTPCheckSuccess");
		InternetConnectionTestSuccess();
}

		private void ServiceEndPointHTTPCheckFailed(WebService.Request req)
		{
		mBackupInternetCheckPerformed = true;
		log.Info("ServiceEndPointHTTPCheckFailed");
		InternetConnectionTestFailed();
}
		
		public void NoInternetDialogButtonPressed()
		{
		log.Info("NoInternetDialogButtonPressed - calling Application.Quit");
		GameQuit();
}

		public void OnGameQuitRequired(string reason)
		{
		log.Remote("Game::OnGameQuitRequired", reason);
		UserFacingErrorMessage.Inst.ShowMessage("pre_error", false);
		UserFacingErrorMessage.Inst.ShowButton("pre_exit",new EventDelegate(GameQuit));
}
		
		/// <summary>
		/// Safe to call from any thread: the work is queued for the main thread, shows the loading
		/// screen, and quits half a second later through StartQuitGame.
		/// </summary>
		public void DelayedGameQuit()
		{
		// Thread can call this
		ThreadManager.Inst.RunInMainThread(()=> 
		{
		if(LoadingScreen != null)
		{
		LoadingScreen.Enable ( RootView.ViewType.Base);
}
		
		this.StartCoroutine("StartQuitGame");
		
return;});
}

		private IEnumerator StartQuitGame()
		{
		yield return new WaitForSeconds(.5f);
		
		Application.Quit();
}
		
		// Quits the game
		public void GameQuit()
		{
		log.Info("GameQuit - calling Application.Quit\n", System.Environment.StackTrace);
		Application.Quit();
}

		/// <summary>
		/// Records the time on both pause and resume. Before start-up has finished it does nothing
		/// more. After that it clears buffered input, and on resume it pings the gateway if it is
		/// connected and authenticated and no external login activity is open.
		/// </summary>
		void OnApplicationPause(bool isPaused)
		{
		mLastResumeTime = TimeManager.GetTimeSeconds();
		
		// If we've reached this state and the game hasn't finished starting yet, the app was probably paused during an intial loading screen
		if(!mStartFinished || mFacebookPendingLogin)
		{
		return;
}

		InputManager.Inst.ClearInputBuffer();
		
		if(!isPaused)
		{
		log.Info("On Resume Start");
		log.Info("Gateway Comms - ", mGatewayComms);
		log.Info("External Login Activity - ", UserAccountManager.Inst.ExternalLoginActivityOpen);
		if(!UserAccountManager.Inst.ExternalLoginActivityOpen && mGatewayComms != null)
		{
		if(mGatewayComms.IsConnected && mGatewayComms.IsAuthenticated && mGatewayComms.SendPing())
{
		log.Info("Ping sent to Gateway");
}
		else
		{
		log.Info("Gateway Comms not open. Cannot send ping");
} }
		
		log.Info("On Resume Complete");
}
		else
		{
		log.Info("On Application Suspend");
}
}

		/// <summary>
		/// DisposeComms only sets the first dispose stage, so RootView and the gateway connection
		/// are disposed directly here; GameHasQuit is set last.
		/// </summary>
		private void OnApplicationQuit()
		{
		Debug.Log("OnApplicationQuit");
		DisposeComms();
		RootView.Inst.Dispose();
		if(mGatewayComms != null)
		mGatewayComms.Dispose();
		GameHasQuit = true;
}

		/// <summary>
		/// Only runs when teardown has finished (state None). The final dispose stage has already
		/// created a new, unconnected gateway, so this normally restarts login through a fresh
		/// maintenance check with the attempt counter reset, or directly when no maintenance URL is
		/// configured.
		/// </summary>
		public void ReconnectComms(GameObject obj, bool useDefaultLogin)
		{
		DebugUtils.Assert(mDisposingState == GameDisposingState.None, "Reconnect comms called before game has finished disposing. Current state: ", mDisposingState);
		
		if(mDisposingState != GameDisposingState.None)
		{
		log.Info("Current disposing state: ", mDisposingState);
		return;
}
		
		mReconnectOpen = false;
		log.Info("still connected? " + !(mGatewayComms == null || !mGatewayComms.IsConnected));
		if(mGatewayComms == null || !mGatewayComms.IsConnected)
		{
		LoadingScreen.Enable(RootView.ViewType.Base);
		
		if(string.IsNullOrEmpty(Config.Inst.MAINTENANCE_URL))
		{
		InitUserAccount(useDefaultLogin);
}
		else
		{
		mMaintenanceStatusAttempts = 0;
		GrabMaintenanceData(Call.Make(InitUserAccount, useDefaultLogin));
}
}
		else
		{
		log.Warn("mGatewayComms is ", mGatewayComms == null?"null":"still connected", ". Make sure DisposeComms is  complete before calling reconnect");
}
}
		
		/// <summary>
		/// Only starts the teardown; Update then runs Stage1 to Stage4 on successive frames, so the
		/// work completes over four frames.
		/// </summary>
		public void DisposeComms()
		{
		log.Info("Starting DisposeComms");
		
		log.Info("Set disposing state");
		mDisposingState = GameDisposingState.Stage1_DisposeEntities;
		log.Info("Disposing State = ",mDisposingState);
}
		
		/// <summary>
		/// Stops keep-alives and the inactivity timer and tells the managers the game disconnected.
		/// It unhooks and disposes the gateway under the lock, so other threads never see a
		/// half-disposed connection, then disposes the layered connections.
		/// </summary>
		void DisposeCommsInternalDisposeEntities()
		{
		Lib.Core.Process.Disposable.SafeDispose(ref mPingOtherServices);
		if(mGameTimeoutThreaded != null)
		{
		mGameTimeoutThreaded.Dispose();
		mGameTimeoutThreaded = null;
}
		
		ClientSettingsManager.Inst.OnGameDisconnected();
		ScriptManager.Inst.OnGameDisconnect();
		LeaderboardRequestManager.Inst.OnGameDisconnected();
		AnalyticsService.Inst.OnGameDisconnected();
		
		lock(mSetGatewayCommsLock) {
		if(mGatewayComms != null)
		{
		mGatewayComms.ClearAllRepeatingMessages();
		mGatewayComms.OnAuthenticated -= OnGatewayAuthenticated;
		mGatewayComms.OnConnectionChanged -= OnGatewayConnectionChanged;
		mGatewayComms.OnBroadcastMessage -= OnGatewayBroadcastMessage;
		mGatewayComms.Dispose();
		mGatewayComms = null; }
}

		Lib.Core.Process.Disposable.SafeDispose(ref mHydraComms);
		Lib.Core.Process.Disposable.SafeDispose(ref mFrameworkComms);
		Lib.Core.Process.Disposable.SafeDispose(ref mBaseComms);
		Lib.Core.Process.Disposable.SafeDispose(ref mSectorComms);
		Lib.Core.Process.Disposable.SafeDispose(ref mGatewayComms);

		System.GC.Collect();
		System.GC.WaitForPendingFinalizers();
}
		

		void DisposeCommsInternalDisposeView()
		{
		RootView.Inst.DisposeView();
}
		
		/// <summary>
		/// Recreates the gameplay singletons so the next session starts empty. The EntityManager is
		/// told after the Scheduler is replaced, and descriptor builders are registered again after
		/// DescrManager is replaced, because the new instances start without them.
		/// </summary>
		void DisposeCommsInternalDisposeSingletons()
		{
		AudioSettings.Inst.DisconnectEvents();

		BattleResultManager.RecreateSingleton();
		FleetManager.RecreateSingleton();
		LeaderboardRequestManager.RecreateSingleton();
		AllianceSearchRequestManager.RecreateSingleton();
		ClientSettingsManager.RecreateSingleton();

		AudioSettings.Inst.Init();

		Scheduler.RecreateSingleton();
		EntityManager.Inst.OnSchedulerRecreated();

		ScriptIDRegistry.RecreateSingleton();
		ScriptManager.RecreateSingleton();
		
		RootView.RecreateSingleton();
		
		AudioStateMixer.RecreateSingleton();
		
		DescrManager.RecreateSingleton();
		
		// rebind descr builders
		Registration.RegisterDescriptors();
		
		UICamera.ClearAllLockData();
		
		System.GC.Collect();
		System.GC.WaitForPendingFinalizers();
}
		
		/// <summary>
		/// Each call runs the current stage and moves to the next: entities and comms, then open
		/// dialogs and the view, then singletons, then caches and textures. The last stage also
		/// rebuilds the game core, returns to None, runs the stored completion callback and clears
		/// mReconnectOpen.
		/// </summary>
		void DisposeCommsInternal()
		{
		log.Info("Running dispose state: ", mDisposingState);
		switch(mDisposingState)
		{
		case GameDisposingState.Stage1_DisposeEntities:
		{
		DisposeCommsInternalDisposeEntities();
		mDisposingState = GameDisposingState.Stage2_DisposeView;
break;
}
		case GameDisposingState.Stage2_DisposeView:
		{
		if(UIManager.Inst.IsInitialised)
		{
		UIManager.Inst.CloseAll(true);
}
		
		DisposeCommsInternalDisposeView();
		mDisposingState = GameDisposingState.Stage3_CleanupSingletons;
break;
}
		case GameDisposingState.Stage3_CleanupSingletons:
		{
		DisposeCommsInternalDisposeSingletons();
		mDisposingState = GameDisposingState.Stage4_FinalCleanup;
break;
}
		case GameDisposingState.Stage4_FinalCleanup:
		{
		mABTestDataConfig = null;

		mMSCFinished_GameState = false;
		mMSCFinished_MainGameInit = false;
		mHasRequestedBase = false;
		
		Gfx.Inst.UnloadTextures();
		DataManager.Inst.ClearCache();
		System.GC.Collect();
		System.GC.WaitForPendingFinalizers();
		Resources.UnloadUnusedAssets();
		// Rebuilds comms, GameState and RootView before the completion callback runs, so a
		// callback such as ReconnectComms finds fresh, unconnected objects.
		InitialiseGameCore();
		
		mDisposingState = GameDisposingState.None;
		
		if(mCallOnDisposeComplete != null)
		{
		Lib.Core.Process.Call tempCall = mCallOnDisposeComplete;
		mCallOnDisposeComplete = null;
		log.Info("Running call on dispose complete callback: ", tempCall);
		tempCall.Process();
}
		
		mReconnectOpen = false;
break;
}
}
}
		
		void InitialisePlatformComms()
		{
		mPlatformComms = new Comms.Platform.Implementation.AndroidPlatformComms();
}

		/// <summary>
		/// Creates the platform layer, a new gateway with its event handlers, and the Hydra,
		/// framework, base and sector connections that send through it, all under the gateway lock.
		/// It then requests push notifications and points analytics at the new gateway.
		/// </summary>
		public void InitComms()
		{
		lock(mSetGatewayCommsLock)
		{
		log.Info("InitComms");
		
		InitialisePlatformComms();
		
		// Create all the Dynamic Comms objects:
		mGatewayComms = new Comms.GameServiceProvider();
		mGatewayComms.OnAuthenticated += OnGatewayAuthenticated;
		mGatewayComms.OnConnectionChanged += OnGatewayConnectionChanged;
		mGatewayComms.OnBroadcastMessage += OnGatewayBroadcastMessage;
		
		mHydraComms = new Comms.Hydra.HydraGatewayConnection(mGatewayComms, this);
		mFrameworkComms = new Comms.Framework.FrameworkGatewayConnection(mGatewayComms);
		mBaseComms = new Comms.Base.BaseGatewayConnection(mGatewayComms, this);
		mSectorComms = new Comms.Sector.SectorGatewayConnection(mGatewayComms, this);
		
		Airship.requestNotifications();
		
		AnalyticsService.Inst.Init(mGatewayComms);
}
}
		
		private void OnGUI()
		{
		InputManager.Inst.OnGUI();
		RootView.Inst.OnGUI();
}
		
		public void OnPress(bool isPressed)
		{
		InputManager.Inst.OnPress(isPressed);
}

		/// <summary>
		/// Updates each subsystem in a fixed order inside its own performance sample: gateway
		/// comms, registration (skipped on the first loading frame), scheduler, input, root view,
		/// scripts, audio mixer, then rendering.
		/// </summary>
		private void InternalUpdate()
		{
		mGameUpdatePerformanceSample.Start();
		TimeManager.Update();
		float dt = TimeManager.GetDt();
		
		if(mGatewayComms != null)
		{
		mGatewayCommsPerformanceSample.Start();
		mGatewayComms.Update();
		mGatewayCommsPerformanceSample.Stop();
}
		
		if(!RootView.Inst.IsFirstLoadingFrame)
		{
		mRegistrationPerformanceSample.Start();
		Registration.Update();
		mRegistrationPerformanceSample.Stop();
}

		mSchedulerPerformanceSample.Start();
		Scheduler.Inst.Update();
		mSchedulerPerformanceSample.Stop();

		mInputPerformanceSample.Start();
		InputManager.Inst.Update();
		mInputPerformanceSample.Stop();

		mRootViewPerformanceSample.Start();
		RootView.Inst.Update(dt);
		mRootViewPerformanceSample.Stop();

		mScriptManagerPerformanceSample.Start();
		ScriptManager.Inst.Update(dt);
		mScriptManagerPerformanceSample.Stop();

		mAudioMixerPerformanceSample.Start();
		AudioStateMixer.Inst.Update(dt);
		mAudioMixerPerformanceSample.Stop();

		Gfx.Inst.Render(dt);
		mGameUpdatePerformanceSample.Stop();

		// While authenticated, new input pushes the threaded timer back by the full timeout.
		// Without a timer, the fallback disconnects once both run time and input idle time exceed
		// GAME_TIMEOUT seconds.
		if(mGatewayComms != null && mGatewayComms.IsConnected && mGatewayComms.IsAuthenticated)
		{
		if(mGameTimeoutThreaded != null)
		{
		if(mGameTimeoutLastInputTime != InputManager.Inst.LastInputTime)
		{
		mGameTimeoutLastInputTime = InputManager.Inst.LastInputTime;
		mGameTimeoutThreaded.Change(GAME_TIMEOUT_MILLIS, System.Threading.Timeout.Infinite);
}
}
		else
		{
		if(Time.time > GAME_TIMEOUT && InputManager.Inst.IdleTime > GAME_TIMEOUT)
		{
		OnCommsDisconnection("Game: User inactive for " + (GAME_TIMEOUT/60) + " minutes", GAME_TIMEOUT_MESSAGE);
}
} }
}

		public void ForceCommsReconnect()
		{
		OnCommsDisconnection("force reconnect", STANDARD_DISCONNECT_MESSAGE);
}
		bool mIsRepeatReconnecting = false;
		
		/// <summary>
		/// Each call flips a repeating disconnect/reconnect loop with random waits of 0.1–5 s
		/// between steps. The coroutines are started by name because Unity's StopCoroutine(string)
		/// stops only coroutines started that way.
		/// </summary>
		public void ForceCommsReconnectRepeatToggle()
		{
		mIsRepeatReconnecting = !mIsRepeatReconnecting;
		if(mIsRepeatReconnecting)
		{
		StartCoroutine("StartDisconnect");
}
		else
		{
		StopCoroutine("StartDisconnect");
}
}

		private IEnumerator StartDisconnect()
		{
		yield return new WaitForSeconds(UnityEngine.Random.Range(0.1f, 5f));

		Debug.Log("Disconnect Comms");
		OnCommsDisconnection("Repeating Disconnect", Call.Make(()=>{StartCoroutine("StartReconnect");}));
}
		
		private IEnumerator StartReconnect()
		{
		yield return new WaitForSeconds(UnityEngine.Random.Range(0.1f, 5f));

		Debug.Log("Reconnect Comms");
		ReconnectComms(null, true);
		if(mIsRepeatReconnecting) 
		{
		StartCoroutine("StartDisconnect");
}
}
		
		/// <summary>
		/// The popup's context is "/dialog.messagebox." plus the message type, and pressing it
		/// reconnects. If the UI is not ready or no such context exists, a generic error message is
		/// shown instead; an empty type shows nothing.
		/// </summary>
		private void DisplayDisconnectionMessage(string disposeMessage, string disposeMessageType)
		{
		RootView.Inst.DisableLoadingScreen();

		log.Info("DisplayDisconnectionMessage: type - ", disposeMessageType, " | message - ", disposeMessage);
		if(!string.IsNullOrEmpty(disposeMessageType))
		{
		string context = StringUtil.EmptyStringBuilder.Append("/dialog.messagebox.").Append(disposeMessageType).ToString();
		if(UIManager.Inst.IsInitialised && GameDataContext.Root.Exists(context) != null)
		{
		RootView.Inst.AddPopupDialog(disposeMessageType, context, Call<GameObject>.Make(ReconnectComms, true),string.Empty,"ok");
}
		else
		{
		UserFacingErrorMessage.Inst.ShowMessage("pre_error_long", true);
} }	 }
		
		/// <summary>
		/// Reconnects with useDefaultLogin false, so the login flow does not sign in automatically
		/// with the default login.
		/// </summary>
		private void ReloadToAccountSelectionDialog(string reason)
		{
		OnCommsDisconnection(reason, Call.Make(ReconnectComms, (GameObject)null, false));
}
		
		public void Logout()
		{
		log.Info("Triggering logout");
		UserAccountManager.Inst.LogoutFromAccount();
		ReloadToAccountSelectionDialog("Account Logout");
}

		/// <summary>
		/// A disconnect less than 6 seconds after the last pause or resume, when that time exceeds
		/// 5000, reloads the game silently. Any other disconnect tears down and then shows a
		/// message chosen by messType.
		/// </summary>
		public void OnCommsDisconnection(string message, string messType)
		{
		if((TimeManager.GetTimeSeconds()) - mLastResumeTime < 6 && mLastResumeTime > 5000)
		{
		log.Info("Disconnect occured within the Resume Server Timeout time frame. Setting Auto Reconnect to true");
		ReloadGame("Lost connection while game was paused");
}
		else
		{
		OnCommsDisconnection(message, Call.Make(DisplayDisconnectionMessage, message, messType));
} }
		
		/// <summary>
		/// If the connection to the server is lost, or the server fails to give a response, this function tries to reconnect the user to the game server.
		/// </summary>
		public void OnCommsDisconnection(string reason, Call callOnCleanupComplete)
		{
		log.Info("OnCommsDisconnect: ", reason, "\n", System.Environment.StackTrace);

		// Stopping the repeating sends right away, before the main-thread hop, means no further
		// pings go out while the teardown waits for its turn.
		lock(mSetGatewayCommsLock) 
		{
		// this usually stops the ping causing the gateway comms before user's connection has timed out
		if(mGatewayComms != null)
		mGatewayComms.ClearAllRepeatingMessages(); }

		// IMPORTANT NOTE. Do not call synchronous delegates less one hop in the execution here within the main thread
		// as this can lead to race conditions when the main thread and another thread are cleaning up resources.
		// execution in the main thread guarantees that it'll always be called last and cannot raise race conditions.
		Lib.Core.Utils.Singleton<Lib.Core.Process.ThreadManager>.Inst.RunInMainThread(() => 
		{
  		OnCommsDisconnectMainThread(reason, callOnCleanupComplete);
		});
}

		/// <summary>
		/// The first call wins: later disconnections are ignored until mReconnectOpen is cleared.
		/// The callback is stored after DisposeComms, and the stages run on later Update frames, so
		/// it is in place before Stage4 needs it.
		/// </summary>
		private void OnCommsDisconnectMainThread(string reason, Call callOnCleanupComplete)
		{
		if(mReconnectOpen) return;
		mReconnectOpen = true;

		DisposeComms();	
		ScriptManager.Inst.OnGameDisconnect();
		LoadingScreen.ItemFinishedLoading(-2f);
		
		mCallOnDisposeComplete = callOnCleanupComplete;
}

		/// <summary>
		/// Only shows an error dialog and blocks other disconnect handling until the dialog is
		/// closed; it does not tear anything down.
		/// </summary>
		public void OnCombatServerFail(string message, string messType)
		{
		if(mReconnectOpen) return;
		
		log.Error("Comms disconnect: ", message);
		// Cannot call DisposeComms() here since it is called from a separate thread at this point
		
		mReconnectOpen = true;
		RootView.Inst.AddPopupDialog(messType, "/dialog.messagebox." + messType, Call<GameObject>.Make(Inst.CloseConnectionErrorDialog));
}

		void CloseConnectionErrorDialog(GameObject obj)
		{
		mReconnectOpen = false;
}
		
		/// <summary>
		/// Resolves each host in the list, treating an exception or an empty address list as a
		/// failure, and sends one remote log naming every host that failed.
		/// </summary>
		public void TestDNSResolution()
		{
		string[] hostNames = new string[]{
		"www.google.com", 
		"www.apple.com", 
		"www.yahoo.com", 
		"www.cnn.com", 
		"www.studio.example", 
		"gateway.studio.example", 
		"battle01.studio.example", 
		"battle02.studio.example"};
		
		int failedHosts = 0;
		string failedHostsMessage = "Failed DNS resolution test results:\n";
		for(int i=0; i<hostNames.Length; i++)
		{
		bool valid = true;
		try
		{
		IPAddress[] ips = Dns.GetHostAddresses(hostNames[i]);
		if(ips == null || ips.Length == 0)
		{
		valid = false;
}
}
		catch(Exception e)
		{
		valid = false;
		log.Error("Exception on resolving ", hostNames[i], " error:", e.Message);
}
		
		if(!valid)
		{
		failedHosts ++;
		failedHostsMessage += "\t" + hostNames[i] + "\n";
}
}
		
		if(failedHosts > 0)
		{
		log.Remote("Failed DNS resolution", failedHostsMessage);
}
}
		
		/// <summary>
		/// Sends the push device token to the framework at most once per run, since mDeviceSent is
		/// never cleared here. It is skipped while no token is available or for user id "1001".
		/// </summary>
		public void RecordDeviceToken()
		{
		if(!mDeviceSent && Config.Inst.USER_ID != "1001" && Airship.DEVICE_TOKEN != null)
		{
		Dictionary<string, string> deviceInfo = new Dictionary<string, string>();
		deviceInfo.Add("device_id", Airship.DEVICE_TOKEN);
		deviceInfo.Add("device_type", "android");
		string data = MiniJSON.Json.Serialize(deviceInfo);
		mFrameworkComms.SetDevice(data);
		mDeviceSent = true;
}
}
		
		/// <summary>
		/// Teardown stages that DisposeCommsInternal runs in this order, one per frame; None means
		/// no teardown is in progress.
		/// </summary>
		enum GameDisposingState
		{
		None,
		Stage1_DisposeEntities,
		Stage2_DisposeView,
		Stage3_CleanupSingletons,
		Stage4_FinalCleanup
}
}
}
