using System;
using UnityEngine;
using Lib.Engine.Entity.UI;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Lib.Engine.Entity.UI.UIManagement
{
	/// <summary>
	/// An empty path keeps this component out of Unity's component menu.
	/// </summary>
	[AddComponentMenu("")]
	public class DialogController : MonoBehaviour
	{
		/// <summary>
		/// Whether this is dimissable or not.  Because multiple dialogs
		/// can be opened at the same time (Warning->PopFleetsAndCombat,
		/// PopFleetsAndCombat->VictoryDialog) we need to be able to intelligently
		/// close all the dialogs -- BUT we shouldn't ignore important dialogs
		/// such as victory dialogs, which the user NEEDS to see.
		/// </summary>
		public bool IsDismissable;
		
		
		public bool IsFullscreen;
		public UIStretch FullScreenStretch;
		
		/// <summary>
		/// The following event Action is used by the UIManager to
		/// remove the dialog from its internal stack when the dialog
		/// is closed.
		/// </summary>
		public event System.Action OnDialogClosed;

		private static Logger log = Log.GetLoggerForClass(typeof(DialogController));
		
		private UIManager mUIManager;
		private bool mHiddenByUIManager = false;
		/// <summary>
		/// Kept apart from mHiddenByUIManager so that UIManagerHide(false) won't re-show a dialog
		/// hidden through Hide().
		/// </summary>
		private bool mHiddenExternally = false;
		
		// UI_MANAGEMENT Z-FIGHTING FIX
		// The depth of this dialog so that when we go to draw child dialogs we
		// know what depth layer to apply to the child.
		private int mLayerDepth = 0;
		
		
		//
		// Dialog Script
		//
		private string mDialogScriptName = string.Empty;
		
		// Whether the overlayed background of this dialog can close the dialog when
		// pressed.
		public bool CanCloseOnBackgroundClick = true;

		public virtual bool IsDisposed {
			get { return mIsDisposed; }
		}

        protected virtual void Awake()
		{
			// Fullscreen dialogs stop stretching and are pinned to the fixed UIManager dialog size
			// instead.
			if (IsFullscreen && (FullScreenStretch != null)) {
				FullScreenStretch.enabled = false;
				UIWidget widget = FullScreenStretch.gameObject.GetComponent<UIWidget>();
				if (widget != null) {
					widget.width  = UIManager.DIALOG_WIDTH;
					widget.height = UIManager.DIALOG_HEIGHT;
				}
			}
		}

		public virtual void InitScriptDialog()
		{}

        public string DialogScriptName
        {
            get { return mDialogScriptName; }
            set { mDialogScriptName = value; }
        }
		
		public void OnClosedByUIManager()
		{
			// Clears the manager before raising the event. A later Close, such as the one from
			// OnDestroy, then returns early rather than asking the manager to close this dialog
			// again.
			mUIManager = null;
			if (OnDialogClosed != null) {
				// NOTE This will cause the UIManager to remove this dialog from its 
				// internal stack (see UIManager.AddDialog())
				OnDialogClosed();
			}
		}
		
		public void SetUIManager(UIManager manager) {
			mUIManager = manager;
			// Registering with a manager resets any hide that an earlier manager applied.
			mHiddenByUIManager = false;
		}

		// UI_MANAGEMENT Z-FIGHTING FIX
		public void SetChildDepthMod(int depth) {
			mLayerDepth = depth;
			// Stores the depth first, so subclasses read the new value from GetChildDepthModifier
			// in the callback.
			OnChildDepthLayerChanged();
		}
		
        protected virtual void OnAcceptClick()
		{
			Close();
		}
		
        protected void OnCloseClick()
		{
			Close();
		}
		
        protected void OnCancelClick()
		{
			Close();
		}
		
		public virtual bool ProcessInput(int action) {
			return false;
		}
		
		/// <summary>
		/// This function is supposed to be called when the android back button
		/// is pressed.
		/// </summary>
		public virtual void BackButtonClose() {
			Close();
		}
		
		public virtual void Close() {
			// Marks the dialog disposed even when no manager is set. In that case OnDialogClosed
			// is not raised.
			mIsDisposed = true;
			if (mUIManager == null) {
				return;
			}
			mUIManager.CloseDialog(this);
			// Cleared before raising the event, so repeated Close or CloseAll calls stop at the
			// null check and raise it only once.
			mUIManager = null;
			
			if (OnDialogClosed != null) {
				OnDialogClosed();
			}
		}
		
		public virtual void CloseAll() {
			mIsDisposed = true;
			if (mUIManager == null) {
				return;
			}
			mUIManager.CloseAll(false);
			mUIManager = null;
			
			if (OnDialogClosed != null) {
				OnDialogClosed();
			}
		}
		
		public virtual void Show() {
			NGUITools.SetActive(gameObject, true);
			mHiddenByUIManager = false;
			mHiddenExternally = false;
			OnShow();
		}
		
		public virtual void Hide() {
			NGUITools.SetActive(gameObject, false);
			mHiddenByUIManager = false;
			mHiddenExternally = true;
		}
		
		/// <summary>
		/// Returns true only when visibility actually changed. Hiding skips dialogs already
		/// inactive in the hierarchy, so an externally hidden dialog is never marked as hidden by
		/// the manager.
		/// </summary>
		public virtual bool UIManagerHide(bool hide) {
			if (hide) {
				if (gameObject.activeInHierarchy) {
					NGUITools.SetActive(gameObject, false);
					mHiddenByUIManager = true;
					return true;
				}
			} else {
				if (mHiddenByUIManager) {
					mHiddenByUIManager = false;
					// Show also clears both hide flags and calls OnShow.
					Show();
					return true;
				}
			}
			return false;
		}

		public bool HiddenByUIManager {
			get { return mHiddenByUIManager; }
		}

		public bool HiddenExternally {
			get { return mHiddenExternally; }
		}

        protected virtual void OnShow()
        {
		}

        protected virtual void OnDestroy()
        {
			// Make sure we are removed from the UIManager
			Close();
		}
		
		// UI_MANAGEMENT Z-FIGHTING FIX
		public int GetChildDepthModifier {
			get { return mLayerDepth; }
		}

        protected virtual void OnChildDepthLayerChanged()
        {
		}
		
		// UI_MANAGEMENT Z-FIGHTING FIX
		/// <summary>
		/// This function is called when the UIManager() remaps the depths of this dialog.
		/// This function is useful for MapItemBubble so it won't be hidden behind the map
		/// but could be overridden by any class that extends DialogController.
		/// </summary>
		public virtual void OnDepthLayerChanged(int depth)
        {}

		/// <summary>
		/// Set by Close and CloseAll and never cleared in this class.
		/// </summary>
		private bool mIsDisposed;
	}
}
