/*
 * Runs the join tab of the alliance dialog. Filter tabs for planet, sector, name and tag decide
 * what AllianceSearchController lists, and this class turns the controller's rank ranges into
 * AllianceSearchRequestManager queries. Selecting a tab disables the old filter, clears results,
 * enables the new filter and refreshes; the controller then calls back RequestResults and
 * CancelRequest. Name and tag filters also need a typed key of at least mMinSearchLength
 * characters before any request is made. Row objects are built here through NewRow, their contexts
 * get defaults in InitSearch, and their join and info clicks are handled here.
 */
using UnityEngine;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.Tab;

using Lib.Core;
using Lib.Core.Process;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Assets.Game.Src.Game.Comms.Messages;
using Lib.Engine.Components;
using System.Collections.Generic;


namespace Game.UIControllers.AllianceDialog.Components.Join {
   public class AllianceJoinContent : TabContent {

        #region Consts
        private const string SEARCH_PLANET_TAB_ID = "search_planet";
        private const string SEARCH_SECTOR_TAB_ID = "search_sector";
        private const string SEARCH_NAME_TAB_ID = "search_name";
        private const string SEARCH_TAG_TAB_ID = "search_tag";
        #endregion

        #region Prefabs
        [SerializeField] AllianceSearchRowController RowPrefab;
        #endregion // Prefabs

        #region Unity Scene Links
        [SerializeField] AllianceSearchController mSearchController;
        [SerializeField] TabGroupManager mSearchFilters;
        [SerializeField] UIInput mSearchField;
        [SerializeField] MultiStateButton mSearchButton;
        [SerializeField] MultiStateButton mFilterFull;
        [SerializeField] AllianceInputValidator mInputValidator;
        #endregion // Unity Scene Links

        #region Data Member
        /// <summary>
        /// Minimum characters for name and tag searches; both the button state and
        /// SearchByNameOrTag check it.
        /// </summary>
        [SerializeField] int mMinSearchLength = 2;
        private EventDelegate mSearchChangedEvent;
        /// <summary>
        /// NONE between DisableCurrentFilter and EnableFilter; EnableFilter only switches filters
        /// when it is NONE.
        /// </summary>
        private Filter mSelectedFilter;
        /// <summary>
        /// Null until the search button runs for name or tag, so those filters request nothing
        /// before then.
        /// </summary>
        private string mSearchKey;
        private ContextPathComponent mRootPath;
        public bool DelayAllRequestUpdates;
        public float DelayAllRequestTime;
        #endregion // Data Member

        #region Static
        static Logger log = Log.GetLoggerForClass(typeof(AllianceJoinContent));
        #endregion // Static


        void Awake ()
        {
            mInputValidator.Init();

            mSearchButton.ButtonEnabled = false;

           // A static event, so OnDestroy must remove this handler or the event would keep a
           // reference to the destroyed object.
           TabGroupManager.OnTabSelectedEvent += this.OnTabSelected;

           mSearchField.defaultText = Context.Root.Process("[/s.search:U]");
           // NGUI finds the handler by the method name string, so renaming OnSearchChanged breaks
           // this binding.
           mSearchChangedEvent = new EventDelegate(this, "OnSearchChanged");
           mSearchField.onChange.Add(mSearchChangedEvent);

           // Field and button stay hidden until a name or tag filter enables them.
           mSearchField.gameObject.SetActive(false);
           mSearchButton.gameObject.SetActive(false);

           if (mFilterFull != null) {
              // Selected by default, so planet and sector searches start out excluding full
              // alliances.
              mFilterFull.Selected = true;
              mFilterFull.gameObject.SetActive(false);
              mFilterFull.OnSelectedChanged += OnFilterFullChanged;
           }

           // Sets up the row contexts and then the search controller.
           InitSearch();
        }

        void OnDestroy() {
           TabGroupManager.OnTabSelectedEvent -= this.OnTabSelected;

           mSearchField.onChange.Remove(mSearchChangedEvent);

           if (mFilterFull != null) {
              mFilterFull.OnSelectedChanged -= OnFilterFullChanged;
           }
        }

        /// <summary>
        /// Planet and sector filters ignore this. The key is stored only when it is long enough,
        /// and RefreshResults then reaches it through RequestResults.
        /// </summary>
        public void SearchByNameOrTag() {
            if (mSearchField.value.Length >= mMinSearchLength) {
                switch (mSelectedFilter) {
                    case Filter.NAME:
                        mSearchKey = mSearchField.value;
                        mSearchController.RefreshResults();
                        break;
                    case Filter.TAG:
                        mSearchKey = mSearchField.value;
                        mSearchController.RefreshResults();
                        break;
                }
            }

        }

        void OnSearchChanged() {
           mSearchButton.ButtonEnabled = mSearchField.value.Length >= mMinSearchLength;            
        }

        void OnTabSelected(Tab tab) {
           // Only tabs at the search filters' level count. An unknown tab id keeps the current
           // filter, and reselecting the same filter does nothing.
           if (tab.mLevel == mSearchFilters.mLevel) {

              var filter = mSelectedFilter;
              switch (tab.mTabId) {
                 case SEARCH_PLANET_TAB_ID:
                    filter = Filter.PLANET;
                    break;
                 case SEARCH_SECTOR_TAB_ID:
                    filter = Filter.SECTOR;
                    break;
                 case SEARCH_NAME_TAB_ID:
                    filter = Filter.NAME;
                    break;
                 case SEARCH_TAG_TAB_ID:
                    filter = Filter.TAG;
                    break;
              }

              if (filter != mSelectedFilter) {
                 DisableCurrentFilter();
                 EnableFilter(filter);
              }
           }
        }

        void EnableSearch() {
           mSearchField.gameObject.SetActive(true);
           mSearchButton.gameObject.SetActive(true);

           // Length limit and validator depend on the filter; any other filter leaves the limit at
           // 0.
           int maxLength = 0;
           switch (mSelectedFilter) {
              case Filter.NAME:
                 maxLength = mInputValidator.NameLengthMax;
                 // Each handler added here is removed in DisableSearch, which must see the same
                 // mSelectedFilter to remove the right one.
                 mSearchField.onValidate += mInputValidator.AllianceNameValidate;
                 break;
              case Filter.TAG:
                 maxLength = mInputValidator.TagLengthMax;
                 mSearchField.onValidate += mInputValidator.AllianceTagValidate;
                 break;
           }

           mSearchField.characterLimit = maxLength;
        }

        void DisableSearch() {
           switch (mSelectedFilter) {
              case Filter.NAME:
                 mSearchField.onValidate -= mInputValidator.AllianceNameValidate;
                 break;
              case Filter.TAG:
                 mSearchField.onValidate -= mInputValidator.AllianceTagValidate;
                 break;
           }

           mSearchField.value = string.Empty;
           mSearchField.gameObject.SetActive(false);
           mSearchButton.gameObject.SetActive(false);
        }

        void EnableFilterFull() {
           if (mFilterFull != null) {
              mFilterFull.gameObject.SetActive(true);
           }
        }

        void DisableFilterFull() {
           if (mFilterFull != null) {
              mFilterFull.gameObject.SetActive(false);
           }
        }

        /// <summary>
        /// Toggling the full-alliance filter reruns the search from rank 0 with the new setting.
        /// </summary>
        public void OnFilterFullChanged() {
           mSearchController.RefreshResults();
        }

        /// <summary>
        /// Runs before EnableFilter on every switch; afterwards mSelectedFilter is NONE and the
        /// list is empty.
        /// </summary>
        void DisableCurrentFilter() {
           switch (mSelectedFilter) {
              case Filter.NAME:
                 DisableSearch();
                 break;
              case Filter.TAG:
                 DisableSearch();
                 break;
              case Filter.PLANET:
                 DisableFilterFull();
                 break;
              case Filter.SECTOR:
                 DisableFilterFull();
                 break;
           }
           mSelectedFilter = Filter.NONE;
           mSearchController.ClearResults();
        }

        /// <summary>
        /// Planet and sector get an unbounded cap, so refineSearch stays 0 for any total below
        /// int.MaxValue. Name and tag cap at 200, so a total of 200 or more sets it to 1. The key
        /// is reset, so name and tag show no rows until a search.
        /// </summary>
        void EnableFilter(Filter filter) {
           if (mSelectedFilter == Filter.NONE) {
              mSelectedFilter = filter;
              mSearchKey = null;

              switch (mSelectedFilter) {
                 case Filter.PLANET:
                    mSearchController.MaxSearchResults = int.MaxValue;
                    EnableFilterFull();
                    break;
                 case Filter.SECTOR:
                    mSearchController.MaxSearchResults = int.MaxValue;
                    EnableFilterFull();
                    break;
                 case Filter.NAME:
                    mSearchController.MaxSearchResults = 200;
                    EnableSearch();
                    break;
                 case Filter.TAG:
                    mSearchController.MaxSearchResults = 200;
                    EnableSearch();
                    break;
              }
           }
           // Refreshes even when no switch happened because a filter was still selected.
           mSearchController.RefreshResults();
        }

        /// <summary>
        /// Reads the member cap from the root context and returns 0 when the value is absent.
        /// </summary>
        int MaxAllianceMembers() {
           int result = 0;
           if (Context.Root.TryGetValue("objects.AllianceMember.max", out result)) {
              return result;
           }
           return 0;
        }

        /// <summary>
        /// Ranges are inclusive: from 0 to 30 fetches 31 results. Returns null for NONE, or for
        /// name and tag without a key, and callers treat null as a failed request.
        /// </summary>
        public AllianceSearchRequest RequestResults(int fromIndex, int toIndex, Call<AllianceSearchResponse> callback) {
           var searchRank = fromIndex;
           var numToFetch = toIndex - fromIndex + 1;

           var excludeFull = mFilterFull != null && mFilterFull.Selected;

           switch (mSelectedFilter) {
              case Filter.PLANET:
                 if (excludeFull) {
                    // Excluding full alliances passes 0 and one less than the member cap, e.g. a
                    // cap of 50 gives 0 and 49.
                    return AllianceSearchRequestManager.Inst.RequestByPlanet(searchRank, numToFetch, 0, MaxAllianceMembers() - 1, callback);
                 } else {
                    return AllianceSearchRequestManager.Inst.RequestByPlanet(searchRank, numToFetch, callback);
                 }
              case Filter.SECTOR:
                 if (excludeFull) {
                    return AllianceSearchRequestManager.Inst.RequestBySector(searchRank, numToFetch, 0, MaxAllianceMembers() - 1, callback);
                 } else {
                    return AllianceSearchRequestManager.Inst.RequestBySector(searchRank, numToFetch, callback);
                 }
              case Filter.NAME:
                 if (mSearchKey != null) {
                    return AllianceSearchRequestManager.Inst.RequestByName(mSearchKey, searchRank, numToFetch, callback);
                 }
                 break;
              case Filter.TAG:
                 if (mSearchKey != null) {
                    return AllianceSearchRequestManager.Inst.RequestByTag(mSearchKey, searchRank, numToFetch, callback);
                 }
                 break;
           }

           return null;
        }

        public void CancelRequest(AllianceSearchRequest request) {
           AllianceSearchRequestManager.Inst.CancelRequest(request);
        }

        #region Row Callbacks
        /// <summary>
        /// Opens the info popup only for rows marked valid with a non-empty alliance id; the popup
        /// receives RemoveInvite as its callback.
        /// </summary>
        void OnInfoClick(AllianceSearchRowController row) {
            var context = row.CurrentContext;

            int valid;
            string allianceId;
            if (context.TryGetValue("valid", out valid) && context.TryGetValue("allianceId", out allianceId)) {

                if (valid == 1 && !string.IsNullOrEmpty(allianceId)) {
                    RootView.Inst.AddAllianceInfoPopup(allianceId, Call<string>.Make(this.RemoveInvite), null);
                }
            }

        }


        /// <summary>
        /// Disposes the invite object with this id, if one exists.
        /// </summary>
        void RemoveInvite(string inviteId) {
           var obj = RootView.Inst.BaseControl.FindObj<BaseAllianceInviteController>(inviteId);
           if (obj != null) {
              obj.Dispose();
           }
        }

        /// <summary>
        /// A pending invite from the row's alliance takes precedence and is accepted and then
        /// removed. Otherwise public alliances get a join command and private ones an invite
        /// request.
        /// </summary>
        public void OnJoinClick(AllianceSearchRowController row) {
            var context = row.CurrentContext;

            var allianceId = (string)context["allianceId"];
            var isPublic = ((int)context["public"]) != 0;

            string inviteId = null;
            foreach (var invite in RootView.Inst.BaseControl.FindAllObjectsOf<BaseAllianceInviteController>()) {
                if (invite.AllianceId == allianceId) {
                    inviteId = invite.Id;
                    break;
                }
            }

            if (inviteId != null) {
                RootView.Inst.BaseComms.AcceptAllianceInvite(inviteId);
                RemoveInvite(inviteId);
            } else if (allianceId != BaseAllianceController.INVALID_ALLIANCE_ID) {
                if (isPublic) {
                   RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseJoin(allianceId));
                } else {
                   // Marks the row at once and records the request with AllianceControl, whose
                   // HasUserRequestedInvite keeps the flag set when SetPageTop redraws rows.
                   context["requested"] = 1;
                   RootView.Inst.AllianceControl.OnRequestedInvite(allianceId);
                   RootView.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseRequestInvite(allianceId));
                }
            }
        }
        #endregion

        /// <summary>
        /// Wires the row's join and info events to this class, stretches it to the container and
        /// binds it to the given context path, which the controller sets to the row index.
        /// </summary>
        public AllianceSearchRowController NewRow(GameObject parent, GameObject stretchContainer, string name, string context) {

            var newSearchRowObj = NGUITools.AddChild(parent, RowPrefab.gameObject);
            var newSearchRow = newSearchRowObj.GetComponent<AllianceSearchRowController>();

            newSearchRow.OnJoin += this.OnJoinClick;
            newSearchRow.OnInfo += this.OnInfoClick;
            newSearchRowObj.name = name;

            // Update size of alliance search container
            var row = newSearchRowObj.GetComponent<UIStretch>();
            row.container = stretchContainer;
            row.UpdateNow();

            // Set the context path of this row
            newSearchRowObj.SetContext(context);

            return newSearchRowObj.GetComponent<AllianceSearchRowController>();
        }

        public void InitSearch() {

            mRootPath = GetComponent<ContextPathComponent>();
            DebugUtils.Assert(mRootPath != null);
            var root = mRootPath.FullContextPath;

            var var = Context.Root.Get(root);

            var["enableBrag"] = RootView.Inst.PlatformComms.CanBrag ? 1 : 0;

            // flags for the scroll buttons
            var["isAtBottom"] = 1;
            var["isAtTop"] = 1;

            // Starts as loading; the controller's ClearResults and SetPageTop clear it later.
            var["loading"] = 1;

            // default to the simple search message
            var["refineSearch"] = 0;

            var rowRoot = ">/" + root;

            // set defaults in the context
            var numRows = mSearchController.GetMaxRows();
            var rowsVar = var.Get("rows");
            for (int r = 0; r < numRows; ++r) {
                var rowContext = rowsVar.Get(r.ToString());
                AllianceSearchResult.WriteDefaultsToContext(rowContext);

                rowContext["lbRoot"] = rowRoot;
                rowContext["borderAlt"] = (r % 2 == 0) ? 1 : 0;
                rowContext["invited"] = 0;
                rowContext["requested"] = 0;
            }

            // Force update all the data
            this.gameObject.ForceUpdateContext();
            mSearchController.Init();
        }

        public void OnTopOfPageClick() {
            if (mSearchController != null) {
                mSearchController.MoveToTop();
            }
        }

        /// <summary>
        /// The page buttons flip straight into the main rows through FlipPageNow, with no flip
        /// animation.
        /// </summary>
        public void OnPageDownClick() {
            if (mSearchController != null) {
                mSearchController.FlipPageNow(true);
            }
        }

        public void OnPageUpClick() {
            if (mSearchController != null) {
                mSearchController.FlipPageNow(false);
            }
        }

        /// <summary>
        /// RequestResults returns null for NONE, so no query runs without an active filter.
        /// </summary>
        private enum Filter {
            NONE = 0,
            PLANET = 1,
            SECTOR = 2,
            NAME = 3,
            TAG = 4,
        }
    }
}
