/*
 * A mobile blueprint entry that opens a blueprint popup for its blueprint controller. Init and
 * SetController choose the controller; SpawnResearchPopup queues the dialog, and on load the popup
 * is initialised with that controller and its close event is watched. Closing the popup or
 * destroying the item releases the reference and the handler.
 */
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.BlueprintPopupDialog.Mobile;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using UnityEngine;

namespace Game.UIControllers.ShipFactory.Components.Mobile
{
    public class MobileBlueprintItem : BuyBlueprint
    {
        private MobileBlueprintPopupDialog mPopupDialog;

        /// <summary>
        /// The path is not used; when no controller has the given id, the previously set controller
        /// is kept.
        /// </summary>
        public override void Init(string path, string id)
        {
            BlueprintController blueprintController = FindBlueprintController(id);
            if (blueprintController != null)
            {
                mCurrentBlueprintController = blueprintController;
            }
        }

        public void SetController(BlueprintController controller)
        {
            mCurrentBlueprintController = controller;
        }

        /// <summary>
        /// Destroying the item detaches from any open popup, so the dialog does not call back into
        /// a destroyed item.
        /// </summary>
        protected void OnDestroy()
        {
            HandleOnPopupDialogClosed();
        }

        public void SpawnResearchPopup()
        {
            Singleton<UIManager>.Inst.QueueDialog("BlueprintPopup", "UIAssets/Prefabs/Platforms/Mobile/Blueprint/Mobile-BlueprintPopupDialog.prefab",
                                                  Call<GameObject>.Make(OnPopupDialogLoaded), RootView.LAYER_PRIMARY_SUB_DIALOGS);
        }

        private void OnPopupDialogLoaded(GameObject obj)
        {
            mPopupDialog = obj.GetComponent<MobileBlueprintPopupDialog>();
            if (mPopupDialog != null)
            {
                mPopupDialog.OnDialogClosed += HandleOnPopupDialogClosed;
                // The controller is read at load time, so a SetController call made before the
                // dialog finishes loading still takes effect.
                mPopupDialog.Init(mCurrentBlueprintController);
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
