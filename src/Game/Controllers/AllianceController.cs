/*
 * Keeps the client's view of the player's current alliance in step with text commands from the
 * server. DispatchAlliance splits each command at its first space: search, leaderboard and
 * alliance-info replies go out to managers or events, and "msg" batches go to ProcessMessages or
 * wait in a cache until OnAllianceSet switches to their alliance. ProcessMessages cuts a batch
 * into lines and comma fields, and ProcessMessage then creates, updates or deletes alliance object
 * controllers whose data lives under the "instances.alliance" context. Persisted events become
 * feed entries and notifications, and live events are dispatched only after the "vx" marker ends
 * the replayed history. Init must run before any command arrives, and the BaseAlliance setter
 * wires up alliance changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Game.Controllers;
using Game.Controllers.Alliance;
using Game.Controllers.Base;
using Game.Entity;
using Game.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.UIControllers.AllianceDialog.Components.Join;
using Game.Leaderboard;
using Game.UIControllers.PlayerFeed;

namespace Game.Controllers
{

    /// <summary>
    /// Controller for alliances.
    /// </summary>
    public class AllianceController : GameController
    {
        /// <summary>
        /// Shared logger, used for the warnings when the notification or feed manager is not
        /// available.
        /// </summary>
        private static Logger log = Log.GetLoggerForClass(typeof(AllianceController));

        /// <summary>
        /// Root path of the context subtree for this alliance's objects; each object's data sits
        /// under "instances.alliance.&lt;objectId&gt;", and the whole subtree is cleared when the
        /// player leaves an alliance.
        /// </summary>
        public static readonly string INSTANCE_CONTEXT_PATH = "instances.alliance";

        /// <summary>
        /// Fetched from the root again in RefreshAllianceInfoContext, so it follows whatever node
        /// sits at the path after the subtree has been cleared.
        /// </summary>
        private Context mInstancesContext;

        /// <summary>
        /// Source of alliance-change callbacks; see the BaseAlliance setter.
        /// </summary>
        private BaseAllianceController mBaseAlliance;

        /// <summary>
        /// Starts as the invalid id, which IsInAlliance reads as "not in an alliance"; every object
        /// created by ResponseOnInstanceCreated is stamped with this value.
        /// </summary>
        private string mAllianceId = BaseAllianceController.INVALID_ALLIANCE_ID;

        /// <summary>
        /// Set to true once the end of the initial feed events has been received.
        /// </summary>
        private bool mInitialFeedEventsReceived;

        /// <summary>
        /// Smallest persisted event timestamp seen so far. It stays at long.MaxValue until the
        /// first "vp" message arrives, and AddEventFeedAndNotifications only ever lowers it.
        /// </summary>
        private long mEarliestReceivedEvent = long.MaxValue;

        /// <summary>
        /// Created in Init and cleared whenever the alliance id changes.
        /// </summary>
        private FeedManager mFeedManager;

        /// <summary>
        /// Pairs of (alliance id, message batch) for "msg" commands that name an alliance other
        /// than the current one, kept in arrival order so ProcessCachedMessages can replay them
        /// from the front.
        /// </summary>
        private List<KeyValuePair<string, string>> mCachedMessages;
        /// <summary>
        /// Ids of players the user has invited. Add does no duplicate check and List.Remove drops
        /// only the first match, so an id added twice stays after one removal.
        /// </summary>
        private List<string> mInvitedPlayers;
        /// <summary>
        /// Alliance ids the user has asked to join. It follows the same add and remove rules as
        /// mInvitedPlayers and is cleared on every alliance change.
        /// </summary>
        private List<string> mRequestedAlliances;

        /// <summary>
        /// Number of members whose rank equals the OFFICER default level; recomputed in UpdateRanks
        /// and published as "officers" on the info object's context.
        /// </summary>
        private int mOfficeCount = 0;
        /// <summary>
        /// Running maximum of member medals, kept together with mBestPlayerLink by UpdateTopPlayer.
        /// </summary>
        private int mMostMedals = 0;
        private string mBestPlayerLink = string.Empty;
        /// <summary>
        /// Set when the "hs" message arrives and reset on leaving an alliance; it gates the
        /// inactive-leader notification in OnLeaderInactive.
        /// </summary>
        private bool mFullData = false;

        /// <summary>
        /// The separator arrays are cached because String.Split takes a char array.
        /// </summary>
        private static readonly char[] SPLIT_CHARACTER_SPACE = new char[] {' '};
        private static readonly char[] SPLIT_CHARACTER_COLON = new char[] {':'};
        private static readonly char[] SPLIT_CHARACTER_PIPE = new char[] {'|'};

        public AllianceController()
        {
        }

        /// <summary>
        /// Raised with (false, "create") after leaving an alliance and with (true, "overview") once
        /// the full data set has arrived.
        /// </summary>
        public event Action<bool, string> OnAllianceUIRefresh;
        public event Action<AllianceRequestController> OnRequestCreated;
        public event Action<AllianceMemberController> OnMemberCreated;
        public event Action OnAllianceNoticeEditFailed;
        public event Action<AllianceMemberController> OnMemberRemoved;
        public event Action<bool, string> OnNameChecked;
        public event Action<bool, string> OnTagChecked;
        /// <summary>
        /// The string argument of each alliance info event is the alliance id taken from the
        /// command's first parameter.
        /// </summary>
        public event Action<string, AllianceInfoBasic> OnBasicAllianceInfo;
        public event Action<string, AllianceInfoFull> OnFullAllianceInfo;
        public event Action<string, AllianceInfoExtra> OnExtraAllianceInfo;
        public event Action<string> OnAllianceDoesNotExist;
        public event Action<AllianceMemberController> OnRankChanged;

        /// <summary>
        /// Maps the kind strings sent by the server to controller classes; any kind not registered
        /// here is created as a plain AllianceObjectController. Init calls this before base.Init.
        /// </summary>
        private void RegisterTypes()
        {
            SetDefaultType<AllianceObjectController>();

            Register<AllianceInfoController>("AllianceInfo");
            Register<AllianceMemberController>("AllianceMember");
            Register<AllianceRequestController>("AllianceInvite");
            Register<AllianceRankController>("AllianceRank");
        }

		/// <summary>
		/// Initialize this instance.
		/// </summary>
		public override void Init()
		{
            RegisterTypes();
            base.Init();
			
            // The collections made here are used by DispatchAlliance and OnAllianceSet, so Init
            // has to run before the first command or alliance change.
            mFeedManager = new FeedManager();
            
            mInstancesContext = Context.Root.Get(INSTANCE_CONTEXT_PATH);

            mCachedMessages = new List<KeyValuePair<string, string>>();

            mInvitedPlayers = new List<string>();

            mRequestedAlliances = new List<string>();
        }

		/// <summary>
		/// Raises the alliance set event.
		/// </summary>
		/// <param name="allianceId">Alliance identifier.</param>
		private void OnAllianceSet(string allianceId)
		{
			// Setting the same id again does nothing, so the feed and the caches survive repeated
			// notifications for the same alliance.
			if(mAllianceId != allianceId) {
				// Reset so that history replayed for the new alliance produces no live
				// notifications or dispatched events until the next "vx".
				mInitialFeedEventsReceived = false;
				
                // The old id is kept because ClearAlliance has to find the objects stamped with
                // it.
                string oldAllianceID = mAllianceId;
                mAllianceId = allianceId;
                // The feed and the pending invite and request lists belong to the previous
                // alliance, so they are emptied on every change, whether joining or leaving.
                mFeedManager.ClearFeed();
                mInvitedPlayers.Clear();
                mRequestedAlliances.Clear();

				// Leaving: wipe the context subtree, dispose the old alliance's objects, reset the
				// derived statistics and the full-data flag, then tell the UI to show the create
				// view.
				if (allianceId == BaseAllianceController.INVALID_ALLIANCE_ID) {
					Context.Root.ClearData(INSTANCE_CONTEXT_PATH);
                    ClearAlliance(oldAllianceID);
                    mMostMedals = 0;
                    mOfficeCount = 0;
                    mBestPlayerLink = string.Empty;
                    mFullData = false;
					
                    if (OnAllianceUIRefresh != null)
                        OnAllianceUIRefresh(false, "create");
				} else {
					// Joining or switching: replay batches that arrived for this alliance before
					// it became current.
					ProcessCachedMessages(mAllianceId);
				}
				
				// Runs in both branches; once the alliance is left, no info object remains, so the
				// context writers find nothing and write nothing.
				RefreshAllianceInfoContext();
			}
		}

        /// <summary>
        /// Disposes every AllianceObjectController whose AllianceId matches; objects of other types
        /// are kept. The matches are copied to an array first, so the loop does not walk AllObjects
        /// while objects are being disposed.
        /// </summary>
        private void ClearAlliance(string allianceId)
        {
            var objs = AllObjects.FindAll((o) => {
                if (o is AllianceObjectController)
                    return ((AllianceObjectController)o).AllianceId == allianceId;
                else
                    return false;
            }).ToArray();

            foreach (var child in objs)
                child.Dispose();
        }

		/// <summary>
		/// Gets the name of the controller type.
		/// </summary>
		/// <value>The name of the controller type.</value>
		public override string ControllerTypeName {
			get { return "AllianceController"; }
		}

		/// <summary>
		/// Contexts for this controller's objects resolve under the alliance instances node, not
		/// the controller's own node.
		/// </summary>
		public override Context CurrentContext {
			get {
				return mInstancesContext;
			}
		}

		public string AllianceId {
			get {
				return mAllianceId;
			}
		}

		public long EarliestReceivedEvent {
			get {
				return mEarliestReceivedEvent;
			}
		}

        public bool FullFeedRequested { get; set; }

		public bool InitialFeedEventsReceived {
			get {
				return mInitialFeedEventsReceived;
			}
		}


		/// <summary>
		/// Moves the OnAllianceSet subscription from the previous controller to the new one, so
		/// only one source drives alliance changes. The new value must not be null, because the
		/// subscription dereferences it.
		/// </summary>
		public BaseAllianceController BaseAlliance {
			get { return mBaseAlliance; }
			set {
				if (mBaseAlliance != null)
					mBaseAlliance.OnAllianceSet -= OnAllianceSet;
				
				mBaseAlliance = value;
				
				mBaseAlliance.OnAllianceSet += OnAllianceSet;
		    }
		}
		
		public bool IsInAlliance {
			get {
				return mAllianceId != BaseAllianceController.INVALID_ALLIANCE_ID;
			}
		}

        public FeedManager FeedManager {
            get {
                return mFeedManager;
            }
        }

		/// <summary>
		/// Returns null until an AllianceInfo instance has been created, which is why every context
		/// writer below checks for null.
		/// </summary>
		public AllianceInfoController FindAllianceInfo()
		{
			return FindFirstObj<AllianceInfoController>();
		}

        /// <summary>
        /// Counts members at the OFFICER default level and publishes the count. Example: three
        /// members ranked leader, officer and officer give mOfficeCount = 2.
        /// </summary>
        public void UpdateRanks()
        {
            mOfficeCount = 0;
            var members = FindAllObjectsOf<AllianceMemberController>();
            foreach (var member in members) {
                if (member.Rank == AllianceRankController.DefaultLevels.OFFICER)
                    mOfficeCount++;
            }

            UpdateOfficersContext();
        }

        public void UpdateOfficersContext()
        {
            var alliance = FindAllianceInfo();
            if (alliance != null) {
                alliance.CurrentContext["officers"] = mOfficeCount;
            }
        }

        /// <summary>
        /// Updates the running top player without touching the context; UpdateTopPlayerContext
        /// publishes it. Because the test is &lt;=, a tie goes to the later member: 10 medals and
        /// then another 10 moves the link to the second member.
        /// </summary>
        public void UpdateTopPlayer(AllianceMemberController member)
        {
            if (mMostMedals <= member.Medals) {
                mMostMedals = member.Medals;
                mBestPlayerLink = member.FullContextStr;
            }
        }

        public void UpdateTopPlayerContext()
        {
            var alliance = FindAllianceInfo();
            if (alliance != null) {
                // The value is the member's context path with a ">/" prefix, the same link form
                // ResponseOnInstanceCreated uses for the "type" and "info" entries.
                alliance.CurrentContext.ClearData("topPlayer");
                alliance.CurrentContext["topPlayer"] =
                    StringUtil.EmptyStringBuilder.Append(">/")
                        .Append(mBestPlayerLink)
                        .ToString();
            }
        }

        /// <summary>
        /// Full rescan, used after a member is removed: the maximum is reset to 0 and every current
        /// member is offered again, so any member, even one with 0 medals, can win.
        /// </summary>
        public void RecalculateTopPlayer()
        {
            mMostMedals = 0;
            var members = FindAllObjectsOf<AllianceMemberController>();
            foreach (var member in members) {
                UpdateTopPlayer(member);
            }

            UpdateTopPlayerContext();
        }

        /// <summary>
        /// Publishes the integer mean of member levels. Example: levels 10, 11 and 13 give 34 / 3 =
        /// 11. With no members nothing is written, which also avoids a division by zero.
        /// </summary>
        public void UpdateAverageLevelContext()
        {
            int numMembers = 0;
            int totalLevel = 0;
            var members = FindAllObjectsOf<AllianceMemberController>();
            foreach (var member in members) {
                numMembers++;
                totalLevel += member.Level;
            }

            var info = FindAllianceInfo();
            if (info != null && numMembers != 0) {
                info.CurrentContext.ClearData("averageLevel");
                info.CurrentContext["averageLevel"] =
                    StringUtil.EmptyStringBuilder.Append(totalLevel / numMembers)
                        .ToString();
            }
        }

        /// <summary>
        /// <see cref="Lib.Engine.GameData.Context.SetPropertyHandler"/>
        /// </summary>
        public void OnAlliancePropertySet (string id, string name, object value, bool isInstanceProperty)
        {
            // Only instance properties are forwarded; anything else is ignored.
            if (!isInstanceProperty)
                return;

            // The property goes to the object with that id, if one exists, so the object can react
            // to its own data changing.
            var alliance = FindObj<AllianceObjectController>(id);

            if (alliance != null)
                alliance.OnAlliancePropertySet(name, value);
        }

        /// <summary>
        /// cmd holds the command name and, at most, one remainder string. With a remainder, it
        /// splits into at most num parts and succeeds only on exactly num, so the last part keeps
        /// any further separators. Example: "results_name q:12:0:a:b" with num 4 gives ["q", "12",
        /// "0", "a:b"]. Without a remainder, it succeeds only when num is 0.
        /// </summary>
        private bool SplitCommandParams(string[] cmd,  int num, char[] split, out string[] parameters)
        {
            // Split command parameters.
            if (cmd.Length == 2) {
                parameters = cmd[1].Split(split, num);
                return parameters.Length == num;
            }

            // No parameters.
            parameters = null;
            return num == 0;
        }

        /// <summary>
        /// Dispatch global messages to the Alliance Controller.
        /// </summary>
        /// <param name='command'>The message received.</param>
        public bool DispatchAlliance(string command)
        {
            // Splits only at the first space, so payloads keep their inner spaces for the
            // per-command parsing below.
            string[] cmd = command.Split(SPLIT_CHARACTER_SPACE, 2);
            string[] tokens = null;
            // Returns true when a known command parsed, and false for unknown names or the wrong
            // parameter count, which tells the caller the command was not consumed.
            switch (cmd[0]) {

            // Alliance related data.
            case "msg":
                // tokens[0] is the alliance id and tokens[1] the batch. A batch for another
                // alliance is cached, since it can arrive before OnAllianceSet makes that alliance
                // current.
                if (SplitCommandParams(cmd, 2, SPLIT_CHARACTER_SPACE, out tokens)) {
                    if (tokens[0] == mAllianceId) {
                        ProcessMessages(tokens[1]);
                    } else {
                        mCachedMessages.Add(new KeyValuePair<string, string>(tokens[0], tokens[1]));
                    }
                    return true;
                }
                break;
                
            case "name_ok":
                // A first parameter of "0" reports the name as unavailable; any other value
                // reports it as accepted, with tokens[1] passed along.
                if (SplitCommandParams(cmd, 2, SPLIT_CHARACTER_SPACE, out tokens)) {
                    if (OnNameChecked != null)
                        OnNameChecked(tokens[0] != "0", tokens[1]);
                    return true;
                }
                break;

            case "tag_ok":
                if (SplitCommandParams(cmd, 2, SPLIT_CHARACTER_SPACE, out tokens)) {
                    if (OnTagChecked != null)
                        OnTagChecked(tokens[0] != "0", tokens[1]);
                    return true;
                }
                break;
                
            case "results_name":
                // The reply must have exactly four colon fields; fields 1 and 2 must parse as
                // integers. If parsing fails the reply is dropped, but it still counts as handled.
                if (SplitCommandParams(cmd, 4, SPLIT_CHARACTER_COLON, out tokens)) {
                    int numAlliances = 0;
                    int page = 0;
                    if(int.TryParse(tokens[1], out numAlliances) && int.TryParse(tokens[2], out page)) {
                        (AllianceSearchRequestManager.Inst).ResponseOnSearchData(tokens[0], numAlliances, page, tokens[3]);
                    }
                    return true;
                }
                break;

            case "results_tag":
                if (SplitCommandParams(cmd, 4, SPLIT_CHARACTER_COLON, out tokens)) {
                    int numAlliances = 0;
                    int page = 0;
                    if(int.TryParse(tokens[1], out numAlliances) && int.TryParse(tokens[2], out page)) {
                        (AllianceSearchRequestManager.Inst).ResponseOnSearchData(tokens[0], numAlliances, page, tokens[3]);
                    }
                    return true;
                }
                break;

            case "results_loc":
                if (SplitCommandParams(cmd, 4, SPLIT_CHARACTER_COLON, out tokens)) {
                    int numAlliances = 0;
                    int page = 0;
                    if(int.TryParse(tokens[1], out numAlliances) && int.TryParse(tokens[2], out page)) {
                        (AllianceSearchRequestManager.Inst).ResponseOnSearchData(tokens[0], numAlliances, page, tokens[3]);
                    }
                    return true;
                }
                break;

            case "results_lead":
                // Three colon fields: a key, an integer start rank, and the rest of the payload,
                // which keeps any further colons.
                if (SplitCommandParams(cmd, 3, SPLIT_CHARACTER_COLON, out tokens)) {
                    int startRank = 0;
                    if(int.TryParse(tokens[1], out startRank)) {
                        (LeaderboardRequestManager.Inst).ResponseOnAllianceLeaderboardData(tokens[0], startRank, tokens[2]);
                    }
                    return true;
                }
                break;

            case "full":
                if (SplitCommandParams(cmd, 2, SPLIT_CHARACTER_SPACE, out tokens)) {
                    // After the alliance id, the payload must split on '|' into exactly 7 fields,
                    // the last one keeping any further pipes. Field 2 becomes a bool ("0" means
                    // false), and fields 3 to 5 must parse as integers. If a parse fails or there
                    // is no listener, nothing is raised, but the command still counts as handled.
                    string[] subtokens = tokens[1].Split(SPLIT_CHARACTER_PIPE, 7);
                    const int fullSubtokenLen = 7;
                    // A wrong field count falls through to break, so the command is reported as
                    // not handled.
                    if (subtokens.Length == fullSubtokenLen) {
                        int creationTime = 0;
                        int numMembers = 0;
                        int level = 0;
                        if (OnFullAllianceInfo != null && int.TryParse(subtokens[3], out creationTime) && int.TryParse(subtokens[4], out numMembers)
                            && int.TryParse(subtokens[5], out level)) {
                            OnFullAllianceInfo(tokens[0], new AllianceInfoFull(
                                subtokens[0], subtokens[1], subtokens[2] != "0", creationTime,
                                numMembers, level, subtokens[6]));
                        }

                        return true;
                    }
                }
                break;
            case "extra":
                // The whole payload after the alliance id goes to the AllianceInfoExtra
                // constructor unparsed.
                if (SplitCommandParams(cmd, 2, SPLIT_CHARACTER_SPACE, out tokens)) {
                    if (OnExtraAllianceInfo != null)
                        OnExtraAllianceInfo(tokens[0], new AllianceInfoExtra(tokens[1]));
                    return true;
                }
                break;

            case "basic":
                if (SplitCommandParams(cmd, 2, SPLIT_CHARACTER_SPACE, out tokens)) {
                    // Same layout as "full" but with 6 fields and no trailing free-text field.
                    string[] subtokens = tokens[1].Split(SPLIT_CHARACTER_PIPE, 6);
                    const int basicSubtokenLen = 6;
                    if (subtokens.Length == basicSubtokenLen) {
                        int creationTime = 0;
                        int numMembers = 0;
                        int level = 0;
                        if (OnBasicAllianceInfo != null && int.TryParse(subtokens[3], out creationTime) && int.TryParse(subtokens[4], out numMembers)
                            && int.TryParse(subtokens[5], out level)) {
                            OnBasicAllianceInfo(tokens[0], new AllianceInfoBasic(
                                subtokens[0], subtokens[1], subtokens[2] != "0", creationTime,
                                    numMembers, level));
                        }

                        return true;
                    }
                }
                break;

            case "none":
                // With num 1, Split returns the whole remainder as a single element, so tokens[0]
                // is everything after "none ", spaces included.
                if (SplitCommandParams(cmd, 1, SPLIT_CHARACTER_SPACE, out tokens)) {
                    if (OnAllianceDoesNotExist != null)
                        OnAllianceDoesNotExist(tokens[0]);
                    return true;
                }
                break;

            default:
                break;
            }

            return false;
        }

        /// <summary>
        /// Processes a single message sent from the backend.
        /// </summary>
        /// <param name="tokens">Tokens contained in the message.</param>
        public bool ProcessMessage(string[] tokens)
        {
            // tokens[0] selects the message type, and the rest are comma fields from
            // ProcessMessages. Every path returns true, unknown types included.
            switch (tokens[0]) {
            
            // Create object of a known type.
            case "t":
                // "t" and "n" both create an instance; they differ only in the boolean passed to
                // ResponseOnInstanceCreated.
                ResponseOnInstanceCreated(tokens, false);
                break;
                
            // Create object of a new type.
            case "n":
                ResponseOnInstanceCreated(tokens, true);
                break;
                
            // Property of an object changed.
            case "i":
                // The value is parsed with int.Parse, so a non-integer field throws instead of
                // being skipped.
                ResponseOnSetInstanceProperty(tokens[1], tokens[2], int.Parse(tokens[3]));
                break;
                
            // Property of an object changed.
            case "s":
                ResponseOnSetInstanceProperty(tokens[1], tokens[2], tokens[3]);
                break;
                
            // Encoded string property.
            case "s64":
                // The raw field goes through Lib.Engine.Utils.Encode.UTF8 before it is stored.
                ResponseOnSetInstanceProperty (tokens[1], tokens[2], Lib.Engine.Utils.Encode.UTF8(tokens[3]));
                break;

            // Property of an object changed.
            case "b":
                // Stored as the integer 0 for "0" and as 1 for any other text.
                ResponseOnSetInstanceProperty(tokens[1], tokens[2], (tokens[3] == "0" ? 0 : 1));
                break;

			// An event happened.
			case "v":
				DispatchEvent(tokens);
				break;

            // A persisted event: fields before the "|" marker are the persisted part (index 1
            // timestamp, index 2 show-in-feed flag, 3+ parameters), and fields from the marker on
            // are the event. Example: ["vp", "1000", "1", "Ann", "|", "5", "aj"] gives persist
            // ["vp", "1000", "1", "Ann"] and event ["v", "5", "aj"].
            case "vp":
                // If there is no marker, IndexOf returns -1 and Math.Max turns it into 0, so
                // persistTokens is empty and the whole array becomes the event.
                int pos = Math.Max(0, System.Array.IndexOf(tokens, "|"));

                string[] persistTokens = new string[pos];
                Array.Copy(tokens, persistTokens, persistTokens.Length);

                string[] eventTokens = new string[tokens.Length - pos];
                Array.Copy(tokens, pos, eventTokens, 0, eventTokens.Length);

                // The marker slot is overwritten so that the event array has the "v" layout
                // DispatchEvent expects.
                eventTokens[0] = "v";
                
                // The feed is always built first, but the event is dispatched only after "vx", so
                // replayed history does not run live handlers such as member deletion.
                AddEventFeedAndNotifications(persistTokens, eventTokens);
                
                if (mInitialFeedEventsReceived) {
                    if (DispatchEvent(eventTokens))
                        return true;
                } else
                    return true;
                  
                break;
            // End of feed events.
            case "vx":
                // Marks the end of the replayed history; after this, "vp" events are also
                // dispatched and member notifications are allowed.
                mInitialFeedEventsReceived = true;
                return true;
            
            // Object deleted.
            case "d":
                ResponseOnInstanceDeleted(tokens);
                break;

            case "hs":
                ResponseOnFullDataSent();
                break;

            default:
                break;
            }

            return true;
        }

        /// <summary>
        /// Turns one persisted event into a feed entry and, possibly, a notification. Both managers
        /// must exist, or the event is dropped with a warning. The feed uses the event's own
        /// timestamp, so replayed history and live events sort alike.
        /// </summary>
        public void AddEventFeedAndNotifications(string[] persistTokens, string[] eventTokens)
        {
            var notificationManager = RootView.Inst.NotificationManager;
            if (notificationManager == null) {
                AllianceController.log.Warn(" --------------------- Notification Manager NOT ready for alliance ---------------------");
                return;
            }

            if (mFeedManager == null) {
                AllianceController.log.Warn(" --------------------- Alliance Feed Manager NOT ready ---------------------");
                return;
            }

            string eventType = eventTokens[1];
            // The same timestamp is read twice: as a float for notifications and as a long for the
            // feed and for comparisons.
            float eventTime = RootView.ServerTimeStampToFloat(persistTokens[1]);
            long eventTime2 = long.Parse(persistTokens[1]);

            AllianceMemberController userMember = FindUserMember();

            // Despite its name, notifyMe == true suppresses notifications: every case below checks
            // !notifyMe. Notifications fire only when the user's member object exists and the
            // event is newer than its LastFeedReadTime. Example: read time 500 and event 600 give
            // a notification; event 500 does not.
            bool notifyMe = userMember == null || eventTime2 <= userMember.LastFeedReadTime;

            bool showInFeed = (persistTokens[2] != "0");

            if (eventTime2 < mEarliestReceivedEvent)
                mEarliestReceivedEvent = eventTime2;

            // The kind sits at eventTokens[2]; kinds without a case add neither feed nor
            // notification.
            switch (eventTokens[2]) {

                // New alliance created.
                case "acr": 
                    if (showInFeed) {
                        // The feedBuilder context is shared by all cases, so each case clears the
                        // keys it fills before filling them, and the templates then read those
                        // keys through Process.
                        Context c = Context.Root.Get("dialog.allianceController.feedBuilder");
                        c.ClearData("name");
                        c.ClearData("allianceTag");
                        c.ClearData("allianceName");
                        c["name"] = Lib.Core.Utils.StringUtil.FormatPlayerName(persistTokens[3], string.Empty);
                        c["allianceTag"] = Lib.Core.Utils.StringUtil.FormatPlayerName(persistTokens[4], string.Empty);
                        c["allianceName"] = Lib.Core.Utils.StringUtil.FormatPlayerName(persistTokens[5], string.Empty);

                        // Creation only adds a feed line and never a notification.
                        mFeedManager.AddFeedData("Alliance", c.Process("[/s.feed_alliance_AllianceCreated]"), eventTime2, null);
                    }
                    break;

                // Player joined the alliance.
                case "aj":
                {
                    Context c = Context.Root.Get("dialog.allianceController.feedBuilder");
                    c.ClearData("name");
                    c["name"] = Lib.Core.Utils.StringUtil.FormatPlayerName(persistTokens[3], string.Empty);

                    if (showInFeed) {
                        mFeedManager.AddFeedData("Alliance", c.Process("[/s.feed_alliance_OtherJoined]"), eventTime2, null);
                    }

                    // Joins, kicks and leaves notify only after the initial history has ended.
                    // Name, tag and privacy changes below need only the read-time test, so they
                    // can notify during replay.
                    if (mInitialFeedEventsReceived && !notifyMe) {
                        notificationManager.AddNotification("Alliance", "allinewmember",
                            c.Process("[/s.notification_alliance_NewMember_upper]"),
                            c.Process("[/s.notification_alliance_OtherPlayerName_lower]"),
                            true, true, true, false, eventTime, "Base,Planet,Sector", 20, Call.Make(OnAllianceNotificationClick, "roster"));
                    }
    
                    break;
                }

                // Player was kicked out of the alliance.
                case "aki":
                {
                    Context c = Context.Root.Get("dialog.allianceController.feedBuilder");
                    c.ClearData("name");
                    c["name"] = Lib.Core.Utils.StringUtil.FormatPlayerName(persistTokens[3], string.Empty);
                    
                    if (showInFeed) {
                        mFeedManager.AddFeedData("Alliance", c.Process("[/s.feed_alliance_OtherKicked]"), eventTime2, null);
                    }

                    if (mInitialFeedEventsReceived && !notifyMe) {
                        notificationManager.AddNotification("Alliance", "allimemberkick",
                            c.Process("[/s.notification_alliance_MemberKicked_upper]"),
                            c.Process("[/s.notification_alliance_OtherPlayerName_lower]"),
                            true, true, true, false, eventTime, "Base,Planet,Sector", 20 );
                    }

                    break;
                }

                // Player left the alliance.
                case "alf":
                {
                    Context c = Context.Root.Get("dialog.allianceController.feedBuilder");
                    c.ClearData("name");
                    c["name"] = Lib.Core.Utils.StringUtil.FormatPlayerName(persistTokens[3], string.Empty);
                    
                    if (showInFeed) {
                        mFeedManager.AddFeedData("Alliance", c.Process("[/s.feed_alliance_OtherLeft]"), eventTime2, null);
                    }

                    if (mInitialFeedEventsReceived && !notifyMe) {
                        notificationManager.AddNotification("Alliance", "allimemberleft",
                            c.Process("[/s.notification_alliance_MemberLeft_upper]"),
                            c.Process("[/s.notification_alliance_OtherPlayerName_lower]"),
                            true, true, true, false, eventTime, "Base,Planet,Sector", 20 );
                    }
                    break;
                }

                // Name or tag change.
                case "ant":
                {
                    Context c = Context.Root.Get("dialog.allianceController.feedBuilder");
                    c.ClearData("name");
                    c.ClearData("tag");
                    c["tag"] = persistTokens[3];
                    c["name"] = persistTokens[4];

                    if (showInFeed) {
                        mFeedManager.AddFeedData("Alliance", c.Process("[/s.feed_alliance_AllianceNameChange]"), eventTime2, null);
                    }

                    if (!notifyMe) {
                        notificationManager.AddNotification("Alliance", "allinamechange",
                            c.Process("[/s.notification_alliance_NameChange_upper]"),
                            c.Process("[/s.notification_alliance_NameChange_lower]"),
                            true, true, true, false, eventTime, "Base,Planet,Sector", 10, Call.Make(OnAllianceNotificationClick, "overview"));
                    }

                    break;
                }

                // Privacy changed.
                case "ap":
                {
                    Context c = Context.Root.Get("dialog.allianceController.feedBuilder");
                    c.ClearData("privacy");
                    // "1" selects the public wording, any other value the private one; the text is
                    // resolved before it is stored.
                    c["privacy"] = Context.Root.Process(persistTokens[3] == "1" ? "[/s.feed_alliance_Public]" : "[/s.feed_alliance_Private]");
                    
                    if (showInFeed) {
                        mFeedManager.AddFeedData("Alliance", c.Process("[/s.feed_alliance_Privacy]"), eventTime2, null);
                    }

                    if (!notifyMe) {
                        notificationManager.AddNotification("Alliance", "alliprivchange",
                            c.Process("[/s.notification_alliance_PrivacyChange_upper]"),
                            c.Process("[/s.notification_alliance_PrivacyChange_lower]:"),
                            true, true, true, false, eventTime, "Base,Planet,Sector", 10, Call.Make(OnAllianceNotificationClick, "overview"));
                    }

                    break;
                }

                // Rank changed.
                case "ar":
                {
                    Context c = Context.Root.Get("dialog.allianceController.feedBuilder");
                    c.ClearData("rank");
                    c.ClearData("promotion");
                    c["rank"] = Context.Root.Process(persistTokens[3]);
                    c["name"] = Lib.Core.Utils.StringUtil.FormatPlayerName(persistTokens[4], string.Empty);

                    // eventTokens[4] is the direction flag: anything but "0" counts as a
                    // promotion.
                    bool isPromotion = (eventTokens[4] != "0");
                    c["promotion"] = c.Process(isPromotion ? "[/s.feed_alliance_Promoted]" : "[/s.feed_alliance_Demoted]");
                    
                    if (showInFeed) {
                        mFeedManager.AddFeedData("Alliance", c.Process("[/s.feed_alliance_Promotion]"), eventTime2, null);
                    }

                    if (!notifyMe) {
                        // eventTokens[1] is the member whose rank changed. If it is the user,
                        // there is a personal notification, but only after replay. Otherwise a
                        // notification appears only when the new rank at eventTokens[3] is the
                        // leader rank.
                        var member = FindObj(eventTokens[1]) as AllianceMemberController;

                        if (member != null && member.PlayerId == Config.Inst.USER_ID) {
                            if (mInitialFeedEventsReceived) {
                                notificationManager.AddNotification("Alliance", "allirankuser",
                                    c.Process("[/s.notification_alliance_PlayerPromoted_upper]"),
                                    c.Process("[/s.notification_alliance_PlayerRankChange_lower]"), 
                                    true, true, true, true, eventTime, "Base,Planet,Sector", 3, Call.Make(OnAllianceNotificationClick, "roster"));
                            }
                        } else {
                            var rank = FindObj(eventTokens[3]) as AllianceRankController;
                            if (rank != null && rank.IsLeader) {
                                notificationManager.AddNotification("Alliance", "allirankother",
                                    c.Process("[/s.notification_alliance_OtherPlayerRanked_upper]"),
                                    c.Process("[/s.notification_alliance_OtherPlayerName_lower]"),
                                    true, true, true, false, eventTime, "Base,Planet,Sector", 10, Call.Make(OnAllianceNotificationClick, "roster"));
                            }
                        }
                    }

                    break;
                }

                // Leader inactive vote ended.
                case "avs":
                {
                    Context c = Context.Root.Get("dialog.allianceController.feedBuilder");
                    c.ClearData("name");
                    c.ClearData("rank");
                    c["name"] = Lib.Core.Utils.StringUtil.FormatPlayerName(persistTokens[3], string.Empty);
                    c["rank"] = Context.Root.Process(persistTokens[4]);
                    
                    // The end of an inactive-leader vote only adds a feed line.
                    if (showInFeed) {
                        mFeedManager.AddFeedData("Alliance", c.Process("[/s.feed_alliance_InactiveVote]"), eventTime2, null);
                    }
                    break;
                }
            }

            StringBuilder sb = new StringBuilder("AllianceController.AddEventFeedAndNotifications(");
            sb.Append(eventType);
            for (int i = 1; i < persistTokens.Length; i++)
                sb.Append(",").Append(persistTokens[i].ToString());
            for (int i = 2; i < eventTokens.Length; i++)
                sb.Append(",").Append(eventTokens[i].ToString());
            sb.Append(")");
        }


        /// <summary>
        /// Processes messages sent from the backend.
        /// </summary>
        /// <param name="messagesStr">String containing messages separated with LF.</param>
        public bool ProcessMessages(string messagesStr)
        {
            // Each line is one message, and fields are comma-separated, so a field value cannot
            // contain a comma. An empty line gives a single empty field, which reaches
            // ProcessMessage's default branch and is ignored. Always returns true.
            string[] messages = messagesStr.Split(new char[]{'\n'});
            foreach (var msg in messages) {
                string[] fields = msg.Split(new char[]{','});
                ProcessMessage(fields);
            }

            return true;
        }

        public bool FullDataRecieved {
            get { return mFullData; }
        }

        /// <summary>
        /// Handles "hs". The flag is set first, so OnLeaderInactive calls made later can show their
        /// notification. Contexts are refreshed before the UI event, so listeners read the finished
        /// statistics; member UI contexts are rebuilt last.
        /// </summary>
        private void ResponseOnFullDataSent()
        {
            mFullData = true;

            RefreshAllianceInfoContext();

            if (OnAllianceUIRefresh != null)
                OnAllianceUIRefresh(true, "overview");

            ShowConnectedNotifications();

            RefreshMembersUIContext();
        }

        /// <summary>
        /// Recalculates the alliance members ui.
        /// This is necessary when the current player rank changes so his/hers permissions can be recalculated.
        /// </summary>
        public void RefreshMembersUIContext()
        {
            // Update existing alliance members UI contexts.
            IEnumerable<AllianceMemberController> allianceMembers = FindAllObjectsOf<AllianceMemberController>();
            // Each member rebuilds its own UI context, which picks up the user's current rank
            // permissions.
            foreach (AllianceMemberController member in allianceMembers)
                member.createUIContext();
        }

        /// <summary>
        /// Linear scan matching Config.Inst.USER_ID; returns null while the user's member object
        /// has not been created, for example during early history.
        /// </summary>
        public AllianceMemberController FindUserMember()
        {
            IEnumerable<AllianceMemberController> allianceMembers = FindAllObjectsOf<AllianceMemberController>();
            foreach (AllianceMemberController member in allianceMembers) {
                if (member.PlayerId == Config.Inst.USER_ID) {
                    return member;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first member reporting IsLeader, or null if none does.
        /// </summary>
        private AllianceMemberController FindLeader()
        {
            IEnumerable<AllianceMemberController> allianceMembers = FindAllObjectsOf<AllianceMemberController>();

            foreach (var member in allianceMembers) {
                if (member.IsLeader)
                    return member;
            }

            return null;
        }

        /// <summary>
        /// Returns the first rank whose Level equals the given default level, or null when no rank
        /// object matches yet.
        /// </summary>
        public AllianceRankController FindDefaultRank(AllianceRankController.DefaultLevels level)
        {
            IEnumerable<AllianceRankController> allianceRanks = FindAllObjectsOf<AllianceRankController>();
            foreach (AllianceRankController rank in allianceRanks) {
                if (level == rank.Level)
                    return rank;
            }
            return null;
        }

        /// <summary>
        /// Linear equality search, which gives the same result as mInvitedPlayers.Contains.
        /// </summary>
        public bool HasUserInvitedPlayer(string playerId)
        {
            foreach (var player in mInvitedPlayers) {
                if (player == playerId)
                    return true;
            }

            return false;
        }

        public void OnPlayerInvited(string playerId)
        {
            mInvitedPlayers.Add(playerId);
        }

        public void RemoveFromInvited(string playerId)
        {
            mInvitedPlayers.Remove(playerId);
        }

        public bool HasUserRequestedInvite(string allianceId)
        {
            foreach (var invitedAllianceId in mRequestedAlliances) {
                if (invitedAllianceId == allianceId)
                    return true;
            }
            
            return false;
        }

        public void OnRequestedInvite(string allianceId)
        {
            mRequestedAlliances.Add(allianceId);
        }

        public void RemoveFromRequested(string allianceId)
        {
            mRequestedAlliances.Remove(allianceId);
        }

        /// <summary>
        /// Before the full data set arrives the notification is skipped; ResponseOnFullDataSent
        /// checks the leader once the data is complete.
        /// </summary>
        public void OnLeaderInactive(AllianceMemberController leader)
        {
            if (FullDataRecieved)
                ShowInactiveLeaderNotification(leader);
        }

        private void ShowInactiveLeaderNotification(AllianceMemberController leader)
        {
            // Only if I haven't voted for it yet.
            AllianceMemberController userMember = FindUserMember();
            if (userMember != null) {
                Context userMemberData = userMember.CurrentContext;
                int vote;
                // A stored vote of -1 is the "not voted" state. The user's member context must
                // exist and hold the key, and the leader's rank must have a "name" entry;
                // otherwise nothing is shown.
                if (userMemberData != null && userMemberData.TryGetValue("vote", out vote) && vote == -1) {
                    string name;
                    AllianceRankController rank = leader.FindRank();
                    if (rank != null && rank.CurrentContext.TryGetValue("name", out name)) {
                        Context c = Context.Root.Get("dialog.allianceController.feedBuilder");
                        c.ClearData("name");
                        // The rank name is processed against the user's member context before it
                        // goes into the template.
                        c["name"] = userMemberData.Process(name);
                        RootView.Inst.NotificationManager.AddNotification("Alliance", "allivote", c.Process("[/s.notification_alliance_InactiveLeaderVote_upper]"), c.Process("[/s.notification_alliance_InactiveLeaderVote_lower]"), true, false, true, true, UnityEngine.Time.time, "Base,Planet,Sector", 3, Call.Make(OnAllianceNotificationClick, "roster"));
                    }
                }
            }
        }

        /// <summary>
        /// Run once when the full data has arrived: an inactive leader triggers the vote prompt.
        /// </summary>
        private void ShowConnectedNotifications()
        {
            AllianceMemberController leader = FindLeader();
            if (leader != null && !leader.IsActiveMember) {
                ShowInactiveLeaderNotification(leader);
            }
        }

        /// <summary>
        /// Re-fetches the instances node and republishes officers, top player and average level on
        /// the info object's context.
        /// </summary>
        private void RefreshAllianceInfoContext()
        {
            mInstancesContext = Context.Root.Get(INSTANCE_CONTEXT_PATH);
            UpdateOfficersContext();
            UpdateTopPlayerContext();
            UpdateAverageLevelContext();
        }

        /// <summary>
        /// Walks the cache from the front: entries for other alliances before the first match are
        /// discarded; matching entries are processed in order; the scan stops at the first
        /// non-matching entry after a match and leaves it and the rest in the cache. Example: [B1,
        /// A1, A2, C1, A3] for A drops B1, processes A1 and A2, and keeps [C1, A3].
        /// </summary>
        private void ProcessCachedMessages(string allianceId)
        {
            bool foundFirstMessage = false;
            
            while (mCachedMessages.Count > 0) {
                KeyValuePair<string, string> firstMessage = mCachedMessages.First();
                if (firstMessage.Key == allianceId) {
                    foundFirstMessage = true;
                    ProcessMessages(firstMessage.Value);
                }
                else if (foundFirstMessage)
                    break;

                // Each entry is removed only after it has been processed or skipped, so the loop
                // always advances by one.
                mCachedMessages.RemoveAt(0);
            }
        }

        /// <summary>
        /// Dispatches an alliance event.
        /// </summary>
        /// <param name="tokens">Event tokens. 0 - "v": event, 1 - event path, 2 - event kind (e.g. "aj"), 3+ - parameters.</param>
        private bool DispatchEvent(string[] tokens)
        {
            // A missing notification manager only disables the notification branches; deletions
            // and rank events still run. Always returns true.
            var notificationManager = RootView.Inst.NotificationManager;

            switch (tokens[2]) {
                // Invited Request.
                case "ivr":
                    // An invite request: source, target and targetName come from the request
                    // object's context. The target is always removed from the pending invites, but
                    // a notification appears only when the user's rank holds the INVITE
                    // permission.
                    ObjectController member = FindObj(tokens[1]);
                    if (member != null) {
                        string source, target, targetName;
                        Context d = member.CurrentContext;
                        if (d.TryGetValue("source", out source) && d.TryGetValue("target", out target) && d.TryGetValue("targetName", out targetName)) {
                            RemoveFromInvited(target);
                            if (notificationManager != null) {
                                AllianceMemberController userMember = FindUserMember();
                                if (userMember != null) {
                                    AllianceRankController rank = userMember.FindRank();
                                    if (rank != null && rank.HasPermission(AllianceRankController.Permissions.INVITE)) {
                                        // When source equals target, the player asked for
                                        // themselves and gets "allireq"; otherwise another member
                                        // referred them and gets "alliref".
                                        if (source == target)
                                            notificationManager.AddNotification("Alliance", "allireq", Context.Root.Process("[/s.notification_alliance_PlayerInviteRequest_upper]"), Context.Root.Process(targetName), true, true, true, false, UnityEngine.Time.time, "Base,Planet,Sector", 10, Call.Make(OnAllianceNotificationClick, "requests"));
                                        else
                                            notificationManager.AddNotification("Alliance", "alliref", Context.Root.Process("[/s.notification_alliance_PlayerReferal_upper]"), Context.Root.Process(targetName), true, true, true, false, UnityEngine.Time.time, "Base,Planet,Sector", 10, Call.Make(OnAllianceNotificationClick, "requests"));
                                    }
                                }
                            }
                        }
                    }

                    break;
                // Promotion.
                case "pro": {  // targetObj : promotion
                        if (notificationManager != null) {
                            Context c = Context.Root.Get("dialog.allianceController.feedBuilder");
                            c.ClearData("rank");
                            c["promotion"] = c.Process("[/s.feed_alliance_Promoted]");

                            string name;
                            // tokens[3] names the object whose "name" entry is resolved into the
                            // rank text; without that entry no notification appears.
                            ObjectController memberObj = FindObj(tokens[3]);
                            if (memberObj != null && memberObj.CurrentContext.TryGetValue("name", out name)) {
                                c["rank"] = Context.Root.Process(name);
                                notificationManager.AddNotification("Alliance", "allipro",
                                    c.Process("[/s.notification_alliance_PlayerPromoted_upper]"),
                                    c.Process("[/s.notification_alliance_PlayerRankChange_lower]"), 
                                    true, true, true, true, UnityEngine.Time.time, "Base,Planet,Sector", 3, Call.Make(OnAllianceNotificationClick, "roster"), null);
                            }
                        }

                        break;
                }
                // Demotion.
                case "dmo": { // targetObj : demotion
                        if (notificationManager != null) {
                            Context c = Context.Root.Get("dialog.allianceController.feedBuilder");
                            c.ClearData("rank");
                            c["promotion"] = c.Process("[/s.feed_alliance_Demoted]");
                            
                            string name;
                            ObjectController memberObj = FindObj(tokens[3]);
                            if (memberObj != null && memberObj.CurrentContext.TryGetValue("name", out name)) {
                                c["rank"] = Context.Root.Process(name);
                                notificationManager.AddNotification("Alliance", "allidmo",
                                    c.Process("[/s.notification_alliance_PlayerPromoted_upper]"),
                                    c.Process("[/s.notification_alliance_PlayerRankChange_lower]"), 
                                    true, true, true, true, UnityEngine.Time.time, "Base,Planet,Sector", 3, Call.Make(OnAllianceNotificationClick, "roster"), null);
                            }
                        }

                        break;
                }

                // Member kicked.
                case "aki":
                    // Kicks and leaves remove the member object named at tokens[1], as a "d"
                    // message would.
                    ResponseOnInstanceDeleted(tokens);
                    break;

                // Member left.
                case "alf":
                    ResponseOnInstanceDeleted(tokens);
                    break;

                case "ar":
                    string otherId = tokens[1];
                    // Listeners get the member object only if tokens[1] resolves to an
                    // AllianceMemberController.
                    ObjectController otherMember = FindObj(otherId);

                    if (OnRankChanged != null && otherMember is AllianceMemberController)
                        OnRankChanged(otherMember as AllianceMemberController);
                    break;

                // Error: Notice edit failed
                case "not":
                    if (OnAllianceNoticeEditFailed != null)
                        OnAllianceNoticeEditFailed();
                    break;

                // Player has been accepted into an alliance
                case "aj":
                    ObjectController requestingMemberObj = FindObj(tokens[1]);
                    // An accepted join removes the new member's player id from the pending
                    // invites.
                    if (requestingMemberObj is AllianceMemberController) {
                        RemoveFromInvited((requestingMemberObj as AllianceMemberController).PlayerId);
                    }
                    break;
            }

            return true;

        }

        /// <summary>
        /// Called as a response when an instance is deleted.
        /// </summary>
        /// <param name="tokens">Tokens.</param>
        private void ResponseOnInstanceDeleted(string[] tokens)
        {
            // Builds "instances.alliance.<id>" for the deleted object. If the object exists,
            // OnMemberRemoved fires before Dispose, so listeners still see a live member; if it
            // does not, its context data is cleared directly.
            StringBuilder sb = StringUtil.EmptyStringBuilder;
            string objectId = tokens[1];

            // Clear information of deleted instance from the context.
            sb.Length = 0;
            string contextPath = sb.Append(INSTANCE_CONTEXT_PATH).Append('.').Append(objectId).ToString();
            
            // Dispose of associated object if any.
            ObjectController objToBeDeleted = FindObj(objectId);
            if (objToBeDeleted != null) {
                if (objToBeDeleted is AllianceMemberController && OnMemberRemoved != null) {
                    OnMemberRemoved(objToBeDeleted as AllianceMemberController);
                }
                objToBeDeleted.Dispose();
            }
            else {
                Context.Root.ClearData(contextPath);
            }

            // The top player is recomputed only when the deleted object was a member; `is` is
            // false for null, so a missing object skips this.
            if (objToBeDeleted is AllianceMemberController) {
                RecalculateTopPlayer();
            }
        }

        /// <summary>
        /// Called as a response when a property of an instance is set.
        /// </summary>
        /// <param name="id">ID of the instance in question.</param>
        /// <param name="name">Name of the property.</param>
        /// <param name="value">New value of the property.</param>
        private void ResponseOnSetInstanceProperty(string id, string name, object value)
        {
            // Ids beginning with a digit are instances, stored under
            // "instances.alliance.<id>.<name>"; others are type-level, stored under
            // "objects.<id>.<name>". Example: id "42", name "level" writes
            // "instances.alliance.42.level". The first character is read directly, so an empty id
            // throws.
            StringBuilder sb = StringUtil.SharedStringBuilder;
            sb.Length = 0;
            bool isInstance = (id[0] >= '0') && (id[0] <= '9');
            if (isInstance) {
                Context.Root[sb.Append(INSTANCE_CONTEXT_PATH).Append('.').Append(id).Append('.').Append(name).ToString()] = value;
            }
            else { // non-instance
                Context.Root[sb.Append("objects.").Append(id).Append('.').Append(name).ToString()] = value;
            }

            // True is passed from both branches, so the forward always goes ahead and FindObj
            // decides whether an object reacts.
            OnAlliancePropertySet(id, name, value, true);
        }

        /// <summary>
        /// Called as a response when an instance is created.
        /// </summary>
        /// <param name="tokens">Tokens.</param>
        /// <param name="placement">If set to <c>true</c> placement.</param>
        private void ResponseOnInstanceCreated(string[] tokens, bool placement, string kindOverride = null)
        {
	        // tokens[1] is the object id and tokens[2] its type. The kind used to pick the
	        // controller class comes from kindOverride, else from the type context's "tag" entry,
	        // else from the type name itself.
	        StringBuilder sb = StringUtil.EmptyStringBuilder;
            string objectId = tokens[1];
            string objectType = tokens[2];

            // Place information on instance in instance context.
            sb.Length = 0;
            string instanceContextPath = sb.Append(INSTANCE_CONTEXT_PATH).Append('.').Append(objectId).ToString();
            
            sb.Length = 0;
            string typeContextPath = sb.Append("objects.").Append(objectType).ToString();

            Context typeContext = Context.Root.Get(typeContextPath);
            // The type context at "objects.<type>" is checked with DebugUtils.Assert, because its
            // "tag" entry is read next.
            DebugUtils.Assert(typeContext != null, "Unable to find type context: ", typeContextPath);

            string kind = kindOverride != null ? kindOverride : typeContext["tag"] as string;
            if (kind == null)
                kind = objectType;

            AllianceObjectController allianceObj = null;

            // Create object: Will use the DefaultTypeControllerType since we don't know
            // the custom type of the object.
            var objectController = Create(objectId, kind);
            allianceObj = objectController as AllianceObjectController;
            DebugUtils.Assert(allianceObj != null, "Failed creating instance ", objectId, ", of kind \"", kind, "\". Type created: ",
                              objectController == null ? "null" : objectController.GetType().Name);

            // Set instance type link to the type context.
            Context.Root.Get(instanceContextPath)["type"] =
                    sb.Empty().Append(">/").Append(typeContextPath).ToString();

            // Init runs before the creation events below fire, so listeners get a set-up object
            // stamped with the current alliance id.
            allianceObj.Init(this, instanceContextPath);
            allianceObj.AllianceId = mAllianceId;

            // The alliance's own info object is also reachable as "instances.alliance.info", a
            // link to its instance path.
            if (allianceObj is AllianceInfoController) {
				// Place information about my alliance in the instance context.
				sb.Length = 0;
				string infoContext = sb.Append(INSTANCE_CONTEXT_PATH).Append('.').Append("info").ToString();
				Context.Root[infoContext] = sb.Empty().Append(">/").Append(instanceContextPath).ToString();
            }
            else if (allianceObj is AllianceRequestController) {
                if (OnRequestCreated != null)
                    OnRequestCreated(allianceObj as AllianceRequestController);
            }
            else if(allianceObj is AllianceMemberController) {
                if (OnMemberCreated != null)
                    OnMemberCreated(allianceObj as AllianceMemberController);
            }
        }

        /// <summary>
        /// Forwards the dialog tab name chosen by each notification ("roster", "requests" or
        /// "overview") to the root view.
        /// </summary>
        private void OnAllianceNotificationClick(string tab)
        {
            RootView.Inst.OnAllianceNotificationClick(tab);
        }
    }
}
