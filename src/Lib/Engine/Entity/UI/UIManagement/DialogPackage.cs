/*
 * Tracks one dialog request from queueing to disposal. It holds the prefab path, sub-priority,
 * tag, load callback and depth offset it was built with, plus its open, loaded, hidden and
 * cancelled state. A package is marked open when its load is requested, and it receives the
 * instantiated object and controller later through OnLoadDialog. OnLoadDialog applies any hide or
 * cancel requested in between. After loading, the widget depths are normalized and then shifted
 * once by the depth modifier, and Dispose destroys both the controller and the object.
 */
using System;

using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;

using UnityEngine;

namespace Lib.Engine.Entity.UI.UIManagement {
	public class DialogPackage : TaldevexObject {

		private const string BACKGROUND_PATH = "UIAssets/Prefabs/GenericComponents/NonFullScreenBackGround.prefab";
		private const string BACKGROUND_SCRIPTID = "NonFullscreenBackground";

		private DialogController	mDialogController = null;
		/// <summary>
		/// Set when the load is requested, before any object exists, so that a package waiting on
		/// its load still counts as open.
		/// </summary>
		private bool				mIsOpen;
		private int					mSubPriority;
		private string				mTag;
		private GameObject			mDialog;
		private int					mDepthModifier;
		private bool				mLockQueue;
		private string				mPath;
		private Call< GameObject >	mOnLoad;
		private bool				mCancelLoad;
		private bool				mHasBeenLoaded;
		/// <summary>
		/// Remembers the last hide request so OnLoadDialog can apply it when HideDialog ran before
		/// the controller existed.
		/// </summary>
		private bool				mHidden;

		public DialogPackage( string path, int subPriority, string tag, Lib.Core.Process.Call< GameObject > callback, int depthModifier ) {
			mOnLoad = callback;
			mPath = path;
			mDialogController = null;
			mSubPriority = subPriority;
			mTag = tag;
			mDepthModifier = depthModifier;
		}

		public bool IsOpen {
			get { return mIsOpen; }
		}
		public int SubPriority {
			get { return mSubPriority; }
		}

		public string Tag {
			get { return mTag; }
		}

		public DialogController Dialog {
			get { return mDialogController; }
		}
		public GameObject DialogObj {
			get { return mDialog; }
		}

		public string Path {
			get { return mPath; }
		}
		public Call< GameObject > OnLoad {
			get { return mOnLoad; }
		} 

		public void OnOpenDialog(){
			mIsOpen = true;
		}

		public void OnLoadDialog( GameObject dialog, DialogController dialogController ) {
			// A second load delivery is ignored, so the callback and depth setup run at most once.
			if( mHasBeenLoaded ) {
				return;
			}

			mDialog = dialog;
			mDialogController = dialogController;
			mHasBeenLoaded = true;

			// A cancelled request, or one whose callback is missing or whose receiver is gone, is
			// closed at once instead of being handed to the callback.
			if( mCancelLoad || mOnLoad == null || mOnLoad.IsCallbackTargetDisposed() ) {
				Dialog.Close();
			} else {
					
				if( mOnLoad != null ) { mOnLoad.Process( dialog ); }

				if( mDialogController != null && mDialogController.IsFullscreen ) {					
					LoadFullscreenBackground();						
				}				
			}

			if( mDialogController != null ) {
				mDialogController.SetChildDepthMod( mDepthModifier );

				if( mHidden ) {
					mDialogController.UIManagerHide( true );
				}
			}
		}

		private void LoadFullscreenBackground() {
			DataManager.Inst.Load( BACKGROUND_PATH, OnBackgroundLoaded );

		}

		private void OnBackgroundLoaded( object obj ) {
			if( obj != null ) {
				GameObject bg = NGUITools.AddChild( mDialogController.gameObject, obj as GameObject );
				bg.SetScriptId( BACKGROUND_SCRIPTID );
			}
		}

		public void HideDialog( bool hide ) {
			mHidden = hide;
			if( mDialogController == null ) {
				return;
			}

			bool actuallyHidden = mDialogController.UIManagerHide( hide );

			// Depth is reapplied only when the controller reports that the dialog really went from
			// hidden to shown.
			if( actuallyHidden && !hide ) {
				AdjustDepth();							
			}
		}

		public bool IsHidden {
			get {				
				if( mDialog == null || mDialogController == null ) {
					return mHidden;
				}
				// Before loading, the requested flag is the answer. After loading, the object must
				// be inactive and the controller must also report that it hid the dialog.
				return !mDialog.activeInHierarchy && mDialogController.HiddenByUIManager;
			}
		}

		public void AdjustDepth() {
			NGUITools.AdjustDepth( mDialog, mDepthModifier);

			if( mDialog != null && mDialogController != null ) {
				int depth = NGUITools.CalculateNextDepth( mDialog );
				mDialogController.OnDepthLayerChanged( depth );

				// Cleared so the offset is added only once; later calls, such as
				// BringFirstToFront, pass zero.
				mDepthModifier = 0;
			}
		}

		public void Dispose() {

			if( mDialogController != null ) {
				mDialogController.OnClosedByUIManager();
				NGUITools.Destroy( mDialogController );
				mDialogController = null;
			}

			if( mDialog != null ) {
				NGUITools.Destroy( mDialog );
				mDialog = null;
			}
		}

		/// <summary>
		/// Resorts and renomalizes the depths of child widgets such that there are no gaps in the depth values.
		/// </summary>
		/// <param name="g">The game object to normalize under</param>
		public void NormalizeDialogWidgetDepths( GameObject g ) {
			UIWidget[] widgets = g.GetComponentsInChildren< UIWidget >( true );
			int widgetCount = widgets.Length;
			if( widgetCount > 0 ) {
				// Inactive children are included. After sorting, each run of equal depths gets one
				// new value counting up from zero, so depths 5,5,9,12 become 0,0,1,2.
				System.Array.Sort( widgets, UIWidget.FullCompareFunc );
				int currentDepth = 0;
				int originalDepth = widgets[ 0 ].depth;

				for( int widgetIndex = 0; widgetIndex < widgetCount; ++widgetIndex ) {
					UIWidget widget = widgets[ widgetIndex ];

					if( widget.depth == originalDepth ) {
						widget.depth = currentDepth;
					}
					else {
						originalDepth = widget.depth;
						widget.depth = ++currentDepth;
					}
				}
			}
		}

		public void CancelLoad() {
			// Checked in OnLoadDialog, which closes the dialog as soon as it arrives.
			mCancelLoad = true;
		}
	}
}
