/*
 * Runs a dialog that links the player's current game account to a login on another network and,
 * when both accounts hold a base, lets the player choose which base to keep. Init either shows a
 * new-game screen or asks the framework server for the networks that may be linked. A network
 * button registers OnUserLoggedIn as the login callback, and that callback requests data for both
 * bases; InitBaseComparison parses the data into mBaseData and the bound Context, and
 * GoToBaseComparisonPhase picks the view to show. The player's choice leads to
 * startAccountLinking, whose server response finaliseAccountLinking handles. The physical back
 * button pops actions from mBackButtonFunction, and the screen-state setters push onto it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Lib.Core.Process;
using Lib.Core.Utils;
using UnityEngine;
using Lib.Core.Logging;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using Game;
using Game.Entity;
using Game.Comms.Framework;
using com.belvora.net.proto;
using Json = MiniJSON;

public class AccountLinkingDialogController : DialogController
{
    /// <summary>
    /// Context path the dialog's UI binds to; Awake points both PathComponent and CurrentContext at
    /// it, and OnDestroy clears its data.
    /// </summary>
    private const string CONTEXT_STRING = "dialog.accountlinking";

    /// <summary>
    /// Sub-contexts for the bases: bases.0 holds the base of the current user id, bases.1 the other
    /// base, and bases.confirm a copy of whichever base was picked. Each of the first two has a
    /// ".keep" value: -1 while undecided, 1 for the kept base and 0 for the lost one.
    /// </summary>
    private const string CONTEXT_BASE_DATA_CURRENT = "bases.0";
    private const string CONTEXT_BASE_DATA_OTHER = "bases.1";
    private const string CONTEXT_BASE_DATA_CONFIRM = "bases.confirm";
    /// <summary>
    /// Keys under which the local and remote account types are stored as strings for the UI.
    /// </summary>
    private const string CONTEXT_LOCAL_BASE_SOURCE = "bases.source.local";
    private const string CONTEXT_REMOTE_BASE_SOURCE = "bases.source.remote";
    private const string CONTEXT_BASE_TO_KEEP = "bases.confirm.decision.keep";
    private const string CONTEXT_BASE_TO_LOSE = "bases.confirm.decision.lose";

    /// <summary>
    /// Action value that ProcessInput handles as the back command.
    /// </summary>
    private const int UI_BACK_ACTION = 8;

    private Context     CurrentContext;
    [SerializeField]
    private GameObject  ContentNewGameScreen;
    [SerializeField]
    private GameObject  ContentNetworkSelect;
    [SerializeField]
    private GameObject  ContentBaseComparison;
    [SerializeField]
    private GameObject  ContentSingleBaseDisplay;
    [SerializeField]
    private GameObject  ContentConfirmBaseSelect;
    [SerializeField]
    private GameObject ContentInlineConfirmation;
    [SerializeField]
    private GameObject  LoadingGameObject;
    [SerializeField]
    private GameObject FBLoginButton;
    [SerializeField]
    private GameObject KXLLoginButton;
    [SerializeField]
    private GameObject GPLoginButton;
    /// <summary>
    /// Set from the server's validLinks list in OnReceiveValidAccounts and applied to the three
    /// buttons by ShowLoginButtons.
    /// </summary>
    bool FBLoginAvail = false;
    bool KXLLoginAvail = false;
    bool GPLoginAvail = false;
    [SerializeField]
    private ContextPathComponent PathComponent;

    private static Logger log = Log.GetLoggerForClass(typeof(AccountLinkingDialogController));

    /// <summary>
    /// Id of the base chosen to keep. It stays empty until OnCurrentBaseSelected or
    /// OnOtherBaseSelected runs, and OnConfirmBaseSelectionConfirm refuses to link while it is
    /// empty.
    /// </summary>
    private string mSelectedBaseId = string.Empty;

    /// <summary>
    /// Set only when PutAccountLink succeeds; while it is false, OnDestroy logs out of the remote
    /// account this dialog logged into.
    /// </summary>
    private bool mAccountSuccessfullyLinked = false;
    /// <summary>
    /// True when the other (remote) base is kept. finaliseAccountLinking then drops the comms
    /// connection instead of showing a success popup.
    /// </summary>
    private bool mDisconnectUser = false;
    /// <summary>
    /// True when Init got NewGame. Back navigation then leads to the new-game screen, and
    /// CloseAfterPopup calls GetBaseOnGameReady before closing.
    /// </summary>
    private bool mIsNew = false;

    // response from framework containing the data for both bases
    private AccountBaseData[]   mBaseData;

    // the social networks allowed to be linked
    private string mValidNetworks;

    /// <summary>
    /// Button id for confirming in the empty-account popup; OnNewAccountConfirmed compares the
    /// clicked object's name with it.
    /// </summary>
    private static string ID_LINK = "link";

    // callback of custom login from framework - this contains network/auth type/auth data for framework server link calls
    private string mPlatform            = string.Empty;
    /// <summary>
    /// These three values go unchanged into the PutAccountLink JSON. A non-empty mPlatform also
    /// marks a remote login that LogoutOfRemoteAccount must undo.
    /// </summary>
    private string mAuthType            = string.Empty;
    private string mAuthData            = string.Empty;

    /// <summary>
    /// The local type is captured in Awake from the current account type. The remote type is set
    /// when a network button is clicked, or through SetRemoteBase.
    /// </summary>
    private UserAccountManager.AccountType mLocalBaseSource;
    private UserAccountManager.AccountType mRemoteBaseSource;

    // A stack of function calls corresponding to the physical back button
    private Stack<System.Action> mBackButtonFunction = new Stack<System.Action>();

    /// <summary>
    /// True when Init got GooglePlayGames. A login failure or going back from a base view then
    /// closes this dialog and opens the link-to-Google dialog, instead of returning to network
    /// selection.
    /// </summary>
    private bool mGooglePlayGamesAccountLink = false;

    /// <summary>
    /// Parsed summary of one base. coinsToBeAdded holds the other base's totalCoins, and
    /// freshAccount is true when planetId is 0.
    /// </summary>
    protected struct AccountBaseData
    {
        public int id;
        public string name;
        public int level;
        public int planetId;
        public int totalCoins;
        public int coinsToBeAdded;
        public bool freshAccount;
    }

    /// <summary>
    /// Resets both keep flags to undecided, shows the loading indicator until the first response
    /// arrives, and records the local account type. It also turns off the loading screen timer,
    /// which OnDestroy turns back on.
    /// </summary>
    protected override void Awake()
    {
        PathComponent.Path = CONTEXT_STRING;
        CurrentContext = Context.Root.Get(CONTEXT_STRING);
        CurrentContext[CONTEXT_BASE_DATA_CURRENT + ".keep"] = -1;
        CurrentContext[CONTEXT_BASE_DATA_OTHER + ".keep"] = -1;

        SetLoadingState(true);

        mLocalBaseSource = Singleton<UserAccountManager>.Inst.CurrentAccountType;
        CurrentContext[CONTEXT_LOCAL_BASE_SOURCE] = mLocalBaseSource.ToString();

        if (Game.Game.Inst != null && Game.Game.Inst.LoadingScreen != null)
        {
            Game.Game.Inst.LoadingScreen.DisableLoadingTimer = true;
        }

        base.Awake();
    }
    /// <summary>
    /// NewGame shows the new-game screen and Default starts the valid-links request. For any other
    /// link type, including GooglePlayGames, this method only sets the flags and starts no step.
    /// </summary>
    public void Init(AccountLinkType linkType)
    {
        log.Info("Init. Link Type: ", linkType);
        mGooglePlayGamesAccountLink = linkType == AccountLinkType.GooglePlayGames;
        mIsNew = linkType == AccountLinkType.NewGame;

        if (linkType == AccountLinkType.NewGame)
        {
            OpenNewGameScreen();
        }
        else if (linkType == AccountLinkType.Default)
        {
            OnLoginClicked();
        }
    }

    /// <summary>
    /// Clearing the context first removes the bound data of this dialog. An unfinished link also
    /// logs out the remote login, so the remote session does not stay active.
    /// </summary>
    protected override void OnDestroy()
    {
        Context.Root.ClearData(CONTEXT_STRING);

        if (!mAccountSuccessfullyLinked)
        {
            LogoutOfRemoteAccount();
        }

        if (Game.Game.Inst != null && Game.Game.Inst.LoadingScreen != null)
        {
            Game.Game.Inst.LoadingScreen.DisableLoadingTimer = false;
        }

        base.OnDestroy();
    }

    /// <summary>
    /// Handles the GetValidLinks response. The data is a JSON object whose "validLinks" list may
    /// hold "fbid", "kxid" and "gpid"; other entries are ignored. For example, ["fbid","gpid"]
    /// shows the first and third buttons and hides the middle one. An exception anywhere in here is
    /// logged remotely and swallowed, and the dialog stays as it was.
    /// </summary>
    private void OnReceiveValidAccounts(FrameworkResponse response)
    {
        try
        {
            SetLoadingState(false);

            // The flags are cleared first because this runs again each time OnLoginClicked is
            // called, and buttons from an earlier response must not carry over.
            FBLoginAvail = false;
            KXLLoginAvail = false;
            GPLoginAvail = false;
            if (response.Successful)
            {
                log.Info("OnReceiveValidAccounts. FrameworkResponse Successful. data: ", response.Data);

                Dictionary<string, object> jsonData = Json.Json.Deserialize(response.Data) as Dictionary<string, object>;
                if (jsonData != null)
                {
                    object validLinksObj;
                    if (!jsonData.TryGetValue("validLinks", out validLinksObj) || validLinksObj == null)
                    {
                        log.Remote("CRITICAL.AccountLinkingDialog.ValidateLinks", "Could not get validLinks from json");
                        OnShowPopupMessage("[/s.accountlink_no_valid_networks]", Call<GameObject>.Make(CloseAfterPopup));
                        return;
                    }

                    // If validLinks is not a list, the cast below throws, and the catch at the end
                    // logs the exception.
                    DebugUtils.Assert(validLinksObj is List<object>, "Unexpected type for validLinks: ", validLinksObj == null ? "null" : validLinksObj.GetType().FullName);

                    bool anyLinkAvailable = false;
                    List<object> validLinks = (List<object>)validLinksObj;
                    foreach (string networkOption in validLinks)
                    {
                        if (string.IsNullOrEmpty(networkOption))
                        {
                            continue;
                        }

                        if (networkOption == "fbid")
                        {
                            FBLoginAvail = true;
                            anyLinkAvailable = true;
                        }
                        else if (networkOption == "kxid")
                        {
                            KXLLoginAvail = true;
                            anyLinkAvailable = true;
                        }
                        else if (networkOption == "gpid")
                        {
                            GPLoginAvail = true;
                            anyLinkAvailable = true;
                        }
                    }

                    // An empty list, or one with only unknown names, ends the dialog through the
                    // popup and CloseAfterPopup.
                    if (!anyLinkAvailable)
                    {
                        OnShowPopupMessage("[/s.accountlink_no_valid_networks]", Call<GameObject>.Make(CloseAfterPopup));
                    }
                    else
                    {
                        // Showing network select also pushes a back action, which is Close or
                        // OpenNewGameScreen depending on mIsNew.
                        SetNetworkSelectState(true);
                        ShowLoginButtons();
                    }
                }
                else
                {
                    log.Remote("CRITICAL.AccountLinkingDialog.ParseJSON", "JSON data is null");
                    OnShowPopupMessage("[/s.accountlink_no_valid_networks]", Call<GameObject>.Make(CloseAfterPopup));
                }
            }
            else
            {
                log.Error("OnReceiveValidAccounts. FrameworkResponse was unsuccessful");
                OnShowPopupMessage("[/s.accountlink_fail_recieve]", Call<GameObject>.Make(CloseAfterPopup));
            }
        }
        catch (System.Exception e)
        {
            log.Remote("CRITICAL.AccountLinkingDialog.OnReceiveValidAccounts", "Exception trying to turn on linking buttons: ", e);
        }
    }

    /// <summary>
    /// Login callback registered by the network button handlers. It turns the network into a
    /// platform code, stores the auth values for the later link call, and asks the server for both
    /// bases.
    /// </summary>
    private void OnUserLoggedIn(SocialNetwork network, String authType, String authData, String trackingIds)
    {
        log.Info("Login successful for account linking: network -", network.ToString()," | authType - ", authType);

        // Reorganize our data into a form that makes it simple to auth against the new network.
        string[] platforms =
        {
            "fbg", // SocialNetwork.FACEBOOK_GAMEPLAY
            "kxp", // SocialNetwork.BELVORA
            "no-auth", // SocialNetwork.WEB
            "ios", // SocialNetwork.SOCIAL_NETWORK_UNKNOWN
            "mock", // SocialNetwork.MOCK
            "gpl", // SocialNetwork.GOOGLE_PLAY_GAMES
            "guest" // SocialNetwork.GUEST
        };

        // The enum value minus one indexes the platforms array above. For example, a value of 6
        // gives index 5, "gpl".
        int socialNetwork = (int)network - 1; //Uses a different enum order
        // A stored platform means an earlier remote login from this dialog is still active, so it
        // is logged out before the new values replace it.
        if (!string.IsNullOrEmpty(mPlatform))
        {
            LogoutOfRemoteAccount();
        }

        mPlatform = platforms[socialNetwork];
        mAuthType = authType;
        mAuthData = authData;

        Singleton<RootView>.Inst.FrameworkComms.GetAccountLink(mPlatform, mAuthType, mAuthData, Call<FrameworkResponse>.Make(OnBaseComparisonReceived));
    }

    /// <summary>
    /// Only "fbg", "kxp" and "gpl" map to an account type to log out of; any other code just clears
    /// mPlatform. Because mPlatform is cleared, a second call does nothing.
    /// </summary>
    private void LogoutOfRemoteAccount()
    {
        log.Info("LogoutOfRemoteAccount. mPlatform = ", mPlatform);
        if (string.IsNullOrEmpty(mPlatform))
        {
            //No need to logout
            return;
        }

        switch (mPlatform)
        {
            case "fbg":
                Singleton<UserAccountManager>.Inst.LogoutOfAccountType(UserAccountManager.AccountType.FACEBOOK);
                break;
            case "kxp":
                Singleton<UserAccountManager>.Inst.LogoutOfAccountType(UserAccountManager.AccountType.BELVORA);
                break;
            case "gpl":
                Singleton<UserAccountManager>.Inst.LogoutOfAccountType(UserAccountManager.AccountType.GOOGLE);
                break;    
        }

        mPlatform = string.Empty;
    }

    /// <summary>
    /// Response to GetAccountLink. Success moves on to parsing the two bases; failure shows a popup
    /// and then closes the dialog.
    /// </summary>
    private void OnBaseComparisonReceived(FrameworkResponse response)
    {
        if (response.Successful)
        {
            InitBaseComparison(response.Data.ToString());
        }
        else
        {
            log.Error("Failed to get framework login response - ", response.Data);
            OnShowPopupMessage("[/s.accountlink_fail_connect]", Call<GameObject>.Make(CloseAfterPopup));
        }
    }

    /// <summary>
    /// Hides both base views and asks the player to confirm linking to the empty account.
    /// OnNewAccountConfirmed handles the answer by button id. The back action is pushed first, so
    /// back closes the popup and restarts network selection.
    /// </summary>
    private void OnConnectedAccountIsNew()
    {
        SetSingleBaseDisplayState(false);
        SetBaseComparisonState(false);

        GenericPopupDialogController.ButtonSetup[] buttonSetup = new GenericPopupDialogController.ButtonSetup[2];
        buttonSetup[0] = new GenericPopupDialogController.ButtonSetup()
        {
            buttonType = GenericPopupDialogController.ButtonType.GenBlue,
            id = ID_LINK,
            label = "[/s.common_confirm]"
        };
       
        buttonSetup[1] = new GenericPopupDialogController.ButtonSetup()
        {
            buttonType = GenericPopupDialogController.ButtonType.GenBlue,
            id = "cancel",
            label = "[/s.contextbutton_cancel:U]"
        };

        mBackButtonFunction.Push(BackButtonPressedOnConnectedAccountIsNew);

        string message = CurrentContext.Process("[/s.account_linking_no_data_found]");
        Singleton<RootView>.Inst.AddPopupDialog("CONFIRM_LINK_EMPTY_ACCOUNT", "[/s.empty_account_link]", message, buttonSetup, Call<GameObject>.Make(OnNewAccountConfirmed), true, false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
    }
    
    /// <summary>
    /// Back handler for the empty-account popup: it closes the popup, then requests the valid links
    /// again.
    /// </summary>
    private void BackButtonPressedOnConnectedAccountIsNew() 
    {
        Singleton<UIManager>.Inst.CloseCurrentVisibleFullscreenDialog();
        OnLoginClicked();
    }
    
        
    /// <summary>
    /// Shows a single-OK popup and hides the loading indicator. A null callback leaves the popup
    /// with no follow-up action, so the dialog stays open.
    /// </summary>
    private void OnShowPopupMessage(string message, Call<GameObject> callback = null)
    {
        SetLoadingState(false);
        GenericPopupDialogController.ButtonSetup[] buttonSetup = new GenericPopupDialogController.ButtonSetup[1];
        buttonSetup[0] = new GenericPopupDialogController.ButtonSetup()
        {
            buttonType = GenericPopupDialogController.ButtonType.GenBlue,
            id = "ok",
            label = "[/s.ok:U]"
        };
        Singleton<RootView>.Inst.AddPopupDialog("ACCOUNT_LINKING_SIMPLE_MESSAGE", "[/s.dialog_mr_title_uppercase]", message, buttonSetup, callback, true, false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
    }
    
    /// <summary>
    /// Expects a JSON object with exactly two entries, each keyed by a base's user id. The entry
    /// whose id equals the configured user id goes into slot 0 and the other into slot 1. Missing
    /// fields get defaults: a placeholder name, -1 for level and planetId, and 0 for totalCoins.
    /// </summary>
    protected void InitBaseComparison(string data)
    {
        SetLoadingState(false);

        log.Info("base json data: ", data);

        Dictionary<string, object> jsonData = Json.Json.Deserialize(data) as Dictionary<string, object>;
        // Null JSON returns here with the loading indicator hidden and no popup shown.
        if (jsonData == null)
        {
            log.Error("base data json is null");
            return;
        }

        // Any count other than two is reported remotely and ends the dialog through the failure
        // popup.
        if (jsonData.Count != 2)
        {
            log.Remote(("Expected data on 2 bases. Received " + jsonData.Count), data);
            OnShowPopupMessage("[/s.accountlink_fail]", Call<GameObject>.Make(CloseAfterPopup));
            return;
        }
        mBaseData = new AccountBaseData[2];
        foreach (KeyValuePair<string, object> baseJson in jsonData)
        {
            AccountBaseData baseData = new AccountBaseData();
            // Keys must be integer strings, because Int32.Parse throws on anything else.
            baseData.id = Int32.Parse(baseJson.Key);


            object name, level, planetId, totalCoins;
            Dictionary<string, object> o = baseJson.Value as Dictionary<string, object>;
            if (o == null)
            {
                log.Error("basedata is null");
            }
            if (o.TryGetValue("nickname", out name))
            {
                baseData.name = name.ToString();
            }
            else
            {
                baseData.name = "No name received";
            }
            if (o.TryGetValue("level", out level))
            {
                baseData.level = Convert.ToInt32(level);
            }
            else
            {
                baseData.level = -1;
            }
            if (o.TryGetValue("planetId", out planetId))
            {
                baseData.planetId = Convert.ToInt32(planetId);
            }
            else
            {
                baseData.planetId = -1;
            }
            if (o.TryGetValue("totalCoins", out totalCoins))
            {
                baseData.totalCoins = Convert.ToInt32(totalCoins);
            }
            else
            {
                baseData.totalCoins = 0;
            }
            // A planetId of 0 marks a fresh account; a missing planetId becomes -1 and so counts
            // as not fresh.
            if (baseData.planetId == 0)
            {
                baseData.freshAccount = true;
            }
            else
            {
                baseData.freshAccount = false;
            }
            // If both entries match the user id, or neither does, they write the same slot. The
            // later one wins there, and the other slot keeps default values.
            if (baseData.id == Singleton<Config>.Inst.USER_ID_INT)
            {
                mBaseData[0] = baseData;
            }
            else
            {
                mBaseData[1] = baseData;
            }
        }

        // Each base shows what it would gain from the other. For example, local 500 and other 200
        // give the local base pluscoins 200 and the other base pluscoins 500.
        mBaseData[0].coinsToBeAdded = mBaseData[1].totalCoins;
        mBaseData[1].coinsToBeAdded = mBaseData[0].totalCoins;

        SetupBaseData(CurrentContext.Get(CONTEXT_BASE_DATA_CURRENT), mBaseData[0]);
        SetupBaseData(CurrentContext.Get(CONTEXT_BASE_DATA_OTHER), mBaseData[1]);

        GoToBaseComparisonPhase();

    }

    /// <summary>
    /// Both bases established shows the comparison view. A fresh other base shows the empty-account
    /// popup; this is tested before the local base, so two fresh bases also go there. A fresh local
    /// base alone shows the single-base view.
    /// </summary>
    public void GoToBaseComparisonPhase()
    {
        if (!mBaseData[0].freshAccount && !mBaseData[1].freshAccount)
        {
            SetBaseComparisonState(true);
        }
        else if (mBaseData[1].freshAccount)
        {
            OnConnectedAccountIsNew();
        }
        else if(mBaseData[0].freshAccount) 
        {
            SetSingleBaseDisplayState(true);
        }         
    }

    /// <summary>
    /// Copies one base into a sub-context under the keys the UI reads; coinsToBeAdded becomes
    /// "pluscoins" and planetId becomes "mapid".
    /// </summary>
    protected void SetupBaseData(Context c, AccountBaseData data)
    {
        c["name"] = data.name;
        c["id"] = data.id;
        c["level"] = data.level;
        c["coins"] = data.totalCoins;
        c["pluscoins"] = data.coinsToBeAdded;
        c["mapid"] = data.planetId;
    }

    protected void SetLoadingState(bool active)
    {
        if (LoadingGameObject != null)
        {
            LoadingGameObject.SetActive(active);
        }
    }


    /// <summary>
    /// Every call, whether showing or hiding, pushes two back actions: one from
    /// SetNetworkSelectState, then ReturnToNetworkSelect on top.
    /// </summary>
    protected void SetBaseComparisonState(bool active)
    {
        SetLoadingState(false);
        SetNetworkSelectState(false);

        if (ContentBaseComparison != null)
        {
            ContentBaseComparison.SetActive(active);
        }
        mBackButtonFunction.Push(ReturnToNetworkSelect);
    }

    /// <summary>
    /// Like SetBaseComparisonState, each call pushes the network-select back action and then
    /// ReturnToNetworkSelect, whether it shows or hides the view.
    /// </summary>
    protected void SetSingleBaseDisplayState(bool active)
    {
        SetLoadingState(false);
        SetNetworkSelectState(false);

        if (ContentSingleBaseDisplay != null)
        {
            ContentSingleBaseDisplay.SetActive(active);
        }
        mBackButtonFunction.Push(ReturnToNetworkSelect);
    }

    /// <summary>
    /// Pushes a back action on every call, even when hiding: OpenNewGameScreen in the new-game
    /// flow, Close otherwise.
    /// </summary>
    protected void SetNetworkSelectState(bool active)
    {
        if (ContentNetworkSelect != null)
        {
            ContentNetworkSelect.SetActive(active);
        }

        //We should return to where we came from
        if (mIsNew)
        {
            mBackButtonFunction.Push(OpenNewGameScreen);
        }
        else
        {
            mBackButtonFunction.Push(Close);
        }
    }

    /// <summary>
    /// Skips linking: it hides the new-game screen and goes through CloseAfterPopup, which in the
    /// new-game flow calls GetBaseOnGameReady before closing.
    /// </summary>
    public void OnNewGameClicked()
    {
        if (ContentNewGameScreen != null)
        {
            ContentNewGameScreen.SetActive(false);
        }
        SetLoadingState(true);
        CloseAfterPopup(null);
    }

    /// <summary>
    /// Starts or restarts network selection. The loading indicator stays on until
    /// OnReceiveValidAccounts hides it.
    /// </summary>
    public void OnLoginClicked()
    {
        if (ContentNewGameScreen != null)
        {
            ContentNewGameScreen.SetActive(false);
        }

        SetLoadingState(true);
        Singleton<RootView>.Inst.FrameworkComms.GetValidLinks(Call<FrameworkResponse>.Make(OnReceiveValidAccounts));
    }

    /// <summary>
    /// Hides all three network buttons while a login is in progress.
    /// </summary>
    public void HideLoginButtons()
    {
        if (FBLoginButton != null)
        {
            FBLoginButton.SetActive(false);
        }
        if (KXLLoginButton != null)
        {
            KXLLoginButton.SetActive(false);
        }
        if (GPLoginButton != null)
        {
            GPLoginButton.SetActive(false);
        }
    }

    /// <summary>
    /// Each button's visibility follows its flag from the last valid-links response. The table
    /// reposition then lays out the visible buttons again.
    /// </summary>
    public void ShowLoginButtons()
    {
        if (FBLoginButton != null)
        {
            FBLoginButton.SetActive(FBLoginAvail);
        }
        if (KXLLoginButton != null)
        {
            KXLLoginButton.SetActive(KXLLoginAvail);
        }
        if (GPLoginButton != null)
        {
            GPLoginButton.SetActive(GPLoginAvail);
        }

        TableRepositionComponent tableReposition = ContentNetworkSelect.GetComponent<TableRepositionComponent>();
        if (tableReposition != null)
        {
            tableReposition.Reposition();
        }
    }

    /// <summary>
    /// Sets the remote account type and its context string without starting a login.
    /// </summary>
    public void SetRemoteBase(UserAccountManager.AccountType baseSource)
    {
        mRemoteBaseSource = baseSource;
        CurrentContext[CONTEXT_REMOTE_BASE_SOURCE] = mRemoteBaseSource.ToString();
    }

    /// <summary>
    /// The remote type is stored before the login so that the context strings and
    /// finaliseAccountLinking use it later. SetCallbacks runs before the init, so OnUserLoggedIn or
    /// OnLoginFailed gets the login result.
    /// </summary>
    public void OnFacebookClicked()
    {
        mRemoteBaseSource = UserAccountManager.AccountType.FACEBOOK;
        CurrentContext[CONTEXT_REMOTE_BASE_SOURCE] = mRemoteBaseSource.ToString();

        HideLoginButtons();
        SetNetworkSelectState(false);
        SetLoadingState(true);
        //Init facebook 
        Singleton<UserAccountManager>.Inst.SetCallbacks(OnUserLoggedIn, OnLoginFailed, null, null);
        Singleton<UserAccountManager>.Inst.FacebookInit();
    }

    /// <summary>
    /// Same sequence as OnFacebookClicked, for the kxp account type.
    /// </summary>
    public void OnBelvoraLiveClicked()
    {
        mRemoteBaseSource = UserAccountManager.AccountType.BELVORA;
        CurrentContext[CONTEXT_REMOTE_BASE_SOURCE] = mRemoteBaseSource.ToString();

        HideLoginButtons();
        SetNetworkSelectState(false);
        SetLoadingState(true);
        //Init belvora live - this should load the correct dialog
        Singleton<UserAccountManager>.Inst.SetCallbacks(OnUserLoggedIn, OnLoginFailed, null, null);
        Singleton<UserAccountManager>.Inst.BELVORAInit();
    }

    /// <summary>
    /// Same sequence as OnFacebookClicked, for the GOOGLE account type; GoogleInit gets the string
    /// "id_token".
    /// </summary>
    public void OnGooglePlusClicked()
    {
        mRemoteBaseSource = UserAccountManager.AccountType.GOOGLE;
        CurrentContext[CONTEXT_REMOTE_BASE_SOURCE] = mRemoteBaseSource.ToString();

        HideLoginButtons();
        SetNetworkSelectState(false);
        SetLoadingState(true);
        Singleton<UserAccountManager>.Inst.SetCallbacks(OnUserLoggedIn, OnLoginFailed, null, null);
        Singleton<UserAccountManager>.Inst.GoogleInit("id_token");
    }

    /// <summary>
    /// Asks the hosting page, through Application.ExternalCall, to show its link dialog again. It
    /// passes the valid networks, the default language and error=failed as a query string.
    /// </summary>
    public void OnLoginFailedWeb()
    {
        log.Info("Got on failed for web");
        Application.ExternalCall("showAccountLinkDialog", "validNetworks=" + mValidNetworks + "&language=" + Singleton<Config>.Inst.DEFAULT_LANGUAGE + "&error=failed");
    }

    /// <summary>
    /// In the Google Play Games flow, this closes and reopens the link-to-Google dialog. Otherwise
    /// it restores the network buttons, shows a failure popup, and logs out of any stored remote
    /// platform.
    /// </summary>
    public void OnLoginFailed()
    {
        if (mGooglePlayGamesAccountLink)
        {
            Close();
            Singleton<RootView>.Inst.ShowLinkToGoogleDialog(null);
        }
        else
        {
            SetLoadingState(false);
            SetNetworkSelectState(true);
            ShowLoginButtons();
            OnShowPopupMessage("[/s.accountlink_loginfail]");
            LogoutOfRemoteAccount();
        }
    }

    // Called from UI
    public void OnCurrentBaseSelected()
    {
        // Keeps the local base and loses the remote one. mDisconnectUser stays false because the
        // session keeps its current account. The chosen base is copied into bases.confirm for the
        // inline confirmation.
        CurrentContext[CONTEXT_BASE_TO_KEEP] = mLocalBaseSource.ToString();
        CurrentContext[CONTEXT_BASE_TO_LOSE] = mRemoteBaseSource.ToString();
        CurrentContext[CONTEXT_BASE_DATA_CURRENT + ".keep"] = 1;
        CurrentContext[CONTEXT_BASE_DATA_OTHER + ".keep"] = 0;

        log.Info("picked current base");
        mDisconnectUser = false;
        mSelectedBaseId = mBaseData[0].id.ToString();
        SetupBaseData(CurrentContext.Get(CONTEXT_BASE_DATA_CONFIRM), mBaseData[0]);

        FirstConfirmationOfKeepDelete();
    }
    // called from UI
    public void OnOtherBaseSelected()
    {
        // Mirror of OnCurrentBaseSelected. Keeping the remote base sets mDisconnectUser, so a
        // successful link ends with a comms disconnection.
        CurrentContext[CONTEXT_BASE_TO_KEEP] = mRemoteBaseSource.ToString();
        CurrentContext[CONTEXT_BASE_TO_LOSE] = mLocalBaseSource.ToString();
        CurrentContext[CONTEXT_BASE_DATA_CURRENT + ".keep"] = 0;
        CurrentContext[CONTEXT_BASE_DATA_OTHER + ".keep"] = 1;
        log.Info("picked other base");
        mDisconnectUser = true;
        mSelectedBaseId = mBaseData[1].id.ToString();
        SetupBaseData(CurrentContext.Get(CONTEXT_BASE_DATA_CONFIRM), mBaseData[1]);

        FirstConfirmationOfKeepDelete();
    }
    /// <summary>
    /// Shows the inline keep/delete prompt and pushes its cancel as the next back action.
    /// </summary>
    public void FirstConfirmationOfKeepDelete()
    {
        ContentInlineConfirmation.SetActive(true);
        mBackButtonFunction.Push(OnCancelKeepDeleteDisplay);
    }

    // called from UI
    public void OnConfirmWithKeepDeleteDisplay()
    {
        // Both hide calls below push back actions as well, so ReturnToNetworkSelect sits just
        // under OnConfirmBaseSelectionCancel on the stack.
        SetBaseComparisonState(false);
        SetSingleBaseDisplayState(false);
        SetLoadingState(true);
        ContentInlineConfirmation.SetActive(false);
        OpenConfirmBaseLinkContent();
    }
    // called from UI
    public void OnCancelKeepDeleteDisplay()
    {
        // Returns both bases to undecided and hides the inline prompt. The base view under it
        // stays visible.
        CurrentContext[CONTEXT_BASE_DATA_CURRENT + ".keep"] = -1;
        CurrentContext[CONTEXT_BASE_DATA_OTHER + ".keep"] = -1;
        ContentInlineConfirmation.SetActive(false);
    }

    /// <summary>
    /// Swaps the base views for the final confirmation panel, and back then runs
    /// OnConfirmBaseSelectionCancel.
    /// </summary>
    public void OpenConfirmBaseLinkContent()
    {
        SetLoadingState(false);

        if (ContentConfirmBaseSelect != null)
        {
            ContentConfirmBaseSelect.SetActive(true);
        }
        if (ContentBaseComparison != null)
        {
            ContentBaseComparison.SetActive(false);
        }
        if (ContentSingleBaseDisplay != null)
        {
            ContentSingleBaseDisplay.SetActive(false);
        }
        mBackButtonFunction.Push(OnConfirmBaseSelectionCancel);
    }

    /// <summary>
    /// go is the clicked popup button, identified by its name. Confirming links while keeping the
    /// local base in slot 0; cancel returns to network selection.
    /// </summary>
    private void OnNewAccountConfirmed(GameObject go)
    {
        if (go.name == ID_LINK)
        {
            CurrentContext[CONTEXT_BASE_TO_KEEP] = mLocalBaseSource.ToString();
            CurrentContext[CONTEXT_BASE_TO_LOSE] = mRemoteBaseSource.ToString();
            startAccountLinking(mBaseData[0].id.ToString());
        }
        else if (go.name == "cancel")
        {
            SetLoadingState(false);
            SetBaseComparisonState(false);
            OnLoginClicked();
        }
    }

    /// <summary>
    /// Sends a JSON object with keepingUserid plus the platform and auth values stored by
    /// OnUserLoggedIn, for example {"keepingUserid":"123","platform":"gpl",...}.
    /// </summary>
    private void startAccountLinking(String keepingUserid)
    {
        Dictionary<string,string> dict = new Dictionary<string, string>();
        dict.Add("keepingUserid", keepingUserid);
        dict.Add("platform", mPlatform);   
        dict.Add("auth_type", mAuthType);
        dict.Add("auth_data", mAuthData);
        string json = Json.Json.Serialize(dict);

        Singleton<RootView>.Inst.FrameworkComms.PutAccountLink(json, Call<FrameworkResponse>.Make(finaliseAccountLinking));
    }

    /// <summary>
    /// Handles the PutAccountLink response. On success it marks the link done, so OnDestroy keeps
    /// the remote login. On failure it logs the server's text and ends the dialog through a popup.
    /// </summary>
    private void finaliseAccountLinking(FrameworkResponse response)
    {
        if (response.Successful)
        {
            log.Info("Successfully account linked!");
            mAccountSuccessfullyLinked = true;

            // A guest session or a GOOGLE remote makes the remote type the saved login preference.
            // The guest token is cleared first, only when the session was a guest.
            if (Singleton<UserAccountManager>.Inst.CurrentAccountType == UserAccountManager.AccountType.GUEST ||
               mRemoteBaseSource == UserAccountManager.AccountType.GOOGLE)
            {
                log.Info("Local Login is ", Singleton<UserAccountManager>.Inst.CurrentAccountType, ", Switching to ", mRemoteBaseSource);
                if (Singleton<UserAccountManager>.Inst.CurrentAccountType == UserAccountManager.AccountType.GUEST)
                {
                    Singleton<UserAccountManager>.Inst.ClearGuestToken();
                }
                Singleton<UserAccountManager>.Inst.CurrentAccountType = mRemoteBaseSource;
                Singleton<UserAccountManager>.Inst.SaveLoginPreference();
            }

            // Keeping the remote base, or linking GOOGLE, ends the comms connection with this
            // reason. Otherwise the session continues and a success popup closes the dialog.
            if (mDisconnectUser || mRemoteBaseSource == UserAccountManager.AccountType.GOOGLE)
            {
                Game.Game.Inst.OnCommsDisconnection("Account link successful.", "alinkc");
            }
            else
            {
                OnShowPopupMessage("[/s.accountlink_success]", Call<GameObject>.Make(CloseAfterPopup));
            }
        }
        else
        {
            // Get what the framework server said happened
            string errorString;
            // An empty server reply is logged with a placeholder so the log line still shows
            // something.
            if (string.IsNullOrEmpty(response.Data))
            {
                errorString = " no data ";
            }
            else
            {
                errorString = response.Data;
            }
            log.Info("Failed to account link: ", errorString);
            OnShowPopupMessage("[/s.accountlink_fail]", Call<GameObject>.Make(CloseAfterPopup));
        }
    }

    /// <summary>
    /// Takes the popup button object to fit the popup callback type, but does not use it, so
    /// callers pass null.
    /// </summary>
    private void CloseAfterPopup(GameObject go)
    {
        if (mIsNew)
        {
            Game.Game.Inst.GetBaseOnGameReady();
        }
        Close();
    }

    /// <summary>
    /// In the new-game flow, closing network select while it is visible goes back to the new-game
    /// screen. Every other case closes the dialog.
    /// </summary>
    public void OnNetworkSelectDialogClose()
    {
        if (mIsNew && ContentNetworkSelect != null && ContentNetworkSelect.activeInHierarchy) 
        {
            if (ContentNewGameScreen != null)
            {
                ContentNewGameScreen.SetActive(true);
                SetLoadingState(false);
            }
            ContentNetworkSelect.SetActive(false);
        }
        else
        {
            OnCloseButtonPressed();
        }
    }

    // THIS IS CALLED FROM UI
    public void OnCloseButtonPressed()
    {
        CloseAfterPopup(null);
    }

    /// <summary>
    /// Links with the id picked in OnCurrentBaseSelected or OnOtherBaseSelected; an empty id only
    /// logs an error.
    /// </summary>
    public void OnConfirmBaseSelectionConfirm()
    {
        if (!string.IsNullOrEmpty(mSelectedBaseId))
        {
            startAccountLinking(mSelectedBaseId);
        }
        else
        {
            log.Error("BaseIndex not set before attempting to link");
        }
    }

    /// <summary>
    /// Resets both keep flags and reopens whichever base view was used: the single-base view if the
    /// local base is fresh, otherwise the comparison.
    /// </summary>
    public void OnConfirmBaseSelectionCancel()
    {
        CurrentContext[CONTEXT_BASE_DATA_CURRENT + ".keep"] = -1;
        CurrentContext[CONTEXT_BASE_DATA_OTHER + ".keep"] = -1;

        if (ContentConfirmBaseSelect != null)
        {
            ContentConfirmBaseSelect.SetActive(false);
        }
        if (mBaseData[0].freshAccount)
        {
            ContentSingleBaseDisplay.SetActive(true);
        }
        else
        {
            ContentBaseComparison.SetActive(true);
        }
    }

    /// <summary>
    /// Outside the Google Play Games flow, this clears the pending choice and hides both base
    /// views, which pushes more back actions. It then requests the valid links again.
    /// </summary>
    public void ReturnToNetworkSelect()
    {
        if (mGooglePlayGamesAccountLink)
        {
            Close();
            Singleton<RootView>.Inst.ShowLinkToGoogleDialog(null);
        }
        else
        {
            OnCancelKeepDeleteDisplay();
            SetSingleBaseDisplayState(false);
            SetBaseComparisonState(false);
            OnLoginClicked();
        }
    }

    /// <summary>
    /// Hiding network select first still pushes a back action, which is OpenNewGameScreen itself
    /// when mIsNew is set.
    /// </summary>
    public void OpenNewGameScreen()
    {
        SetNetworkSelectState(false);
        if (ContentNewGameScreen != null)
        {
            ContentNewGameScreen.SetActive(true);
            SetLoadingState(false);
        }
    }

    private bool IsGoBackCommand(int action)
    {
        return action == UI_BACK_ACTION;
    }

    /// <summary>
    /// Back pops and runs the most recently pushed action; with an empty stack it shows the
    /// quit-game popup. Back is always reported as handled, and other actions go to the base
    /// controller.
    /// </summary>
    public override bool ProcessInput(int action)
    {
        if (IsGoBackCommand(action))
        {
            if (mBackButtonFunction != null && mBackButtonFunction.Count > 0)
            {
                mBackButtonFunction.Pop()();
            }
            else
            {
                Singleton<RootView>.Inst.SpawnQuitGamePopup();
            }
            return true;
        }

        return base.ProcessInput(action);

    }
}
