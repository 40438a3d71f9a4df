/*
 * Shows the outcome of one battle. Init writes the battle result into the shared
 * "dialog.battleResult" context and binds the dialog to it. It then fills one details table for
 * the local player and one for the opponents, and plays a star sound for each star the local
 * player earned. The surveillance and locate buttons are shown only when the result's HasAI flag
 * is false. Both button handlers close the dialog, and Close runs the points callback once,
 * provided the game has not quit.
 */
#region

#region

using Game.Controllers.Base;
using Game.Descriptor;
using Game.Entity;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Audio;
using Lib.Engine.Components;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using Lib.Engine.Graphics;
using UnityEngine;
using Context = Lib.Engine.GameData.Context;
using Vector3 = UnityEngine.Vector3;

#endregion

#endregion

namespace Game.UIControllers.BattleReportDialog
{
    public class BattleResultDialogController : DialogController
    {
        #region Fields

        /// <summary>
        /// Context path under Context.Root that Init fills from the battle result and that the
        /// dialog's game object is bound to.
        /// </summary>
        public const string BATTLE_RESULT_CONTEXT = "dialog.battleResult";

        [SerializeField]
        Common.MultiStateButton.MultiStateButton ViewSurvellanceButton;

        [SerializeField]
        Common.MultiStateButton.MultiStateButton LocateEnemyButton;

        [SerializeField]
        Components.PlayerBattleResultDetails PlayerDetails;

        [SerializeField]
        Components.PlayerBattleResultDetails EnemyDetails;

        [SerializeField]
        UIPlayTween SalvageTween;

        [SerializeField]
        GameObject BlueprintAnimation;

        [SerializeField]
        ContextPathComponent BlueprintPath;

        [SerializeField]
        ContextLabelComponent BlueprintLabel;

        private string mBattleId;
        private BattleResultDescr mBattleResult;
        /// <summary>
        /// Set through SetPointsCallback and run by Close at most once.
        /// </summary>
        private Call mPointsCallback;
        private SoundInitParams[] mSoundInitParams_Stars = new SoundInitParams[3];
        /// <summary>
        /// Delays for the first, second and third star sound in turn, indexed together with
        /// mSoundInitParams_Stars, which also has three slots.
        /// </summary>
        private int[] mSoundStarDelays = {750, 1000, 1250};

        #endregion

        #region Properties

        public string BattleId
        {
            get { return mBattleId; }
            set { mBattleId = value; }
        }

        #endregion

        #region Methods

        public void SetPointsCallback(Call callback)
        {
            mPointsCallback = callback;
        }

        public void Init(BattleResultDescr br, BattleResultController controller)
        {
            mBattleResult = br;
            mBattleResult.WriteToContext(Context.Root.Get(BATTLE_RESULT_CONTEXT), controller);
            gameObject.SetContext(BATTLE_RESULT_CONTEXT);

            mBattleId = mBattleResult.BattleID;

            // The buttons below are visible only when HasAI is false, and the locate button is
            // also enabled only then.
            var containsHumanPlayer = mBattleResult.HasAI;

            if (ViewSurvellanceButton != null)
            {
                ViewSurvellanceButton.gameObject.SetActive(!containsHumanPlayer);
            }

            if (LocateEnemyButton != null)
            {
                LocateEnemyButton.ButtonEnabled = !containsHumanPlayer;
                LocateEnemyButton.gameObject.SetActive(!containsHumanPlayer);
            }

            // int.Parse throws FormatException if USER_ID is not a whole number, so Init needs a
            // numeric user id.
            int currentPlayerId = int.Parse(Config.Inst.USER_ID);
            int numPlayers = mBattleResult.players.Length;

            // The player whose id matches the local user fills PlayerDetails under the "player"
            // context, and every other player fills EnemyDetails under "enemy".
            for (var i = 0; i < numPlayers; i++)
            {
                if (mBattleResult.players[i].id == currentPlayerId)
                {
                    if (PlayerDetails != null)
                    {
                        PlayerDetails.Init(mBattleResult.players[i], "player");
                    }
                }
                else
                {
                    if (EnemyDetails != null)
                    {
                        EnemyDetails.Init(mBattleResult.players[i], "enemy");
                    }
                }
            }

            numPlayers = mBattleResult.players.Length;
            // Only the local player's stars are voiced, and the loop stops at the first match. A
            // null stars array plays nothing.
            for (var i = 0; i < numPlayers; i++)
            {
                if (mBattleResult.players[i].id.ToString() == Config.Inst.USER_ID && mBattleResult.players[i].stars != null)
                {
                    // Star j uses slot j of the three-slot arrays, so a player is expected to have
                    // no more than three stars. For example, two stars play the sound with delays
                    // 750 and 1000.
                    for (var j = 0; j < mBattleResult.players[i].stars.Length; j++)
                    {
                        mSoundInitParams_Stars[j] = AudioEngine.Inst.GetSoundFromBankName("uibattleresultstar");
                        mSoundInitParams_Stars[j].DelayIncrease = mSoundStarDelays[j];
                        AudioEngine.Inst.Play(mSoundInitParams_Stars[j]);
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// The callback is cleared after it runs, so a second Close does not process it again. If
        /// the game has quit, the callback is kept rather than run.
        /// </summary>
        public override void Close()
        {
            base.Close();

            if(mPointsCallback != null && !Game.GameHasQuit)
            {
                mPointsCallback.Process();
                mPointsCallback = null;
            }
        }

        public void OnViewSurveillanceButton()
        {
            RootView.Inst.RequestCombatReplayView(mBattleResult.replayId, true);
            Close();
        }

        public void OnLocateEnemyButton()
        {
            // Locates the base of the first player whose id differs from the local user. If every
            // player matches, no lookup is made, but the bookmarks panel and the dialog still
            // close.
            var currentPlayerId = int.Parse(Config.Inst.USER_ID);
            var numPlayers = mBattleResult.players.Length;

            for (var i = 0; i < numPlayers; ++i)
            {
                if (mBattleResult.players[i].id != currentPlayerId)
                {
                    RootView.Inst.BaseComms.LocatePlayerBaseById(mBattleResult.players[i].id.ToString());
                    break;
                }
            }

            RootView.Inst.CloseBookmarksPanel();

            Close();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Ignored when the controller is missing or already disposed. Otherwise it hides the
        /// blueprint animation, points BlueprintPath at the controller's full context string with a
        /// leading '/', and plays the salvage tween forward.
        /// </summary>
        public void AddLoot(string item, int number, BlueprintController controller)
        {
            if(controller == null || controller.IsDisposed)
            {
                return;
            }

            NGUITools.SetActive(BlueprintAnimation, false);
            BlueprintPath.Path = StringUtil.EmptyStringBuilder.Append('/').Append(controller.FullContextStr).ToString();
            SalvageTween.Play(true);
        }

        #endregion
    }
}
