/*
 * A labelled, optionally collapsible group of switches that passes adding, lookup and selection on
 * to its SwitchGroup. Init sets the label from the root context and hooks the tween-finished
 * callbacks. It also gives the group the details panel if the group has none. DataLoadComplete
 * then finishes the group and, for collapsible categories, computes the expanded height. Expanding
 * plays the height tween forward, then shows the background and fades it in when the tween ends.
 * Collapsing hides the background and plays the height tween back.
 */
using UnityEngine;
using Lib.Engine.Components;
using System;
using Game.UIControllers.Common.MultiStateButton;
using Game.Controllers.Base;
using Lib.Core.Utils;
using Lib.Engine.Script;

namespace Game.UIControllers.Common.ContextSwitch
{
	public class SwitchCategory : MonoBehaviour
	{
		public UILabel mLabel;

		public ContextPathComponent mContext;

		public SwitchGroup mSwitchGroup;

		public ScriptIDRoot mScriptIDRoot;

		// in case we want to toggle'em
		public bool mCollapseable;
		public TweenHeight mCollapseTween;
		public TweenAlpha mFadeTween;
		public int mSwitchHeight;
		/// <summary>
		/// The value -1 means the expanded height has not been computed. DataLoadComplete computes
		/// it only while it is still -1.
		/// </summary>
		private int mTweenHeight = -1;
		public MultiStateButton.MultiStateButton mCollapseButton;

        public UIDragScrollView mDragScroller;

		private string mCategoryId;

		private bool mSelected;
		protected bool mCollapsed;

		private EventDelegate mAlphaTweenFinished;
		private EventDelegate mHeightTweenFinished;

		public string CategoryId
		{
			get
			{
				return mCategoryId;
			}
			set
			{
				mCategoryId = value;
			}
		}

		public bool Selected
		{
			get
			{
				return mSelected;
			}
		}

		public bool Collapsed
		{
			get
			{
				return mCollapsed;
			}
		}

		public string RootScriptID
		{
			set
			{
				if( mScriptIDRoot != null )mScriptIDRoot.RootName = value;
			}
		}

		// Use this for initialization
		public virtual void Init( string id, string label, ContextPathComponent details )
		{
			mCategoryId = id;
			mLabel.text = Lib.Engine.GameData.Context.Root.Process(label);

			// The method names must match the private callbacks below. The delegates are kept in
			// fields so OnDestroy can remove the same instances.
			mAlphaTweenFinished = new EventDelegate( this, "OnAlphaTweenFinished");
			mHeightTweenFinished = new EventDelegate( this, "OnHeightTweenFinished");
			mFadeTween.onFinished.Add( mAlphaTweenFinished );
			mCollapseTween.onFinished.Add( mHeightTweenFinished  );

			if( mSwitchGroup.DetailsPanelPath == null )
			{
				mSwitchGroup.DetailsPanelPath = details;
			}

			// do this in order to get the heights of the widget initialized without messing any tweening order upon expansion
			mCollapseTween.PlayForward();
			mCollapseTween.PlayReverse();
		}

		protected virtual void OnDestroy()
		{
			mFadeTween.onFinished.Remove( mAlphaTweenFinished );
			mCollapseTween.onFinished.Remove( mHeightTweenFinished  );
		}

		public void SelectCategory( bool select, int cSwitch )
		{
			mSelected = select;
			mSwitchGroup.SelectSwitch( select, cSwitch );
		}

		public virtual void AddSwitch( BaseObjectController controller )
		{
			mSwitchGroup.AddSwitch( controller );
		}

		public virtual void AddSwitch( string controller )
		{
			mSwitchGroup.AddSwitch( controller );
		}

		public ContextSwitch GetSwitchById( string id )
		{
			return mSwitchGroup.GetSwitchByString( id );
		}

		public virtual void DataLoadComplete()
		{
			// The group is finished before heights are measured, because SetTweenData counts the
			// group's active switches.
			mSwitchGroup.AllSwitchesAdded();

			if ( mCollapseable && mTweenHeight == -1 )
			{
				mSwitchGroup.BackgroundWidgetStretch.enabled = true;
				SetTweenData();
			}
		}

		/// <summary>
		/// Counts only active switches. For example, 7 active switches, 3 columns, a switch height
		/// of 50 and padding.y of 4 give rows = ceil(7/3) = 3. The height is then 3*50 + 4*3*2 =
		/// 174, so the tween runs from -2 to 174.
		/// </summary>
		public void SetTweenData()
		{
			int actualSwitches = 0;
			for( int i = 0; i < mSwitchGroup.Switches.Length; ++i )
			{
				if( mSwitchGroup.Switches[i].gameObject.activeSelf )
				{
					++actualSwitches;
				}
			}
			int cols = mSwitchGroup.LayoutTable.columns;
			double rows = System.Math.Ceiling( (float)actualSwitches / (float)cols );
			float padding = mSwitchGroup.LayoutTable.padding.y;
			int height = (int)rows * mSwitchHeight + ( (int)padding * (int)rows * 2 );
			mTweenHeight = height;
			mCollapseTween.from = -2;
			mCollapseTween.to = mTweenHeight;

			// The play order sets which way the tween is left facing: forward from the new end
			// value when expanded, and reverse when collapsed.
			if( !mCollapsed )
			{
				mCollapseTween.SetCurrentValueToEnd();
				mCollapseTween.PlayReverse();
				mCollapseTween.PlayForward();
			}
			else
			{
				mCollapseTween.PlayForward();
				mCollapseTween.PlayReverse();
			}
		}

		public virtual void SelectDefault()
		{
			mSelected = true;
			mSwitchGroup.SelectDefaultSwitch();
		}

		/// <summary>
		/// Does nothing unless the category is collapsible. Expanding recomputes the height first,
		/// because the set of active switches may have changed. Collapsing hides the background
		/// before the height shrinks.
		/// </summary>
		public virtual void Collapse()
		{
			if ( mCollapseable )
			{
				if ( mCollapsed )
				{
					SetTweenData();

					mCollapseButton.SetState( "normal" );
					mCollapsed = false;
					mCollapseTween.PlayForward();
				}
				else
				{
					mCollapseButton.SetState( "collapsed" );
					mCollapsed = true;
					mSwitchGroup.BackgroundWidget.gameObject.SetActive( false );
					mCollapseTween.PlayReverse();
				}
			}
		}

		private void OnAlphaTweenFinished()
		{
			// If the category was collapsed by the time the fade ends, the height tween is played
			// back.
			if( mCollapsed )
			{
				mCollapseTween.PlayReverse();
			}
		}

		private void OnHeightTweenFinished()
		{
			if( !mCollapsed )
			{
				// Expanding shows and fades in the background only if it is hidden, so later
				// finishes do not restart the fade.
				if( mSwitchGroup.BackgroundWidget.gameObject.activeSelf )
				{
					return;
				}

				mSwitchGroup.BackgroundWidget.gameObject.SetActive( true );
				mFadeTween.ResetToBeginning();
				mFadeTween.PlayForward();
			}
		}
	}
}
