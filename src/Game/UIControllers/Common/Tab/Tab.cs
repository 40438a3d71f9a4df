/*
 * One tab in a tab group. SelectTab toggles the tab's MultiStateButton and shows or hides existing
 * content. If there is no content yet, it builds the content from a prefab, places it above the
 * tab's depth, and links it back to this tab and its dialog. Label colours switch between a chosen
 * selected colour and the defaults captured in Awake. Clicks are forwarded through the static
 * OnTabClickedEvent with the tab's index and level. Two clicks within 0.4 seconds go to
 * OnTabDoubleClicked instead.
 */
using System.Collections.Generic;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.TBar;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using UnityEngine;
using Game.Entity;
using Lib.Core.Logging;

namespace Game.UIControllers.Common.Tab
{
	public class Tab : MonoBehaviour
	{
		public delegate void TabClicked( int tabIndex, TabGroupManager.TabGroupLevel level );

		public MultiStateButton.MultiStateButton mSelected;

		public ContextPathComponent mContextPath;
		public TabGroupManager.TabGroupLevel mLevel;
		public GameObject mContentPrefab;
		public GameObject mContentContainer;
		public GameObject mTabContent;
		public string mTabId;
		public TabGroupManager mTabGroupManager;
		public DialogController mDialogController;
		public TabContent mTabContentScript;

		public static string OBJECT_SELECTED_CONTEXT = "selectedContext";
		/// <summary>
		/// Static, so it carries clicks from every Tab; handlers tell tabs apart by index and
		/// level.
		/// </summary>
		public static event TabClicked OnTabClickedEvent;

		public UILabel[] mLabel;
		public Color mLabelSelectedColour;
		/// <summary>
		/// Label colours captured in Awake and restored on deselect; they are only captured when
		/// mLabelSelectedColour is non-zero.
		/// </summary>
		protected List<Color> mLabelDefaultColour;

		// Some tabs are scripted, when opened so scripted dialogs can open
		public string mScriptTriggerKey;

		private int mSelectedTabIndex;

		/// <summary>
		/// Time of the last click, used for double-click detection. Awake sets it to the current
		/// time, so a click within 0.4 seconds of Awake counts as a double click.
		/// </summary>
		protected float mLastClickTime;
		public static event TabDoubleClicked OnTabDoubleClicked;

		protected virtual void Awake()
		{
			mLastClickTime = Time.time;
			if ( mLabel.Length > 0 )
			{
				// Only if the 'selected' values is set
				if ( mLabelSelectedColour.r != 0 || mLabelSelectedColour.g != 0 || mLabelSelectedColour.b != 0 ||
				     mLabelSelectedColour.a != 0 )
				{
					mLabelDefaultColour = new List<Color>();
					for ( int i = 0; i < mLabel.Length; i++ )
					{
						if ( mLabel[ i ] != null )
						{
							mLabelDefaultColour.Add( mLabel[ i ].color );
						}
					}
				}
			}
		}

		/// <summary>
		/// Write-only; it sets the index this tab reports in OnTabClickedEvent.
		/// </summary>
		public int Index
		{
			set { mSelectedTabIndex = value; }
		}

		public delegate void TabSelected( Tab t, bool opened );

		public event TabSelected OnTabOpenedEvent;

		/// <summary>
		/// For existing content, the TabContent hooks run before the content's active state
		/// changes.
		/// </summary>
		public virtual void SelectTab( bool selected )
		{
			mSelected.Selected = selected;

			if ( mTabContent != null )
			{
				if ( mTabContentScript == null )
				{
					// Looked up once and then cached.
					mTabContentScript = mTabContent.GetComponentInChildren<TabContent>();
				}
				if ( mTabContentScript != null )
				{
					if ( selected )
					{
						mTabContentScript.OnTabContentEnabled();
					}
					else
					{
						mTabContentScript.OnTabContentDisabled();
					}
				}

				mTabContent.SetActive( selected );
			}
			else if ( mContentPrefab != null )
			{
				// The script trigger fires each time the content is created from the prefab,
				// before it is instantiated.
				if ( !string.IsNullOrEmpty( mScriptTriggerKey ) )
				{
					if ( RootView.Inst.BaseControl != null && RootView.Inst.BaseControl.ScriptTriggerSystem != null )
					{
						RootView.Inst.BaseControl.ScriptTriggerSystem.Trigger( mScriptTriggerKey );
					}
				}

				// Only the first call made while mTabContent is null creates the content. Newly
				// created content keeps the prefab's active state and gets no OnTabContentEnabled
				// call on this pass.
				mTabContent = NGUITools.AddChild( mContentContainer, mContentPrefab );
				var depth = NGUITools.CalculateNextDepth( gameObject );
				NGUITools.AdjustDepth( mTabContent, depth );

				var tabContent = mTabContent.GetComponent<TabContent>();
				mTabContentScript = tabContent;
				if ( tabContent != null )
				{
					if ( tabContent.mRootStretch != null )
					{
						// Points the content's stretch and anchor at the container so it lays out
						// inside it rather than inside its own parent.
						tabContent.mRootStretch.container = mContentContainer;
						tabContent.mRootStretch.enabled = true;
					}

					if ( tabContent.mRootAnchor != null )
					{
						tabContent.mRootAnchor.container = mContentContainer;
						tabContent.mRootAnchor.enabled = true;
					}

					tabContent.mDialogController = mDialogController;
					// The back-reference lets TabContent.OpenTab reach this tab's group manager.
					tabContent.mTab = this;
				}
			}

			if ( mLabel.Length > 0 )
			{
				// Only if the 'selected' values is set
				if ( mLabelSelectedColour.r != 0 || mLabelSelectedColour.g != 0 || mLabelSelectedColour.b != 0 ||
				     mLabelSelectedColour.a != 0 )
				{
					if ( selected )
					{
						for ( int i = 0; i < mLabel.Length; i++ )
						{
							if ( mLabel[ i ] != null )
							{
								mLabel[ i ].color = mLabelSelectedColour;
							}
						}
					}
					else
					{
						for ( int i = 0; i < mLabel.Length; i++ )
						{
							if ( mLabel[ i ] != null )
							{
								mLabel[ i ].color = mLabelDefaultColour[ i ];
							}
						}
					}
				}
			}

			// Raised for both selection and deselection.
			if ( OnTabOpenedEvent != null )
			{
				OnTabOpenedEvent( this, selected );
			}
		}

		// Handled by NGUI, behaves like UIButton
		public virtual void OnTabClicked()
		{
			// Example: clicks at 1.0s and 1.3s make the second one a double click; clicks at 1.0s
			// and 1.5s give two normal clicks. The time is updated on every click, so a third
			// click within 0.4 seconds also counts as a double click.
			if ( Time.time - mLastClickTime < 0.4f )
			{
				OnTabDoubleClick();
			}
			else if ( OnTabClickedEvent != null )
			{
				OnTabClickedEvent( mSelectedTabIndex, mLevel );
			}
			mLastClickTime = Time.time;
		}

		protected void OnTabDoubleClick()
		{
			if ( OnTabDoubleClicked != null )
			{
				OnTabDoubleClicked( this );
			}
		}

		/// <summary>
		/// Delegates to the group manager, which looks the tab up by its string id.
		/// </summary>
		public void OpenTab( string id )
		{
			mTabGroupManager.SelectTabByString( id );
		}

		public delegate void TabDoubleClicked( Tab tab );

		/// <summary>
		/// Requires mTabContent, so the content must have been created by SelectTab first.
		/// </summary>
		public void OnShow()
		{
			var tabContent = mTabContent.GetComponent<TabContent>();
			if ( tabContent != null )
			{
				tabContent.OnShow();
			}
		}
	}
}
