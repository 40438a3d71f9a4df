/*
 * Coordinates all dialog layers, kept sorted by ascending Priority so the lowest number comes
 * first in every walk. QueueDialog buffers requests until OnGameReady, then builds a package with
 * a depth offset and adds it to its layer. HUD, debug and sub-priority-free layers load it at
 * once; other layers load it only when it is the most important waiting package. Loads go through
 * DataManager and finish in OnDialogLoaded, which instantiates the prefab under the layer and
 * hands it to the package. Closing removes a package and then restores or opens the next one,
 * while ShowGameObjects and SetHUDVisible switch world rendering and HUD visibility.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Entity.UI.UIManagement {
	public class UIManager : Singleton< UIManager > {
		private static Logger log = Log.GetLoggerForClass( typeof( UIManager ) );

		private bool mIsGameReady = false;
		private bool mServerSpamProtectionOn = false; // Prevent non essential dialogs from spawning too fast, and not locking the UI fast enough

		private GameObject				mUIRoot;
		private List< DialogQueue >		mDialogQueues = new List< DialogQueue >();
		/// <summary>
		/// Tags whose load has been requested but whose object has not arrived yet;
		/// CloseDialogWithTag uses this list to decide whether to cancel a load.
		/// </summary>
		private List< string >			mDialogsLoading = new List< string >();
		
		public string[] ShipFactoryPrefabs = new string[] { "UIAssets/Prefabs/ShipFactoryDialog/SFHullSelectorDialog.prefab",  "UIAssets/Prefabs/ShipFactoryDialog/ShipFactoryDialog.prefab", "UIAssets/Prefabs/ShipFactory/ShipFactory_Flipped.prefab" };

		public static int SHIPFACTORY_STYLE = 0;
		
		private static bool DEBUGGING_MANAGER = false;
		
		public static int DIALOG_WIDTH = 1024;
		public static int DIALOG_HEIGHT = 768;

		public UIManager() {
			mIsGameReady = false;
		}

		public event UIManagerOnDialogTagLoadedDelegate OnDialogTagLoaded; 
		
		/// <summary>
		/// Captured QueueDialog arguments, replayed in their original order by OnGameReady.
		/// </summary>
		public struct PendingQueueCall {
			public string					Tag;
			public string					Path;
			public Call< GameObject >		OnLoad;
			public int						PriorityQueue;
			public int						SubPriority;
		}
		private List< PendingQueueCall > mGameReadyPendingCalls = new List< PendingQueueCall >();

		public bool IsInitialised {
			get { return mIsGameReady; }
		}

		public bool ServerSpamProtectionOn {
			set { mServerSpamProtectionOn = value; }
		}

		public GameObject UIRoot {
			get { return mUIRoot; }
		}

		public void Init( GameObject root ) {
			mUIRoot = root;
		}

		public void DisableUI() {
			if( mUIRoot != null ) { NGUITools.SetActive( mUIRoot, false ); }
		}

		public void EnableUI() {
			if( mUIRoot != null ) { NGUITools.SetActive( mUIRoot, true ); }
		}

		public void OnGameReady() {
			// Only the first call replays the buffer, which is nulled below.
			if( mIsGameReady ) {
				return;
			}

			// Set before replaying, so the replayed QueueDialog calls go ahead instead of being
			// buffered again.
			mIsGameReady = true;
			if( Game.Game.Inst.LoadingScreen != null ) { Game.Game.Inst.LoadingScreen.ItemFinishedLoading( 1.0f ); }

			List< PendingQueueCall > pendingCalls = mGameReadyPendingCalls;
			int numPendingCalls = pendingCalls.Count;
			// QueueDialog stops buffering once the game is ready, so the list is no longer needed.
			mGameReadyPendingCalls = null;
			for( int i = 0 ; i < numPendingCalls ; i++ ) {
				PendingQueueCall pendingCall = pendingCalls[ i ];
				QueueDialog(pendingCall.Tag, pendingCall.Path, pendingCall.OnLoad, pendingCall.PriorityQueue, pendingCall.SubPriority);
			}
		}
		
		public void LockView() {
			CloseAll();
		}
		
		public void UnlockView() {
		}
		
		public void AddQueue( DialogQueue queue ) {
			mDialogQueues.Add( queue );
			// List.Sort is not stable, so queues that share a Priority may end up in either order.
			SortQueuesByPriority();
		}
		
		private void SortQueuesByPriority() {
			mDialogQueues.Sort( delegate( DialogQueue d1, DialogQueue d2 ) {
				return d1.Priority.CompareTo( d2.Priority );
			}
			);
		}
		
		public void CloseAll( bool includingHUD = false ) {
			for( int i = 0; i < mDialogQueues.Count; i++ ) {
				// Debug layers survive even a full close. HUD layers and immune layers are cleared
				// only when includingHUD is true.
				if( mDialogQueues[ i ].IsDebugLayer ) {
					continue;
				}
				if( includingHUD || ( mDialogQueues[ i ].IsHUDLayer == false && mDialogQueues[ i ].ImmuneToViewSwitchClosure == false ) ) {
					mDialogQueues[ i ].CloseAllDialogs();
				}
			}
			// Immune layers may still hold fullscreen dialogs. In that case world rendering is
			// left as it is, and SetHUDVisible stops at that layer.
			ShowGameObjects( true );
			if( !includingHUD ) { SetHUDVisible(); }
		}
		
		public void CloseDialog( DialogController dialog ) {

			bool dialogFound = false;
			// Each pass asks queue i to close the dialog and stores the answer before i advances,
			// so the loop stops after the first queue that held it.
			for( int i = 0; !dialogFound && i < mDialogQueues.Count; dialogFound = mDialogQueues[ i ].CloseDialog( dialog ), i++ ) { }					
			if( !dialogFound ) {
				// A controller that no queue holds is still destroyed directly.
				log.Error( "Tried to close a dialog that is not in the manager" );
				NGUITools.Destroy( dialog.gameObject );
				dialog = null;
			}

			// Closing may uncover the next dialog, so it is restored or opened before world
			// rendering is reconsidered.
			SearchForNextDialogAndOpenIfNotHidden();
			
			ShowGameObjects( true );
		}

		public bool ProcessInput( int action ) {
			//Foreach does triple loop allocs in profiler.
			for( int i = 0; i < mDialogQueues.Count; i++ ) {
				if( mDialogQueues[ i ].ProcessInput( action ) ) {
					return true;
				}
			}

			return false;
		}
		
		public bool CloseCurrentVisibleFullscreenDialog() {
			//Foreach does triple loop allocs in profiler.
			for( int i = 0; i < mDialogQueues.Count; i++ ) {
				if( !mDialogQueues[ i ].IsHUDLayer && !mDialogQueues[ i ].IsDebugLayer ) {
					DialogPackage tempPackage = mDialogQueues[ i ].GetFirstOpenDialogInQueue();
					if( tempPackage != null ) {
						if( tempPackage.Dialog.IsDismissable ) {
							log.Info( "Closing Current Dialog via BACK" );
							tempPackage.Dialog.BackButtonClose();
						}
						// Returns true whenever a non-HUD layer shows a dialog, even one that
						// cannot be dismissed, so the back action is consumed rather than passed
						// on.
						return true;
					}
				}
			}
			return false;
		}

		public T GetOpenDialogOfType< T >() where T : DialogController {
			//Foreach does triple loop allocs in profiler.
			for( int i = 0; i < mDialogQueues.Count; i++ ) {
				T dialog = mDialogQueues[ i ].GetOpenDialogOfType< T >();
				if( dialog != null ) {
					return dialog;
				}
			}
			return null;
		}
		
		private void SearchForNextDialogAndOpenIfNotHidden() {
			bool fullscreenOpened = false;
			bool dialogFound = false;
			bool anyFullscreenDialogsOpen = false;
			// Walks the non-HUD, non-debug layers in priority order. It stops at the first layer
			// that has an open package to restore or any package to open.
			for( int i = 0; !dialogFound && i < mDialogQueues.Count; i++ ) {
				DialogQueue queue = mDialogQueues[ i ];				
				if( queue.IsHUDLayer || queue.IsDebugLayer ) {
					// We don't want to open a HUD layer here. It'll pretty much break everything.
					// Do nothing.
				} else {
					if( queue.IsFullScreen && queue.DialogCount > 0 ) {
						anyFullscreenDialogsOpen = true;
					}
					dialogFound = queue.RestoreNextDialog();
					if( !dialogFound ) {
						if( queue.DialogCount > 0 ) {
							if( queue.GetNextDialogInQueue().IsOpen == false ) {
								// RestoreNextDialog found nothing open in this layer, so its front
								// package is loaded now.
								OpenNextDialogInQueue( queue );
								fullscreenOpened = queue.IsFullScreen;
							}
							dialogFound = true;
						}
					}
					else {
						fullscreenOpened = queue.IsFullScreen;
					}
				}
			}
			// The HUD comes back unless a fullscreen layer holding packages was passed. For
			// example, layer 0 is fullscreen but empty and layer 1 is windowed with one unopened
			// package. Layer 1 is opened, fullscreenOpened stays false, and the HUD is shown.
			if( !dialogFound || !fullscreenOpened ) {
				if( !anyFullscreenDialogsOpen ) {
					SetHUDVisible();
				}
			}
		}
		
		private void OpenNextDialogInQueue( DialogQueue queue ) {

            DebugUtils.Assert( queue.Layer != null, "Attempting to open a dialog in queue[priority = " + queue.Priority + "] with a null Layer." );

			// The front package is the one loaded, which is not necessarily the one that was just
			// queued.
			DialogPackage package = queue.GetNextDialogInQueue();
			
			DataManager.Inst.Load< DialogQueue, DialogPackage >(
				package.Path,
				OnDialogLoaded,
				queue,
				package
            );

			package.OnOpenDialog();

			// Marked open and recorded as loading as soon as the load is requested, so later
			// checks of the front's IsOpen do not request it again.
			mDialogsLoading.Add( package.Tag );
			
			// Hides this layer's non-front packages. It also hides open dialogs in every layer
			// with a larger Priority number, subject to each layer's CanBeDisabled.
			if( queue.DialogsHideLowerPriorityDialogs ) {
			
				queue.HideLowerPriorityDialogs();
				
				for( int i = 0; i < mDialogQueues.Count; i++ ) {
					DialogQueue tempQueue = mDialogQueues[ i ];
					if( tempQueue.Priority > queue.Priority ) {
						tempQueue.HideOpenDialogs();
					}
				}
			}
		}

		private void OnDialogLoaded( object obj, DialogQueue queue, DialogPackage package ) {

            DebugUtils.Assert( obj != null, "Dialog object failed to load: " + package.Tag );

			// The instance goes under the layer the package was queued on; the layer and the
			// package travel through the load call together.
			GameObject g = NGUITools.AddChild( queue.Layer, obj as GameObject );
			DialogController dialogController = g.GetComponent< DialogController >();
			if( dialogController == null ) {
				log.Fatal( "Dialog controller not found on prefab: ", package.Path );
				return;
			}

			dialogController.SetUIManager( this );

			// The tag leaves the loading list before OnLoadDialog runs, which may call the
			// requester's callback or close a cancelled dialog. Depth normalization and the
			// one-time offset follow, in that order.
			mDialogsLoading.Remove( package.Tag );
			
			package.OnLoadDialog( g, dialogController );
			
			//THIS IS TEMP HACK TO ADJUST DEPTH SINCE THE ROOT DIALOGS ARENT SETTING DEPTH ON THEIR CHILDREN!!!!!	
			package.NormalizeDialogWidgetDepths( g );
			package.AdjustDepth();
			
			// Debug layers reapply their front package's depth after every dialog load.
			PushDebugQueuesToTop();

			if( OnDialogTagLoaded != null ) {
				OnDialogTagLoaded( package.Tag );
			}

		}
		
		private void PushDebugQueuesToTop() {
			//Foreach does triple loop allocs in profiler.
			for( int i = 0; i < mDialogQueues.Count; i++ ) {
				if( mDialogQueues[ i ].IsDebugLayer ) {
					mDialogQueues[ i ].BringFirstToFront();
				}
			}
		}

		/// <summary>
		/// Walks layers in priority order, skipping debug layers, and the first non-empty layer
		/// decides. Example: layer 10 is empty and layer 20 holds only the new package with
		/// sub-priority 0, asked for (20, 0). Layer 10 is passed because 20 is not below 10, and at
		/// layer 20 the check 0 &lt;= 0 gives true. Had layer 10 held a package, the answer would
		/// be false and the dialog would wait.
		/// </summary>
		private bool IsPackageHighestPriority( int queue, int subqueue ) {
			//Foreach does triple loop allocs in profiler.
			for( int i = 0; i < mDialogQueues.Count; i++ ) {
				DialogQueue tempQueue = mDialogQueues[ i ];
				if( tempQueue.IsDebugLayer ) {
					continue;
				}
				if( tempQueue.DialogCount == 0 ) {
					if( queue < tempQueue.Priority ) {
						return true;
					}
				} else {
					return ( queue == tempQueue.Priority && tempQueue.IsPackageHighestPriorityInQueue( subqueue ) );
				}
			}
			
			return true;
		}
		
		private DialogQueue FindQueueWithPriority( int priority ) {
			for( int i = 0; i < mDialogQueues.Count; i++ ) {
				if( mDialogQueues[ i ].Priority == priority ) {
					return mDialogQueues[ i ];
				}
			}
			return null;
		}

		// This function is in charge of opening a dialog that we have already ensured we can open. If we can open the dialog it is pushed to the queue for scheduling, but not necessarily open.
		public void QueueDialog( string tag, string path, Call< GameObject > onLoad, int priorityQueue, int subPriority = 0 ) {

			// Before OnGameReady the call is stored with its arguments and replayed later.
			if( !mIsGameReady ) {
				mGameReadyPendingCalls.Add( new PendingQueueCall() { Tag = tag, Path = path, OnLoad = onLoad, PriorityQueue = priorityQueue, SubPriority = subPriority } );
				return;
			}

            DialogQueue queue = FindQueueWithPriority( priorityQueue );

            // A priority with no matching layer drops the request silently.
            if( queue == null ) {
				return;
			}

			// User-spawned layers hold each tag only once, and while server spam protection is on
			// they accept nothing new.
			if( queue.IsUserSpawnedDialogLayer && queue.GetDialogPackageByTag( tag ) != null ) {
				return;
			}
			
			if( mServerSpamProtectionOn && queue.IsUserSpawnedDialogLayer ) {
				return;
			}
			
			int debugQueueOffset = 0;
			// Finds this layer's index in the sorted list; the loop ends because the layer came
			// from that list.
			while( queue.Priority != mDialogQueues[ debugQueueOffset ].Priority ) {
				debugQueueOffset++;
			}

			int numHiddenQueues = ( mDialogQueues.Count - debugQueueOffset );
			int queueHideMargin = 2000;
			// Layers nearer the front get larger offsets. With 5 layers and this one at index 1,
			// the offset is (5 - 1) * 2000 = 8000, while the last layer gets 2000.
			int depthModifier = numHiddenQueues * queueHideMargin;
			
			DialogPackage package = new DialogPackage( path, subPriority, tag, onLoad, depthModifier );
			queue.AddDialogPackage( package );
			
			// These layers load every package at once. Other layers load only the most important
			// waiting package, and only if the front of that layer is not already open.
			if( queue.IsHUDLayer || queue.IsDebugLayer || queue.IgnoreSubPriorities ) {
				OpenHUDElement( queue, package );
			} else {
				if( IsPackageHighestPriority( priorityQueue, subPriority ) && queue.GetNextDialogInQueue().IsOpen == false ) {
					OpenNextDialogInQueue( queue );
				}
			}

			// Hides world rendering only if some fullscreen layer now holds a package.
			ShowGameObjects( false );
		}
		
		private void OpenHUDElement( DialogQueue queue, DialogPackage package ) {
			DataManager.Inst.Load< DialogQueue, DialogPackage >(
				package.Path,
				OnDialogLoaded,
				queue,
				package
            );

			package.OnOpenDialog();

			mDialogsLoading.Add( package.Tag );
			
			// A HUD package queued while a fullscreen layer holds packages starts hidden, and the
			// flag takes effect once it loads. Tutorial modal HUD layers are exempt.
			if( queue.IsHUDLayer && !queue.IsModalDialogTutorialLayer && IsFullScreenDialogOpen() ) {
				package.HideDialog( true );
			}
		}
		
		public DialogPackage GetDialogPackageWithTag( string tag ) {

			for( int i = 0; i < mDialogQueues.Count; i++ ) {
				if( mDialogQueues[ i ].GetDialogPackageByTag( tag ) != null ) {
					// Layers are searched in priority order, so the first layer holding the tag
					// wins.
					return mDialogQueues[ i ].GetDialogPackageByTag( tag );
				}
 			}
			
			return null;
		}
		
		public void CloseDialogWithTag( string tag ) {
			DialogPackage package = GetDialogPackageWithTag( tag );
			
			if( package != null ) {
				// Dialog is already open
				DialogController dialog = package.Dialog;
				// There are three cases. A loaded dialog closes through its controller. A package
				// that was never opened is removed from its layer directly, and that path returns
				// early. An opened package whose load is still pending is flagged so it closes
				// when it arrives.
				if( dialog != null ) {
					dialog.Close();
				} else if( !package.IsOpen ) {
					// Only bother looping all the overlays if hasn't loaded, assumes creating overlays happends before closing overlays
					for( int i = 0; i < mDialogQueues.Count; i++ ) {
						if( mDialogQueues[ i ].CloseDialogByTag( tag ) ) {
							return;
						}
					}
				} else if( IsDialogInLoadingQueue( tag ) ) {
					package.CancelLoad();
				}
			}

			ShowGameObjects( true );
		}
		
		public bool DialogPackageWithTagExists( string tag ) {
			for( int i = 0; i < mDialogQueues.Count; i++ ) {
				if( mDialogQueues[ i ].GetDialogPackageByTag( tag ) != null ) {
					return true;
				}
			}
			return false;
		}

		public bool DialogPackageWithTagExistsAndVisible( string tag ) {
			for( int i = 0; i < mDialogQueues.Count; i++ ) {
				DialogPackage package = mDialogQueues[ i ].GetDialogPackageByTag( tag );
				if( package != null ) {
					// The first layer holding the tag decides, even if a later layer has a visible
					// package with the same tag.
					return package.IsOpen && !package.IsHidden;
				}
			}
			return false;
		}
		
		public bool IsDialogInLoadingQueue( string tag ) {
			for( int i = 0; i < mDialogsLoading.Count; i++ ) {
				if( mDialogsLoading[ i ] == tag ) {
					return true;
				}
			}
			
			return false;
		}
		
		//Unhides the HUD and anything additional that wants it still open
		public void SetHUDVisible() {
			for( int i = 0; i < mDialogQueues.Count; i++ ) {
				DialogQueue queue = mDialogQueues[ i ];
				// Stops at the first immune layer that still has dialogs. HUD layers after it in
				// priority order stay hidden, while HUD layers before it are shown.
				if( queue.ImmuneToViewSwitchClosure && queue.DialogCount > 0 ) {
					return;
				}
				if( queue.IsHUDLayer ) {
					queue.UnhideAllDialogs();
				}
			}
		}
		
		/// <summary>
		/// Calls to this method are dropped at build time unless the symbol FALSE is defined, and
		/// DEBUGGING_MANAGER gates it again at run time.
		/// </summary>
		[System.Diagnostics.Conditional( "FALSE" )]
		public void DebugUIManagerStatus( string call ) {
			if( !DEBUGGING_MANAGER ) {
				return;
			}

			string dialogsLoading = "NONE";
			if( mDialogsLoading.Count > 0 ) {
				dialogsLoading = string.Join( ", ", mDialogsLoading.ToArray() );
			}
			
			List< string > totaltags = new List< string >();
			List< string > opentags = new List< string >();
			List< string > hiddentags = new List< string >();
			
			for( int i = 0 ; i < mDialogQueues.Count ; i++ ) {
				DialogQueue queue = mDialogQueues[ i ];
				
				System.Text.StringBuilder build = StringUtil.EmptyStringBuilder.Append( "--- Queue Priority [" ).Append( queue.Priority ).Append( "] -> " );
				
				List< string > temptotaltags = queue.DialogTagList();
				List< string > tempopentags = queue.OpenDialogTagList();
				List< string > temphiddentags = queue.HiddenDialogTagList();
				
				build.Append( "[TOTAL: " ).Append( temptotaltags.Count ).Append( " : {" ).Append( string.Join( ", ", temptotaltags.ToArray() ) ).Append( '}' );
				if( tempopentags.Count > 0 ) { build.Append( ", OPEN: " ).Append( tempopentags.Count ).Append( " : {" ).Append( string.Join( ", ", tempopentags.ToArray() ) ).Append( '}' ); }
				if( temphiddentags.Count > 0 ) { build.Append( ", HIDDEN: " ).Append( temphiddentags.Count ).Append( " : {" ).Append( string.Join( ", ", temphiddentags.ToArray() ) ).Append( '}' ); }
				build.Append( ']' );
				
				for( int index = 0; index < temptotaltags.Count; index++ ) { totaltags.Add( temptotaltags[ index ] ); }
				for( int index = 0; index < tempopentags.Count; index++ ) { opentags.Add( tempopentags[ index ] ); }
				for( int index = 0; index < temphiddentags.Count; index++ ) { hiddentags.Add( temphiddentags[ index ] ); }
			}
		}
		
		public bool IsFullScreenDialogOpen() {
			for( int i = 0; i < mDialogQueues.Count; i++ ) {
				// Counts any package in a fullscreen layer, including ones still loading, waiting
				// or hidden.
				if( mDialogQueues[ i ].DialogCount > 0 && mDialogQueues[ i ].IsFullScreen ) {
					return true;
				}
			}
			
			return false;
		}
		
		public void ShowGameObjects( bool show ) {
			// Show game objects is ONLY for full screen dialogs - which need to not run off the GPU to be performant
			if( IsFullScreenDialogOpen() == !show ) {
				Game.Entity.RootView.Inst.ShowGameObjects = show;
			}
		}
	}
}
