/*
 * Keeps a tray of fleet tabs in step with FleetManager, with one tab per proxy fleet, built from a
 * prefab inside a UITable and tracked in mFleetTabs. The tray slides between Full, Mini and Closed
 * positions through MinimiseTween. A tap toggle, a drag with flick detection, or SetOpenState
 * drives the move, and each tween update also slides ButtonOffsetAnchor between its configured
 * offsets. Pressing a tab selects its fleet in FleetManager, and FleetManager's own selection
 * events open the matching tab without selecting again. Init creates the tab list and the event
 * subscriptions that OnDestroy and the tab methods rely on. The layout anchors and stretches
 * update every frame while the tray moves and go back to one-shot updates once a tween ends.
 */
using UnityEngine;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Components.GUI;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Event;
using Lib.Engine.Audio;
using Lib.Engine.GameData;
using Game.Entity;
using Game.Script;
using Game.UIControllers;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Fleet;
using Game.Controllers.Managers;
using Game.UIControllers.FleetTabs.Components;
using System.Collections.Generic;

namespace Game.UIControllers.FleetTabs
{
	public class FleetTabGroupController : DialogController, IScriptContinueTrigger
	{
		static Logger log = Log.GetLoggerForClass(typeof(FleetTabGroupController));
		
		/// <summary>
		/// Full places the tray at local zero, Mini at TWEEN_MINI_POSITION and Closed at
		/// TWEEN_CLOSE_POSITION; Full is the default value, so a new controller starts as Full.
		/// </summary>
		public enum OpenState
		{
			Full,
			Mini,
			Closed
		}
		
		/// <summary>
		/// X offsets for ButtonOffsetAnchor while the tray is Full; ButtonMiniPosition is the Mini
		/// offset, and Closed uses an offset of zero.
		/// </summary>
		[SerializeField]
		float ButtonOpenPosition;
		
		[SerializeField]
		float ButtonMiniPosition;
		
		[SerializeField]
		UIAnchor CentreAnchor;
		
		[SerializeField]
		UIStretch CentreStretch;
		
		[SerializeField]
		UIStretch BackgroundStretch;
		
		[SerializeField]
		UIAnchor BackgroundAnchor;
		
		[SerializeField]
		UIAnchor TopBorderAnchor;
		
		[SerializeField]
		UIAnchor BottomBorderAnchor;
		
		public UITable FleetTabTable;
		public GameObject FleetTabPrefab;

	    
		/// <summary>
		/// Update only accepts dragged positions whose x lies in [0, TWEEN_CLOSE_POSITION.x], so
		/// Full sits at one end of the drag range and Closed at the other.
		/// </summary>
		public Vector3 TWEEN_MINI_POSITION;
		public Vector3 TWEEN_CLOSE_POSITION;
		
		public TweenPosition MinimiseTween;
		public BoneAnchorComponent ButtonOffsetAnchor;
		
		/// <summary>
		/// Holds the target state, which is set as soon as a move starts rather than when its tween
		/// finishes.
		/// </summary>
		OpenState mOpenState;
		/// <summary>
		/// The tab last opened through OpenTab; it stays null until a tab is pressed or
		/// FleetManager selects a fleet that has a tab.
		/// </summary>
		FleetTabController mCurrentOpenTab;
		
		List<FleetTabController> mFleetTabs;
		
		SoundInitParams mSoundInitParams_Select;
		bool mFleetSelectionDisabled;
		
		public bool FleetSelectionDisabled {
			get	{ return mFleetSelectionDisabled; }
			set	{ mFleetSelectionDisabled = value; }
		}
		
		
		/// <summary>
		/// Set by AddFleetTab so that the next non-forced ResortIfRequired lays out the table
		/// again.
		/// </summary>
		bool mUpdateTable = false;
		/// <summary>
		/// Kept as a field so that DeregisterControllers can remove the same EventDelegate instance
		/// it added to MinimiseTween.onFinished.
		/// </summary>
		EventDelegate onTweenFinished;
		
		/// <summary>
		/// Raised with this GameObject when the tray finishes tweening into Full.
		/// </summary>
		public event UIEventListener.VoidDelegate OnScriptContinueEvent;
		
		/// <summary>
		/// Unsubscribes from FleetManager and the tween first, then disposes each tab and empties
		/// the list.
		/// </summary>
		protected override void OnDestroy()
		{
			DeregisterControllers();
			//dont destroy these because they are not ours :)
			for( int tab = 0; tab < mFleetTabs.Count; ++tab ) {
				mFleetTabs[tab].FleetTabSelected -= OnFleetTabPressed;
				mFleetTabs[tab].Dispose();
			}
			mFleetTabs.Clear();

			base.OnDestroy();
		}
		
		/// <summary>
		/// A forced refresh skips the table and only reapplies the anchors and stretches.
		/// </summary>
		void OnEnable()
		{
			ResortIfRequired( true );
		}
		
		public void Init()
		{
			// Must exist before RegisterControllers adds it to the tween.
			onTweenFinished = new EventDelegate(this, "OnMinimiseTweenFinished");
			
			Context.Root["meta.contextMenu.selectedFleetOnMap"] = 0;
			mFleetTabs = new List<FleetTabController>();
			
			RegisterControllers();
			
			// Puts the button at the Full offset, which matches the default Full state.
			if( ButtonOffsetAnchor != null ) {
				ButtonOffsetAnchor.mTweenOffset = new Vector3( ButtonOpenPosition, 0.0f, 0.0f );
				ButtonOffsetAnchor.ConnectAnchor = false;
			}
			
			
			// Creates tabs for fleets that already exist; fleets created later arrive through
			// OnNewProxyFleet.
			List<ProxyFleet> fleets = Singleton<FleetManager>.Inst.ProxyFleets;
			for( int i = 0; i < fleets.Count; ++i ) {
				AddFleetTab( fleets[i] );
			}
			
		}
		
		void RegisterControllers()
		{
			Singleton<FleetManager>.Inst.OnNewProxyFleet += OnNewProxyFleet;
			Singleton<FleetManager>.Inst.OnFleetSelected += OnFleetSelected;	
			MinimiseTween.OnUpdated += OnMinimiseTweenUpdated;
			MinimiseTween.onFinished.Add(onTweenFinished);			
		}
		
		void DeregisterControllers()
		{
			Singleton<FleetManager>.Inst.OnNewProxyFleet -= OnNewProxyFleet;
			Singleton<FleetManager>.Inst.OnFleetSelected -= OnFleetSelected;	
			MinimiseTween.OnUpdated -= OnMinimiseTweenUpdated;
			MinimiseTween.onFinished.Remove(onTweenFinished);					
		}
		
		void OnNewProxyFleet(ProxyFleet p)
		{
			AddFleetTab( p );
		}
		
		/// <summary>
		/// A non-forced call does nothing unless AddFleetTab has set mUpdateTable, and then it also
		/// repositions the table; the flag is cleared either way.
		/// </summary>
		public void ResortIfRequired(bool force)
		{
			if (mUpdateTable || force)
			{
				if (!force)
				{
					FleetTabTable.UpdateNow();
				}
				CentreStretch.UpdateNow();
				CentreAnchor.UpdateNow();
				BackgroundStretch.UpdateNow();
				BackgroundAnchor.UpdateNow();
				TopBorderAnchor.UpdateNow();
				BottomBorderAnchor.UpdateNow();
				mUpdateTable = false;
			}
		}
		
		/// <summary>
		/// With no arguments, re-adds every fleet. The ids are copied first because AddFleetTab
		/// removes and appends tabs in mFleetTabs, so each tab is rebuilt in turn. Any arguments
		/// make it do nothing.
		/// </summary>
		public void DebugReload( string[] args ){
			if( args.Length == 0 ){
				string[] ids = new string[ mFleetTabs.Count ];
				for( int i = 0; i < ids.Length; ++i ){
					ids[i] = mFleetTabs[i].Fleet.BaseFleet.Id;
				}
				for( int i = 0; i < ids.Length; ++i ){
					AddFleetTab( Singleton<FleetManager>.Inst.GetFleetFromBaseId( ids[i] ) );
				}
			}
		}
		
		
		/// <summary>
		/// Replaces the first tab with the same BaseFleet.Id, creates a tab from the prefab under
		/// the table, then sets its depth, name and handlers. It lays everything out at once and
		/// also flags mUpdateTable for the next ResortIfRequired.
		/// </summary>
		public void AddFleetTab( ProxyFleet pFleet )
		{
			
			for(int i = 0; i < mFleetTabs.Count; ++i )
			{
				if( mFleetTabs[i].Fleet.BaseFleet.Id == pFleet.BaseFleet.Id )
				{
					log.Info( "Duplicate Fleet with id " ,  pFleet.BaseFleet.Id , " found." );
					mFleetTabs[i].FleetTabSelected -= OnFleetTabPressed;
					mFleetTabs[i].TweenFinished -= HandleOnTweenFinished;
					mFleetTabs[i].Dispose();
					
					NGUITools.Destroy( mFleetTabs[i].gameObject );
					mFleetTabs.RemoveAt( i );
					break;
				}
			}
			
			FleetTabController tab = NGUITools.AddChild( FleetTabTable.gameObject, FleetTabPrefab ).GetComponent<FleetTabController>();
			tab.Fleet = pFleet;
			mFleetTabs.Add( tab );
		    
			// The depth is found once as the background widget's depth plus one, so tabs draw
			// above the background; zero means it has not been found yet.
			if( mCachedDepth == 0 && BackgroundStretch != null ){
				UIWidget widget = BackgroundStretch.gameObject.GetComponent<UIWidget>();
				if( widget != null ){
					mCachedDepth = widget.depth + 1;
				}
			}
			if( mCachedDepth != 0 ){
				NGUITools.AdjustDepth( tab.gameObject, mCachedDepth );
			}
			else {
			    // Fallback that shifts the tab so its widget lands on the next free depth; for
			    // example, a next depth of 12 and a widget depth of 2 give a shift of 10.
			    NGUITools.AdjustDepth( tab.gameObject, NGUITools.CalculateNextDepth( gameObject ) - tab.gameObject.GetComponent<UIWidget>().depth );
			}
			
			int fleetID;
			//set the object name based on the fleet id, using a zero padded fleet id. This allows us to do proper alphabetical sorting based on the name
			if(int.TryParse( pFleet.BaseFleet.Id, out fleetID ) ) {
				tab.name = fleetID.ToString( "000000000" );
			} else {
				tab.name = pFleet.BaseFleet.Id;
			}
			
			tab.FleetTabSelected += OnFleetTabPressed;
			tab.TweenFinished += HandleOnTweenFinished;
			FleetTabTable.UpdateNow();
			CentreStretch.UpdateNow();
			CentreAnchor.UpdateNow();
			BackgroundStretch.UpdateNow();
			BackgroundAnchor.UpdateNow();
			TopBorderAnchor.UpdateNow();
			BottomBorderAnchor.UpdateNow();
			mUpdateTable = true;
		}
		
		/// <summary>
		/// Called when a tab's own tween ends, and puts the layout back to one-shot updates.
		/// </summary>
		void HandleOnTweenFinished ()
		{
			DisableStretch();
		}
		
		/// <summary>
		/// The last drag x that has been applied to the tray, in UI units; Update moves it forward
		/// each time a move is accepted.
		/// </summary>
		float mStartPoint;
		
		public void OnTrayButtonDown()
		{
			// The touch x is scaled by UIRoot's pixel adjustment so that drag distances use the
			// same units as the tray positions.
			mStartPoint = UICamera.lastTouchPosition.x * UIRoot.GetPixelSizeAdjustment( gameObject );
			mDragSamplePoints.Clear();
			mDragSamplePoints.Add( mStartPoint );
			mIsDragging = true;
		}
		
		/// <summary>
		/// A flick needs more than two samples and no active tutorial. Net movement over more than
		/// 50 units to the right closes the tray, and over more than 50 to the left opens it fully.
		/// Any other release snaps the tray to a state based on its current x.
		/// </summary>
		public void OnTrayButtonUp()
		{
			if( mIsDragging == false ) {
				return;
			}
			
			
			if( mDragSamplePoints.Count > 2 && Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active ) {
				
				// Measured from the oldest to the newest kept sample, and Update keeps at most 10,
				// so only recent motion counts; for example, samples from 100 to 180 give 80,
				// which closes the tray.
				float distance = ( mDragSamplePoints[ mDragSamplePoints.Count - 1 ] - mDragSamplePoints[ 0 ] );
				
				if( distance > 50.0f ) {
				
					mIsDragging = false;
					EnableStretch();
					// The tween restarts from wherever the drag left the tray, so there is no jump
					// back to a fixed start point.
					MinimiseTween.SetStartToCurrentValue();
					MinimiseTween.to = TWEEN_CLOSE_POSITION;
					mOpenState = OpenState.Closed;
					MinimiseTween.tweenFactor = 0.0f;
					MinimiseTween.PlayForward();
					
					ProcessOpenStateChange();
					
					return;
				}
				else if( distance < -50.0f ) {
					
					mIsDragging = false;
					EnableStretch();
					MinimiseTween.SetStartToCurrentValue();
					MinimiseTween.to = Vector3.zero;
					mOpenState = OpenState.Full;
					MinimiseTween.tweenFactor = 0.0f;
					MinimiseTween.PlayForward();
					ProcessOpenStateChange();
					
					return;
				}
				
			}
			
			mDragSamplePoints.Clear();
			mIsDragging = false;
			
			float transform_offset = MinimiseTween.transform.localPosition.x;

			EnableStretch();
			MinimiseTween.SetStartToCurrentValue();
			
			// With TWEEN_MINI_POSITION.x of 200, an x below 100 goes Full, an x between 100 and
			// 225 goes Mini, and anything else goes Closed, including exactly 100, which neither
			// strict test matches. An active tutorial always forces Full.
			if( transform_offset < ( TWEEN_MINI_POSITION.x / 2.0f ) || Singleton<RootView>.Inst.TutorialState == RootView.TutorialStateType.Active ) {
				MinimiseTween.to = Vector3.zero;
				mOpenState = OpenState.Full;
				
			} else if( transform_offset > ( TWEEN_MINI_POSITION.x / 2.0f ) && transform_offset < ( TWEEN_MINI_POSITION.x + 25.0f ) ) {
				MinimiseTween.to = TWEEN_MINI_POSITION;
				mOpenState = OpenState.Mini;
			} else {
				MinimiseTween.to = TWEEN_CLOSE_POSITION;
				mOpenState = OpenState.Closed;
			}
			MinimiseTween.tweenFactor = 0.0f;
			MinimiseTween.PlayForward();
			
			ProcessOpenStateChange();
			
		}
		
		/// <summary>
		/// Makes the anchors and stretches recompute every frame while the tray moves.
		/// </summary>
		void EnableStretch()
		{
			CentreStretch.runOnlyOnce = false;
			CentreStretch.enabled = true;
			CentreAnchor.runOnlyOnce = false;
			CentreAnchor.enabled = true;
			BackgroundStretch.runOnlyOnce = false;
			BackgroundStretch.enabled = true;
			BackgroundAnchor.runOnlyOnce = false;
			BackgroundAnchor.enabled = true;
			TopBorderAnchor.runOnlyOnce = false;
			TopBorderAnchor.enabled = true;
			BottomBorderAnchor.runOnlyOnce = false;
			BottomBorderAnchor.enabled = true;
		}
		
		/// <summary>
		/// Goes back to one-shot updates and applies one final update at the settled position.
		/// </summary>
		void DisableStretch()
		{
			CentreStretch.runOnlyOnce = true;
			CentreAnchor.runOnlyOnce = true;
			BackgroundStretch.runOnlyOnce = true;
			BackgroundAnchor.runOnlyOnce = true;
			TopBorderAnchor.runOnlyOnce = true;
			BottomBorderAnchor.runOnlyOnce = true;
			CentreStretch.UpdateNow();
			CentreAnchor.UpdateNow();
			BackgroundStretch.UpdateNow();
			BackgroundAnchor.UpdateNow();
			TopBorderAnchor.UpdateNow();
			BottomBorderAnchor.UpdateNow();
		}
		
		bool mIsDragging = false;
		List<float> mDragSamplePoints = new List<float>();
		
		int mCachedDepth;

		/// <summary>
		/// Samples are capped at 10. A move that would push x outside [0, TWEEN_CLOSE_POSITION.x]
		/// is dropped without moving mStartPoint forward, so the offset keeps growing until a move
		/// fits.
		/// </summary>
		void Update() 
		{
			if( mIsDragging ) {	
				
				float x = UICamera.lastTouchPosition.x * UIRoot.GetPixelSizeAdjustment( gameObject );
				mDragSamplePoints.Add( x );
				
				if( mDragSamplePoints.Count > 10 ) {
					mDragSamplePoints.RemoveAt( 0 );	
				}
				
				float diff = ( x - mStartPoint );
				Vector3 newPos = MinimiseTween.transform.localPosition;
				newPos.x += diff;
			
				if( newPos.x >= 0.0f && newPos.x <= TWEEN_CLOSE_POSITION.x ) {
					MinimiseTween.transform.localPosition = newPos;
					mStartPoint = x;
				}

			}
		}
		
		public void OnTrayButtonClick()
		{
			// Counts as a tap only if the pointer moved less than 1 unit since it went down, so
			// the end of a drag does not also toggle the tray.
			if( Singleton<InputManager>.Inst.GetDistanceFromDownPoint() < 1.0f ) {
				ToggleGroupVisibility();
			}
		}
		
	    /// <summary>
	    /// Cycles Full to Mini, Mini to Closed, and any other state to Full; during the tutorial
	    /// every state takes the last branch. That branch plays the zero-to-close tween in reverse
	    /// from factor 1.
	    /// </summary>
	    public void ToggleGroupVisibility()
		{	
			EnableStretch();
			
			if( mOpenState == OpenState.Full && Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active) {
				MinimiseTween.from = Vector3.zero;
				MinimiseTween.to = TWEEN_MINI_POSITION;
				mOpenState = OpenState.Mini;
				
				MinimiseTween.tweenFactor = 0.0f;
				MinimiseTween.PlayForward();
				
				if( ButtonOffsetAnchor != null ) {
					ButtonOffsetAnchor.ConnectAnchor = false;
				}
				
			} else if( mOpenState == OpenState.Mini && Singleton<RootView>.Inst.TutorialState != RootView.TutorialStateType.Active) {
				MinimiseTween.from = TWEEN_MINI_POSITION;
				MinimiseTween.to = TWEEN_CLOSE_POSITION;
				mOpenState = OpenState.Closed;
				
				MinimiseTween.tweenFactor = 0.0f;
				MinimiseTween.PlayForward();
				
				if( ButtonOffsetAnchor != null ) {
					ButtonOffsetAnchor.ConnectAnchor = true;
				}
				
			} else {
				MinimiseTween.from = Vector3.zero;
				MinimiseTween.to = TWEEN_CLOSE_POSITION;
				mOpenState = OpenState.Full;
				
				MinimiseTween.tweenFactor = 1.0f;
				MinimiseTween.PlayReverse();
				
				if( ButtonOffsetAnchor != null ) {
					ButtonOffsetAnchor.ConnectAnchor = false;
				}
			}
			
			
			// Loaded the first time it is needed and cached, and the same object is shared with
			// OnFleetTabPressed.
			if( mSoundInitParams_Select == null ) {
				mSoundInitParams_Select = Singleton<AudioEngine>.Inst.GetSoundFromBankName( "uiselect", null );
			}
			
			Singleton<AudioEngine>.Inst.Play( mSoundInitParams_Select );
			
			ProcessOpenStateChange();
			
			return;
		}
		
		void OnMinimiseTweenUpdated()
		{
			if( ButtonOffsetAnchor == null ) {
				return;	
			}
			
			
			// The formula gives result = to + (from - to) * t. For example, with Mini,
			// ButtonOpenPosition 40, ButtonMiniPosition 10 and t 0.5, the result is 40 + (10 - 40)
			// * 0.5 = 25. For Full, t is inverted, so the offset reaches 0 at the end.
			float t = Mathf.Clamp( MinimiseTween.value.x / ( MinimiseTween.to.x - MinimiseTween.from.x ), 0.0f, 1.0f );
			
			float from = 0.0f, to = 0.0f, result = 0.0f;

			switch( mOpenState ) {
				case OpenState.Closed:
					to = ButtonMiniPosition;
					from = 0.0f;
					break;
				case OpenState.Mini:
					to = ButtonOpenPosition;
					from = ButtonMiniPosition;
					break;
				case OpenState.Full:
					to = 0.0f;
					from = ButtonOpenPosition;
					t = 1.0f - t;
					break;
			}
			
			result = to + ( ( from - to ) * t );
			
			ButtonOffsetAnchor.mTweenOffset = new Vector3( result, 0.0f, 0.0f );
			
			
		}
		
		/// <summary>
		/// Collapses the current tab when the tray leaves Full and expands it when the tray is
		/// Full.
		/// </summary>
		void ProcessOpenStateChange()
		{
			
			if( mOpenState == OpenState.Mini || mOpenState == OpenState.Closed ) {
				
				if( mCurrentOpenTab != null ) {
					mCurrentOpenTab.OpenTab( false );
				}
				
				
			} else if( mOpenState == OpenState.Full ) {
				if( mCurrentOpenTab != null ) {
					mCurrentOpenTab.OpenTab( true );
				}
				
			}
		}
		
		/// <summary>
		/// Jumps straight to a state with no animation: it stops the tween, places the tray and the
		/// button offset directly, and then syncs the current tab.
		/// </summary>
		public void SetOpenState( OpenState state )
		{
			mOpenState = state;
			MinimiseTween.enabled = false;
			
			if( state == OpenState.Mini ) {
				
				MinimiseTween.tweenFactor = 0.0f;
				MinimiseTween.gameObject.transform.localPosition = TWEEN_MINI_POSITION;
				
				  if( ButtonOffsetAnchor != null ) {
					ButtonOffsetAnchor.mTweenOffset = new Vector3( ButtonMiniPosition, 0.0f, 0.0f );
					ButtonOffsetAnchor.ConnectAnchor = false;
				}
				
			} else if( state == OpenState.Closed ) {
				
				MinimiseTween.tweenFactor = 1.0f;
				MinimiseTween.gameObject.transform.localPosition = TWEEN_CLOSE_POSITION;

				if( ButtonOffsetAnchor != null ) {
					ButtonOffsetAnchor.mTweenOffset = new Vector3( 0.0f, 0.0f, 0.0f );
					ButtonOffsetAnchor.ConnectAnchor = true;
				}
				
			} else {
				
				MinimiseTween.tweenFactor = 0.0f;
				MinimiseTween.gameObject.transform.localPosition = Vector3.zero;
							
				if( ButtonOffsetAnchor != null ) {
					ButtonOffsetAnchor.mTweenOffset = new Vector3( ButtonOpenPosition, 0.0f, 0.0f );
					ButtonOffsetAnchor.ConnectAnchor = false;
				}
				
			}
			
			ProcessOpenStateChange();
			
	    }
		
		/// <summary>
		/// Fires the script event only when the tray lands in Full.
		/// </summary>
		void OnMinimiseTweenFinished()
		{
			DisableStretch();
			
			if( mOpenState == OpenState.Full ) {
				if( OnScriptContinueEvent != null ) {
					OnScriptContinueEvent( gameObject );	
				}
			}
		}
		
		
		
		/// <summary>
		/// The press is ignored if there is no current view, or if the base is in combat and the
		/// fleet is not deployed. A pending escort takes the press and stops here. If the fleet's
		/// meta fleet is on the map being shown, it becomes the selected map entity. Otherwise the
		/// select sound plays, a voice line plays unless the fleet is "empty", and the map
		/// selection is cleared.
		/// </summary>
		public void OnFleetTabPressed( FleetTabController tab )
		{
			if( Singleton<RootView>.Inst.CurrentView == null ) {
				return;
			}
			
			if( Singleton<RootView>.Inst.BaseInCombat ) {
				if( tab.Fleet.BaseFleet.GetState() != BaseFleetController.STATE_DEPLOYED ) {
					return;	
				}
			}
			
			if( Singleton<FleetManager>.Inst.HasPendingEscort) {
				Singleton<FleetManager>.Inst.ProcessPendingEscort( tab.Fleet.MetaFleet );
				return;
			}
			
			Singleton<RootView>.Inst.LogUIElementClickAnalyticsEvent( tab.gameObject );			
			
			if (tab.Fleet.MetaFleet != null && Singleton<RootView>.Inst.CurrentView is MetaView && tab.Fleet.BaseFleet.MetaId == (Singleton<RootView>.Inst.CurrentView as MetaView).MapId)
			{
			
				tab.Fleet.MetaFleet.OnMessageForViewRecieved(Controllers.ObjectController.MessageForView.Selected, tab.Fleet.MetaFleet);
			
				Singleton<RootView>.Inst.CurrentView.SelectedEntity = Singleton<RootView>.Inst.CurrentView.GetEntityFromController(tab.Fleet.MetaFleet);
			}
			else
			{
				
				if( mSoundInitParams_Select == null ) {
					mSoundInitParams_Select = Singleton<AudioEngine>.Inst.GetSoundFromBankName( "uiselect", null );
				}
				
				if( mSoundInitParams_Select != null ) {
					
					mSoundInitParams_Select.SetPos( Singleton<AudioEngine>.Inst.ListenerPosition );
					Singleton<AudioEngine>.Inst.Play( mSoundInitParams_Select );
					
					if( tab.Fleet.GetSimpleState() != "empty" ) {
						Singleton<VoiceActor>.Inst.Play( tab.Fleet.VoiceActor, "vofleetselect", tab.Fleet, Singleton<AudioEngine>.Inst.ListenerPosition );
					}
					
				}
			    
				Singleton<RootView>.Inst.CurrentView.SelectedEntity = null;
			}
			EnableStretch();
			OpenTab( tab, true );
			Singleton<RootView>.Inst.SetContextMenuController(tab.Fleet);
		}
		
		/// <summary>
		/// CallSelect is false when responding to FleetManager's own selection event, so the
		/// manager is not asked to select the fleet again.
		/// </summary>
		void OpenTab( FleetTabController tab, bool CallSelect )
		{
			if( mCurrentOpenTab == null ) {
				mCurrentOpenTab = tab;
				SelectTab( mCurrentOpenTab, true );
				if (CallSelect)
				{
					SelectFleet(mCurrentOpenTab);
				}
			} else if( mCurrentOpenTab != tab ) {
				//opening different tab
				SelectTab( mCurrentOpenTab, false );
				mCurrentOpenTab = tab;
				SelectTab( mCurrentOpenTab, true );
				if (CallSelect)
				{
					SelectFleet(mCurrentOpenTab);
				}
			} else {
				//opening the same tab
				if( mCurrentOpenTab.IsOpen && mOpenState == OpenState.Full ) {
					mCurrentOpenTab.OpenTab( true );
				}
			}
			
		}

		/// <summary>
		/// The Selected flag is always set, but a tab only opens or closes while the tray is Full,
		/// so a Mini or Closed tray keeps its tabs collapsed.
		/// </summary>
		void SelectTab( FleetTabController tab, bool value )
		{
			tab.Selected = value;
			if( mOpenState == OpenState.Full ) {
			    tab.OpenTab( value );
			}
		}
		
		/// <summary>
		/// Does nothing if the fleet's tab is already current or if the fleet has no tab.
		/// </summary>
		void OnFleetSelected( ProxyFleet pFleet )
		{
			if( mCurrentOpenTab == null ) {
				FleetTabController tab = FindTabForFleet( pFleet );
				if( tab != null ) {
					OpenTab( tab, false );
				}
			} else if( mCurrentOpenTab.Fleet != pFleet ) {
				FleetTabController tab = FindTabForFleet( pFleet );
				if( tab != null ) {
					OpenTab( tab, false );
				}
			}
		}
		
		public FleetTabController FindTabForFleet( ProxyFleet pFleet )
		{
			for( int i = 0; i < mFleetTabs.Count; ++i ) {
				// Matches by reference, while AddFleetTab matches by BaseFleet.Id.
				if( mFleetTabs[i].Fleet == pFleet ) {
					return mFleetTabs[i];
				}
			}
			
			return null;
		}
		
		void SelectFleet( FleetTabController tab )
		{
	        Singleton<FleetManager>.Inst.SelectFleet( tab.Fleet.BaseFleet.Id );			
		}
		
		/// <summary>
		/// Passes a context change on to every tab.
		/// </summary>
		public void Refresh()
		{
			for (int i = 0; i < mFleetTabs.Count; i++)
			{
				mFleetTabs[i].OnFleetContextChange();
			}
		}
		
	}
}
