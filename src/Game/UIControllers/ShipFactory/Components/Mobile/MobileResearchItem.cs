/*
 * A mobile research entry that opens a research popup for its selected lab and item context, once
 * a lab has been chosen. The popup reference and its close handler are dropped when the dialog
 * closes or the item is destroyed.
 */
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.ResearchPopupDialog.Mobile;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using UnityEngine;

namespace Game.UIControllers.ShipFactory.Components.Mobile
{
    public class MobileResearchItem : ResearchItem
    {
        private MobileResearchPopupDialog mPopupDialog;

        protected override void OnDestroy()
        {
            HandleOnPopupDialogClosed();
            base.OnDestroy();
        }

        public void SpawnResearchPopup()
        {
            // -1 marks that no lab is selected, and no popup is queued then.
            if (mResearchLab == -1)
            {
                return;
            }

            Singleton<UIManager>.Inst.QueueDialog("ResearchPopup", "UIAssets/Prefabs/Platforms/Mobile/Research/Mobile-ResearchPopupDialog.prefab",
                Call<GameObject>.Make(OnPopupDialogLoaded), RootView.LAYER_PRIMARY_SUB_DIALOGS);
        }

        /// <summary>
        /// Both research path objects are hidden whatever the flag is, because the popup shows the
        /// research state instead.
        /// </summary>
        protected override void SetResearch(bool isResearching)
        {
            mResearchContextPath.gameObject.SetActive(false);
            mResearchingContextPath.gameObject.SetActive(false);
        }

        private void OnPopupDialogLoaded(GameObject obj)
        {
            mPopupDialog = obj.GetComponent<MobileResearchPopupDialog>();
            if (mPopupDialog != null)
            {
                mPopupDialog.OnDialogClosed += HandleOnPopupDialogClosed;
                // mResearchLab indexes mResLabs and is not -1 here, because SpawnResearchPopup
                // returns early for -1.
                mPopupDialog.Init(mResLabs[mResearchLab], mItemContext);
            }
        }

        private void HandleOnPopupDialogClosed()
        {
            if (mPopupDialog != null)
            {
                mPopupDialog.OnDialogClosed -= HandleOnPopupDialogClosed;
                mPopupDialog = null;
            }
        }
    }
}
