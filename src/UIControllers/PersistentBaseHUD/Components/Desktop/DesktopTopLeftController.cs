/*
 * Runs the top-left HUD block: the player avatar, a coin button limited to one press per second,
 * and shortcuts to player settings and the leaderboard. It hides itself in combat views, shows
 * itself in map views, and forces a context update once the initial base data has loaded.
 */
using Game.Entity;
using Game.UIControllers.PersistentBaseHUD.Components;
using Game.Utils;
using Game.Controllers;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Utils;
using Lib.Engine.Components.GUI;
using Lib.Engine.Entity.UI.UIManagement;
using Game.Entity;
using Lib.Core.Process;
using Lib.Engine.Entity.UI.UIManagement;


namespace UIControllers.PersistentBaseHUD.Components.Desktop
{
    public class DesktopTopLeftController : BaseHUDComponent
    {
        [UnityEngine.SerializeField] PlayerProfilePicture Avatar;

        /// <summary>
        /// Read-only access to the serialized avatar component.
        /// </summary>
        public PlayerProfilePicture PlayerAvatar { get { return Avatar; } }

        /// <summary>
        /// Same one-second limit as the top-centre coin button: -1 until the first press, then the
        /// earliest time at which another press opens the dialog.
        /// </summary>
        float mBuyCoinsSpamProtectionTime = -1;

        #region BaseHUDComponent

        protected override void OnInitialBaseDataLoaded(bool isFullState)
        {
            base.OnInitialBaseDataLoaded(isFullState);

            gameObject.ForceUpdateContext();
        }

        #endregion

        #region UI Callbacks

        public void OnCoinButtonPress()
        {
            if ((mBuyCoinsSpamProtectionTime < 0) || (UnityEngine.Time.time >= mBuyCoinsSpamProtectionTime))
            {
                mBuyCoinsSpamProtectionTime = UnityEngine.Time.time + 1f;
                Singleton<RootView>.Inst.OpenBuyCoinsDialog();
            }
        }

        public void OnPlayerAvatarPress()
        {
            Singleton<RootView>.Inst.SpawnPlayerSettings(string.Empty);
        }

        public void OnMedalsPress()
        {
            // The leaderboard is queued as a dialog rather than opened at once, and the callback
            // receives the created object and initialises its LeaderboardController with 'Planet'.
            Singleton<UIManager>.Inst.QueueDialog("Leaderboard", "UIAssets/Prefabs/Leaderboard/Leaderboard.prefab", Call<UnityEngine.GameObject>.Make((UnityEngine.GameObject g) =>
            {
                g.GetComponent<LeaderboardController>().Init("Planet");
            }), RootView.LAYER_PRIMARY_DIALOGS, 10);
        }

        /// <summary>
        /// View types other than the six listed leave visibility as it is.
        /// </summary>
        public override void OnViewSwitch(RootView.ViewType viewType)
        {
            // Hide/Show
            switch (viewType)
            {
                case RootView.ViewType.Combat:
                case RootView.ViewType.BaseCombat:
                case RootView.ViewType.CombatReplay:
                    NGUITools.SetActive(gameObject, false);
                    break;

                case RootView.ViewType.Base:
                case RootView.ViewType.Planet:
                case RootView.ViewType.Sector:
                    NGUITools.SetActive(gameObject, true);
                    break;

                default:
                    break;
            }
        }

        #endregion
    }
}
