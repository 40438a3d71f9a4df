/*
 * Runs the top-right HUD block: exit-combat, full-screen, queue, bookmarks, missions and alliance
 * buttons, plus a construction queue timer that slides in and out with a tween. When a queue timer
 * is assigned, Init hooks the base's construction start and stop events, so each change reruns
 * UpdateQueueTimer, which binds the timer to the shortest queue or hides it. OnViewSwitch shows
 * the exit button in combat views and the queue container in map views, and refreshes the timer
 * when a map view returns. Init also rebinds the breadcrumb counters among the children once.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.UIControllers.PersistentBaseHUD.Components;
using Game.Utils;
using Lib.Core.Utils;
using Lib.Engine.Components.GUI;
using Lib.Engine.Graphics;
using Lib.Engine.Entity.UI.UIManagement;
using Game.Entity;
using Game.Controllers;
using Game.Controllers.Base;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.PersistentBaseHUD.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;

namespace UIControllers.PersistentBaseHUD.Components.Desktop
{
    public class DesktopTopRightController : BaseHUDComponent
    {
        [UnityEngine.SerializeField] MultiStateButton ExitCombatButton;
        [UnityEngine.SerializeField] MultiStateButton FullScreenButton;

        /// <summary>
        /// Parent of the queue timer; it is optional and is shown or hidden per view.
        /// </summary>
        [UnityEngine.SerializeField] UnityEngine.GameObject QueueContainer;
        /// <summary>
        /// Context-bound timer whose Path is set to the name of the shortest queue.
        /// </summary>
        [UnityEngine.SerializeField] ContextPathComponent mQueueTimer;

        /// <summary>
        /// Slides the queue in with PlayForward and out with PlayReverse.
        /// </summary>
        [UnityEngine.SerializeField] TweenPosition QueueTween;

        /// <summary>
        /// Whether the tween was last played forward, so the slide plays only when visibility
        /// actually flips.
        /// </summary>
        private bool mQueueVisible;

        #region BaseHUDComponent

        public override void Init()
        {
            // Without a timer there is nothing to refresh, so the construction events are not
            // subscribed.
            if (mQueueTimer != null)
            {
                if (Singleton<RootView>.Inst.BaseControl != null)
                {
                    Singleton<RootView>.Inst.BaseControl.OnModuleStartConstruction += HandleOnStartConstruction;
                    Singleton<RootView>.Inst.BaseControl.OnModuleStopConstruction += HandleOnStopConstruction;
                }

                // Sets the timer's starting state before any construction event arrives.
                UpdateQueueTimer();
            }

            // Every breadcrumb counter among the children is forced to rebind.
            global::UIControllers.Breadcrumb.BreadcrumbCounterController[] breadCrumbCounterControllers = GetComponentsInChildren<global::UIControllers.Breadcrumb.BreadcrumbCounterController>();
            if (breadCrumbCounterControllers != null)
            {
                for (int i = 0; i < breadCrumbCounterControllers.Length; ++i)
                {
                    breadCrumbCounterControllers[i].ForceFullRebind();
                }
            }
        }

        public override void OnDestroy()
        {
            // The RootView instance and its BaseControl are each checked before unsubscribing,
            // since either may be missing at teardown.
            BaseController baseControl = Singleton<RootView>.Inst != null ? Singleton<RootView>.Inst.BaseControl : null;
            if (baseControl != null)
            {
                baseControl.OnModuleStartConstruction -= HandleOnStartConstruction;
                baseControl.OnModuleStopConstruction -= HandleOnStopConstruction;
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Start and stop both rerun the same refresh, since either can change which queue is
        /// shortest or leave none.
        /// </summary>
        void HandleOnStartConstruction(Game.Controllers.Base.ModuleController module, Game.Controllers.Base.ModuleStates.ProgressState state, string queue)
        {
            UpdateQueueTimer();
        }

        void HandleOnStopConstruction(Game.Controllers.Base.ModuleController module, string queue)
        {
            UpdateQueueTimer();
        }

        public override void OnViewSwitch(RootView.ViewType viewType)
        {
            // Hide/Show
            switch (viewType)
            {
                // Combat views show the exit button and hide the queue; map views do the reverse.
                // The timer is refreshed on the way back because UpdateQueueTimer ignores events
                // outside map views. Other view types change nothing.
                case RootView.ViewType.Combat:
                case RootView.ViewType.BaseCombat:
                case RootView.ViewType.CombatReplay:
                    NGUITools.SetActive(ExitCombatButton.gameObject, true);
                    if (QueueContainer != null)
                    {
                        NGUITools.SetActive(QueueContainer.gameObject, false);
                    }
                    break;

                case RootView.ViewType.Base:
                case RootView.ViewType.Planet:
                case RootView.ViewType.Sector:
                    NGUITools.SetActive(ExitCombatButton.gameObject, false);
                    if (QueueContainer != null)
                    {
                        NGUITools.SetActive(QueueContainer.gameObject, true);
                        UpdateQueueTimer();
                    }
                    break;
            }
        }

        #endregion

        #region UI Callbacks

        public void OnExitCombatPress()
        {
            // We want to back out of combat call a "back" on the current view
            Singleton<RootView>.Inst.RequestPreviousView(null, null, true);
        }

        public void OnFullScreenButtonPress()
        {
            Singleton<Gfx>.Inst.ToggleFullScreen();
            // The button state follows Screen.fullScreen as read straight after the toggle:
            // 'normal' when it reports full screen, 'active' otherwise.
            FullScreenButton.SetState((UnityEngine.Screen.fullScreen) ? "normal" : "active");
        }

        public void OnQueueButtonPress()
        {
            Singleton<RootView>.Inst.SpawnPlayerSettings(string.Empty);
        }

        public void OnBookmarkButtonPress()
        {
            Singleton<RootView>.Inst.SpawnBookmarksDialog();
        }

        public void OnMissonsButtionPress()
        {
            Singleton<RootView>.Inst.SpawnMissionsDialog(string.Empty);
        }

        public void OnAllianceButtonPress()
        {
            Singleton<RootView>.Inst.SpawnAllianceDialog();
        }

        #endregion

        #region Implementation Methods

        private void UpdateQueueTimer()
        {
            if (mQueueTimer == null || QueueTween == null)
            {
                return;
            }

            // Outside the base, planet and sector views the timer is left untouched, so events
            // during combat do not animate a hidden container.
            if (Singleton<RootView>.Inst.CurrentViewType != RootView.ViewType.Base &&
                Singleton<RootView>.Inst.CurrentViewType != RootView.ViewType.Planet &&
                Singleton<RootView>.Inst.CurrentViewType != RootView.ViewType.Sector)
            {
                return;
            }

            // With no base controller there are no queues, so the timer slides out if it is shown
            // and is then hidden.
            if (Singleton<RootView>.Inst.BaseControl == null)
            {
                if (mQueueVisible)
                {
                    QueueTween.PlayReverse();
                }

                mQueueVisible = false;
                NGUITools.SetActive(mQueueTimer.gameObject, false);
                return;
            }

            // A null or empty queue name hides the timer; a name shows it and becomes the timer's
            // context path. Example: while hidden, a name arrives and PlayForward runs once; later
            // names only rebind the path without replaying the tween.
            string queue = Singleton<RootView>.Inst.BaseControl.GetShortestQueue();
            if (string.IsNullOrEmpty(queue))
            {
                if (mQueueVisible)
                {
                    QueueTween.PlayReverse();
                }

                mQueueVisible = false;
                NGUITools.SetActive(mQueueTimer.gameObject, false);
            }
            else
            {
                if (!mQueueVisible)
                {
                    QueueTween.PlayForward();
                }

                mQueueVisible = true;
                NGUITools.SetActive(mQueueTimer.gameObject, true);
                mQueueTimer.Path = queue;
            }
        }

        #endregion
    }
}
