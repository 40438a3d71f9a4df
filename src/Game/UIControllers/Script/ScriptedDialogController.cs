using Lib.Core.Logging;
using Lib.Engine.GameData;
using Lib.Engine.Script;
using Lib.Engine.Entity.UI.UIManagement;

using Game.Script;
using Lib.Engine.Components;
using Lib.Core.Utils;
using Lib.Core.Process;
using UnityEngine;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Engine.Graphics;

namespace Game.UIControllers.Script
{
    public class ScriptedDialogController : DialogController
    {
    }

    public sealed class TutorialConversationDialogController : ScriptedDialogController,
        IScriptContinueTrigger
    {
        #region Internal variables.
        [SerializeField]
        ContextPathComponent Path;
        /// <summary>
        /// Typewriter text components that we will be using.
        /// </summary>
        [SerializeField]
        private ContextTypewriterEffect[] TypewriterUI;
        /// <summary>
        /// The "Tap here to continue" text.
        /// </summary>
        [SerializeField]
        private GameObject ContinueText;
        /// <summary>
        /// Animation for the "Tap here to continue" text.
        /// </summary>
        [SerializeField]
        private UITweener ContinueAnimation;

        /// <summary>
        /// Button for toggling Full-screen
        /// </summary>
        [SerializeField]
        private MultiStateButton FullScreenToggleButton;

        //
        // Data being used in dialog.
        //
        /// <summary>
        /// This exists because of a weird bug that causes the event fired by
        /// UIEventListener to be fired repeatedly without any input by the
        /// user.
        /// </summary>
        private bool mTouchDown = false;
        #endregion

        #region Interface Implementation.
        public event UIEventListener.VoidDelegate OnScriptContinueEvent;
        #endregion

        #region Properties.
        /// <summary>
        /// With an empty TypewriterUI this is false, so every tap goes straight to the continue
        /// event.
        /// </summary>
        public bool IsTyping
        {
            get
            {
                // If all of our typewriters have completed their effect,
                // return false... if even one of them is typing, return
                // true.
                foreach (ContextTypewriterEffect typewriter in TypewriterUI)
                {
                    if (typewriter.IsTyping)
                        return true;
                }
                return false;
            }
        }

        public bool EnableContinueText { get; set; }
        #endregion

        #region Unity Framework Functions.
        protected override void Awake()
        {
            base.Awake();
            EnableContinueText = true;
            foreach (ContextTypewriterEffect typewriter in TypewriterUI)
            {
                // Give each typewriter effect class instructions on what
                // to do when typing begins and ends... start listening for
                // the OnTypingStartEvent and use it to dismiss the "Touch
                // here to continue" text, and enable it again with the
                // OnTypingCompleted event.
                typewriter.OnTypingStarted += OnTypingStarted;
                typewriter.OnTypingCompleted += OnTypingCompleted;
            }

            NGUITools.SetActive((FullScreenToggleButton).gameObject, false);
        }

        /// <summary>
        /// Hide the text and it's animation when typing starts.
        /// </summary>
        private void OnTypingStarted()
        {
            ContinueText.SetActive(false);
            (ContinueAnimation).enabled = false;
        }

        /// <summary>
        /// Show the text and it's animation when typing finishes.
        /// </summary>
        private void OnTypingCompleted()
        {
            Context ctx = Context.Root.Get(Path.FullContextPath);
            int enableText;
            // The prompt comes back only when the context holds "enableBtn" equal to 1. A missing
            // value or any other value leaves it hidden after typing ends.
            if (ctx.TryGetValue("enableBtn", out enableText) && enableText == 1)
            {
                ContinueText.SetActive(true);
                ContinueAnimation.ResetToBeginning();
                ContinueAnimation.PlayForward();
            }
        }

        void Update()
        {
            // Holding a touch keeps touchCount above zero every frame, so mTouchDown makes a hold
            // act only once. It clears only on a frame with no touch, no new key press and no
            // quit-game dialog. While that dialog is showing, the latch stays set.
            if ((Input.anyKeyDown || Input.touchCount > 0) && mTouchDown == false &&
                Singleton<RootView>.Inst.IsQuitGameVisible() == false)
            {
                mTouchDown = true;
                // A tap during typing only finishes the text. A separate tap is needed to fire the
                // continue event.
                if (IsTyping)
                {
                    // If the typewriter effect is in process, end it
                    // immediately and move on if the animation is done.
                    foreach (ContextTypewriterEffect typewriter in TypewriterUI)
                    {
                        if (typewriter.IsTyping)
                            typewriter.ForceComplete();

                    }
                }
                else
                {
                    if (OnScriptContinueEvent != null)
                        OnScriptContinueEvent(gameObject);
                }
            }
            else if (mTouchDown && Input.touchCount == 0 && Input.anyKeyDown == false &&
                Singleton<RootView>.Inst.IsQuitGameVisible() == false)
            {
                mTouchDown = false;
            }
        
        }
        #endregion
        public void OnFullscreenClick()
        {
            Singleton<Gfx>.Inst.ToggleFullScreen();
            // The button shows "normal" while full screen and "active" while windowed.
            FullScreenToggleButton.SetState((Screen.fullScreen == true) ? "normal" : "active");
        }
    }
}
