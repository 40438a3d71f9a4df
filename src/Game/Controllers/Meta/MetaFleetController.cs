/*
 * Client-side model of one fleet on the meta map, driven by server messages that Dispatch splits
 * into tokens and routes to a Response handler by the first token. Each handler updates fields and
 * a shared context data tree that other code reads by key, then raises an event. Movement, battle
 * join, warp, warp cooldown and the aggregate timer each run as a ProgressProcess on the
 * Scheduler, kept in a field and reset when one already exists. OnUpdate reads the move process's
 * progress each frame to place and turn the fleet. Init must run before any message so every
 * context key has a default, and Dispose unregisters the processes.
 */
using System;
using System.Globalization;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Game.Utils;
using UnityEngine;
using Game.Controllers.Managers;
using Game.Entity;

namespace Game.Controllers.Meta
{
    public class MetaFleetController : MetaObjectController
    {
        /// <summary>
        /// Turn rate in degrees per unit of dt passed to OnUpdate; at 240, a 90 degree turn with dt
        /// in seconds takes 0.375 s.
        /// </summary>
        public const float ROTATE_SPEED = 240f;
        /// <summary>
        /// Slow, unbounded spin that UpdateRotation applies instead of turning when PlayerId is "1"
        /// and Health is exactly 0.
        /// </summary>
        public const float DRIFT_ROTATE_SPEED = 5f;

        /// <summary>
        /// The warp-out handler subtracts this from the server duration (after dividing by 1000),
        /// so the warp process ends this much before that duration.
        /// </summary>
        public const float WARP_FADE_TIME = 0.5f;   // this is just to make aggregate time client side align better with the server's

        /// <summary>
        /// Values the "vsec" message can carry; ResponseOnVSECStatus stores the received int as it
        /// comes and never checks it against these.
        /// </summary>
        public const int VSEC_STATE_PASSIVE = 0;
        public const int VSEC_STATE_PATROL = 1;
        public const int VSEC_STATE_AGGRESSIVE = 2;

        /// <summary>
        /// Each event fires after its message has been written to fields and context, so handlers
        /// see the new state; this one fires on every var-attr message, even when cargo and
        /// capacity are unchanged.
        /// </summary>
        public event Action<int, int> OnCargoCapacityChanged;
        /// <summary>
        /// Receives the server's progress and duration unscaled, not the shortened time the warp
        /// process runs for.
        /// </summary>
        public event Action<float, float> OnWarpOut;
        public event Action OnIdle;
        /// <summary>
        /// Raised with the segment's start and end each time a move or intercept begins.
        /// </summary>
        public event Action<Vector2, Vector2> OnMove;
        public event Action OnTarget;
        public event Action<bool> OnSelect;
        public event Action OnFleetStatusUpdate;

        public event Action<string> OnGuardBase;

        /// <summary>
        /// Arguments are, in order, the escort index, state, isTarget flag and escort context
        /// string given to SetFleetEscortContext.
        /// </summary>
        public event Action<int, int, int, string> OnEscortStateChange;

        public event Action OnPlayFleetSelect;

        /// <summary>
        /// Receives the previous state (-1 before the first "vsec" message), the new state and the
        /// target id string.
        /// </summary>
        public event Action<int, int, string> OnAggressionStateChange;

        public event Action OnNameAttrSet;

        /// <summary>
        /// Tags returned by CalculateContextFleetType; the cached result becomes the context menu
        /// tag.
        /// </summary>
        public static string CONTEXT_PLANET_VEGA = "PlanetVega";
        public static string CONTEXT_SECTOR_VEGA = "SectorVega";
        public static string CONTEXT_PROSPECTOR_VEGA = "VegaProspector";
        public static string CONTEXT_ELITE_VEGA = "VegaElite";
        public static string CONTEXT_ELITE_PROSPECTOR_VEGA = "VegaProspectorElite";
        public static string CONTEXT_PLAYER_FLEET = "PlayerFleet";
        public static string CONTEXT_ENEMY_FLEET = "EnemyFleet";
        public static string CONTEXT_VSEC_FLEET = "VSECFleet";

        private int mFleetId;
        /// <summary>
        /// Holds the last target id even after ResetState clears mTarget.
        /// </summary>
        private string mTargetId = "1";
        private int mCapacity;
        private int mCargo;
        private int mPlayerLevel = 1;
        private string mPlayerName = string.Empty;
        private MetaObjectController mTarget;

        /// <summary>
        /// Cached by ResponseOnNameAttr; null until the first name message, so GetContextMenuTag
        /// returns null before it.
        /// </summary>
        private string mFleetType;
        /// <summary>
        /// Template key from the const-attr message, looked up under "objects." in the root context
        /// for the fleet's label and the fleetTemplate link.
        /// </summary>
        private string mFleetTemplate;

        /// <summary>
        /// The current move segment; GetCurrentPos interpolates from mStartPos to mEndPos by
        /// mProgress.
        /// </summary>
        protected Vector2 mStartPos;
        protected Vector2 mEndPos;
        protected float mProgress;
        /// <summary>
        /// Both may sit a full turn above or below 0..360 because SetTargetRotation offsets them by
        /// 360; only DisplayRotation is reduced modulo 360.
        /// </summary>
        protected float mTargetRotation;
        protected float mRotation;

        /// <summary>
        /// Each field holds at most one scheduled ProgressProcess and is null when none is running;
        /// completion callbacks null their field and Dispose unregisters whatever remains.
        /// </summary>
        private Process mMoveProcess = null;
        private Process mBattleProcess = null;
        private Process mWarpCooldownProcess = null;
        private Process mWarpProcess = null;

        /// <summary>
        /// Stays -1 until the first var-attr message with positive capacity, so that first report
        /// raises no cargo messages.
        /// </summary>
        private int mPrevCargo = -1;
        /// <summary>
        /// -1 until the first "vsec" message, while the context's aggressionState starts at 0.
        /// </summary>
        private int mAggressionState = -1;

        protected bool mIsSelected = false;

        /// <summary>
        /// Read from the owning controller rather than stored on the fleet.
        /// </summary>
        public override int MapId
        {
            get { return Controller.MapId; }
        }

        public int FleetId
        {
            get { return mFleetId; }
        }

        public int Capacity
        {
            get { return mCapacity; }
        }

        public int Cargo
        {
            get { return mCargo; }
        }

        public string TargetId
        {
            get { return mTargetId; }
        }

        public MetaObjectController Target
        {
            get { return mTarget; }
        }

        public Vector2 EndPos
        {
            get { return mEndPos; }
        }
        /// <summary>
        /// True while the move process exists; OnCompleteMove nulls it, but ActivityState can still
        /// be ACTIVITY_MOVE afterwards.
        /// </summary>
        public bool IsMoving
        {
            get { return mMoveProcess != null; }
        }

        public int AggressionState
        {
            get { return mAggressionState; }
        }
        public bool IsSelected
        {
            get { return mIsSelected; }

            // Raises OnSelect on every assignment, even when the value does not change.
            set
            {
                mIsSelected = value;
                if (null != OnSelect)
                {
                    OnSelect(mIsSelected);
                }
            }
        }

        public override int PlayerLevel
        {
            get { return mPlayerLevel; }
        }

        public override string PlayerName
        {
            get
            {
                return mPlayerName;
            }
        }
        
        /// <summary>
        /// Writes a default for each context key this class later reads or updates, so views and
        /// lookups find a value before any server message arrives.
        /// </summary>
        public override void Init(MetaController controller, string contextStr)
        {
            base.Init(controller, contextStr);

            var context = CurrentContext;
            context["playerbattle"] = 0;
            context["playerId"] = "1";
            context["isLocalPlayer"] = 0;
            context["level"] = 0;
            context["typeName"] = string.Empty;
            context["player"] = string.Empty;
            context["playerLevel"] = 1;
            context["guardBase"] = "0";
            context["homePlanet"] = string.Empty;
            context["homeSector"] = -1;
            context["isInHomeSector"] = 0;
            // Alliance defaults are the invalid id and tag from BaseAllianceController;
            // ResponseOnNameAttr shows a tag only when it differs from INVALID_ALLIANCE_TAG.
            context["allianceId"] = global::Game.Controllers.Base.BaseAllianceController.INVALID_ALLIANCE_ID;
            context["allianceTag"] = global::Game.Controllers.Base.BaseAllianceController.INVALID_ALLIANCE_TAG;
            var escortData = context.Get("escort");
            escortData["state"] = 0;
            escortData["isTarget"] = 0;
            escortData["state"] = -1;
            escortData["index"] = 0;

            context[ACTIVITY_BATTLE_STATE] = BATTLE_NONE;

            // This sub-context is the data object handed to the move and warp ProgressProcess
            // instances.
            var activityData = context.Get("activity");
            activityData["rem"] = 0f;
            activityData["cur"] = 0f;
            activityData["show"] = 0f;
            // Stays -1 until SetAggregateTime creates the timer process for a local fleet.
            context["timer.rem"] = -1f;

            context["name"] = string.Empty;

            var hp = context.Get("health");
            hp["cur"] = 1f;
            hp["max"] = 1f;

            // Given to the warp cooldown process; OnCompleteWarpCooldown writes rem back to 0 when
            // it finishes.
            var warpcooldownData = context.Get("warpcooldown");
            warpcooldownData["rem"] = 0f;
            warpcooldownData["elapsed"] = 1f;
            warpcooldownData["duration"] = 1f;

            var cargoData = context.Get("cargo");
            cargoData["cur"] = 0;
            cargoData["max"] = 0;
            cargoData["percent"] = 0;

            // The map entry stays hidden until ResponseOnConstAttr sets visible to 1 and fills in
            // the map id.
            var mapData = context.Get("map");
            mapData["visible"] = 0;
            mapData["isPlanet"] = 0;
            mapData["id"] = 0;

            CurrentContext["escort.index"] = 0;
            CurrentContext["escort.state"] = 0;
            CurrentContext["escort.isTarget"] = 0;
            // Removes any escort fleet link; SetFleetEscortContext sets a new one only when given
            // a non-empty context.
            CurrentContext.ClearData("escort.fleet");

            CurrentContext["aggressionState"] = 0;
            CurrentContext["aggressionTarget"] = "0";
        }

        public override void Dispose()
        {
            base.Dispose();

            this.SafeUnRegisterProcess(ref mMoveProcess);
            this.SafeUnRegisterProcess(ref mBattleProcess);
            this.SafeUnRegisterProcess(ref mWarpCooldownProcess);
            this.SafeUnRegisterProcess(ref mWarpProcess);
        }

        /// <summary>
        /// tokens[0] picks the handler and tokens[1] is not read by these cases; floats parse with
        /// the invariant culture so a decimal point works under any locale. A missing token throws
        /// IndexOutOfRangeException and a malformed number throws FormatException. Unknown codes go
        /// to the base class, and true means the message was handled.
        /// </summary>
        public override bool Dispatch(string[] tokens)
        {
            switch (tokens[0])
            {
                case "i":
                    ResponseOnFleetIdle(int.Parse(tokens[2]), int.Parse(tokens[3]), float.Parse(tokens[4], CultureInfo.InvariantCulture));
                    return true;
                case "p":
                    ResponseOnFleetMoved(int.Parse(tokens[2]), int.Parse(tokens[3]), float.Parse(tokens[4], CultureInfo.InvariantCulture));
                    return true;
                case "m":
                    ResponseOnInstanceMove(int.Parse(tokens[2]), int.Parse(tokens[3]), int.Parse(tokens[4]), int.Parse(tokens[5]),
                        float.Parse(tokens[6], CultureInfo.InvariantCulture), float.Parse(tokens[7], CultureInfo.InvariantCulture), float.Parse(tokens[8], CultureInfo.InvariantCulture));
                    return true;
                case "mi":
                    ResponseOnInstanceIntercept(tokens[2], int.Parse(tokens[3]), int.Parse(tokens[4]), int.Parse(tokens[5]), int.Parse(tokens[6]), int.Parse(tokens[7]),
                        float.Parse(tokens[8], CultureInfo.InvariantCulture), float.Parse(tokens[9], CultureInfo.InvariantCulture), float.Parse(tokens[10], CultureInfo.InvariantCulture));
                    return true;
                case "wo":
                    ResponseOnInstanceWarpOut(int.Parse(tokens[2]), float.Parse(tokens[3], CultureInfo.InvariantCulture), float.Parse(tokens[4], CultureInfo.InvariantCulture), float.Parse(tokens[5], CultureInfo.InvariantCulture), tokens[6]);
                    return true;

                case "ww":
                    // Only tokens[4] is read; tokens[2] and tokens[3] are ignored for this
                    // message.
                    ResponseOnInstanceWarpWait(float.Parse(tokens[4], CultureInfo.InvariantCulture));
                    return true;

                case "wc":
                    ResponseOnInstanceWarpCooldown(float.Parse(tokens[2], CultureInfo.InvariantCulture), float.Parse(tokens[3], CultureInfo.InvariantCulture));
                    return true;
                case "an":
                    // tokens[6] is split on ':' into alliance id and tag, so "12:ABC" gives id
                    // "12" and tag "ABC"; a value with no colon makes guildData[1] throw.
                    var guildData = tokens[6].Split(new char[] { ':' });
                    ResponseOnNameAttr(tokens[2], int.Parse(tokens[3]), tokens[4], int.Parse(tokens[5]), guildData[0], guildData[1]);
                    return true;

                case "gb":
                    ResponseOnInstanceGuardBase(tokens[2]);
                    return true;
                case "vsec":
                    ResponseOnVSECStatus(int.Parse(tokens[2]), tokens[3]);
                    return true;

                default:
                    return base.Dispatch(tokens);
            }
        }

        private void ResponseOnVSECStatus(int state, string target)
        {
            // The field and context are updated before the event, so handlers read the new state
            // while also receiving the old one.
            int oldState = mAggressionState;
            mAggressionState = state;
            CurrentContext["aggressionState"] = state;
            CurrentContext["aggressionTarget"] = target;
            if (null != OnAggressionStateChange)
            {
                OnAggressionStateChange(oldState, mAggressionState, target);
            }
        }

        protected override void ResponseOnInstanceIdle(int x, int y)
        {
            base.ResponseOnInstanceIdle(x, y);
            // ResetState sets the fleet idle, drops the target and cancels a pending battle join;
            // UpdateMove(0) then places Pos from the current segment without turning, since
            // UpdateRotation only steps when dt is above 0.
            ResetState();
            UpdateMove(0);
        }

        private void ResponseOnNameAttr(string fleetName, int fleetLevel, string playerName, int playerLevel, string allianceId, string allianceTag)
        {
            // Fields and alliance values are set first, because the label code below and
            // CalculateContextFleetType read Level and ownership.
            Level = fleetLevel;
            mPlayerLevel = playerLevel;
            mPlayerName = playerName;

            AllianceId = allianceId;
            AllianceTag = allianceTag;

            var context = CurrentContext;
            // For the local player's fleets under any language other than en_US, the name passes
            // through FleetManager.ProcessFleetName before it is stored.
            if (IsOwnedByLocalPlayer && Singleton<Config>.Inst.DEFAULT_LANGUAGE != "en_US")
            {
                fleetName = Singleton<FleetManager>.Inst.ProcessFleetName(fleetName);
            }
            context["name"] = fleetName;
            context["playerLevel"] = mPlayerLevel;
            context["isLocalPlayer"] = IsOwnedByLocalPlayer ? 1 : 0;
            context["allianceId"] = allianceId;
            context["allianceTag"] = allianceTag;

            if (IsOwnedByLocalPlayer)
            {
                var builder = StringUtil.EmptyStringBuilder;
                // Local fleets are labelled by fleet name and level, e.g. name "Alpha" at Level 12
                // gives "Alpha (12)".
                context["player"] = builder.Append(fleetName).Append(" (").Append(Level).Append(")").ToString();
            }
            else if (PlayerId == "1")
            {
                // When fleetName differs from BATTLE_NONE it is used as a key under "objects." to
                // find a type name for the label.
                if (fleetName != BATTLE_NONE)
                {
                    Context template = Context.Root.Exists("objects." + fleetName) as Context;
                    string typeName = string.Empty;
                    if (null != template)
                    {
                        // typeName stays empty when no template exists or it has no name, and the
                        // empty value still goes into the label.
                        template.TryGetValue("name", out typeName);
                        context["typeName"] = typeName;
                    }

                    // s0 and i0 are the inputs the meta_fleet_label template reads when Process
                    // builds the label on the next line.
                    Context.Scratch["s0"] = typeName;
                    Context.Scratch["i0"] = Level;
                    context["player"] = Context.Scratch.Process("[/s.meta_fleet_label]");
                }
                else
                {
                    // The name "VEGA" is swapped for RootView's VEGA_NAME before it is shown and
                    // stored as typeName.
                    if (playerName == "VEGA")
                    {
                        playerName = Singleton<RootView>.Inst.VEGA_NAME;
                    }

                    context["typeName"] = playerName;
                    Context.Scratch["s0"] = playerName;
                    Context.Scratch["i0"] = Level;
                    context["player"] = Context.Scratch.Process("[/s.meta_fleet_label]");
                }

                string alternateFleetName;
                // When the fleet template has a name under objects.<template>.name, it replaces
                // the whole label, level included.
                if (!string.IsNullOrEmpty(mFleetTemplate) && Context.Root.TryGetValue(StringUtil.EmptyStringBuilder.Append("objects.").Append(mFleetTemplate).Append(".name").ToString(), out alternateFleetName))
                {
                    context["player"] = alternateFleetName;
                }
            }
            else
            {
                var builder = StringUtil.EmptyStringBuilder;
                // The tag is added only when non-empty and not the invalid tag; tag "ABC", name
                // "Pilot" and level 20 give "&#91;ABC&#93; Pilot (20)", the entities being square
                // brackets.
                if (allianceTag.Length > 0 && allianceTag != global::Game.Controllers.Base.BaseAllianceController.INVALID_ALLIANCE_TAG)
                {
                  builder.Append("&#91;").Append(allianceTag).Append("&#93; ");
                }
                context["player"] = builder.Append(playerName).Append(" (").Append(Level).Append(")").ToString();
            }

            // Recomputed last, because the result depends on Level, ownership and the context's
            // type entry.
            mFleetType = CalculateContextFleetType();

            if (null != OnNameAttrSet)
            {
                OnNameAttrSet();
            }
        }

        /// <summary>
        /// Tokens used: 2 is the player id, 3 the fleet id as an int, 5 the home planet and 6 the
        /// fleet template; tokens[4] is not read here.
        /// </summary>
        protected override void ResponseOnConstAttr(string[] tokens)
        {
            base.ResponseOnConstAttr(tokens);
            PlayerId = tokens[2];
            mFleetId = int.Parse(tokens[3]);
            mFleetTemplate = tokens[6];

            var context = CurrentContext;
            var mapData = context.Get("map");
            mapData["visible"] = 1;
            // isPlanet is 1 when the controller's map is not a sector map;
            // GetCurrentContextMenuState reads it for local fleets.
            mapData["isPlanet"] = (!Controller.IsSectorMap) ? 1 : 0;
            mapData["id"] = Controller.MapId;

            int homeSector = -1;
            // If tokens[5] is not an integer, TryParse leaves homeSector at 0, not -1, and
            // isInHomeSector then compares the current sector with 0.
            if (int.TryParse(tokens[5], out homeSector))
            {
                homeSector = MetaUtils.GetSectorMap(homeSector);
            }

            context["homePlanet"] = tokens[5];
            context["homeSector"] = homeSector;
            context["isInHomeSector"] = (MetaUtils.GetSectorMap(Controller.MapId) == homeSector) ? 1 : 0;

            if (!string.IsNullOrEmpty(mFleetTemplate))
            {
              // Stored as a link string, e.g. template "T1" becomes ">/objects.T1"; the same ">/"
              // prefix is used for escort.fleet.
              context["fleetTemplate"] = StringUtil.EmptyStringBuilder.Append(">/objects.").Append(mFleetTemplate).ToString();
            }

            // Only fleets whose player id string equals the configured user id are announced to
            // FleetManager with their fleet id.
            if (PlayerId == Singleton<Config>.Inst.USER_ID)
            {
                Singleton<FleetManager>.Inst.OnMetaFleetCreated(this, mFleetId);
            }
        }

        protected override void ResponseOnVarAttr(string[] tokens)
        {
            base.ResponseOnVarAttr(tokens);

            // Token 2 is health, 3 cargo, 4 capacity and 5 score; the health max is fixed at 1, so
            // health is treated as a fraction.
            Health = float.Parse(tokens[2], CultureInfo.InvariantCulture);
            Score = int.Parse(tokens[5]);
            mCargo = int.Parse(tokens[3]);
            mCapacity = int.Parse(tokens[4]);

            if (null != OnCargoCapacityChanged)
            {
                OnCargoCapacityChanged(mCargo, mCapacity);
            }

            var context = CurrentContext;
            context[CONTEXT_LEADERBOARD_SCORE] = Score;
            var hp = context.Get("health");
            hp["cur"] = Health;
            hp["max"] = 1f;

            var cargoData = context.Get("cargo");
            // With zero or negative capacity the cargo values are zeroed and mPrevCargo is left
            // alone, which also avoids dividing by zero.
            if (mCapacity > 0)
            {
                cargoData["cur"] = mCargo;
                cargoData["max"] = mCapacity;
                // Integer division truncates: cargo 45 of 60 gives 4500 / 60 = 75, and cargo 59 of
                // 60 gives 98.
                int percent = 100 * mCargo / mCapacity;
                cargoData["percent"] = percent;

                // After the first report, CollectCargo goes out on every var-attr message for the
                // user's own fleet, not only when cargo changes; int.Parse throws if PlayerId is
                // not numeric.
                if (mPrevCargo != -1 && int.Parse(PlayerId) == Singleton<Config>.Inst.USER_ID_INT)
                    OnMessageForViewRecieved(MessageForView.CollectCargo, this);

                if (mPrevCargo != -1 && int.Parse(PlayerId) == Singleton<Config>.Inst.USER_ID_INT)
                {
                    // CargoFull needs an exact percent of 100 or 500, e.g. cargo 60 of capacity 60
                    // gives 100.
                    if (percent == 100 || percent == 500)
                    {
                        {
                            OnMessageForViewRecieved(MessageForView.CargoFull, this);
                        }
                    }
                }
                // Remembering the cargo marks later reports as updates for the checks above.
                mPrevCargo = mCargo;
            }
            else
            {
                cargoData["cur"] = 0;
                cargoData["max"] = 0;
                cargoData["percent"] = 0;
            }
        }

        protected override void ResponseOnBattle(string battleId, bool joinable)
        {
            base.ResponseOnBattle(battleId, joinable);
            // Entering a battle clears the aggregate timer; SetAggregateTime(0) stops it for local
            // fleets.
            SetAggregateTime(0);
        }

        protected override void ResponseOnBattleCreated(string battleId, string battleServerId, float rem, int isBasebattle)
        {
            base.ResponseOnBattleCreated(battleId, battleServerId, rem, isBasebattle);

            // Only the local player's fleets get a join countdown; an existing battle process is
            // reset rather than doubled, and with rem of 0 or less no process starts, so
            // OnCompleteJoin is not called from here.
            if (IsOwnedByLocalPlayer)
            {
                var data = CurrentContext.Get(ACTIVITY_BATTLE);
                data["rem"] = rem;

                if (rem > 0)
                {
                    if (mBattleProcess != null)
                    {
                        mBattleProcess.Reset(rem, 0f, true);
                    }
                    else
                    {
                        ProgressProcess proc = new ProgressProcess();
                        proc.Init(Call.Make(OnCompleteJoin), rem, 0f, data);
                        mBattleProcess = proc;
                        Singleton<Scheduler>.Inst.Register(mBattleProcess);
                    }
                }
            }
        }

        void OnCompleteJoin()
        {
            // Returns early after Dispose so a late callback does not touch the disposed fleet's
            // context.
            if (IsDisposed)
                return;

            mBattleProcess = null;
            // The battle is marked started only if the fleet is still in battle activity when the
            // countdown ends.
            if (ActivityState == ACTIVITY_BATTLE)
            {
                CurrentContext[ACTIVITY_BATTLE_STATE] = BATTLE_STARTED;
                FireBattleStateChangeEvent(BATTLE_STARTED);
            }
        }

        private void ResponseOnInstanceIntercept(string targetId, int valid, int startX, int startY,
            int endX, int endY, float progress, float totalTime, float aggregateTime)
        {
            // SetMove runs before SetTarget because it calls ResetState, which clears mTarget; the
            // reverse order would lose the new target. totalTime is scaled by 0.001, so 2500
            // becomes 2.5.
            SetMove(new Vector2(startX, startY), new Vector2(endX, endY), progress, totalTime * 0.001f);
            SetTarget(targetId, valid);
            SetAggregateTime(aggregateTime);
        }

        private void ResponseOnInstanceMove(int startX, int startY, int endX, int endY, float progress, float totalTime, float aggregateTime)
        {
            // Same as an intercept but with no target; the target is cleared by ResetState inside
            // SetMove.
            SetMove(new Vector2(startX, startY), new Vector2(endX, endY), progress, totalTime * 0.001F);
            SetAggregateTime(aggregateTime);
        }

        private void ResponseOnFleetMoved(int x, int y, float rot)
        {
            // Start and end are set to the same point, so GetCurrentPos returns (x, y) at any
            // progress.
            mEndPos.x = mStartPos.x = x;
            mEndPos.y = mStartPos.y = y;
            SetRotation(rot);

            ResponseOnInstanceMoved(x, y);
        }

        private void ResponseOnFleetIdle(int x, int y, float rot)
        {
            // Idle handling runs first, then the position is pinned, the aggregate timer is
            // cleared and progress is set to 1 before OnIdle fires.
            ResponseOnInstanceIdle(x, y);
            ResponseOnFleetMoved(x, y, rot);
            SetAggregateTime(0);
            mProgress = 1;

            if (null != OnIdle)
            {
                OnIdle();
            }
        }

        private void ResponseOnInstanceWarpOut(int mapId, float progress, float duration, float aggregateTime, string senderInfo)
        {
            // Warping stops the move process so OnUpdate no longer takes progress from it.
            ActivityState = ACTIVITY_WARP;

            if (mMoveProcess != null)
            {
                this.SafeUnRegisterProcess(ref mMoveProcess);
                mMoveProcess = null;
            }

            //how long the process will take to finish.  -0.5 because we want to stop early to be in sync with the server.
            float time = (duration / 1000f) - WARP_FADE_TIME;

            // The warp time comes from the server duration in thousandths minus WARP_FADE_TIME,
            // e.g. 3000 gives 2.5; an existing warp process is reset instead of replaced.
            if (mWarpProcess != null)
            {
                mWarpProcess.Reset(time, 0.0f, true);
            }
            else
            {
                var data = CurrentContext.Get("activity");
                ProgressProcess proc = new ProgressProcess();
                proc.Init(Call.Make(OnPreWarpComplete), time, 0f, data);
                mWarpProcess = proc;
                Singleton<Scheduler>.Inst.Register(mWarpProcess);
            }

            // The aggregate timer follows the server's aggregate time here: it restarts when the
            // time is positive and stops otherwise.
            SetAggregateTime(aggregateTime);

            if (null != OnWarpOut)
            {
                OnWarpOut(progress, duration);
            }
        }

        //This one is really for doing nothing, the fleet has already played it's exit fade.
        void OnPreWarpComplete()
        {
            // Nulling the field makes the next warp-out create a new process instead of resetting
            // the finished one.
            if (IsDisposed)
                return;

            mWarpProcess = null;
        }

        private void ResponseOnInstanceWarpWait(float aggregateTime)
        {
            // Warp wait only sets the activity and timer; it starts no warp process.
            ActivityState = ACTIVITY_WARP;
            SetAggregateTime(aggregateTime);
        }

        private void ResponseOnInstanceWarpCooldown(float progress, float duration)
        {
            if (mWarpCooldownProcess != null)
            {
                // The process receives 1 - progress where SetMove passes the completed fraction,
                // e.g. progress 0.25 gives 0.75; duration is used unscaled, unlike the 0.001 and
                // 1/1000 scaling of move and warp times.
                mWarpCooldownProcess.Reset(duration, 1f - progress, true);
            }
            else
            {
                var data = CurrentContext.Get("warpcooldown");
                ProgressProcess proc = new ProgressProcess();
                proc.Init(Call.Make(OnCompleteWarpCooldown), duration, 1f - progress, data);
                mWarpCooldownProcess = proc;
                Singleton<Scheduler>.Inst.Register(mWarpCooldownProcess);
            }
        }

        void OnCompleteWarpCooldown()
        {
            // Ignored after Dispose; otherwise the remaining cooldown is forced to 0 and
            // OnFleetStatusUpdate tells listeners the status changed.
            if (IsDisposed)
                return;

            mWarpCooldownProcess = null;
            CurrentContext["warpcooldown.rem"] = 0f;
            if (null != OnFleetStatusUpdate)
            {
                OnFleetStatusUpdate();
            }
        }

        private void ResponseOnInstanceGuardBase(string targetId)
        {
            // The target id is stored as given; GetCurrentContextMenuState treats "0" and "-1" as
            // not guarding.
            CurrentContext["guardBase"] = targetId;
            if (null != OnGuardBase)
            {
                OnGuardBase(targetId);
            }
            // Runs after the event so the context menu state is recomputed from the new guardBase
            // value.
            TriggerContextMenuStateChange();
        }

        public void TutorialResponseOnInstanceIntercept(string targetId, int valid, int startX, int startY,
            int endX, int endY, float progress, float totalTime, float aggregateTime)
        {
            // The tutorial entry points pass fixed values into the same private handlers a server
            // message would reach.
            ResponseOnInstanceIntercept(targetId, valid, startX, startY, endX, endY, progress, totalTime, aggregateTime);
        }

        public void TutorialResponseOnInstanceMove(int startX, int startY, int endX, int endY, float progress, float totalTime, float aggregateTime)
        {
            ResponseOnInstanceMove(startX, startY, endX, endY, progress, totalTime, aggregateTime);
        }

        public void TutorialResponseOnRemove(string reason)
        {
            ResponseOnRemove(reason);
        }

        public void TutorialResponseOnBattleCreated(string battleId, float rem, bool isBaseBattle)
        {
            // The battle id is passed as both battle id and battle server id, and the bool becomes
            // 1 or 0.
            ResponseOnBattleCreated(battleId, battleId, rem, (isBaseBattle ? 1 : 0));
        }

        public void TutorialResponseOnBattleResolved(string battleId, string result)
        {
            ResponseOnBattleResolved(battleId, result);
        }

        public void TutorialResetFleetIdle()
        {
            // Pos is truncated to whole numbers before being treated as an idle message.
            ResponseOnInstanceIdle((int)Pos.x, (int)Pos.y);
        }

        public Vector2 GetCurrentPos()
        {
            // Vector2.Lerp clamps progress to 0..1; start (0,0), end (10,20) and progress 0.5 give
            // (5,10).
            return Vector2.Lerp(mStartPos, mEndPos, mProgress);
        }

        private void SetTargetRotation(float rot)
        {
            // Both angles are raised by 360, then one is moved down a turn so their gap is within
            // 180 and UpdateRotation turns the short way. For target 350 and display 10: 710 and
            // 370 differ by 340, so the target drops to 350 and the turn is -20.
            mTargetRotation = rot + 360f;
            mRotation = DisplayRotation + 360f;
            float rotDiff = mTargetRotation - mRotation;

            if (rotDiff > 180)
            {
                mTargetRotation -= 360f;
            }
            else if (rotDiff < -180)
            {
                mRotation -= 360f;
            }
        }

        private void SetRotation(float rot)
        {
            // Sets the heading at once; since SetTargetRotation then computes the target from the
            // same angle, the gap is 0 and no turn follows.
            mRotation = rot;
            DisplayRotation = mRotation % 360f;
            SetTargetRotation(mRotation);
        }

        private void SetTarget(string targetId, int valid)
        {
            mTargetId = targetId;
            // The target object is looked up by id in the owning controller; the valid argument is
            // not used.
            mTarget = Controller.FindObj<MetaObjectController>(targetId);

            if (null != OnTarget)
            {
                OnTarget();
            }

        }

        private void SetMove(Vector2 startPos, Vector2 endPos, float completed, float duration)
        {
            // ResetState first cancels the battle join and clears the target, then the activity is
            // set to move and Pos jumps straight to the point at the given progress.
            ResetState();
            ActivityState = ACTIVITY_MOVE;
            mStartPos = startPos;
            mEndPos = endPos;
            mProgress = completed;
            Pos = GetCurrentPos();

            // Heading comes from the segment direction in degrees; start (0,0) and end (0,10) give
            // 90.
            SetTargetRotation(Mathf.Atan2(endPos.y - startPos.y, endPos.x - startPos.x) * Mathf.Rad2Deg);

            if (null != OnMove)
            {
                OnMove(startPos, endPos);
            }

            var context = CurrentContext.Get("activity");

            // An existing move process is restarted with the new duration and progress; otherwise
            // one is created that writes to the activity sub-context.
            if (mMoveProcess != null)
            {
                mMoveProcess.Reset(duration, completed, true);
            }
            else
            {
                ProgressProcess proc = new ProgressProcess();
                proc.Init(Call.Make(OnCompleteMove), duration, completed, context);
                mMoveProcess = proc;
                Singleton<Scheduler>.Inst.Register(mMoveProcess);
            }

            // Registers for update so OnUpdate runs and advances position and rotation along the
            // new segment.
            RegisterForUpdate();
        }

        private void OnCompleteMove()
        {
            mMoveProcess = null;
        }

        private void SetAggregateTime(float time)
        {
            // Applies only to the local player's fleets. A time of 0 or less forces the timer to
            // its end state before unregistering it; a positive time resets the timer or creates
            // one on the "timer" sub-context.
            if (IsOwnedByLocalPlayer)
            {
                if (time <= 0)
                {
                    if (mTimerProcess != null)
                    {
                        mTimerProcess.Reset(0f, 1f, false);
                        this.SafeUnRegisterProcess(ref mTimerProcess);
                    }
                }
                else if (mTimerProcess != null)
                {
                    mTimerProcess.Reset(time, 0.0f, true);
                }
                else
                {
                    var context = CurrentContext.Get("timer");
                    ProgressProcess proc = new ProgressProcess();
                    proc.Init(OnCompleteTimerCallback, time, 0f, context);
                    mTimerProcess = proc;
                    Singleton<Scheduler>.Inst.Register(mTimerProcess);
                }
            }
        }

        private void ResetState()
        {
            // Shared by idle handling and SetMove: the fleet goes idle, loses its target object
            // and any pending battle join process.
            ActivityState = ACTIVITY_IDLE;
            mTarget = null;
            this.SafeUnRegisterProcess(ref mBattleProcess);
        }

        public bool IsAvailableForInteraction()
        {
            // A fleet is unavailable when destroyed, in battle or warping; any other activity,
            // including moving, counts as available.
            if (Health <= 0)
            {
                return false;
            }

            if (ActivityState == ACTIVITY_BATTLE || ActivityState == ACTIVITY_WARP)
            {
                return false;
            }

            return true;
        }

        public string CalculateContextFleetType()
        {
            // Checks run in order: own fleets first, then player ids of 1000 or more, where
            // Convert.ToInt32 throws on a non-numeric id; only then does type and level decide.
            if (IsOwnedByLocalPlayer)
            {
                return CONTEXT_PLAYER_FLEET;
            }
            else if (Convert.ToInt32(PlayerId) >= 1000 )
            {
                return CONTEXT_ENEMY_FLEET;
            }
            string fleetType;
            if (CurrentContext.TryGetValue("type.type", out fleetType))
            {
                // The last two characters are dropped, so "FleetEvent01" becomes "FleetEvent"; a
                // value shorter than two characters makes Substring throw.
                fleetType = fleetType.Substring(0, fleetType.Length - 2); //dont want the number at the end.
            }
            else
            {
                fleetType = "Fleet";
            }

            if (fleetType == "FleetVSEC")
            {
                //has to be above lvl 30 code so vsec is just vsec for testing at all levels
                return CONTEXT_VSEC_FLEET;
            }
            else if (Level < 30)
            {
                if (fleetType == "FleetEvent")
                {
                    return CONTEXT_PROSPECTOR_VEGA;
                }

                return CONTEXT_PLANET_VEGA;
            }
            else if (Level > 45)
            {
                if (fleetType == "FleetEvent")
                {
                    return CONTEXT_ELITE_PROSPECTOR_VEGA;
                }

                return CONTEXT_ELITE_VEGA;
            }
            else //30-45
            {
                if (fleetType == "FleetEvent")
                {
                    return CONTEXT_PROSPECTOR_VEGA;
                }

                return CONTEXT_SECTOR_VEGA;
            }
        }

        public override string GetContextMenuTag()
        {
            return mFleetType;
        }

        public override string GetCurrentContextMenuState()
        {
            // States are checked by priority: battle, then destroyed, then the local fleet on a
            // sector map, then guarding for other fleets; everything else is "normal".
            if (ActivityState == ACTIVITY_BATTLE)
            {
                return ACTIVITY_BATTLE;
            }
            else if (Health <= 0)
            {
                return "destroyed";
            }
            else if (IsOwnedByLocalPlayer)
            {
                int isPlanet;
                if (CurrentContext.TryGetValue("map.isPlanet", out isPlanet))
                {
                    if (isPlanet == 0)
                    {
                        return "normal_sector";
                    }
                }
            }
            else
            {
                string guardBase;
                if (CurrentContext.TryGetValue("guardBase", out guardBase))
                {
                    // Guarding applies only to planet-tag fleets whose guardBase is neither "0"
                    // nor "-1".
                    if (guardBase != "0" && guardBase != "-1" && CalculateContextFleetType() == CONTEXT_PLANET_VEGA)
                    {
                        return "guarding";
                    }
                }
            }

            return "normal";
        }

        private void UpdateRotation(float dt)
        {
            // The drift branch runs even when dt is 0 and never stops or clamps.
            if (PlayerId == "1" && Health == 0)
            {
                mRotation += DRIFT_ROTATE_SPEED * dt;
            }
            else if (dt > 0 && mTargetRotation > mRotation)
            {
                // Steps toward the target at ROTATE_SPEED and clamps on overshoot; with dt 0.1 and
                // a gap of 30, the first step is 24 and the next frame clamps to the target.
                mRotation += ROTATE_SPEED * dt;
                if (mRotation > mTargetRotation)
                {
                    mRotation = mTargetRotation;
                }
            }
            else if (dt > 0 && mTargetRotation < mRotation)
            {
                mRotation -= ROTATE_SPEED * dt;
                if (mRotation < mTargetRotation)
                {
                    mRotation = mTargetRotation;
                }
            }

            // C# % keeps the sign of the left side, so a negative mRotation gives a negative
            // DisplayRotation.
            DisplayRotation = mRotation % 360;
        }

        private void UpdateMove(float dt)
        {
            // Position is updated before rotation, both from the mProgress set in OnUpdate.
            Pos = GetCurrentPos();
            UpdateRotation(dt);
        }

        public override bool OnUpdate(float dt)
        {
            // Once disposed it returns true without touching state; otherwise it returns false.
            if (IsDisposed)
            {
                return true;
            }
            // With no move process, progress counts as 1, so once the move ends the fleet sits at
            // mEndPos.
            mProgress = mMoveProcess == null ? 1f : mMoveProcess.Progress;
            // Only moving and idle fleets animate; in battle or warp, position and rotation hold.
            if (ActivityState == ACTIVITY_MOVE)
            {
                UpdateMove(dt);
            }
            else if (ActivityState == ACTIVITY_IDLE)
            {
                UpdateRotation(dt);
            }

            return false;
        }

        //audio properties
        private string mVoiceActor = "1";
        /// <summary>
        /// The voice actor is stored as a string; reading it as an int throws FormatException if a
        /// non-numeric string was set through VoiceActorString.
        /// </summary>
        public int VoiceActorInt
        {
            get { return int.Parse(mVoiceActor); }
            set { mVoiceActor = value.ToString();}
        }
        public string VoiceActorString
        {
            get { return mVoiceActor; }
            set { mVoiceActor = value; }
        }

        public override bool HasAudioProperty(string key, string value)
        {
            // Both keys compare strings exactly; any other key is left to the base class.
            switch (key)
            {
                case "voiceactor":
                    return value == VoiceActorString;
                case "sizeCategory":
                    return value == GetSizeCategory();
            }
            return base.HasAudioProperty(key, value);
        }

        //audio categories
        public string GetSizeCategory()
        {
            //"small" = "level < 15";
            //"medium" = "level >= 15 && level < 25";
            //"large" = "level >= 25 && level < 35";
            //"huge" = "level >= 35"

            int shipLevel;

            // Reads "level" from the context, which Init sets to 0; e.g. 24 gives "medium", and a
            // missing key gives "small".
            if (CurrentContext.TryGetValue("level", out shipLevel))
            {
                if (shipLevel < 15)
                {
                    return "small";
                }
                else if (shipLevel < 25)
                {
                    return "medium";
                }
                else if (shipLevel < 35)
                {
                    return "large";
                }
                else
                {
                    return "huge";
                }
            }
            else
            {
                return "small";
            }

        }

        public void SetFleetEscortContext(int escortIndex, int state, int isTarget, string escortContext)
        {
            // The three escort values are written before the link is rebuilt, so listeners of the
            // event below see them all.
            CurrentContext["escort.index"] = escortIndex;
            CurrentContext["escort.state"] = state;
            CurrentContext["escort.isTarget"] = isTarget;

            // The old link is always cleared; a non-empty context is relinked as ">/" plus it,
            // e.g. "fleets.3" becomes ">/fleets.3".
            CurrentContext.ClearData("escort.fleet");
            if (!string.IsNullOrEmpty(escortContext))
            {
                CurrentContext["escort.fleet"] = StringUtil.EmptyStringBuilder.Append(">/").Append(escortContext).ToString();
            }

            if (null != OnEscortStateChange)
            {
                OnEscortStateChange(escortIndex, state, isTarget, escortContext);
            }
        }

        public int EscortIndex()
        {
            int index = 0;
            // Returns 0 when the escort index is missing from the context.
            if (CurrentContext.TryGetValue("escort.index", out index))
            {
                return index;
            }
            return 0;
        }

        public void PlayFleetSelectSound()
        {
            // Only raises OnPlayFleetSelect; nothing happens when no one is subscribed.
            if (null != OnPlayFleetSelect)
                OnPlayFleetSelect();
        }

    }
}
