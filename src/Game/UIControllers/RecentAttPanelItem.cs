/*
 * Drives one row of a recent-attackers list. Init stores the attacker record, binds the row's
 * context path to the battle id and shows one to five skulls by attack count. Hover handlers play
 * three colour tweens forward and back. The two click handlers send a battle-log request or a
 * locate-base request through RootView's comms. Both are skipped while the functions-locked flag
 * is set.
 */
using System;
using UnityEngine;
using Lib.Engine;
using Lib.Engine.Components;
using Game.UIControllers;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Core.Utils;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Bookmarks;

namespace Game.UIControllers
{
    public class RecentAttPanelItem : MonoBehaviour
    {
        /// <summary>
        /// Stays -1 until Init supplies the row's position.
        /// </summary>
        private int mIndex = -1;
        private RecentAttackerData mData;

        public UILabel mAttackerNameLabel;
        public UILabel mAttackTimesLabel;
        public UISprite mAttackerAvatar;

        Color mNormalColor;

        public TweenColor mTitleTween;
        public TweenColor mCoordsTween;
        public TweenColor mBackgroundTween;

        public UIAnchor mLockSlideAnchor;

        /// <summary>
        /// Blocks both click handlers while true. The locate click sets it itself. Other code can
        /// change it through FunctionsLocked.
        /// </summary>
        private bool mFunctionsLocked;


        public UISprite mSkull1;
        public UISprite mSkull2;
        public UISprite mSkull3;
        public UISprite mSkull4;
        public UISprite mSkull5;

        public String BattleId
        {
            // mData is only assigned in Init, so reading BattleId or PlayerId before Init throws a
            // NullReferenceException.
            get { return mData.battleId; }
        }

        public String PlayerId
        {
            get { return mData.playerId; }
        }


        void Start()
        {

        }

        void Update()
        {

        }

        public void Init(RecentAttackerData data, int index)
        {
            mIndex = index;

            ContextPathComponent p = this.GetComponent<ContextPathComponent>();
            // The context path comes from the passed data before mData is stored, so a null data
            // argument fails here.
            p.Path = data.battleId;

            mData = data;

            UpdateNemesisSkulls();
        }

        public int Index
        {
            get { return mIndex; }
        }

        public void OnHoverStart()
        {
            mTitleTween.PlayForward();
            mCoordsTween.PlayForward();
            mBackgroundTween.PlayForward();
        }

        public void OnHoverEnd()
        {
            mTitleTween.PlayReverse();
            mCoordsTween.PlayReverse();
            mBackgroundTween.PlayReverse();
        }

		public void OnOpenBattleLogClick()
		{
			if (mFunctionsLocked)
			{
				return;
			}

			// RootView is asked to lock every recent-attacker row before the request goes out.
			// This row's own flag is not set on this path.
			RootView.Inst.LockAllRecentAttackers(true);

			RootView.Inst.BaseComms.RequestBattleLogDetails(mData.battleId);
		}

		public void OnLocateAttackerClick()
		{
			if (mFunctionsLocked)
			{
				return;
			}

			// Locking before the request means a second click on this row returns early.
			mFunctionsLocked = true;

			RootView.Inst.BaseComms.LocatePlayerBaseById(mData.playerId);
			RootView.Inst.CloseBookmarksPanel();
		}

		private void UpdateNemesisSkulls()
		{
			// The first skull always shows, and each further skull needs five more attacks. For
			// example, 12 attacks passes the 6 and 11 thresholds, showing skulls 1 to 3. 21 or
			// more attacks shows all five.
			mSkull1.enabled = true;

			mSkull2.enabled = (mData.timesAttacked >= 6);

			mSkull3.enabled = (mData.timesAttacked >= 11);

			mSkull4.enabled = (mData.timesAttacked >= 16);

			mSkull5.enabled = (mData.timesAttacked >= 21);

		}


		public bool FunctionsLocked
		{
			get
			{
				return mFunctionsLocked;
			}

			set
			{
				mFunctionsLocked = value;
			}

		}
    }
}
