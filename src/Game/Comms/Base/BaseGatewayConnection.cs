#region Using Statements

using Lib.Core.Logging;
using Lib.Engine.ClientSettings;
using Lib.Engine.Comms;
using Lib.Engine.Script;

#endregion

namespace Game.Comms.Base
{
    /// <summary>
    /// Wrapper around <see cref="GameServiceProvider"/> to provide base functionality.
    /// </summary>
    public sealed class BaseGatewayConnection : GameGatewayConnection, IClientSettingsComms, IScriptComms {
        private static Logger log = Log.GetLoggerForClass (typeof (BaseGatewayConnection));

        IBaseMessenger mMsg;
        bool mConnected;

        public BaseGatewayConnection(GameServiceProvider gatewayComms, IBaseMessenger msg) : base (gatewayComms) {
            mMsg = msg;
            mGatewayProvider.OnBaseMessage += OnResponse;
        }

        /// <summary>
        /// Unsubscribes before clearing the provider, because the provider's event still holds a
        /// delegate to this instance until then. The null check makes a second Dispose a no-op for
        /// the unsubscribe step.
        /// </summary>
        public override void Dispose () {
            // needed since we are unsubscribing ourselves
            if (mGatewayProvider != null) {
                mGatewayProvider.OnBaseMessage -= OnResponse;
            }
            // Once this is null, every send below logs a warning and is dropped instead of
            // throwing.
            mGatewayProvider = null;
            mMsg = null;
            base.Dispose ();
        }

        /// <summary>
        /// True only after ConnectToBase has run and the base connection also reports connected.
        /// Nothing here sets the flag back to false, Dispose included.
        /// </summary>
        public override bool Connected {
            get { return base.Connected && mConnected; }
        }
        
        protected override void Dispatch (string msg, int mapId = -1)
        {
            // The mapId argument is not used; every message is handed to the base messenger.
            mMsg.DispatchBase (GetAsTokens (msg, true));
        }
        
        /// <summary>
        /// Single exit point for outgoing text. After disposal the message is lost, not queued, so
        /// callers get no sign of failure beyond the log warning.
        /// </summary>
        private void Out (string str) {
            if (mGatewayProvider == null) {
                log.Warn ("Comms have been disposed");
                return;
            }
            
            log.Info ("BaseGatewayConnection: ", str);
            mGatewayProvider.SendBaseMessage (str);
        }
        
        /// <summary>
        /// After disposal this returns RepeatingSendHandle.Empty, so callers always get a handle
        /// they can pass back to ClearRepeatingMessage.
        /// </summary>
        private RepeatingSendHandle OutRepeating (string str, float interval) {
            if (mGatewayProvider == null) {
                log.Warn ("Comms have been disposed");
                return RepeatingSendHandle.Empty;
            }
            
            log.Info ("BaseGatewayConnection(Repeating): ", str, "  Freq: ", interval);
            return mGatewayProvider.SendBaseMessageRepeating (str, interval);
        }
        
        /// <summary>
        /// Silently does nothing after disposal, since the provider that owned the repeat is gone.
        /// </summary>
        public void ClearRepeatingMessage(RepeatingSendHandle handle) {
            if (mGatewayProvider == null) {
                return;
            }
            
            mGatewayProvider.ClearRepeatingMessage(handle);
        }
        
        /// <summary>
        /// Object-targeted wire format is "c &lt;objectId&gt; &lt;cmd&gt;". For example, Move("42",
        /// 3, 5, 90) sends "c 42 m,3,5,90". Several commands share a sub-command letter (Cancel,
        /// CloseStore and RejectAllianceInvite all send "c"), so the object id is what tells them
        /// apart.
        /// </summary>
        private void Command (string objectId, string cmd) {
            Out ("c " + objectId + ' ' + cmd);
        }
        
        /// <summary>
        /// Sends a Ping message to the Base.
        /// </summary>
        public void Ping () {
            Out ("ping");
        }
        
        /// <summary>
        /// Repeatedly sends a Ping message with the interval specified, in seconds
        /// </summary>
        public RepeatingSendHandle PingRepeating (float interval) {
            return OutRepeating ("ping", interval);
        }
        
        /// <summary>
        /// Sends the connect message for the given player to the Base, once
        /// </summary>
        public void ConnectToBase (string playerId) {
            // The flag is set before sending, so a second call never resends. This holds even if
            // Out dropped the first message because the connection had been disposed.
            if (!mConnected) {
                mConnected = true;
                // Same "c " prefix as Command but with no sub-command, so only the player id
                // follows.
                Out ("c " + playerId);
            }
        }
        
        public void Disconnect () {
            // Disposal is final: after this, all sends are dropped and Connected keeps its last
            // flag value.
            Dispose ();
        }
        
        /// <summary>
        /// Sends the device type and platform for use in analytics
        /// </summary>
        /// <param name="platform"> The platform to be used on </param>
        /// <param name="deviceType"> The type of device being used on </param>
        public void SendDeviceType  (string platform, string deviceType) {
            Out ("dif " + platform + ' ' + deviceType);
        }
        
        /// <summary>
        /// Requests information about the Player's Surround object(s)
        /// </summary>
        public void GetBase () {
            Out ("pi");
        }
        
        /// <summary>
        /// Requests information about the contents of a light that a player has in their base
        /// </summary>
        public void GetBaseLight () {
            Out ("pil");
        }
        
        /// <summary>
        /// Requests information about the Player
        /// </summary>
        public void GetMeta () {
            Out ("pm");
        }
        
        /// <summary>
        /// Tells the Base to build a specific type of game object
        /// </summary>
        /// <param name="objectTypeId">Type Id of the game object</param>
        /// <param name="instant">Should the build be instant</param>
        public void Build (string objectTypeId, bool instant) {
            // Instant builds add a trailing " 1"; a normal build sends the type id alone. For
            // example, Build("7", true) sends "n 7 1".
            if (instant) {
                Out ("n " + objectTypeId + " 1");
            }
            else {
                Out ("n " + objectTypeId);
            }
        }
        
        /// <summary>
        /// Tells the Base to move a game object to a specific location.
        /// </summary>
        /// <param name="objectId">Id of the game object</param>
        /// <param name="x">X-coordinate to move to</param>
        /// <param name="y">Y-coordinate to move to</param>
        /// <param name="rot">Rotation of the object</param>
        public void Move (string objectId, int x, int y, int rot) {
            Command (objectId, "m," + x + ',' + y + ',' + rot);
        }
        
        /// <summary>
        /// Tells the Base to upgrade a game object
        /// </summary>
        /// <param name="objectId">Id of the game object</param>
        /// <param name="instant">Should the upgrade be instant</param>
        public void Upgrade (string objectId, bool instant) {
            // Unlike Accept, a non-instant upgrade omits the flag rather than sending ",0".
            Command (objectId, instant ? "u,1" : "u");
        }
        
        /// <summary>
        /// Tells the Base to recycle a Fleet or Finite object
        /// </summary>
        /// <param name="objectId">Id of the game object</param>
        public void Recycle (string objectId) {
            Command (objectId, "r");
        }
        
        public void RecycleRequest (string objectId) {
            Command (objectId, "rd");
        }
        
        public void CancelRequest (string objectId) {
            Command (objectId, "cr");
        }

        /// <summary>
        /// Informs the Base that an accelerated process has started
        /// </summary>
        /// <param name="objectId">Id of the game object</param>
        /// <param name="process">Name of the process</param>
        public void AccelProcess (string objectId, string process) {
            Command (objectId, "a," + process);
        }
        
        /// <summary>
        /// Informs the base that an accelerated process has been cancelled
        /// </summary>
        /// <param name="objectId">Id of the game object</param>
        /// <param name="process">Name of the process</param>
        public void CancelProcess (string objectId, string process) {
            Command (objectId, "c," + process);
        }
        
        public void Edit (string objectId) {
            Command (objectId, "e");
        }
        
        public void EditInst (string objectId, string editObjectId) {
            Command (objectId, "e," + editObjectId);
        }
        
        public void RefitInst (string objectId, string editObjectId) {
            Command (objectId, "f," + editObjectId);
        }
        
        public void RefitOverMassInst (string objectId, string editObjectId) {
            Command (objectId, "fm," + editObjectId);
        }
        
        public void ClaimMission (string objectId, string missionId, bool force) {
            // The force flag is encoded as "1" or "0". For example, ClaimMission("3", "m9", false)
            // sends "c 3 cl,m9,0".
            Command (objectId, "cl," + missionId + ',' + ((force) ? "1" : "0"));
        }
        
        public void ReadMission (string objectId, string missionId) {
            Command(objectId, "re," + missionId);
        }
        
        public void SeeCompletedMission (string objectId, string missionId) {
            Command(objectId, "se," + missionId);
        }
        
        public void Store () {
            Out ("s");
        }
        
        public void RepairAllStore () {
            Out ("rs");
        }
        
        public void CoinStore () {
            Out ("cs");
        }
        
        public void CloseStore (string objectId) {
            Command (objectId, "c");
        }
        
        public void Query (string objectId) {
            Command (objectId, "q");
        }
        
        public void Bank (string objectId) {
            Command (objectId, "b");
        }
        
        public void BankAll (string objectId) {
            Command (objectId, "ba");
        }
        
        public void Equip (string objectId, string slot, string toObjectId) {
            Command (objectId, "e," + slot + ',' + toObjectId);
        }
        
        public void FleetEquip (string objectId, string fleet, string slot, string toObjectId) {
            Command (objectId, "e," + fleet + ',' + slot + ',' + toObjectId);
        }
        
        public void BuildInst (string objectId, string buildObjectId) {
            Command (objectId, "b," + buildObjectId);
        }
        
        public void Property (string objectId, string key, string val) {
            // The space replacement covers the key, the value and the "v," prefix, but not
            // objectId. For example, Property("7", "my key", "a b") sends "c 7 v,my_key,a_b".
            Command (objectId, ("v," + key + ',' + val).Replace (' ', '_'));
        }
        
        public void BuildVia (string objectId, string objectTypeId, bool instant) {
            // The instant flag is appended only when true. For example, BuildVia("4", "t2", true)
            // sends "c 4 b,t2,1", while false sends "c 4 b,t2".
            Command (objectId, "b," + (instant ? (objectTypeId + ",1") : objectTypeId));
        }
        
        /// <summary>
        /// Launches all fleets in a bundle
        /// </summary>
        /// <param name="fleetId">Fleet bundle Id</param>
        public void LaunchAll (string fleetId) {
            // "la" launches the whole bundle; Launch and LaunchWithCommand use "lf".
            Out ("ry la," + fleetId);
        }
        
        public void Launch (string fleetId) {
            Out ("ry lf," + fleetId);
        }

        /// <summary>
        /// Tells the Base to launch all Fleets in a bundle, 
        /// with a specified default command
        /// </summary>
        /// <param name="fleetId">Bundle Id</param>
        /// <param name="command">Default command</param>
        public void LaunchWithCommand (string fleetId, string command) {
            Out ("ry lf," + fleetId + ',' + command);
        }
        
        public void Recall (string objectId) {
            Command (objectId, "rc");
        }
        
        public void Formation (string objectId, string formation) {
            Command (objectId, "fn," + formation);
        }
        
        public void Defend (string objectId, string fleetId) {
            Command (objectId, "d," + fleetId);
        }
        
        public void Repair (string objectId, string fleetId, int instant) {
            // instant is an int and is written as its decimal value, not mapped to 1/0.
            Command (objectId, "f," + fleetId + ',' + instant);
        }
        
        public void Cancel (string objectId) {
            Command (objectId, "c");
        }
        
        public void Accept (string objectId, bool instant) {
            // Always sends an explicit flag, "y,1" or "y,0".
            Command (objectId, instant ? "y,1" : "y,0");
        }
        
        public void PurchaseResources (string objectId) {
            Command (objectId, "pr");
        }

        public void PurchaseNewObjectResources(string objType) {
            Out("nr " + objType);
        }

        public void PurchaseResourcesForResearch (string objectId, string techId) {
            Command (objectId, "prr," + techId);
        }
        
        public void PurchaseRepairResources (string objectId, string fleetId) {
            Command (objectId, "prf," + fleetId);
        }
        
        public void PurchaseFromStore (string storeInstanceId, string purchaseId) {
            Command (storeInstanceId, "p," + purchaseId);
        }
        
        public void CompleteBlueprint (string bluType) {
            Out ("bp " + bluType);
        }
        
        public void RequestBattleLog () {
            Out ("bl");
        }
        
        public void RequestBattleLogDetails (string objectId) {
            Command (objectId, "g");
        }
        
        public void Refresh () {
            Out ("f");
        }
        
        public void UpdateCompleted (string objectId) {
            Command (objectId, "uc");
        }

        public void DebugCommand (string debugMsg) {
            // Sends the text unchanged, with no prefix or escaping.
            Out (debugMsg);
        }
        
        public void Bookmark (string name, int mapId, int x, int y, string clientPos) {
            // Spaces in the name become underscores, and commas in clientPos become underscores.
            // For example, Bookmark("My Spot", 3, 10, 20, "1.5,2.0") sends "bm My_Spot 3 10 20
            // 1.5_2.0 1". A null name or clientPos throws before anything is sent.
            Out ("bm " + name.Replace (' ', '_') + " " + mapId + " " + x + " " + y + ' ' + clientPos.Replace (',', '_') + " 1");
        }
        
        public void LocatePlayerBaseById (string playerId) {
            Out ("lb " + playerId);
        }
        
        public void ViewBase () {
            Out ("vb");
        }
        
        public void ResumeScript (string id, string responseId) {
            Command (id, "r," + responseId);
        }
        
        public void ReturnScriptVariable (string id, string responseId, string data) {
            Command (id, "ret," + responseId + ',' + data);
        }
       
        public void SendClientScriptVersion(string id, int version) {
            Command(id, "ver," + version);
        }

        public void CancelCoinPurchaseTransaction(int id) {
            Out("ct " + id);
        }
        
        public void ChangePlayerName (string newName) {
            // Spaces become underscores, so "Ann Lee" is sent as "cn Ann_Lee". A null name throws.
            Out ("cn " + newName.Replace (' ', '_'));
        }
        
        public void RepairAllBase () {
            Out ("ra");
        }
        
        public void SkipTutorial () {
            Out ("skp");
        }
        
        /// <summary>
        /// Informs the base that the Player wishes to request an Attack Report
        /// </summary>
        public void RequestAttackReport () {
            Out ("rbr");
        }
        
        public void ChangeClientSetting (string key, string value) {
            Out ("scs " + key + ',' + value);
        }

        public void MarkRead (string id, string objToMarkRead) {
            // Shares the "r," sub-command with ResumeScript; only the target id differs.
            Command (id, "r," + objToMarkRead);
        }

        public void MarkReadMinMax (string id, string objMinID, string objMaxID) {
            // The min and max ids are sent comma-separated after "r,". For example,
            // MarkReadMinMax("5", "10", "20") sends "c 5 r,10,20".
            Command (id, "r," + objMinID + "," + objMaxID);
        }

        public void QueryRelocate () {
            Out ("qr");
        }

        public void Relocate (string friendId, string planet) {
            Out ("rl " + friendId + ' ' + planet);
        }

        public void RelocateRandom () {
            // With no arguments the message is just "rl", unlike Relocate, which adds a friend and
            // a planet.
            Out ("rl");
        }

        public void PurchaseRelocate () {
            Out ("prl");
        }

        public void FilterFriendsPlanetsListForRelocation(string planetIdList) {
            Out("fpl " + planetIdList);
        }

        public void SendLeftBase()
        {
            Out("bcn");
        }
        
        /// <summary>
        /// Informs the base that the Player wishes to view their Recent Attackers
        /// </summary>
        public void RequestRecentAttackers () {
            Out ("ral");
        }
        
        /// <summary>
        /// Informs the Base that the Player wishes to view their recent post combat repair
        /// </summary>
        public void RequestPostCombatHealth() {
            Out("gmh");
        }
        
        /// <summary>
        /// Requests game feed events
        /// </summary>
        public void RequestFeedEvents() {
            Out ("rfe");
        }
        
        /// <summary>
        /// Confirms with the server that the client has received events
        /// </summary>
        public void ConfirmEventsReceived() {
            Out("cfe");
        }
        
        public void infoQuery(string plId, string info) {
            Out("iq " + plId + ' ' + info);
        }
        
        public void AcceptAllianceInvite (string inviteId) {
            Command (inviteId, "y");
        }
        
        public void RejectAllianceInvite (string inviteId) {
            Command (inviteId, "c");
        }
        
        public void AllianceInviteViewed (string inviteId) {
            Command (inviteId, "vw");
        }
        
        /// <summary>
        /// Sends a request to claim a prize
        /// </summary>
        /// <param name="id"> The prize user data </param>
        /// <param name="prizeId"> The prize id </param>
        public void ClaimEventPrize (string id, string prizeId) {
            Command (id, "cz," + prizeId);
        }
        
        /// <summary>
        /// Sends a request to convert event points
        /// </summary>
        /// <param name="id"> The prize user data </param>
        /// <param name="step"> The step in the conversion process </param>
        public void ConvertEventPoints (string id, int step = 0) {
            // A step of 0 is sent when none is given, as "c <id> cp,0".
            Command (id, "cp," + step);
        }

        /// <summary>
        /// Sends a chat message to the Base
        /// </summary>
        /// <param name="command"> The command and arguments</param>
        public void SendChatCommand(string command)
        {
            // The text is prefixed with "chat base ". The message is logged here and again inside
            // Out.
            string msg = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("chat base ").Append(command).ToString();
            log.Info ("Chat: out [", msg, "]");
            Out (msg);
        }

        /// <summary>
        /// Sends an alliance message to the Base
        /// </summary>
        /// <param name="command"> The command and arguments</param>
        public void SendAllianceCommand(string command)
        {
            // The text is prefixed with "alli base "; it is logged twice, as for chat.
            string msg = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("alli base ").Append(command).ToString();
            log.Info ("Alliance: out [", msg, "]");
            Out (msg);
        }
        
        //
        // BL Trigger command
        //

        public void Trigger(string id, string code) {
            Command (id, "t," + code);
        }
        
        //
        // Additional commands
        // 

        /// <summary>
        /// Sends the current platform to the Base
        /// </summary>
        /// <param name="id"> base id </param>
        /// <param name="platform"> current platform </param>
        public void RequestPlatform (string id, string platform) {
            Command (id, "rp," + platform);
        }
        
    }
}
