/*
 * Holds the pending and open dialog packages of one priority layer, and its Settings flags decide
 * how UIManager treats the layer. Packages stay in ascending sub-priority order, so index 0 is the
 * front. The front package is the one opened next, and HideLowerPriorityDialogs never hides it.
 * Lookups walk from the front and stop at the first match, so a duplicated tag resolves to the
 * foremost package. Closing removes a package from the list before disposing it.
 */
using System;
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using UnityEngine;

namespace Lib.Engine.Entity.UI.UIManagement {
	public class DialogQueue : TaldevexObject {
		private int						mPriority;
		/// <summary>
		/// Parent object under which UIManager instantiates this layer's dialogs.
		/// </summary>
		private GameObject				mLayer;
		private Settings				mSettings;
		private List< DialogPackage >	mDialogPackages = new List< DialogPackage >();

		public DialogQueue( int priority, GameObject layer, Settings settings ) {
			mPriority = priority;
			mLayer = layer;
			mSettings = settings;
		}

		public int Priority {
			get { return mPriority; }
		}

		public GameObject Layer {
			get { return mLayer; }
		}

		public Settings QueueSettings {
			get { return mSettings; }
		}

		public bool IsHUDLayer {
			get { return ( mSettings & Settings.HUDLayer ) != 0; }
		}

		public bool IsFullScreen { 
			get { return ( mSettings & Settings.IsFullscreen ) != 0; }
		}

		public bool IsUserSpawnedDialogLayer {
			get { return ( mSettings & Settings.UserSpawnedDialogLayer ) != 0; }
		}

		public bool CloseLowerPriorityUserSpawnedDialogs {
			get { return ( mSettings & Settings.ClosesLowerPriorityUserSpawnedDialogs ) != 0; }
		}

		public bool IsDebugLayer {
			get { return ( mSettings & Settings.IsDebugLayer ) != 0; }
		}
		public bool IgnoreSubPriorities {
			get { return ( mSettings & Settings.IgnoreSubPriorities ) != 0; }
		}

		public bool DialogsHideLowerPriorityDialogs {
			get { return ( mSettings & Settings.DialogsHideLowerPriorityDialogs ) != 0; }
		}

		public bool DisableAllowed {
			get { return ( mSettings & Settings.CanBeDisabled ) != 0; }
		}

		public bool ImmuneToViewSwitchClosure {
			get { return ( mSettings & Settings.ImmuneToViewSwitchClosure ) != 0; }
		}

		public bool IsModalDialogTutorialLayer {
			get { return ( mSettings & Settings.IsModalDialogTutorialLayer ) != 0; }
		}

		public DialogPackage GetCurrentOpenFullscreenPackage() {
			for( int i = 0; i < mDialogPackages.Count; i++ ) {
				// Returns the foremost package that is open, visible and whose dialog is
				// dismissable.
				if( mDialogPackages[ i ].IsOpen && !mDialogPackages[ i ].IsHidden && mDialogPackages[ i ].Dialog.IsDismissable ) {
					return mDialogPackages[ i ];
				}
			}

			return null;
		}

		public bool ProcessInput( int action ) {
			for( int i = 0; i < mDialogPackages.Count; i++ ) {
				// Input goes to open, visible, loaded dialogs starting from the front. The first
				// one that consumes the action ends the walk, and true tells the caller the action
				// was handled.
				if( mDialogPackages[ i ].IsOpen && !mDialogPackages[ i ].IsHidden && mDialogPackages[ i ].Dialog != null && mDialogPackages[ i ].Dialog.ProcessInput( action ) ) {
					return true;
				}
			}
			
			return false;
		}

		public DialogPackage GetFirstOpenDialogInQueue() {
			for( int i = 0; i < mDialogPackages.Count; i++ ) {
				// Packages still loading count as open here, because IsOpen is set when the load
				// is requested.
				if( mDialogPackages[ i ].IsOpen && !mDialogPackages[ i ].IsHidden ) {
					return mDialogPackages[ i ];
				}
			}
			return null;
		}

		public T GetOpenDialogOfType< T >() where T : DialogController {
			for( int i = 0; i < mDialogPackages.Count; i++ ) {
				if( mDialogPackages[ i ].IsOpen && !mDialogPackages[ i ].IsHidden && mDialogPackages[ i ].Dialog is T ) {
					return mDialogPackages[ i ].Dialog as T;
				}
			}
			return null;
		}

		public void AddDialogPackage( DialogPackage package ) {
			// in front of the packages of its sub-priority, as IsPackageHighestPriorityInQueue's "<=" takes it
			int index = mDialogPackages.FindIndex( p => p.SubPriority >= package.SubPriority );
			// With sub-priorities [0,2,5], adding a 2 finds index 1 and gives [0,2new,2,5]. Adding
			// a 7 finds no match (-1) and is appended.
			mDialogPackages.Insert( index < 0 ? mDialogPackages.Count : index, package );
		}

		public void CloseAllDialogs() {
			// Always takes the current front package, so the loop ends once the list is empty.
			while( mDialogPackages.Count > 0 ) {
				DialogPackage package = mDialogPackages[ 0 ];
				mDialogPackages.Remove( package );
				package.Dispose();
				package = null;
			}
		}

		public DialogPackage GetNextDialogInQueue() {
			if( mDialogPackages.Count > 0 ) {
				return mDialogPackages[ 0 ];
			}
			return null;
		}

		public void HideOpenDialogs() {
			// Layers without CanBeDisabled ignore hide requests coming from other layers.
			if( !DisableAllowed ) {
				return;
			}

			for( int i = 0; i < mDialogPackages.Count; i++ ) {
				DialogPackage tempPackage = mDialogPackages[ i ];
				if( tempPackage.IsOpen ) {
					tempPackage.HideDialog( true );
				}
			}
		}
		
		public void HideLowerPriorityDialogs() {
			if( !DisableAllowed ) {
				return;
			}

			// Starts at 1 to leave the front package visible, and skips dialogs that report being
			// hidden externally.
			for( int i = 1; i < mDialogPackages.Count; i++ ) {
				DialogPackage tempPackage = mDialogPackages[ i ];
				if( tempPackage.IsOpen && ( tempPackage.Dialog == null || !tempPackage.Dialog.HiddenExternally ) ) {
					tempPackage.HideDialog( true );
				}
			}
		}
		
		public bool RestoreNextDialog() {
			// A HUD layer shows all its packages together rather than one at a time.
			if( IsHUDLayer ) {
				UnhideAllDialogs();
				return true;
			}

			// Restores only the foremost open package. True means an open package exists, even one
			// that was already visible; false means nothing in the layer has been opened yet.
			for( int i = 0; i < mDialogPackages.Count; i++ ) {
				DialogPackage tempPackage = mDialogPackages[ i ];
				if( tempPackage.IsOpen ) {
					if( tempPackage.IsHidden ) {
						tempPackage.HideDialog( false );
					}
					return true;
				}
			}
			
			return false;
		}
		
		public int DialogCount {
			get { return mDialogPackages.Count; }
		}
		
		public DialogPackage GetDialogPackageByTag( string tag ) {
			for( int i = 0; i < mDialogPackages.Count; i++ ) {
				if( mDialogPackages[ i ].Tag == tag ) {
					return mDialogPackages[ i ];
				}
			}
			return null;
		}

		public bool CloseDialog( DialogController dialog ) {
			for( int i = 0; i < mDialogPackages.Count; i++ ) {
				DialogPackage package = mDialogPackages[ i ];
				if( package.Dialog == dialog ) {
					mDialogPackages.Remove( package );
					package.Dispose();
					return true;
				}
				package = null;
			}
			return false;
		}
		
	    public bool IsPackageHighestPriorityInQueue( int subPriority ) {
	        if( IgnoreSubPriorities ) {
	            return true;
	        }
	        // Expects a non-empty list. Index 0 holds the lowest sub-priority, so equality counts
	        // as highest: adding 3 to [3,5] gives front 3, and 3 <= 3 is true.
	        return ( ( subPriority <= mDialogPackages[ 0 ].SubPriority ) );
	    }
		
		public bool CloseDialogByTag( string tag ) {
			for( int i = 0; i < mDialogPackages.Count; i++ ) {
				DialogPackage package = mDialogPackages[ i ];
				if( package.Tag == tag ) {
					mDialogPackages.Remove( package );
					package.Dispose();
					return true;
				}
				package = null;
			}
			return false;
		}

		public void UnhideAllDialogs() {
			for( int i = 0; i < mDialogPackages.Count; i++ ) {
				// HideDialog(false) on a package that is not loaded only clears its stored flag.
				mDialogPackages[ i ].HideDialog( false );
			}
		}

		public List< string > DialogTagList() {
			List< string > TagList = new List< string >();

			for( int index = 0; index < mDialogPackages.Count; index++ ) { TagList.Add( mDialogPackages[ index ].Tag ); }

			return TagList;
		}

		public List< string > OpenDialogTagList() {
			List< string > OpenTagList = new List< string >();

			for( int index = 0; index < mDialogPackages.Count; index++ ) { 
				if( mDialogPackages[ index ].IsOpen ) { OpenTagList.Add( mDialogPackages[ index ].Tag ); }
			}

			return OpenTagList;
		}

		public List< string > HiddenDialogTagList() {
			List< string > HiddenTagList = new List< string >();

			for( int index = 0; index < mDialogPackages.Count; index++ ) { 
				// Unloaded packages report their requested hide flag here.
				if( mDialogPackages[ index ].IsHidden ) { HiddenTagList.Add( mDialogPackages[ index ].Tag ); }
			}

			return HiddenTagList;
		}

		public void BringFirstToFront() {
			// Reapplies depth to the front package; UIManager calls this on debug layers after
			// each dialog load.
			if( mDialogPackages.Count > 0 ) { mDialogPackages[ 0 ].AdjustDepth(); }
		}
		
		/// <summary>
		/// The flags combine. Each property above tests one bit, and None gives a layer with none
		/// of these behaviours.
		/// </summary>
		[Flags]
		public enum Settings {
			None						= 0,
			HUDLayer					= 0x2,
			UserSpawnedDialogLayer		= 0x4,
			ClosesLowerPriorityUserSpawnedDialogs = 0x8,
			IsFullscreen				= 0x10,
			IsDebugLayer				= 0x20,
			IgnoreSubPriorities			= 0x40,
			DialogsHideLowerPriorityDialogs = 0x80,
			CanBeDisabled				= 0x100,
			ImmuneToViewSwitchClosure	= 0x200,
			IsModalDialogTutorialLayer	= 0x0400,
		}
	}
}
