/*
 * Runs the top-centre HUD strip: a store shortcut for resources, a coin-purchase button limited to
 * one accepted press per second, and coordinate and location labels that are visible only in the
 * planet and sector views. It forces a context update once the initial base data has loaded.
 */
using Game.Controllers;
using Game.Entity;
using Game.UIControllers.PersistentBaseHUD.Components;
using Lib.Core.Utils;
using Lib.Engine.Components.GUI;

namespace UIControllers.PersistentBaseHUD.Components.Desktop
{
    public class DesktopTopCentreController : BaseHUDComponent
    {
        public UILabel CoordinatesLabel;
        public UILabel LocationLabel;

        /// <summary>
        /// Earliest time at which a coin press is accepted again; -1 means there has been no press
        /// yet.
        /// </summary>
        float mBuyCoinsSpamProtectionTime = -1;

        #region BaseHUDComponent

        protected override void OnInitialBaseDataLoaded(bool isFullState)
        {
            base.OnInitialBaseDataLoaded(isFullState);

            // Forces this object's context to update now that the initial base data is in.
            gameObject.ForceUpdateContext();
        }

        #endregion

        #region UI Callbacks

        public void OnResourcesButtonPressed()
        {
            Singleton<RootView>.Inst.SpawnStoreDialog("resources", string.Empty);
        }

        public void OnCoinsButtonPressed()
        {
            // Example: a press at time 10.0 opens the dialog and sets the limit to 11.0; a press
            // at 10.5 is ignored, and one at 11.0 is accepted.
            if ((mBuyCoinsSpamProtectionTime < 0) || (UnityEngine.Time.time >= mBuyCoinsSpamProtectionTime))
            {
                mBuyCoinsSpamProtectionTime = UnityEngine.Time.time + 1f;
                Singleton<RootView>.Inst.OpenBuyCoinsDialog();
            }
        }

        public override void OnViewSwitch(RootView.ViewType viewType)
        {
            base.OnViewSwitch(viewType);

            // Hide/Show
            switch (viewType)
            {
                case RootView.ViewType.Planet:
                case RootView.ViewType.Sector:
                    NGUITools.SetActive(CoordinatesLabel.gameObject, true);
                    NGUITools.SetActive(LocationLabel.gameObject, true);
                    break;
                default:
                    NGUITools.SetActive(CoordinatesLabel.gameObject, false);
                    NGUITools.SetActive(LocationLabel.gameObject, false);
                    break;
            }
        }

        #endregion
    }
}
