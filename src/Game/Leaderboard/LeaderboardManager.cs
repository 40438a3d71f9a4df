/*
 * Queues player and alliance leaderboard queries and sends them to the server one at a time. Each
 * Request method builds a query key, wraps it in a request object and appends it to a shared
 * queue; the head of the queue becomes the active request and is sent. A response whose map id and
 * key match the active request removes every queued request with that same key and gives each one
 * a single shared parsed response, then the next query is sent. Disconnecting or reconnecting
 * drops the queue without calling any callbacks.
 */
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Core.Logging;
using System.Collections.Generic;
using Lib.Engine.GameData;
using Game.Controllers;
using Assets.Game.Src.Game.Comms.Messages;

namespace Game.Leaderboard
{
    /// <summary>
    /// A queued query: MapId and Query together form the key that a server response is matched
    /// against, and subclasses decide how the query goes out.
    /// </summary>
    public abstract class LeaderboardRequest : Lib.Core.TaldevexObject
    {
        #region Public Interface

        protected LeaderboardRequest(int id, string query, Call<LeaderboardResponse> callback)
        {
            MapId   = id;
            Query   = query;
            Callback = callback;
        }

        public int MapId
        {
            get;
            private set;
        }

        public string Query
        {
            get;
            private set;
        }

        public Call<LeaderboardResponse> Callback
        {
            get;
            private set;
        }

        /// <summary>
        /// Called only by the manager when this request reaches the head of the queue and nothing
        /// else is active.
        /// </summary>
        public abstract void SendQuery();

        /// <summary>
        /// Cancelling nulls the callback, so a response already on its way skips this request
        /// instead of calling back.
        /// </summary>
        public void ClearCallback()
        {
            Callback = null;
        }
        #endregion
    }

    public class PlayerLeaderboardRequest : LeaderboardRequest
    {
        private static Logger log = Log.GetLoggerForClass(typeof(PlayerLeaderboardRequest));

        private ILeaderboardComms mComms;

        public PlayerLeaderboardRequest(ILeaderboardComms comms, int mapId, string query, Call<LeaderboardResponse> callback)
            : base(mapId, query, callback)
        {
            mComms = comms;
        }

        public override void SendQuery()
        {
            // Uses the comms object captured when the request was made, not the manager's current
            // one.
            mComms.RequestLeaderBoard(MapId, Query);
        }
    }


    /// <summary>
    /// Alliance requests always use MapId 0; the queryId becomes Query and is the only part used to
    /// match the response, while mCommand is what gets sent.
    /// </summary>
    public class AllianceLeaderboardRequest : LeaderboardRequest
    {
        private static Logger log = Log.GetLoggerForClass(typeof(AllianceLeaderboardRequest));

        private string mCommand;

        public AllianceLeaderboardRequest(string queryId, string command, Call<LeaderboardResponse> callback)
            : base(0, queryId, callback)
        {
            mCommand = command;
        }

        public override void SendQuery()
        {
            // Sends through the root view's base comms rather than the leaderboard comms.
            global::Game.Entity.RootView.Inst.BaseComms.SendAllianceCommand(mCommand);
        }
    }

    public class LeaderboardRequestManager : Singleton<LeaderboardRequestManager>
    {
        #region Static Interface

        /// <summary>
        /// Map id that alliance requests share.
        /// </summary>
        public const int ALLIANCE_QUERY_ID = 0;
 
        private static Logger log = Log.GetLoggerForClass(typeof(LeaderboardRequestManager));

        #endregion

        #region Public Interface
        /// <summary>
        /// Swaps the comms used for requests built after this; requests already queued keep theirs.
        /// </summary>
        public ILeaderboardComms Comms
        {
            set { mComms = value; }
        }

        public void Init(ILeaderboardComms comms)
        {
            mComms = comms;
        }

        /// <summary>
        /// Queued and active requests are dropped and their callbacks never run, so callers must
        /// ask again after reconnecting.
        /// </summary>
        public void OnGameReconnected(ILeaderboardComms comms)
        {
            mConnected = true;
            mComms = comms;
            mActiveRequest = null;
            mQueryQueue.Clear();
        }

        /// <summary>
        /// Until reconnected, new Request calls return null and nothing is sent.
        /// </summary>
        public void OnGameDisconnected()
        {
            mConnected = false;
            mQueryQueue.Clear();
            mActiveRequest = null;
            mComms = null;
        }

        /// <summary>
        /// tokens[1] holds the map id and tokens[2] the query key, which must match the active
        /// request exactly; otherwise the response is ignored and the queue does not advance.
        /// </summary>
        public void ResponseOnLeaderboardData(string[] tokens, int mapId)
        {
            string query = tokens[2];
            if (mActiveRequest != null && mapId == mActiveRequest.MapId && mActiveRequest.Query == query)
            {
                mActiveRequest = null;
                LeaderboardResponse response = null;
                // Walks backwards so RemoveAt does not shift entries still to be visited. The
                // active request is still in the queue at this point, so it is removed here along
                // with any duplicates.
                for (int i = mQueryQueue.Count-1; i >= 0; --i)
                {
                    LeaderboardRequest request = mQueryQueue[i];
                    if (request.MapId == mapId && request.Query == query)
                    {
                        mQueryQueue.RemoveAt(i);
                        if (request.Callback != null)
                        {
                            // The response is parsed once and only if some callback wants it; for
                            // example three queued requests with the same key all get the same
                            // object.
                            if (response == null)
                            {
                                response = new PlayerLeaderboardResponse(tokens);
                            }
                            request.Callback.Process(response);
                        }
                    }
                }
                // Sends the next query only after the matching entries have left the queue, so a
                // duplicate is never sent again.
                SendNextQuery();

            }
            // else this is probably a response to a query that was cancelled or timed out
        }

        public void ResponseOnAllianceLeaderboardData(string queryId, int totalNumRows, string results)
        {
            // Same matching and fan-out as the player case, keyed on MapId 0 and the query id.
            if (mActiveRequest != null && mActiveRequest.MapId == 0 && mActiveRequest.Query == queryId)
            {
                mActiveRequest = null;
                LeaderboardResponse response = null;
                for (int i = mQueryQueue.Count - 1; i >= 0; --i)
                {
                    LeaderboardRequest request = mQueryQueue[i];
                    if (request.MapId == 0 && request.Query == queryId)
                    {
                        mQueryQueue.RemoveAt(i);
                        if (request.Callback != null)
                        {
                            if (response == null)
                            {
                                response = new AllianceLeaderboardResponse(queryId, totalNumRows, results);
                            }
                            request.Callback.Process(response);
                        }
                    }
                }

                SendNextQuery();
            }
        }
        
        /// <summary>
        /// Removes only the first queue entry that is this exact object. If the request is already
        /// active it stays the active one until its response arrives, which then finds no callback
        /// to call.
        /// </summary>
        public void CancelRequest(LeaderboardRequest request)
        {
            if (request == null) { return; }
            request.ClearCallback();
            for (int i = mQueryQueue.Count, n = 0; n < i; ++n)
            {
                if (mQueryQueue[n] == request)
                {
                    mQueryQueue.RemoveAt(n);
                    return;
                }
            }
        }

        /// <summary>
        /// Key is "all:&lt;user id&gt;:&lt;from&gt;:&lt;to&gt;", so for rows 1 to 10 it is "all:" +
        /// user id + ":1:10".
        /// </summary>
        public PlayerLeaderboardRequest RequestLeaderboard(int mapId, int from, int to, Call<LeaderboardResponse> callback)
        {
            string query = StringUtil.EmptyStringBuilder.Append("all:").Append(Config.Inst.USER_ID).Append(':').Append(from).Append(':').Append(to).ToString();
            return QueryPlayerLeaderboard(mapId, query, callback);
        }

        public PlayerLeaderboardRequest RequestTargetsLeaderboard(int mapId, int from, int to, Call<LeaderboardResponse> callback)
        {
            int playerLevel = global::Game.Entity.RootView.Inst.PlayerLevel;
            // Adds the player's level, giving "ta:<user id>:<level>:<from>:<to>".
            string query = StringUtil.EmptyStringBuilder.Append("ta:").Append(Config.Inst.USER_ID).Append(':').Append(playerLevel).Append(':').Append(from).Append(':').Append(to).ToString();
            return QueryPlayerLeaderboard(mapId, query, callback);
        }

        public PlayerLeaderboardRequest RequestLeaderboardByPlayer(int mapId, string playerId, int numRows, Call<LeaderboardResponse> callback)
        {
            // Key is "pl:<playerId>:<numRows>".
            string query = StringUtil.EmptyStringBuilder.Append("pl:").Append(playerId).Append(':').Append(numRows).ToString();
            return QueryPlayerLeaderboard(mapId, query, callback);
        }

        /// <summary>
        /// Turns 1-based ranks into a 0-based start and a count: ranks 1..10 give from 0, count 10
        /// and key "L0-10".
        /// </summary>
        public AllianceLeaderboardRequest RequestAllianceLeaderboard(int fromRank, int toRank, Call<LeaderboardResponse> callback)
        {
            int from = fromRank - 1;
            int count = toRank - from;

            string id = StringUtil.EmptyStringBuilder.Append('L').Append(from).Append('-').Append(count).ToString();
            string command = AllianceMessage.AllianceClient2BaseLeaderBoard(from, count).ToString();
            return QueryAllianceLeaderboard(id, command, callback);
        }

        public AllianceLeaderboardRequest RequestAllianceLeaderboardByAlliance(string allianceId, int numRows, Call<LeaderboardResponse> callback)
        {
            // The command carries only numRows; the alliance id goes into the key
            // "A<allianceId>-<numRows>" used to match the response.
            string id = StringUtil.EmptyStringBuilder.Append('A').Append(allianceId).Append('-').Append(numRows).ToString();
            string command = AllianceMessage.AllianceClient2BaseFindLeaderBoard(numRows).ToString();
            return QueryAllianceLeaderboard(id, command, callback);
        }

        #endregion

        #region Internal Implementation

        private ILeaderboardComms mComms;
        /// <summary>
        /// Holds the queue head that has been sent and not yet answered; null means the next added
        /// query is sent at once.
        /// </summary>
        private LeaderboardRequest mActiveRequest;
        /// <summary>
        /// Starts true, so queries can be queued before any reconnect call.
        /// </summary>
        private bool mConnected           = true;

        private List<LeaderboardRequest> mQueryQueue = new List<LeaderboardRequest>();

        /// <summary>
        /// Does not remove the head from the queue; it stays there until a matching response clears
        /// it.
        /// </summary>
        private void SendNextQuery()
        {
            if (mConnected)
            {
                if (mActiveRequest == null && mQueryQueue.Count > 0)
                {
                    mActiveRequest = mQueryQueue[0];
                    mActiveRequest.SendQuery();
                }
            }
        }
        /// <summary>
        /// Returns null when disconnected, so callers must check before keeping or cancelling the
        /// request.
        /// </summary>
        private PlayerLeaderboardRequest QueryPlayerLeaderboard(int mapId, string query, Call<LeaderboardResponse> callback)
        {
            if (mConnected)
            {
                PlayerLeaderboardRequest newRequest = new PlayerLeaderboardRequest(mComms, mapId, query, callback);
                mQueryQueue.Add(newRequest);
                if (mActiveRequest == null)
                {
                    SendNextQuery();
                }
                return newRequest;
            }
            return null;
        }
        private AllianceLeaderboardRequest QueryAllianceLeaderboard(string queryId, string command, Call<LeaderboardResponse> callback)
        {
            if (mConnected)
            {
                AllianceLeaderboardRequest newRequest = new AllianceLeaderboardRequest(queryId, command, callback);
                mQueryQueue.Add(newRequest);
                if (mActiveRequest == null)
                {
                    SendNextQuery();
                }
                return newRequest;
            }
            return null;
        }
        #endregion
    }


    /// <summary>
    /// Common view of a parsed leaderboard page: row count, the key it answered, the server's total
    /// and per-row access by position in Rows.
    /// </summary>
    public abstract class LeaderboardResponse : Lib.Core.TaldevexObject
    {
        public abstract int NumRows
        {
            get;
        }

        public abstract string OriginalQuery
        {
            get; protected set;
        }

        public abstract int TotalNumRows
        {
            get; protected set;
        }

        public abstract int FindUser(string userId);
        public abstract int GetRowIndex(int index);
        public abstract void WriteToContext(int index, Context context);
        public abstract int GetRank(int index);
    }

    public class PlayerLeaderboardResponse : LeaderboardResponse
    {
        public int MapId
        {
            get;
            private set;
        }

        public override int NumRows
        {
            get
            {
                return Rows.Length;
            }
        }

        public override string OriginalQuery
        {
            get; protected set;
        }

        public override int TotalNumRows
        {
            get; protected set;
        }

        public PlayerLeaderBoardItem[] Rows
        {
            get;
            private set;
        }

        /// <summary>
        /// Expects tokens[1] map id, tokens[2] query key, tokens[3] total rows, then one
        /// ';'-separated row per token from index 4 on. int.Parse throws on malformed numbers.
        /// </summary>
        public PlayerLeaderboardResponse(string[] tokens)
        {
            MapId = int.Parse(tokens[1]);
            OriginalQuery = tokens[2];
            TotalNumRows = int.Parse(tokens[3]);

            int offset = 4;
            // With exactly four tokens this gives an empty Rows array and NumRows 0.
            Rows = new PlayerLeaderBoardItem[tokens.Length - offset];
            for (int i = tokens.Length, n = offset; n < i; ++n)
            {
                Rows[n - offset] = GenerateRowFromTokens(MapId, tokens[n].Split(';'));
            }
        }

        /// <summary>
        /// Returns the position in Rows of the first row with this player id, or -1.
        /// </summary>
        public override int FindUser(string userid)
        {
            for (int i = NumRows, n = 0; n < i; ++n)
            {
                if (Rows[n].PlayerId == userid)
                {
                    return n;
                }
            }
            return -1;
        }

        public override void WriteToContext(int index, Context context)
        {
            Rows[index].WriteToContext(context);

        }

        /// <summary>
        /// Returns the row's Index, which equals its rank unless the server sent a tenth field.
        /// </summary>
        public override int GetRowIndex(int index)
        {
            return Rows[index].Index;
        }
        public override int GetRank(int index)
        {
            return Rows[index].PlayerRank;
        }

        /// <summary>
        /// Row fields: 0 id, 1 name, 2 level, 3 home map id, 4 score, 5 "allianceId:tag", 6
        /// protection remaining, 7 rank, 8 rank delta, and an optional 9 index.
        /// </summary>
        private PlayerLeaderBoardItem GenerateRowFromTokens(int mapId, string[] tokens)
        {

            int rank = int.Parse(tokens[7]);
            // alliance id
            string allianceId = "0";
            string allianceTag = "0";
            // An alliance field with no colon leaves both id and tag at "0", which stands for no
            // alliance.
            string[] tokens2 = tokens[5].Split(':');
            if (tokens2.Length >= 2)
            {
                allianceId = tokens2[0];
                allianceTag = tokens2[1];
            }
            // A player with a tag gets it in HTML-entity brackets before the name, so tag ABC and
            // name Bob give "&#91;ABC&#93;Bob".
            return new PlayerLeaderBoardItem
            {
                // map id
                LeaderBoardMapId = mapId,
                // player id
                PlayerId = tokens[0],
                // player name
                PlayerName = allianceTag != "0" ? "&#91;" + allianceTag + "&#93;" + tokens[1] : tokens[1],
                // player level
                PlayerLevel = int.Parse(tokens[2]),
                // player homeid
                PlayerHomeMapId = int.Parse(tokens[3]),
                // player score
                PlayerScore = int.Parse(tokens[4]),
                // player alliance
                PlayerAllianceId = allianceId,
                PlayerAllianceTag = allianceTag,
                //player is protected
                PlayerProtectionRem = int.Parse(tokens[6]),
                // player rank (ra:1)
                PlayerRank = rank,
                // player rank delta (rd:0)
                PlayerRankDelta = int.Parse(tokens[8]),
                // row index (if query had > 10 rows)
                Index = tokens.Length>9 ? int.Parse(tokens[9]) : rank
            };
        }

    }

    /// <summary>
    /// Rows come from AllianceSearchResult.GenerateSearchResults applied to the raw result string.
    /// </summary>
    public class AllianceLeaderboardResponse : LeaderboardResponse
    {
        public AllianceLeaderboardResponse(string originalQuery, int totalNumRows, string results)
        {
            OriginalQuery = originalQuery;
            TotalNumRows = totalNumRows;
            Rows = AllianceSearchResult.GenerateSearchResults(results);
        }

        public override int NumRows
        {
            get
            {
                return Rows.Length;
            }
        }

        public override string OriginalQuery
        {
            get;
            protected set;
        }

        public override int TotalNumRows
        {
            get; protected set;
        }
        public AllianceSearchResult[] Rows
        {
            get;
            private set;
        }

        /// <summary>
        /// Despite the parameter name, this matches alliance ids.
        /// </summary>
        public override int FindUser(string userid)
        {
            for (int i = NumRows, n = 0; n < i; ++n)
            {
                if (Rows[n].AllianceId == userid)
                {
                    return n;
                }
            }
            return -1;
        }

        public override void WriteToContext(int index, Context context)
        {
            Rows[index].WriteToContext(context);
        }

        /// <summary>
        /// Alliance rows have no separate index, so rank is used.
        /// </summary>
        public override int GetRowIndex(int index)
        {
            return GetRank(index);
        }

        public override int GetRank(int index)
        {
            return Rows[index].Rank;
        }
    }

    public struct PlayerLeaderBoardItem
    {
        public int LeaderBoardMapId;
        public string PlayerId;
        public string PlayerName;
        public string PlayerAllianceId;
        public string PlayerAllianceTag;
        public int PlayerLevel;
        public int PlayerHomeMapId;
        public int PlayerScore;
        public int PlayerProtectionRem;
        public int PlayerRank;
        public int PlayerRankDelta;
        public int Index;

        /// <summary>
        /// False for a default struct, whose strings are null.
        /// </summary>
        public bool IsValid
        {
            get { return PlayerId != null && PlayerName != null; }
        }

        /// <summary>
        /// Fills the same keys as WriteToContext with empty values, for slots that have no row.
        /// </summary>
        public static void WriteDefaultsToContext(Context context)
        {
           
            context["valid"] = 0;
            context["lbid"] = 0;
            context["id"] = "0";
            context["name"] = string.Empty;
            context["level"] = 0;
            context["homeMapId"] = 0;
            context["score"] = 0;
            context["isProtected"] = 0;
            context["rank"] = 0;
            context["rankDelta"] = 0;
            context["isPlayer"] = 0;
              
        }

        public void WriteToContext(Context context)
        {
            context["valid"] = IsValid ? 1 : 0;
            context["lbid"] = LeaderBoardMapId;
            context["id"] = PlayerId;
            context["name"] = PlayerName;
            context["level"] = PlayerLevel;
            context["homeMapId"] = PlayerHomeMapId;
            context["score"] = PlayerScore;
            // Any positive protection time counts as protected.
            context["isProtected"] = PlayerProtectionRem > 0 ? 1 : 0;
            context["rank"] = PlayerRank;
            context["rankDelta"] = PlayerRankDelta;
            // Marks the row belonging to the logged-in user.
            context["isPlayer"] = PlayerId == Config.Inst.USER_ID ? 1 : 0;
        }
    }
}
