/*
 * Pages alliance search results through a fixed set of row contexts, fetching ranked windows of up
 * to 101 ranks from the server and showing NumRowsPerPage of them at a time. RefreshResults first
 * sends a one-row query to learn the total. SetPageTop then fetches a full window around the page
 * and fills the visible rows from the cached mLastResponse. It asks ahead for a shifted window
 * when the page nears either end of the cache. Only one query is outstanding at a time, held in
 * mProcessingUpdateQuery, and each callback clears it before acting. Page flips write the next
 * page into a second table for the flip animation, and the main table is redrawn once the flip
 * ends.
 */
using System;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.AllianceDialog.Components;
using Game.UIControllers.AllianceDialog.Components.Join;
using Game.UIControllers.Common;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

using Call = global::Lib.Core.Process.Call<Game.UIControllers.AllianceDialog.Components.Join.AllianceSearchResponse>;
using Delegate = global::Lib.Core.Process.Delegate<Game.UIControllers.AllianceDialog.Components.Join.AllianceSearchResponse>;

public class AllianceSearchController : ContextComponent, IScrollViewPageFlipController {

   #region Unity Scene Links
   [SerializeField] AllianceJoinContent MainController;
   [SerializeField] UIWidget PageStretchWidgit;
   [SerializeField] UITable PageTable;
   [SerializeField] UITable PageFlipTable;
   [SerializeField] ScrollViewPageFlipComponent FlipPageComponent;
   [SerializeField] UIScrollView ScrollView;
   #endregion // Unity Scene Links

   #region Internal Data
   /// <summary>
   /// Visible rows per page. Rows 0 to N-1 live in PageTable and rows N to 2N-1 in PageFlipTable,
   /// so row loops over contexts use this count or twice it.
   /// </summary>
   [SerializeField] int NumRowsPerPage;
   /// <summary>
   /// Threshold in rows. When fewer than this many cached rows remain below the page, or above it,
   /// SetPageTop requests a shifted window before it is needed.
   /// </summary>
   [SerializeField] int NumLinesToEndForNextQuery;
   [SerializeField] bool DelayRequestUpdates;
   [SerializeField] float DelayRequestTime;

   bool mDisposed;
   Context mRootContext;
   Context mTopContext;
   Context mRowContext;

   AllianceSearchResponse mLastResponse;
   /// <summary>
   /// Null when idle. ClearResults and OnDestroy cancel it, and SetPageTop issues no new request
   /// while it is set.
   /// </summary>
   AllianceSearchRequest mProcessingUpdateQuery; // Allow only 1 update query at a time, the full set of rows.

   AllianceSearchRowController[] mPageRows;

   /// <summary>
   /// Absolute zero-based rank of the first visible row.
   /// </summary>
   int mTopIndex;
   /// <summary>
   /// Total reported by the server, used to clamp page flips and query windows; zero after
   /// ClearResults.
   /// </summary>
   int mTotalNumRows;
   /// <summary>
   /// While true, a pre-emptive response is handled as a full one and OnFlipComplete skips its
   /// redraw.
   /// </summary>
   bool mIsLoading;

   /// <summary>
   /// Pads row object names to four digits so that string order matches row order, e.g. 0002 before
   /// 0010; context paths use the unpadded number.
   /// </summary>
   const string ROW_FORMAT_STR = "0000";
   #endregion // Internal Data

   #region Constants
   const int TOP_INDEX = 0;
   const int MAX_ROWS_PER_QUERY = 100;
   /// <summary>
   /// Half-width of a query window centred on a rank. A full window spans 2 × 50 + 1 = 101 ranks
   /// because RequestResults treats the end as inclusive.
   /// </summary>
   const int HALF_ROWS_PER_QUERY = MAX_ROWS_PER_QUERY / 2;
   #endregion // Constants

   #region Static
   static Logger log = Log.GetLoggerForClass(typeof(AllianceSearchController));
   #endregion // Static


   #region External Members (per instance)
   /// <summary>
   /// Result count at or above which refineSearch is set to 1; AllianceJoinContent sets it per
   /// filter.
   /// </summary>
   public int MaxSearchResults {
      get;
      set;
   }

   public string UserId {
      get {
         return RootView.Inst.AllianceControl.AllianceId;
      }
   }

   /// <summary>
   /// Counts the rows of both tables, e.g. 10 per page gives 20 contexts for InitSearch to set up.
   /// </summary>
   public int GetMaxRows() {
      return NumRowsPerPage * 2;
   }

   #endregion // External Members (per instance)

   /// <summary>
   /// Registers as the flip component's controller so it can call back the
   /// IScrollViewPageFlipController members below.
   /// </summary>
   protected override void Start() {
      if (FlipPageComponent != null) {
         FlipPageComponent.SetController(this);
      }

      base.Start();
   }

   Call CreateResponseCallback(Delegate func) {
      return Call<AllianceSearchResponse>.Make(func);
   }

   /// <summary>
   /// Runs after AllianceJoinContent.InitSearch has given the row contexts under rows their
   /// defaults; the assert rejects a second call.
   /// </summary>
   public void Init() {
      DebugUtils.Assert(mPageRows == null, "Alliance search initialised more than once");

      mRootContext = Context.Root.Get(this.FullContextPath);
      mRowContext = mRootContext.Get("rows");

      // Create UI rows
      mPageRows = new AllianceSearchRowController[NumRowsPerPage];
      // Main table rows keep their controllers in mPageRows and get the scroll view. The context
      // path is the plain index, so it matches mRowContext.Get(r.ToString()).
      for (int r = 0; r < NumRowsPerPage; ++r) {
         mPageRows[r] = MainController.NewRow(PageTable.gameObject, PageStretchWidgit.gameObject,
                                              r.ToString(ROW_FORMAT_STR), r.ToString());
         mPageRows[r].Init(ScrollView);
      }

      // Flip table rows use indices N to 2N-1 and are not stored; SetPageTop reaches them only
      // through their contexts when rowOffset is N.
      for (int r = NumRowsPerPage; r < (NumRowsPerPage * 2); ++r) {
         MainController.NewRow(PageFlipTable.gameObject, PageStretchWidgit.gameObject,
                               r.ToString(ROW_FORMAT_STR), r.ToString());
      }

      PageTable.repositionNow = true;
      PageFlipTable.repositionNow = true;
      // Laid out first, then hidden; this class only ever writes its row contexts.
      PageFlipTable.gameObject.SetActive(false);
   }

   #region IScrollViewPageFlipController Members   
   /// <summary>
   /// Steps one page and clamps to the last full page. Example with 10 per page and 25 rows: 0 goes
   /// to 10, then to 15 rather than 20. Returns ReturnToNormal when the clamp leaves the index
   /// unchanged. Otherwise it renders the new page into the flip table rows by passing
   /// NumRowsPerPage as rowOffset.
   /// </summary>
   public ScrollViewFlipPageResponse OnFlipPage(bool forward) {
      var sign = forward ? 1 : -1;
      var newTopIndex = Mathf.Clamp(mTopIndex + NumRowsPerPage * sign, 0, Mathf.Max(mTotalNumRows - NumRowsPerPage, 0));
      if (newTopIndex == mTopIndex) {
         return ScrollViewFlipPageResponse.ReturnToNormal;
      }

      return SetPageTop(newTopIndex, NumRowsPerPage);
   }

   /// <summary>
   /// Uses the same clamping as OnFlipPage but renders straight into the main rows with offset 0
   /// and ignores the response.
   /// </summary>
   public void FlipPageNow(bool forward) {
      var sign = forward ? 1 : -1;
      var newTopIndex = Mathf.Clamp(mTopIndex + NumRowsPerPage * sign, 0, Mathf.Max(mTotalNumRows - NumRowsPerPage, 0));
      if (newTopIndex == mTopIndex) {
         return;
      }

      SetPageTop(newTopIndex, 0);
   }

   /// <summary>
   /// Redraws the main rows at mTopIndex after the flip table showed the page. It is skipped while
   /// loading because the pending response will redraw.
   /// </summary>
   public void OnFlipComplete() {
      if (!mIsLoading) {
         SetPageTop(mTopIndex);
      }
   }
   #endregion

   protected override void OnEnable() {
      base.OnEnable();
   }

   protected override void OnDisable() {
      base.OnDisable();
   }

   /// <summary>
   /// Cancels any pending query and unregisters from the flip component before the base teardown.
   /// </summary>
   protected override void OnDestroy() {
      mDisposed = true;
      if (mProcessingUpdateQuery != null) {
         MainController.CancelRequest(mProcessingUpdateQuery);
         mProcessingUpdateQuery = null;
      }

      if (FlipPageComponent != null) {
         FlipPageComponent.SetController(null);
         FlipPageComponent = null;
      }

      base.OnDestroy();
   }

   #region Search method
   /// <summary>
   /// Resets to an empty state: all 2N rows invalid, the pending query cancelled, cache and counts
   /// zeroed, and both page flags set to 1.
   /// </summary>
   public void ClearResults() {
      for (int r = 0; r < (NumRowsPerPage * 2); ++r) {
         mRowContext.Get(r.ToString())["valid"] = 0;
      }

      if (mProcessingUpdateQuery != null) {
         MainController.CancelRequest(mProcessingUpdateQuery);
         mProcessingUpdateQuery = null;
      }

      mLastResponse = null;

      mTopIndex = 0;
      mTotalNumRows = 0;

      SetLoadingStatus(false);

      mRootContext["isAtBottom"] = 1;
      mRootContext["isAtTop"] = 1;
   }

   /// <summary>
   /// Starts over from rank 0. Because ClearResults zeroed mTotalNumRows, RequestResultsUpdate(0)
   /// clamps to from 0, to 0. That is a one-row query, and OnInitialAllianceSearchData uses only
   /// its TotalNumRows. A null request, such as a name filter with no key, leaves loading off.
   /// </summary>
   public void RefreshResults() {
      ClearResults();

      mProcessingUpdateQuery = RequestResultsUpdate(TOP_INDEX, CreateResponseCallback(OnInitialAllianceSearchData));
      if (mProcessingUpdateQuery != null) {
         SetLoadingStatus(true);
      }
   }

   /// <summary>
   /// Builds a window centred on topRank and shifts it at either end. Total 1000, topRank 20: from
   /// -30 becomes 0 and to grows by 30 to 100. Total 130, topRank 120: to 170 passes 130, so from
   /// 70 moves back by 40 to 30 and to becomes 130.
   /// </summary>
   AllianceSearchRequest RequestResultsUpdate(int topRank, Call callback) {
      var fromRank = topRank - HALF_ROWS_PER_QUERY;
      var toRank = topRank + HALF_ROWS_PER_QUERY;
      if (fromRank < 0) {
         toRank += Mathf.Abs(fromRank);
         fromRank = 0;
      }
      if (toRank >= mTotalNumRows) {
         fromRank = Mathf.Max(fromRank - (toRank - mTotalNumRows), 0);
         toRank = mTotalNumRows;
      }

      return MainController.RequestResults(fromRank, toRank, callback);
   }
   #endregion // Search methods

   #region Data refreshing
   /// <summary>
   /// Keeps the flag and the loading context value in step.
   /// </summary>
   void SetLoadingStatus(bool loading) {
      mIsLoading = loading;
      mRootContext["loading"] = loading ? 1 : 0;
   }

   /// <summary>
   /// Renders the page at topIndex into rows rowOffset onward from the cache. When the cache does
   /// not cover the page, it requests data and returns ReturnToNormalImmediate instead.
   /// </summary>
   ScrollViewFlipPageResponse SetPageTop(int topIndex, int rowOffset = 0) {
      // Valid index?
      if (topIndex < 0) {
         return ScrollViewFlipPageResponse.ReturnToNormal;
      }

      // Set this immediately so we can track further page changes that happen before the query returns
      mTopIndex = topIndex;

      var lastFrom = 0;
      var topLocal = 0;
      var toLocal = 0;
      if (mLastResponse != null) {

         if (mLastResponse.NumRows == 0) {
            // No entries. Throw up the empty message and bail
            mRootContext["isAtBottom"] = 1;
            mRootContext["isAtTop"] = 1;
            return ScrollViewFlipPageResponse.ReturnToNormal;
         }

         // Determine local indexes of the page within the mLastResponse
         lastFrom = mLastResponse.Index;
         // Example: a cache starting at rank 50 and topIndex 60 give topLocal 10 and, with 10 rows
         // per page, toLocal 20.
         topLocal = topIndex - lastFrom;
         toLocal = topLocal + NumRowsPerPage;
      }

      // Request new data? Will always fire on the first call.
      var requestNewData = (mLastResponse == null || topIndex < mLastResponse.Index || (toLocal > mLastResponse.NumRows && lastFrom + toLocal < mLastResponse.TotalNumRows));
      if (requestNewData) {
         // Hide all rows
         for (int r = 0; r < NumRowsPerPage; ++r) {
            mRowContext.Get(r.ToString())["valid"] = 0;
         }

         SetLoadingStatus(true);

         // A query already pending will return through OnUpdateSearchData, which treats it as full
         // while loading and calls SetPageTop again. A null request resets everything.
         if (mProcessingUpdateQuery == null) {
            mProcessingUpdateQuery = RequestResultsUpdate(topIndex, CreateResponseCallback(OnFullAllianceSearchData));
            if (mProcessingUpdateQuery == null) {
               ClearResults();
            }
         }
         return ScrollViewFlipPageResponse.ReturnToNormalImmediate;
      }

      // Clamps the last page of the result set to the rows actually returned.
      toLocal = Mathf.Min(toLocal, mLastResponse.NumRows);

      #region Request new data for anticipation (if required and not happening)
      if (mProcessingUpdateQuery == null) {

         // lastTo is the last cached rank. The update bounds show whether a shifted window could
         // add rows at that end; e.g. lastFrom 0 gives fromRankUpdate 0, so there is no upward
         // fetch.
         var lastTo = mLastResponse.Index + mLastResponse.NumRows - 1;
         var numRowsLeft = mLastResponse.NumRows - toLocal;

         var fromRankUpdate = Mathf.Max(lastFrom - HALF_ROWS_PER_QUERY, 0);
         var toRankUpdate = Mathf.Min(lastTo + HALF_ROWS_PER_QUERY, mLastResponse.TotalNumRows - 1);

         var requestUpdate = false;
         // Example: cache 0..100 of 1000, topIndex 85, 10 per page, threshold 10. That leaves 6
         // rows and toRankUpdate 150 ≠ 100, so it requests a window centred on rank 100, i.e.
         // 50..150.
         if (numRowsLeft < NumLinesToEndForNextQuery && toRankUpdate != lastTo) {
            // Near the bottom; request more data
            mProcessingUpdateQuery = RequestResultsUpdate(lastTo, CreateResponseCallback(OnUpdateSearchData));
            requestUpdate = mProcessingUpdateQuery == null;
         } else if (topLocal < NumLinesToEndForNextQuery && fromRankUpdate != lastFrom) {
            // Near the top; request more data
            mProcessingUpdateQuery = RequestResultsUpdate(lastFrom, CreateResponseCallback(OnUpdateSearchData));
            requestUpdate = mProcessingUpdateQuery == null;
         }

         // If request fails, on no more results, hide the rows that should be at the bottom and bail
         if (requestUpdate) {
            ClearResults();
            return ScrollViewFlipPageResponse.ReturnToNormal;
         }
      }
      #endregion // request new data

      // Populate with current data
      var rowCount = 0;
      // lr indexes mLastResponse.Rows, while rowCount counts from 0, so the target context is
      // rowOffset plus rowCount.
      for (int lr = topLocal; lr < toLocal; ++lr) {

         var row = mRowContext.Get((rowOffset + rowCount).ToString());
         mLastResponse.WriteToContext(lr, row);

         var hasInviteFromThisAlliance = false;
         // Scans every invite object once per row to flag rows whose alliance has an invite object
         // present.
         var invites = RootView.Inst.BaseControl.FindAllObjectsOf<BaseAllianceInviteController>();
         foreach (var invite in invites) {
            if (invite.AllianceId == mLastResponse.Rows[lr].AllianceId) {
               hasInviteFromThisAlliance = true;
               break;
            }
         }
         row["invited"] = hasInviteFromThisAlliance ? 1 : 0;
         row["requested"] = RootView.Inst.AllianceControl.HasUserRequestedInvite(mLastResponse.Rows[lr].AllianceId) ? 1 : 0;
         // Alternates from 0 on each page, so the first visible row always gets 1.
         row["borderAlt"] = (rowCount % 2 == 0) ? 1 : 0;

         ++rowCount;
      }

      // Hide unused rows
      for (; rowCount < NumRowsPerPage; ++rowCount) {
         mRowContext.Get((rowOffset + rowCount).ToString())["valid"] = 0;
      }

      // Only renders at offset 0 set the page button flags; a flip table render leaves them for
      // the redraw from OnFlipComplete.
      if (rowOffset == 0) {
         // Set page buttons 'disabled' state
         mRootContext["isAtBottom"] = (lastFrom + toLocal >= mLastResponse.TotalNumRows) ? 1 : 0;
         mRootContext["isAtTop"] = (mTopIndex == 0) ? 1 : 0;
      }

      SetLoadingStatus(false);
      return ScrollViewFlipPageResponse.DoFlipAnimation;
   }

   /// <summary>
   /// Ignores responses arriving with no query outstanding. While loading, the page is waiting for
   /// this data, so it is handled as a full response. Otherwise it quietly replaces the cache, and
   /// the next SetPageTop uses it.
   /// </summary>
   void OnUpdateSearchData(AllianceSearchResponse data) {
      if (mProcessingUpdateQuery == null) return;
      mProcessingUpdateQuery = null;

      if (mIsLoading) {
         // Treat it like a full request
         OnFullAllianceSearchData(data);
      } else {
         log.Info("Pre-emptive request for search data '", data.SearchKey, "' yielded ", data.NumRows, " of ", mTotalNumRows, " rows");
         mTotalNumRows = data.TotalNumRows;
         mLastResponse = data;
         mRootContext["refineSearch"] = data.TotalNumRows < MaxSearchResults ? 0 : 1;

         OnNewAllianceSearchData(data);
      }
   }

   public void OnNewAllianceSearchData(AllianceSearchResponse data) {
   }

   /// <summary>
   /// Stores the response and redraws at mTopIndex. Loading is cleared here for empty results
   /// because SetPageTop returns early on zero rows without clearing it.
   /// </summary>
   void OnFullAllianceSearchData(AllianceSearchResponse data) {
      mProcessingUpdateQuery = null;
      log.Info("Alliance search '", data.SearchKey, "' returned ", data.NumRows, " of ", data.TotalNumRows, " rows");

      mTotalNumRows = data.TotalNumRows;
      mLastResponse = data;
      mRootContext["refineSearch"] = data.TotalNumRows < MaxSearchResults ? 0 : 1;

      if (mLastResponse.NumRows == 0) {
         SetLoadingStatus(false);
      }

      SetPageTop(mTopIndex);
   }

   /// <summary>
   /// Records only the total and leaves mLastResponse null, so SetPageTop(0) issues the full
   /// windowed request, now sized by that total.
   /// </summary>
   void OnInitialAllianceSearchData(AllianceSearchResponse data) {
      mProcessingUpdateQuery = null;
      log.Info("Alliance search initial data '", data.SearchKey, "' returned ", data.NumRows, " of ", data.TotalNumRows, " rows");

      mTotalNumRows = data.TotalNumRows;
      SetPageTop(TOP_INDEX);
   }

   /// <summary>
   /// Does nothing until a response is cached.
   /// </summary>
   public void MoveToTop() {
      if (mLastResponse != null) {
         SetPageTop(TOP_INDEX);
      }
   }
   #endregion // data refreshing     
}
