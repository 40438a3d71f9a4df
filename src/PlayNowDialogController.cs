/*
 * Shows a play-now or login choice and runs the matching callback a few frames after the press.
 * The component stays disabled until a button is pressed, so Update counts frames only while a
 * choice is pending. mWait blocks further presses until the callback has run.
 */
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using System;
using UnityEngine;

public class PlayNowDialogController : DialogController 
{
    private static Logger log = Log.GetLoggerForClass(typeof(PlayNowDialogController));

    private Action mPlayNowCallback;
    private Action mLoginCallback;

	[SerializeField] private TableRepositionComponent LoginIconTableRepositionComponent;
	[SerializeField] private GameObject FacebookLoginIcon;
	[SerializeField] private GameObject BelvoraLoginIcon;
	[SerializeField] private GameObject GoogleLoginIcon;
	[SerializeField] private UIPanel PlayNowPanel;
	
    private int mFrame = 0;
    private bool mWait = false;
    private int mCallback = -1;

    /// <summary>
    /// Keeps Update from running until a button press enables the component.
    /// </summary>
    protected override void Awake()
    {
        enabled = false;
    }

    /// <summary>
    /// The back button quits the game instead of closing only this dialog.
    /// </summary>
    public override void BackButtonClose()
    {
        Game.Game.Inst.DelayedGameQuit();
    }

    public void Init(Action playNowCallback, Action loginCallback)
    {
        mPlayNowCallback = playNowCallback;
        mLoginCallback = loginCallback;
    }

    /// <summary>
    /// Panel alpha drops to 0 at once while the callback is deferred. mCallback 0 selects the
    /// play-now callback and 1 selects the login callback.
    /// </summary>
    public void OnPlayNowPressed()
    {
        if (mWait)
        {
            return;
        }

        if (PlayNowPanel != null) {
            PlayNowPanel.alpha = 0f;
        }
        mCallback = 0;
        mFrame = 0;
        mWait = true;
        enabled = true;
    }

    public void OnLoginPress()
    {
        if (mWait)
        {
            return;
        }
        if (PlayNowPanel != null) {
            PlayNowPanel.alpha = 0f;
        }
        mCallback = 1;
        mFrame = 0;
        mWait = true;
        enabled = true;
    }

    /// <summary>
    /// Counting from mFrame 0, four Updates raise it to 4, and the fifth passes the &gt; 3 test.
    /// That Update invokes the chosen callback or remote-logs a missing one, closes the dialog and
    /// disables the component again.
    /// </summary>
    private void Update()
    {
        if (mWait)
        {
            if (mFrame > 3)
            {
                mWait = false;
                if (mCallback == 0)
                {
                    if (mPlayNowCallback != null)
                    {
                        mPlayNowCallback();
                    }
                    else
                    {
                        log.Remote("PlayNowDialogController Callbacks not setup", "mPlayNowCallback is null");
                    }
                    Close();
                }
                else if (mCallback == 1)
                {
                    if (mLoginCallback != null)
                    {
                        mLoginCallback();
                    }
                    else
                    {
                        log.Remote("PlayNowDialogController Callbacks not setup", "mLoginCallback is null");
                    }
                    Close();
                }
                enabled = false;
            }
            else
            {
                mFrame++;
            }
        }

    }
}
