using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

using Lib.Core.Logging;
using Lib.Engine.Script;
using Game.UIControllers.Common;
using Game.UIControllers.TBar.Components;

using Lib.Core.Utils;
using Lib.Engine.Components;

namespace Game.UIControllers.Script
{
    /// <summary>
    /// Receives Animator animation events. Playback speed 0 acts as pause and 1 as play.
    /// </summary>
    public class ScriptAnimationController : MonoBehaviour
    {
        public AnimatedDialogController AnimatedDialogOwner;

        private Animator mAnimator;
        private static Logger log = Log.GetLoggerForClass(typeof(ScriptAnimationController));

        /// <summary>
        /// List of context paths of scroller items that we are waiting on.
        /// </summary>
        private List<string> mWaitingOnClickContextObj = new List<string>();

        /// <summary>
        /// List of GameObject IDs that record that we have to wait for that
        /// GameObject to be clicked before moving on.
        /// </summary>
        private Dictionary<string, GameObject> mWaitingOnClick = new Dictionary<string, GameObject>();

        void Start()
        {
            // Fetched in Start. Before Start, or without an Animator, the pause and play calls do
            // nothing.
            mAnimator = GetComponent<Animator>();
        }

        public void OnAnimationStateEnd(AnimatedDialogController.AnimationEvent eventType)
        {
            // AnimatedDialogOwner must be assigned; it is used without a null check.
            AnimatedDialogOwner.OnAnimatedDialogEnd(eventType);
        }

        public virtual void OnAnimationStop()
        {
            if (mAnimator == null)
            {
                return;
            }
            mAnimator.speed = 0;
        }

        /// <summary>
        /// Pause the animation immediately.
        /// </summary>
        public void PauseAnimation()
        {
            if (mAnimator == null)
            {
                return;
            }
            mAnimator.speed = 0;
        }

        /// <summary>
        /// Resume the animation at the time that it was paused.
        /// </summary>
        public void PlayAnimation()
        {
            if (mAnimator == null)
            {
                return;
            }
            // Always resumes at speed 1, whatever the speed was before the pause.
            mAnimator.speed = 1;
        }

        /// <summary>
        /// Pause the animation for the given length of time.
        /// </summary>
        /// <param name="time">Time in seconds to pause for.</param>
        private IEnumerator OnAnimationPauseCoroutine(float time)
        {
            if (mAnimator == null)
            {
                yield break;
            }
            mAnimator.speed = 0;
            yield return new WaitForSeconds(time);
            // Speed is forced back to 1 when the wait ends, even if another pause began in the
            // meantime.
            mAnimator.speed = 1;
        }

        /// <summary>
        /// Pause the animation for the given length of time.
        /// </summary>
        /// <param name="time">Time in seconds to pause for.</param>
        public void OnAnimationPauseTime(float time)
        {
            // The coroutine runs on this component, so deactivating or destroying its GameObject
            // stops it before speed is restored.
            StartCoroutine(OnAnimationPauseCoroutine(time));
        }

        public void SetRootTarget(string objectName)
        {
        }

        public void PauseForButtonClick(string buttonName)
        {
            PauseAnimation();
        }

        public void WaitOnButtonClick(string buttonName)
        {
            // The name is a script ID. If nothing is registered under it, the animation keeps
            // playing.
            GameObject button = Singleton<ScriptIDRegistry>.Inst.GetObject(buttonName);
            if (button != null)
            {
                // Pause the animation. The way to continue is
                // by clicking the button.
                PauseAnimation();
                UIEventListener.Get(button).onClick += OnButtonClick;
                // Dictionary.Add throws if the same button name is already being waited on.
                mWaitingOnClick.Add(buttonName, button);
            }
        }

        private void OnButtonClick(GameObject go)
        {
            // The clicked object's ScriptID must equal the name given to WaitOnButtonClick for the
            // wait to end.
            ScriptIDComponent id = go.GetComponent<ScriptIDComponent>();
            if (id == null)
            {
                return;
            }
            if (!mWaitingOnClick.ContainsKey(id.ScriptID))
            {
                log.Error("Received onClick event from " +
                    "[" + id.ScriptID + "] when not expecting it.");
                return;
            }

            // The handler is removed so each wait consumes exactly one click.
            UIEventListener.Get(go).onClick -= OnButtonClick;
            mWaitingOnClick.Remove(id.ScriptID);

            // Start playing the animation again.
            PlayAnimation();
        }

        public void SetChildLabelText(GameObject child) { }
        public void SetLabelText(AnimationEvent data) { }

        /// <summary>
        /// Listens for scroller items, given by context path in
        /// stringParameter, that finish their drag tween.
        /// </summary>
        public void WaitForScrollItemClickedWithContext(AnimationEvent e)
        {
            if (string.IsNullOrEmpty(e.stringParameter))
            {
                log.Error("AttachDragEndListenerToScroller: no scroller " +
                    "item ScriptID specified.");
                return;
            }

            // Static event, so drag-tween completions from any scroller reach this handler.
            ScrollToPosition.onDragTweenFinished += ScrollToPosition_onDragTweenFinished;
            // Trimmed so it can match ContextPathComponent.Path exactly.
            mWaitingOnClickContextObj.Add(e.stringParameter.Trim());
        }

        void ScrollToPosition_onDragTweenFinished(SelectableMonoObject g)
        {
            if (g.GetComponent<ContextPathComponent>() == null)
            {
                return;
            }

            log.Error("SOMETHING DRAGGED: " + g.GetComponent<ContextPathComponent>().Path);

            if (mWaitingOnClickContextObj.IndexOf(g.GetComponent<ContextPathComponent>().Path) > -1)
            {
            }
        }

        private void OnScrollViewDragFinished(GameObject go, Vector2 delta)
        {
        }

        public void CreateAndAddChildTo(AnimationEvent e)
        {
            if (string.IsNullOrEmpty(e.stringParameter))
            {
                log.Error("AttachDragEndListenerToScroller: no scroller " +
                    "item ScriptID specified.");
                return;
            }
        }

        public void HideArrow() { }
        public void ShowArrow() { }

        public void PointArrowAt(AnimationEvent e)
        {
            if (string.IsNullOrEmpty(e.stringParameter))
            {
                log.Error("PointArrowAt: no target ScriptID specified.");
                return;
            }
        }
    }
}
