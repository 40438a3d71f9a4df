/*
 * A selectable switch bound either to a context path or to a controller. Each Init overload sets
 * the switch's own path, the shared details panel and the category. If SwitchId is empty, it takes
 * the last dot-separated segment of the path. SelectSwitch sets the MultiStateButton and, when
 * selecting, points the details panel at this switch's path. Clicks raise static events carrying
 * the index, group level and category. A click within 0.4 seconds of the previous click is raised
 * as a double click instead.
 */
using UnityEngine;
using Lib.Engine.Components;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Core.Utils;

using Lib.Engine.GameData;

using Game.Controllers.Base;
using Lib.Engine.Script;

namespace Game.UIControllers.Common.ContextSwitch
{
	public class ContextSwitch : MonoBehaviour
	{
		/// <summary>
		/// The events are static, so all switches raise into the same subscribers. Handlers tell
		/// switches apart by index, level and category.
		/// </summary>
		public delegate void SwitchClickedEvent( int switchIndex, SwitchGroup.SWITCH_GROUP level, string category );
		public static event SwitchClickedEvent OnSwitchClickedEvent;

		public delegate void SwitchDoubleClickEvent( int switchIndex, SwitchGroup.SWITCH_GROUP level, string category );
		public static event SwitchDoubleClickEvent OnSwitchDoubleClickedEvent;

		[SerializeField]
		private string mSwitchId;

		[SerializeField]
		protected MultiStateButton.MultiStateButton mSelected;

		[SerializeField]
		protected ContextPathComponent mDetailsPanelContextPath;

		[SerializeField]
		protected ContextPathComponent mSwitchContextPath;

		[SerializeField]
		protected SwitchGroup.SWITCH_GROUP mLevel;

		[SerializeField]
		protected SwitchGroup mSwitchGroupManager;

		[SerializeField]
		protected DialogController mDialogController;

		[SerializeField]
		protected UIDragScrollView mScroller;

		private int mSelectedTabIndex = 0;
		private string mCategory;

		[SerializeField]
		protected ScriptIDComponent mScriptId;

		protected string mContextPath;

		protected BaseObjectController mController;

		[SerializeField]
		private ContextPathComponent mPlatformPath;

		/// <summary>
		/// The base setter calls DebugUtils.Break and stores nothing. Only the controller Init
		/// overload, or a subclass override, sets mController.
		/// </summary>
		public virtual BaseObjectController Controller
		{
			get
			{
				return mController;
			}
			set
			{
				DebugUtils.Break( "Base Class does not allow setting" );
			}
		}

		public string PlatformPath
		{
			set
			{
				if( mPlatformPath != null )
				{
					mPlatformPath.Path = value;
				}
			}
		}

        /// <summary>
        /// Time of the previous click. The context-path Init also sets it; the controller Init does
        /// not.
        /// </summary>
        private float mLastClickTime = 0;

		public MultiStateButton.MultiStateButton Selected
		{
			get
			{
				return mSelected;
			}
		}

		public ContextPathComponent DetailsPanelContextPath
		{
			get
			{
				return mDetailsPanelContextPath;
			}
		}

		public ContextPathComponent SwitchContextPath
		{
			get
			{
				return mSwitchContextPath;
			}
		}

		public SwitchGroup.SWITCH_GROUP Level
		{
			get
			{
				return mLevel;
			}
		}

		public SwitchGroup SwitchGroupManager
		{
			get
			{
				return mSwitchGroupManager;
			}
		}

		public DialogController DialogController
		{
			get
			{
				return mDialogController;
			}
		}

		public UIDragScrollView Scroller
		{
			get
			{
				return mScroller;
			}
		}

		public string SwitchId
		{
			get
			{
				return mSwitchId;
			}
			set
			{
				mSwitchId = value;
				// Copies the id into the script ID component when one is assigned.
				if ( mScriptId != null ) mScriptId.ScriptID = value;
			}
		}

		public string ContextPath
		{
			get
			{
				return mContextPath;
			}
		}

		public string Category
		{
			get
			{
				return mCategory;
			}
		}

		public int Index
		{
			get
			{
				return mSelectedTabIndex;
			}
			set
			{
				mSelectedTabIndex = value;
			}
		}

		public virtual void Init( string contextPath, ContextPathComponent detailsPanel, string category )
		{
			mContextPath = contextPath;

			mSwitchContextPath.Path = contextPath;

			mDetailsPanelContextPath = detailsPanel;

			mCategory = category;
            // Because of this, a click within 0.4 seconds after Init counts as a double click.
            mLastClickTime = Time.time;

			if( string.IsNullOrEmpty( SwitchId ) )
			{
				// Split always returns at least one element, so a path without dots uses the whole
				// path. For example, "Base.Ships.Frigate" gives "Frigate". An id already set in
				// the inspector is kept.
				string[] contexts = contextPath.Split( '.' );
				if( contexts.Length > 0 )
				{
					SwitchId = contexts[ contexts.Length - 1 ];
				}
			}
		}

		public virtual void Init( BaseObjectController controller, ContextPathComponent detailsPanel, string category )
		{
			mController = controller;

			// mContextPath is left unchanged here. SelectSwitch prefers the controller's path
			// whenever a controller is set.
			mSwitchContextPath.Path = controller.FullContextStr;

			mDetailsPanelContextPath = detailsPanel;

			mCategory = category;

			if( string.IsNullOrEmpty( SwitchId ) )
			{
				string[] contexts = controller.FullContextStr.Split( '.' );
				if( contexts.Length > 0 )
				{
					SwitchId = contexts[ contexts.Length - 1 ];
				}
			}
		}

		/// <summary>
		/// Deselecting only updates the button and leaves the details panel path as it is.
		/// </summary>
		public virtual void SelectSwitch( bool selected )
		{
			mSelected.Selected = selected;

			if( selected )
			{
				if( mController != null )
				{
					mDetailsPanelContextPath.Path = mController.FullContextStr;
				}
				else if( mContextPath != null )
				{
					mDetailsPanelContextPath.Path = mContextPath;
				}
			}
		}

		public virtual void OnSwitchClicked()
		{
            // For example, a click at 10.0 after one at 9.7 gives 0.3 < 0.4 and raises only the
            // double-click event. A further click at 10.2 measures from 10.0, so it is also a
            // double click.
            if (Time.time - mLastClickTime < 0.4f)
            {
                if (OnSwitchDoubleClickedEvent != null)
                {
                    OnSwitchDoubleClickedEvent(mSelectedTabIndex, mLevel, mCategory);
                }
            }
            else if (OnSwitchClickedEvent != null)
            {
                OnSwitchClickedEvent(mSelectedTabIndex, mLevel, mCategory);
            }

			mLastClickTime = Time.time;
		}

		public void OpenTab( string id )
		{
			mSwitchGroupManager.SelectSwitchByString( id );
		}
	}
}
