/*
 * Drives one tab of a leaderboard: it builds row widgets, requests ranked rows through
 * LeaderboardRequestManager and writes them into a UI Context tree under the keys "player", "top"
 * and "rows". ActivateView starts the flow, and with no cached player row RefreshView first asks
 * for the user's own row. OnInitialUserDataRecieved then fetches the top three if needed and pages
 * to the player, or to rank 1 for target lists. SetPageTop shows a page from the cached
 * mLastResponse when that covers it; otherwise it clears the rows and queries a window of ranks,
 * whose reply comes back through OnFullLeaderBoardData and calls it again. The page-flip component
 * drives paging through OnFlipPage and OnFlipComplete.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Core.Logging;
using Lib.Engine.GameData;
using Lib.Engine.Components;
using Game;
using Game.UIControllers.Common;
using Game.Entity;
using Game.Leaderboard;
using Game.Controllers;
using Game.Controllers.Base;

public class LeaderboardViewController : ContextComponent, IScrollViewPageFlipController
{
	private static Lib.Core.Logging.Logger log= Log.GetLoggerForClass(typeof(LeaderboardViewController));
	
	/// <summary>
	/// The two Attackable values make a target list (IsTargetList), which has no top-three table
	/// and opens at rank 1 once the player row arrives; the other values are normal lists that page
	/// to the player.
	/// </summary>
	public enum LeaderboardViewType
	{
		 NormalPlanet = 0
		,NormalSector = 1
		,AttackablePlanet = 2
		,AttackableSector = 3
		,Alliance = 4
	}
	
	/// <summary>
	/// Not used as a row count here; RequestLBUpdateQuery compares a map id against it when picking
	/// the target list's planet.
	/// </summary>
	private const int MAX_ROWS_PER_QUERY = 100;
	/// <summary>
	/// Half-width of the rank window RequestLBUpdateQuery asks for around a rank, and the margin
	/// SetPageTop uses to see whether the server has rows beyond the cached ones.
	/// </summary>
	private const int HALF_ROWS_PER_QUERY = 50;
	/// <summary>
	/// Pads row object names to four digits, so row 7 is named "0007".
	/// </summary>
	private const string ROW_FORMAT_STR = "0000";
	
	/// <summary>
	/// Editor-set pair, exposed unchanged through GetBragMessages.
	/// </summary>
	[Serializable]
	public class BragMessageData : TaldevexObject
	{
		public string Ident;
		public string MessageId;
	}
	
	// Editor:
	[SerializeField] private LeaderboardController MainController;
	[SerializeField] private string TabName;
	[SerializeField] private LeaderboardViewController.LeaderboardViewType ViewType;

	// Top (Fixed 3 Row) Order List
	[SerializeField] private UIWidget TopStretchWidgit;
	[SerializeField] private UITable TopTable;
	
	// Non-Dynamic Order List
	[SerializeField] private UIWidget PageStretchWidgit;
	[SerializeField] private UITable PageTable;
	[SerializeField] private UITable PageFlipTable;
	[SerializeField] private ScrollViewPageFlipComponent FlipPageComponent;
	[SerializeField] private UIScrollView ScrollView;
	
	[SerializeField] private LeaderboardRowController RowPrefab;
	
	/// <summary>
	/// Rows shown per page; Init builds twice this many row widgets, one set for the page table and
	/// one for the flip table.
	/// </summary>
	[SerializeField] private int NumRowsPerPage;
	/// <summary>
	/// Prefetch threshold: when fewer than this many cached rows remain after or before the page,
	/// SetPageTop requests the next window.
	/// </summary>
	[SerializeField] private int NumLinesToEndForNextQuery;
	/// <summary>
	/// How many ranks above the player PlayerPage starts the page.
	/// </summary>
	[SerializeField] private int PlayerOffsetFromTop;
	/// <summary>
	/// Smallest rank a page may start at; paging, PlayerPage and MoveToTopOfLeaderboard clamp to
	/// it.
	/// </summary>
	[SerializeField] private int MinRankInMainList;
	
	[SerializeField] private BragMessageData[] BragMessages;

	[SerializeField] private bool DelayRequestUpdates;
	[SerializeField] private float DelayRequestTime;
	
	// Private Members
	private bool mDisposed;
	
	/// <summary>
	/// Resolved from FullContextPath in Init; mTopContext and mRowContext are its "top" and "rows"
	/// children, whose children are named by slot number.
	/// </summary>
	private Context mRootContext;
	private Context mTopContext;
	private Context mRowContext;
	
	/// <summary>
	/// The user's (or alliance's) own row, null until a response containing UserId arrives;
	/// MoveToPlayer resets it to force a reload.
	/// </summary>
	private LeaderBoardRow mUserData;
	
	/// <summary>
	/// Latest window of rows; SetPageTop draws pages from it and only queries when the page falls
	/// outside it.
	/// </summary>
	private LeaderboardResponse mLastResponse;
	
	/// <summary>
	/// Wraps one entry of a player or alliance response so both kinds can be cached and written to
	/// a Context the same way. Init returns false, and CreateLeaderBoardRow then yields null, when
	/// the response is of the other type or the index is out of range.
	/// </summary>
	private abstract class LeaderBoardRow : TaldevexObject
	{
		public abstract int Index { get; }
		
		public abstract void WriteToContext(Context context);
		
		public abstract bool Init(LeaderboardResponse data, int index);
	}
	
	private class AllianceLeaderBoardRow : LeaderBoardRow
	{
		private AllianceSearchResult mRow;
		
		public override bool Init(LeaderboardResponse data, int index)
		{
			AllianceLeaderboardResponse response = data as AllianceLeaderboardResponse;
			if (response != null)
			{
				AllianceSearchResult[] resp_data = response.Rows;
				int resp_len = resp_data.Length;
				if (index >= 0 && index < resp_len)
				{
					mRow = resp_data[index];
					return true;
				}
			}
			
			return false;
		}
		
		public override int Index
		{
			// Alliance rows report their Rank, player rows their item Index; PlayerPage uses this
			// value as the rank.
			get { return mRow.Rank; }
		}
		
		public override void WriteToContext(Context context)
		{
			// Player row defaults are written first, so player fields in the shared context get
			// default values before the alliance fields are written on top.
			PlayerLeaderBoardItem.WriteDefaultsToContext(context);
			mRow.WriteToContext(context);
		}
	}
	
	private class PlayerLeaderBoardRow : LeaderBoardRow
	{
		private PlayerLeaderBoardItem mRow;
		
		public override bool Init(LeaderboardResponse data, int index)
		{
			PlayerLeaderboardResponse response = data as PlayerLeaderboardResponse;
			if (response != null)
			{
				PlayerLeaderBoardItem[] resp_data = response.Rows;
				int resp_len = resp_data.Length;
				// Player entries must also pass IsValid; an invalid one makes the row null.
				if (index >= 0 && index < resp_len && resp_data[index].IsValid)
				{
					mRow = resp_data[index];
					return true;
				}
			}
			
			return false;
		}
		
		public override int Index
		{
			get { return mRow.Index; }
		}
		
		public override void WriteToContext(Context context)
		{
			// Mirror of the alliance case: alliance defaults go in first, then the player fields.
			AllianceSearchResult.WriteDefaultsToContext(context);
			mRow.WriteToContext(context);
		}
	}
	
	/// <summary>
	/// Cached top-three rows that ActivateView replays into the "top" context; entries stay null
	/// until filled.
	/// </summary>
	private LeaderBoardRow[] mTopRowResponses = new LeaderBoardRow[3];
	
	// Requests
	private LeaderboardRequest mProcessingUpdateQuery;
	private LeaderboardRequest mTop3UpdateQuery;
	
	// UI
	private LeaderboardRowController[] mTopRows;
	private LeaderboardRowController[] mPageRows;
	
	// State
	private bool mIsLoading;
	private bool mActiveView;
	private bool mLoadingPlayerData;
	
	/// <summary>
	/// Rank at the top of the displayed page; OnFlipComplete, RefreshView and OnFullLeaderBoardData
	/// redraw from it.
	/// </summary>
	private int mTopRank;
	/// <summary>
	/// Total ranks reported by the server, taken from the latest response.
	/// </summary>
	private int mTotalNumRows;
	
	public BragMessageData[] GetBragMessages
	{
		get { return BragMessages; }
	}
	
	private bool IsPlanetView
	{
		get
		{
			return ViewType == LeaderboardViewType.AttackablePlanet ||
				ViewType == LeaderboardViewType.NormalPlanet;
		}
	}
	
	private bool IsSectorView
	{
		get
		{
			return ViewType == LeaderboardViewType.AttackableSector ||
				ViewType == LeaderboardViewType.NormalSector;
		}
	}
	
	private bool IsAllianceView
	{
		get
		{
			return ViewType == LeaderboardViewType.Alliance;
		}
	}
	
	// get the home map type
	private int GetHomeMetaId
	{
		get
		{
			return IsPlanetView ? Singleton<RootView>.Inst.HomePlanet : Singleton<RootView>.Inst.HomeSector;
		}
	}
	
	// dynamically updating list (target list)?
	private bool IsTargetList
	{
		get
		{
			return ViewType == LeaderboardViewType.AttackablePlanet ||
				ViewType == LeaderboardViewType.AttackableSector;
		}
	}
	
	private bool IsNormalList
	{
		get { return !IsTargetList; }
	}
	
	/// <summary>
	/// Starts the page PlayerOffsetFromTop ranks above the player, clamped so a full page fits.
	/// With 10 rows per page, offset 3, minimum 1 and 200 rows, a player at rank 57 gives clamp(54,
	/// 1, 191) = 54; a player at rank 8 gives MinRankInMainList, as the first page already shows
	/// them.
	/// </summary>
	private int PlayerPage
	{
		get
		{
			DebugUtils.Assert(!IsTargetList, "Player page is not relevant and should not be called when in target list mode");
			if (mUserData != null)
				if (mUserData.Index <= NumRowsPerPage)
					return MinRankInMainList;
				else
					return Mathf.Clamp(mUserData.Index - PlayerOffsetFromTop, MinRankInMainList, mTotalNumRows - NumRowsPerPage + 1);
			else
				return MinRankInMainList;
		}
	}
	
	/// <summary>
	/// Id searched for with FindUser: the alliance id in the alliance view, otherwise the
	/// configured user id.
	/// </summary>
	public string UserId
	{
		get { return IsAllianceView ? Singleton<RootView>.Inst.AllianceControl.AllianceId : Singleton<Config>.Inst.USER_ID; }
	}

	public LeaderboardViewType GetViewType()
	{
		return ViewType;
	}
	
	public string GetTabName()
	{
		return TabName;
	}
	
	/// <summary>
	/// Counts the page rows plus the flip rows built by Init.
	/// </summary>
	public int GetMaxRows()
	{
		return NumRowsPerPage * 2;
	}
	
	/// <summary>
	/// Registers as the flip component's controller so it calls OnFlipPage and OnFlipComplete here.
	/// </summary>
	protected override void Start()
	{
		if ( FlipPageComponent != null )
		{
			FlipPageComponent.SetController(this);
		}
		
		base.Start();
	}
	
	private Call<LeaderboardResponse> CreateResponseCallback(Delegate<LeaderboardResponse> func)
	{
		return Call<LeaderboardResponse>.Make(func);
	}

	/// <summary>
	/// Must run once before ActivateView, since the later methods use the contexts resolved here.
	/// </summary>
	public void Init()
	{
		DebugUtils.Assert(mTopRows == null && mPageRows == null, "Leaderboard view initialised more than once");
		
		mRootContext = Context.Root.Get(FullContextPath);
		mTopContext = mRootContext.Get("top");
		mRowContext = mRootContext.Get("rows");
		
		// Top (Fixed) Table
		if ( IsNormalList )
		{
			// Only normal lists get the three fixed top rows; target lists get an empty array.
			mTopRows = new LeaderboardRowController[ 3 ];
			for (int i = 0; i < 3; ++i)
			{
				mTopRowResponses[i] = null;
				mTopRows[ i ] = MainController.NewRow( RowPrefab,
					TopTable.gameObject, TopStretchWidgit.gameObject,
					i.ToString(ROW_FORMAT_STR), i.ToString() );
				mTopRows[ i ].Init( null );
			}
		}
		else
			mTopRows = new LeaderboardRowController[ 0 ];
			
		// Page Table
		mPageRows = new LeaderboardRowController[ NumRowsPerPage ];
		for ( int i = 0; i < NumRowsPerPage; ++i )
		{
			mPageRows[ i ] = MainController.NewRow( RowPrefab, 
				PageTable.gameObject, PageStretchWidgit.gameObject,
				i.ToString(ROW_FORMAT_STR), i.ToString() );
			mPageRows[ i ].Init( ScrollView );
		}
		
		// Page Flip Table
		for ( int i = NumRowsPerPage; i < NumRowsPerPage * 2; ++i )
		{
			// Flip rows are numbered after the page rows and their controllers are not kept;
			// SetPageTop fills context slots NumRowsPerPage and up when given a row offset.
			MainController.NewRow( RowPrefab,
				PageFlipTable.gameObject, PageStretchWidgit.gameObject,
				i.ToString(ROW_FORMAT_STR), i.ToString() );
		}
		
		if ( TopTable != null )
		{
			TopTable.repositionNow = true;
		}
		
		PageTable.repositionNow = true;
		PageFlipTable.repositionNow = true;
		// The flip table starts hidden.
		PageFlipTable.gameObject.SetActive(false);
	}
	
	/// <summary>
	/// Moves the top rank by one page, clamped between MinRankInMainList and the last full-page
	/// start. With 10 rows per page, 35 rows and top rank 21, forward gives min(31, 26) = 26;
	/// backward from the minimum stays put and returns ReturnToNormal. The new page goes into the
	/// flip rows at offset NumRowsPerPage so the animation can show it.
	/// </summary>
	public ScrollViewFlipPageResponse OnFlipPage( bool forward )
	{
		int dir = forward ? 1 : -1;
		
		int newTop = Mathf.Clamp( mTopRank + (NumRowsPerPage * dir), MinRankInMainList,
			Mathf.Max( mTotalNumRows - NumRowsPerPage + 1, MinRankInMainList ) );
		
		// Cannot flip page - normal animation please
		if ( newTop == mTopRank )
		{
			return ScrollViewFlipPageResponse.ReturnToNormal;
		}
		
		return SetPageTop( newTop, NumRowsPerPage );
	}
	
	/// <summary>
	/// Same step as OnFlipPage, but the page is written straight into the main rows at offset 0 and
	/// no response is returned.
	/// </summary>
	public void FlipPageNow( bool forward )
	{
		int dir = forward ? 1 : -1;
		int newTop = Mathf.Clamp( mTopRank + (NumRowsPerPage * dir), MinRankInMainList, 
			Mathf.Max( mTotalNumRows - NumRowsPerPage + 1, MinRankInMainList ) );
		if ( newTop == mTopRank )
		{
			return;
		}
		
		SetPageTop( newTop );
	}
	
	/// <summary>
	/// After the animation, redraws the landed page into the main rows unless a query is pending,
	/// in which case the reply's handler redraws it.
	/// </summary>
	public void OnFlipComplete()
	{
		if ( !mIsLoading )
		{
			SetPageTop( mTopRank );
		}
	}
	
	protected override void OnEnable()
	{
		base.OnEnable();
	}

	protected override void OnDisable()
	{
		base.OnDisable();
	}

	/// <summary>
	/// Cancels both pending requests with the request manager and detaches from the flip component
	/// before the base teardown.
	/// </summary>
	protected override void OnDestroy()
	{
		mDisposed = true;
		
		// Cancel Requests
		if ( mProcessingUpdateQuery != null )
		{
			Singleton<LeaderboardRequestManager>.Inst.CancelRequest( mProcessingUpdateQuery );
			mProcessingUpdateQuery = null;
		}
		
		if ( mTop3UpdateQuery != null )
		{
			Singleton<LeaderboardRequestManager>.Inst.CancelRequest( mTop3UpdateQuery );
			mTop3UpdateQuery = null;
		}
		
		if ( FlipPageComponent != null )
		{
			FlipPageComponent.SetController( null );
			FlipPageComponent = null;
		}
		
		base.OnDestroy();
	}
	
	// Meta View
	public void ActivateView()
	{
		// Write in the top rows if appropriate
		if ( IsNormalList )
		{
			// Replays cached top rows into top slots 0 to 2, marking empty slots invalid.
			for ( int i = 0; i < 3; ++i )
			{
				Context child = mTopContext.Get( i.ToString() );
				if ( mTopRowResponses[ i ] != null )
				{
					mTopRowResponses[ i ].WriteToContext( child );
				}
				else
				{
					child["valid"] = 0;
				}
			}
		}
		
		// Must be set before RefreshView, which asserts it; SetPageTop and RequestTopThreeRows
		// also only query while it is set.
		mActiveView = true;
		
		RefreshView();
	}
	
	/// <summary>
	/// Clears the player slot and every page and flip slot, then either asks for the user's own row
	/// (first visit, or after MoveToPlayer) or redraws the current page from cached data.
	/// </summary>
	private void RefreshView()
	{
		DebugUtils.Assert( mActiveView );
		
		// Clear current user data
		mRootContext["player.valid"] = 0;
		
		// Clear current rows
		for ( int i = 0; i < NumRowsPerPage * 2; ++i )
		{
			mRowContext.Get( i.ToString() )["valid"] = 0;
		}
		
		if ( mUserData == null )
		{
			// Don't loop on retry if we are already trying to recieve data
			if ( !mLoadingPlayerData )
			{
				// MoveToPlayer cancels any pending query before calling RefreshView, which keeps
				// this assert true.
				DebugUtils.Assert( mProcessingUpdateQuery == null, 
					"Player data should be the first request. Currently processing query: ",
					mProcessingUpdateQuery != null ? mProcessingUpdateQuery.Query : "null" );
				
				SetLoadingStatus( true );
				
				mLoadingPlayerData = true;
				
				if ( IsAllianceView )
				{
					// When the user has no alliance, the first rank is requested in place of the
					// alliance's own row.
					if ( UserId == BaseAllianceController.INVALID_ALLIANCE_ID )
					{
						mProcessingUpdateQuery = Singleton<LeaderboardRequestManager>.Inst.RequestAllianceLeaderboard( 
							1, 1, CreateResponseCallback(OnInitialUserDataRecieved) );
					}
					else
					{
						mProcessingUpdateQuery = Singleton<LeaderboardRequestManager>.Inst.RequestAllianceLeaderboardByAlliance(
							UserId, 1, CreateResponseCallback(OnInitialUserDataRecieved) );
					}
				}
				else
				{
					mProcessingUpdateQuery = Singleton<LeaderboardRequestManager>.Inst.RequestLeaderboardByPlayer( 
						GetHomeMetaId, UserId, 1, CreateResponseCallback(OnInitialUserDataRecieved) );
				}
			}
		}
		else
		{
			mUserData.WriteToContext( mRootContext.Get( "player" ) );
			
			if ( !mIsLoading )
			{
				SetPageTop( mTopRank );
			}
		}
	}

	// Meta View
	public void DeactivateView()
	{
		// NOP
	}
	
	/// <summary>
	/// Reply to RefreshView's player request; clearing mLoadingPlayerData lets a later RefreshView
	/// ask again.
	/// </summary>
	public void OnInitialUserDataRecieved( LeaderboardResponse data )
	{
		DebugUtils.Assert( mLoadingPlayerData );
		
		DebugUtils.Assert( mProcessingUpdateQuery != null );
		DebugUtils.Assert( mProcessingUpdateQuery.Query == data.OriginalQuery );
		
		mProcessingUpdateQuery = null;
		
		mLoadingPlayerData = false;
		
		mTotalNumRows = data.TotalNumRows;
		
		// When the reply does not start at rank 1, the top three are not in it and are fetched
		// separately.
		if ( data.NumRows == 0 || data.GetRank( 0 ) != 1 )
		{
			// Request Top3 rows first if needed
			RequestTopThreeRows();
		}
		
		// Write local data to context, and display it in the main leadboard
		// Also handle the top 3, if appropriate
		UpdateLocalAndTopThreePlayers( data );
		
		// Target lists have no player page and start at rank 1; PlayerPage asserts it is not used
		// for them.
		if ( IsTargetList )
		{
			SetPageTop( 1 );
		}
		else
		{
			// Display local player
			SetPageTop( PlayerPage );
		}
	}
	
	/// <summary>
	/// Queries ranks 1 to 3; the reply goes to UpdateLocalAndTopThreePlayers.
	/// </summary>
	private void RequestTopThreeRows()
	{
		// Only relevant for non-target lists
		if ( !IsTargetList && mActiveView )
		{
			if ( IsAllianceView )
			{
				mTop3UpdateQuery = Singleton<LeaderboardRequestManager>.Inst.RequestAllianceLeaderboard( 1, 3, 
					CreateResponseCallback(UpdateLocalAndTopThreePlayers) );
			}
			else
			{
				mTop3UpdateQuery = Singleton<LeaderboardRequestManager>.Inst.RequestLeaderboard( 
					GetHomeMetaId, 1, 3, CreateResponseCallback(UpdateLocalAndTopThreePlayers) );
			}
		}
		else
		{
			// NOP - Reply received when request completes
		}
	}
	
	/// <summary>
	/// Handler shared by every response: rows ranked 1 to 3 are written into top slot rank minus 1,
	/// and the user's row, if present, replaces mUserData and the "player" context. Rows of other
	/// ranks are ignored here.
	/// </summary>
	private void UpdateLocalAndTopThreePlayers( LeaderboardResponse data )
	{
		mTop3UpdateQuery = null;
		
		if ( IsNormalList )
		{
			int numRows = data.NumRows;
			for ( int i = 0; i < numRows; ++i )
			{
				int rank = data.GetRank( i );
				if ( rank <= 3 )
				{
					LeaderBoardRow lb=CreateLeaderBoardRow( data, i );
					if ( lb == null )
						continue;
					log.Info( "Updating top context ", rank-1 );
					lb.WriteToContext(mTopContext.Get((rank - 1).ToString()));
					// The cache has three slots, so this expects top-ranked rows to be among the
					// first three rows of the response.
					DebugUtils.Assert(i<mTopRowResponses.Length);
					mTopRowResponses[i]= lb;
				}
			}
		}
		
		int userIndex = data.FindUser( UserId );
		// A response without the user keeps the previous mUserData.
		if ( userIndex != -1 )
		{
			log.Info( "Updating player data" );
			mUserData = CreateLeaderBoardRow( data, userIndex );
			if ( mUserData != null )
				mUserData.WriteToContext( mRootContext.Get( "player" ) );
		}
	}
	
	// Enqueues an update query for LBDialog
	private LeaderboardRequest RequestLBUpdateQuery( int topRank, Call<LeaderboardResponse> callback )
	{
		// The window is HALF_ROWS_PER_QUERY either side of topRank, shifted to stay within 1 and
		// mTotalNumRows + 1. With 80 rows, topRank 20 gives -30..70, moved to 1..100, then capped
		// to 1..81; with 520 rows, topRank 500 gives 450..550, shifted to 421..521.
		int queryMin = topRank - HALF_ROWS_PER_QUERY;
		int queryMax = topRank + HALF_ROWS_PER_QUERY;
		
		// Ensure bounds
		if ( queryMin < 1 )
		{
			queryMax += Mathf.Abs( queryMin );
			queryMin = 1;
		}
		
		if ( queryMax > mTotalNumRows )
		{
			queryMin = Mathf.Max( queryMin - (queryMax - (mTotalNumRows + 1)), 1 );
			queryMax = mTotalNumRows + 1;
		}
		
		// Target lists query around the home planet, or around the current MetaView's map when its
		// MapId is at least MAX_ROWS_PER_QUERY.
		if ( IsTargetList )
		{
			int planetId = Singleton<RootView>.Inst.HomePlanet;
			if ( Singleton<RootView>.Inst.CurrentView is MetaView &&
				Singleton<RootView>.Inst.CurrentView.Controller != null && 
				Singleton<RootView>.Inst.CurrentView.Controller.MapId >= MAX_ROWS_PER_QUERY)
				planetId = Singleton<RootView>.Inst.CurrentView.Controller.MapId;

			return Singleton<LeaderboardRequestManager>.Inst.RequestTargetsLeaderboard( planetId, queryMin, queryMax, callback );
		}
		
		if ( IsAllianceView )
		{
			return Singleton<LeaderboardRequestManager>.Inst.RequestAllianceLeaderboard( queryMin, queryMax, callback );
		}
		
		return Singleton<LeaderboardRequestManager>.Inst.RequestLeaderboard( GetHomeMetaId, queryMin, queryMax, callback );
	}
	
	/// <summary>
	/// Keeps mIsLoading and the context's "loading" flag in step.
	/// </summary>
	private void SetLoadingStatus( bool loading )
	{
		mIsLoading = loading;
		mRootContext[ "loading" ] = loading ? 1 : 0;
	}
		
	// Sets the page to the given topRank, and then the request the rows below, where rowOffset=0
	// the rows will be below the current row, and rowOffset=NumRowsPerPage, the lower half
	// will be the upper half, and the new rows will below it.
	private ScrollViewFlipPageResponse SetPageTop( int topRank, int rowOffset = 0 )
	{
		// Invalid
		if ( topRank <= 0 )
		{
			// Ranks start at 1, so a zero or negative top means no flip.
			return ScrollViewFlipPageResponse.ReturnToNormal;
		}
		
		mTopRank = topRank;
		
		int rowIndex = 0;
		int iBeg = 0;
		int iEnd = 0;
		
		if ( mLastResponse != null )
		{
			// An empty window marks the list as both top and bottom and returns without clearing
			// loading; OnFullLeaderBoardData clears it for that case.
			if ( mLastResponse.NumRows == 0 )
			{
				mRootContext[ "isAtBottom" ] = 1;
				mRootContext[ "isAtTop" ] = 1;
				return ScrollViewFlipPageResponse.ReturnToNormal;
			}
	
			// rowIndex is the rank of the first cached row, so iBeg and iEnd index the page within
			// the cache. The test below refetches when nothing is cached, the page starts before
			// the cache, or the page runs past the cached rows while more exist. With cached ranks
			// 1 to 101 of 500, top 95 and 10 per page: iBeg 94, iEnd 104 > 101 and 105 < 500, so a
			// query is made; with 103 rows in all it draws the 7 cached rows instead.
			rowIndex = mLastResponse.GetRowIndex( 0 );
			iBeg = topRank - rowIndex;
			iEnd = iBeg + NumRowsPerPage;
		}
		
		// Have we got the relevant rows?
		if ( mLastResponse == null || topRank < mLastResponse.GetRowIndex( 0 ) || 
			iEnd > mLastResponse.NumRows && 
			rowIndex + iEnd < mLastResponse.TotalNumRows )
		{
			// New page change. Clear rows
			for ( int i = 0; i < NumRowsPerPage; ++i )
			{
				mRowContext.Get( i.ToString() )["valid"] = 0;
			}
						
			SetLoadingStatus( true );
			
			// Only one query runs at a time; a pending one's reply reaches OnFullLeaderBoardData,
			// directly or through OnUpdateLeaderBoardData while loading, which redraws from
			// mTopRank.
			if ( mProcessingUpdateQuery == null && mActiveView )
			{
				mProcessingUpdateQuery = RequestLBUpdateQuery( topRank, CreateResponseCallback(OnFullLeaderBoardData) );
			}
			else
			{
				// NOP - Reply auto processed on complete
			}
			
			// Tells the flip component to skip the animation, since the rows are not there yet.
			return ScrollViewFlipPageResponse.ReturnToNormalImmediate;
		}
		
		iEnd = Mathf.Min( iEnd, mLastResponse.NumRows );
		
		if ( mProcessingUpdateQuery == null && mActiveView )
		{
			// Prefetch: downRank and upRank are the first and last cached ranks. When fewer than
			// NumLinesToEndForNextQuery cached rows remain after the page and the server has rows
			// past upRank, the window around upRank is requested. Otherwise the same check is done
			// before the page against downRank.
			int downRank = mLastResponse.GetRowIndex( 0 );
			int upRank = mLastResponse.GetRowIndex( mLastResponse.NumRows - 1 );
			int downDist = mLastResponse.NumRows - iEnd;
			int limitUpperBound = Mathf.Min( upRank + HALF_ROWS_PER_QUERY, mLastResponse.TotalNumRows );
			int limitLowerBound = Mathf.Max( downRank - HALF_ROWS_PER_QUERY, 1 );
			
			if ( downDist < NumLinesToEndForNextQuery && limitUpperBound != upRank )
			{
				mProcessingUpdateQuery = RequestLBUpdateQuery( upRank, CreateResponseCallback(OnUpdateLeaderBoardData) );
			}
			else if ( iBeg < NumLinesToEndForNextQuery && limitLowerBound != downRank )
			{
				mProcessingUpdateQuery = RequestLBUpdateQuery( downRank, CreateResponseCallback(OnUpdateLeaderBoardData) );
			}
		}
		
		// Write rows for display
		int i2 = 0;
		// Rows go into consecutive slots from rowOffset, with borderAlt alternating 1, 0, 1 from
		// the first shown row.
		for ( int i = iBeg; i < iEnd; ++i )
		{
			Context child = mRowContext.Get( (rowOffset + i2).ToString() );
			mLastResponse.WriteToContext( i, child );
			child[ "borderAlt" ] = (i2 % 2 == 0) ? 1 : 0;
			++i2;
		}
		
		// Hide remaining rows
		for ( ; i2 < NumRowsPerPage; ++i2 )
		{
			// Slots the window could not fill are marked invalid.
			mRowContext.Get( (rowOffset + i2).ToString() )["valid"] = 0;
		}
		
		// Set scroll flags
		if ( rowOffset == 0 )
		{
			// Flags are set only for the main rows. isAtBottom means the rank after the last shown
			// row exceeds the total: with first cached rank 1, iEnd 100 and 100 rows in all, 101 >
			// 100 gives 1.
			mRootContext[ "isAtBottom" ] = ( rowIndex + iEnd > mLastResponse.TotalNumRows ) ? 1 : 0;
			mRootContext[ "isAtTop" ] = ( mTopRank == MinRankInMainList ) ? 1 : 0;
		}
		
		// Clear loading
		SetLoadingStatus( false );
		
		// Animate me now
		return ScrollViewFlipPageResponse.DoFlipAnimation;
	}
	
	// Replaces the existing query with new data, if needed
	private void OnUpdateLeaderBoardData( LeaderboardResponse data )
	{
		// Sometimes we dont care about the query
		if ( mProcessingUpdateQuery == null )
		{
			// A null query means the pending one was cleared, for example by MoveToPlayer, so the
			// reply is dropped.
			return;
		}
		mProcessingUpdateQuery = null;
		
		// While loading, this is the same as OnFullLeaderBoardData. Otherwise, replaces the data
		// behind the existing pages
		if ( mIsLoading )
		{
			OnFullLeaderBoardData( data );
		}
		else
		{
			log.Info( "Pre-emptive request for Leader Board data '", data.OriginalQuery, "' yielded ", 
				data.NumRows, " of ", mTotalNumRows, " rows" );
			
			// A prefetch only swaps in the new cache and updates the player and top data; the
			// visible page is not redrawn until the next SetPageTop.
			mTotalNumRows = data.TotalNumRows;
			mLastResponse = data;
			
			UpdateLocalAndTopThreePlayers( data );
			
			OnNewLeaderBoardData( data );
		}
	}
	
	
	// Called by main leaderboard script to update local player details
	public void OnNewLeaderBoardData( LeaderboardResponse data )
	{
		// Refreshes only the player row from the given response; page rows are untouched.
		int index = data.FindUser( UserId );
		if ( index != -1 )
		{
			mUserData = CreateLeaderBoardRow( data, index );
			if ( mUserData != null )
			{
				mUserData.WriteToContext( mRootContext.Get( "player" ) );
			}
		}
	}
	
	private void OnFullLeaderBoardData( LeaderboardResponse data )
	{
		if ( IsPlanetView || IsSectorView )
		{
			// An empty reply for a planet or sector normal list is logged remotely and dropped,
			// keeping the old cache.
			if ( data.NumRows == 0 && !IsTargetList )
			{
				log.Remote( "ERROR.LeaderBoardDialog.onFullLeaderBoardData",
					"No data returned for leader board query: ", data.OriginalQuery );
				mProcessingUpdateQuery = null;
				SetLoadingStatus( false );
				return;
			}
		}
		
		mProcessingUpdateQuery = null;
		
		log.Info( "Leader Board Query '", data.OriginalQuery, "' returned ", data.NumRows,
			" of ", data.TotalNumRows, " rows" );
		
		// Update local and top three if needed
		UpdateLocalAndTopThreePlayers( data );
		
		mTotalNumRows = data.TotalNumRows;
		mLastResponse = data;
		
		// SetPageTop returns early on an empty window without clearing loading, so it is cleared
		// here first.
		if ( mLastResponse.NumRows == 0 )
		{
			SetLoadingStatus( false );
		}
		
		SetPageTop( mTopRank );
	}
	
	// A button has been clicked
	public void MoveToTopOfLeaderboard()
	{
		// Does nothing until a first window has been cached.
		if ( mLastResponse != null )
		{
			SetPageTop( MinRankInMainList );
		}
	}
	
	/// <summary>
	/// Row kind follows the view: alliance rows for the alliance view, player rows otherwise; null
	/// when Init rejects the entry.
	/// </summary>
	private LeaderBoardRow CreateLeaderBoardRow( LeaderboardResponse data, int index )
	{
		LeaderBoardRow row = null;
		if ( IsAllianceView )
		{
			row = new AllianceLeaderBoardRow();
		}
		else
		{
			row = new PlayerLeaderBoardRow();
		}
		
		return row.Init( data, index ) ? row : null;
	}
	
	/// <summary>
	/// Needs cached rows and a known player. If the player is in the cache the page jumps there;
	/// otherwise the pending query is cancelled and both caches cleared, so RefreshView refetches
	/// the player row, whose reply pages to the player.
	/// </summary>
	public void MoveToPlayer()
	{
		// Immediate display only
		if ( mLastResponse != null && mUserData != null )
		{
			int index = mLastResponse.FindUser( UserId );
			if ( index != -1 )
			{
				SetPageTop( PlayerPage );
			}
			else
			{
				if ( mProcessingUpdateQuery != null )
				{
					Singleton<LeaderboardRequestManager>.Inst.CancelRequest( mProcessingUpdateQuery );
					mProcessingUpdateQuery = null;
				}
				
				mUserData = null;
				mLastResponse = null;
				
				RefreshView();
			}
		}
	}
}
