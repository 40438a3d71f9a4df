/*
 * Unity component behind the combat HUD that shows the countdown, match and replay timers,
 * spectator names, the AI toggle state and the command buttons. Each timer setter takes
 * milliseconds, floors them to whole seconds and rewrites its label only when the second changes
 * and the label is active. It caches the last value shown for each timer. Replay button clicks are
 * passed on as events, while the select-all and AI buttons act on the current view when that view
 * is a CombatView.
 */
using Lib.Engine.Components;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.UIControllers.CombatHUD
{
    public sealed class CombatHUDController : MonoBehaviour
    {
        public UILabel mRemTimer;
        public GameObject mCombatCountdownTimer;
        public UILabel mCountdownTimerLabel;
        public UILabel mReplayTimerLabel;
        public ContextPathComponent mCurPlayer;
        public ContextPathComponent mOpponent;

        public SpectatorContainer mSpectatorContainer;

        public CombatStarsGroup mCombatStarsGroup;
        public GameObject mCommandButtons;

        [SerializeField]
        private Common.MultiStateButton.MultiStateButton mCombatAIButton;

        /// <summary>
        /// These hold the last seconds value written to each label. The -1 start means the first
        /// non-negative value is written.
        /// </summary>
        private int mCountdownTimerSeconds = -1;
        private int mTimerSeconds = -1;
        private int mReplayTimerSeconds = -1;

        void Start()
        {
            
        }

        public void ShowCountdownTimer(bool value)
        {
            NGUITools.SetActive(mCombatCountdownTimer, value);
        }

        public void SetCountdownTimer(float remaining)
        {
            // Example: 61999 ms floors to 61 seconds, and the label is rewritten only if this
            // differs from the cached value. While the label is hidden the cache is not updated,
            // so the value is written once the label is active again.
            int val = Mathf.FloorToInt(remaining / 1000f);
            if (val != mCountdownTimerSeconds && mCountdownTimerLabel != null && mCountdownTimerLabel.gameObject.activeInHierarchy == true)
            {
                mCountdownTimerSeconds = val;
                mCountdownTimerLabel.text = FormatTime(val);
            }
        }

        public void SetTimer(float remaining)
        {
            int val = Mathf.FloorToInt(remaining / 1000f);
            if (val != mTimerSeconds && mRemTimer != null && mRemTimer.gameObject.activeInHierarchy == true)
            {
                mTimerSeconds = val;
                mRemTimer.text = FormatTime(val);
            }
        }

        public void SetReplayTimer(float remaining)
        {
            int val = Mathf.FloorToInt(remaining / 1000f);
            if (val != mReplayTimerSeconds && mReplayTimerLabel != null && mReplayTimerLabel.gameObject.activeInHierarchy == true)
            {
                mReplayTimerSeconds = val;
                mReplayTimerLabel.text = StringUtil.FormatCombatReplayTimer(val, StringUtil.EmptyStringBuilder);
            }
        }

        public event System.Action OnReplayPlayPauseRepeat;
        public event System.Action OnReplayQuit;

        private string FormatTime(int time)
        {
            return StringUtil.FormatCombatTimer(time, StringUtil.EmptyStringBuilder);
        }

        /// <summary>
        /// The event is raised only when a handler is subscribed, since invoking an event with no
        /// handlers would throw.
        /// </summary>
        public void OnReplayPlayPauseButtonClick()
        {
            if (OnReplayPlayPauseRepeat != null)
            {
                OnReplayPlayPauseRepeat();
            }
        }

        public void OnReplayQuitButtonClick()
        {
            if (OnReplayQuit != null)
            {
                OnReplayQuit();
            }
        }

        public void AddSpectator(int id, string name)
        {
            if (mSpectatorContainer != null)
            {
                // Underscores in spectator names are shown as spaces.
                mSpectatorContainer.AddSpectator(id, name.Replace('_', ' '));
            }
        }

        public void RemoveSpectator(int id)
        {
            if (mSpectatorContainer != null)
            {
                mSpectatorContainer.RemoveSpectator(id);
            }
        }

        public void OnToggleAllSelectionClicked()
        {
            CombatView view = Singleton<Entity.RootView>.Inst.CurrentView as CombatView;
            if (view != null) view.ToggleSelectAll();
        }

        public void OnToggleAIClicked()
        {
            CombatView view = Singleton<Entity.RootView>.Inst.CurrentView as CombatView;
            // This handler passes true to ToggleAIMode but does not change mCombatAIButton;
            // SetAIButtonState updates the button.
            if (view != null) view.ToggleAIMode(true);
        }

        public void SetAIButtonState(bool value)
        {
            if (mCombatAIButton != null)
            {
                mCombatAIButton.Selected = value;
            }
        }

        public void TurnOnPlayerControlButtons()
        {
            if (mCommandButtons != null)
            {
                mCommandButtons.SetActive(true);
            }
        }
    }
}
