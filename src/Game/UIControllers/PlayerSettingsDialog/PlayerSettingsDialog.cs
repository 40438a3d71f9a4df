using Game.Entity;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.PlayerFeed;
using Game.UIControllers.PlayerSettingsDialog.Components.Feed;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Graphics;
using UnityEngine;


namespace Game.UIControllers.PlayerSettingsDialog
{
    /// <summary>
    /// Settings dialog that hosts the tab group, the player feed and an optional account-linking
    /// button.
    /// </summary>
    public class PlayerSettingsDialog : DialogController
    {
        private static Logger log = Log.GetLoggerForClass(typeof(PlayerSettingsDialog));

        public GameObject mFeed;
        
        public UIScrollBar mScrollbar;

        public TabGroupManager mTabGroup;

        [SerializeField]
        private GameObject mAccountLinkingButton = null;

        PlayerFeedController mFeedController;
        FeedManager mFeedManager;
        
        /// <summary>
        /// Used to set up the feed
        /// </summary>
        /// <param name="startTab">The tab to be opened when the dialog is spawned</param>
        public void Init(string startTab, FeedManager feedManager)
        {
            // Set the start tab
            if(string.IsNullOrEmpty(startTab))
            {
                // A null or empty start tab leaves the choice to the tab group's default.
                mTabGroup.SelectDefaultTabBool = true;
            }
            else
            {
                mTabGroup.StartTab = startTab;
            }

            // Init the feed
            mFeedManager = feedManager;
            mFeedController = mFeed.GetComponent<PlayerFeedController>();
            mFeedController.Init(mFeedManager, mScrollbar);

            // The linking button is only turned on for tablets. The null check lets prefabs leave
            // it out. On other devices it keeps its prefab state.
            if (Singleton<Gfx>.Inst.QualitySettings.CurrentDevice == GfxQualitySettings.DeviceType.Tablet
                && mAccountLinkingButton != null)
            {
                NGUITools.SetActive(mAccountLinkingButton, true);
            }
        }
        
        /// <summary>
        /// Get the feed controller for this dialog.
        /// </summary>
        public PlayerFeedController FeedController
        {
            get { return mFeedController; }
        }
        
        protected override void OnDestroy()
        {
            // The feed manager is detached before the controller is disposed. Both fields are
            // cleared, so a repeated call does nothing.
            if ( mFeedManager != null )
            {
                mFeedManager.DetachController();
                mFeedManager = null;
            }
            
            if(mFeedController != null)
            {
                mFeedController.Dispose();
                mFeedController = null;
            }
            base.OnDestroy();
        }

        /// <summary>
        /// Overrode to toggle tab system.
        /// </summary>
        /// <param name="hide">Toggle the hide state of the tab content.</param>
        /// <returns>Whether or not the dialog will hide or show</returns>
        public override bool UIManagerHide(bool hide)
        {
            bool ret = false;
            // The tabs are switched off before the base hide runs, and only switched back on after
            // the base show.
            if(hide)
            {
                // Disable the tabs before hiding
                mTabGroup.OnHide();
                ret = base.UIManagerHide(hide);
            }
            else
            {
                ret = base.UIManagerHide(hide);
                // Enable the tabs
                mTabGroup.OnShow();
            }
            return ret;
        }
        

        /// <summary>
        /// Scroll back to the top of the page for friends\
        /// </summary>
        public void ScrollbarToTop()
        {
            mScrollbar.value = 0;
        }

        protected override void OnChildDepthLayerChanged()
        {
            // mFeedController is set only in Init, so a depth change before Init throws.
            mFeedController.UpdateChildDepth(GetChildDepthModifier);
        }

        public void SpawnAccountLinkingDialog()
        {
            Singleton<RootView>.Inst.SpawnAccountLinkingDialog(false);
        }

        public void OnAccountLinkingDialogLoaded(GameObject go)
        {
            AccountLinkingDialogController controller = go.GetComponent<AccountLinkingDialogController>();
            // A missing component makes this false, and the error is logged instead of calling
            // Init.
            if (controller)
            {
                controller.Init(AccountLinkType.Normal);
            }
            else
            {
                log.Error("OnAccountLinkingDialogLoaded. Cannot get DialogController");
            }
        }

        public void OnBookmarkButtonPress()
        {
            Singleton<RootView>.Inst.SpawnBookmarksDialog();
        }
    }
}
