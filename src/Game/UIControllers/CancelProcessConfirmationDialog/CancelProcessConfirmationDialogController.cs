/*
 * Configures a cancel-confirmation popup for a module activity, showing a refund panel or a
 * no-refund panel. InitProcessDialog must run before Init: it stores the ModuleController whose
 * ActivityType Init switches on. It then either marks the refund as already expired or subscribes
 * to the controller's OnRefundExpired. Init picks the cost path, the visible cost object and the
 * body texts per activity type. InitPopup shows the panel matching mRefundTimeElapsed, and
 * OnDestroy removes the subscription.
 */
using Game.Controllers.Base;
using Lib.Core.Process;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.CancelProcessConfirmationDialog
{
    /// <summary>
    /// Controller class for the confirmation dialog shown when a user attempts to cancel
    /// certain actions or even the app itself.
    /// Configured dynamically and self-closing on cancel/confirm.
    /// </summary>
    public class CancelProcessConfirmationDialogController : GenericPopupDialogController
    {
        /// <summary>
        /// RefundContainer and NoRefundContainer are always toggled as a pair, one shown and the
        /// other hidden.
        /// </summary>
        public GameObject RefundContainer;
        public GameObject NoRefundContainer;
        public ContextLabelComponent NoRefundContentLabel;
        /// <summary>
        /// Init sets its Path per activity type, choosing which cost entry is read.
        /// </summary>
        public ContextPathComponent   CostPath;
        public GameObject CostObjectBreakdown;
        public GameObject CostObjectType;

        private ModuleController mController;
        /// <summary>
        /// Set once the refund window has passed; nothing here sets it back to false.
        /// </summary>
        private bool mRefundTimeElapsed;

        protected override void OnDestroy()
        {
            // The subscription exists only if time remained, but removing an unattached handler
            // does nothing, so only the null check is needed.
            if (mController != null)
            {
                mController.OnRefundExpired -= HandleOnRefundExpired;
            }
            base.OnDestroy();
        }

        protected override void InitPopup()
        {
            base.InitPopup();
            NGUITools.SetActive(RefundContainer, !mRefundTimeElapsed);
            NGUITools.SetActive(NoRefundContainer, mRefundTimeElapsed);
        }

        /// <summary>
        /// An ActivityType outside the five cases leaves cost objects, path and texts unchanged.
        /// </summary>
        public override void Init(string contextStr, Call<GameObject> callback)
        {
            base.Init(contextStr, callback);

            // unwieldy to handle, but the dialog is different depending on the suffix (controller's activity type)
            switch (mController.ActivityType)
            {
                // research, build and upgrade show CostObjectType and differ only in path depth
                // (cost, type.cost, type.upgradesTo.cost) and texts.
                case "research":
                    NGUITools.SetActive(CostObjectType, true);
                    NGUITools.SetActive(CostObjectBreakdown, false);
                    CostPath.Path = "cost";
                    ContentLabel.SetText("[/s.dialog_cancelresearch_visualFullRefund_body_value]\n\n[/s.dialog_cancelresearch_visualFullRefund_body2_value]");
                    NoRefundContentLabel.SetText("[/s.dialog_cancelresearch_visualNoRefund_body_value]");
                    break;

                case "build":
                    NGUITools.SetActive(CostObjectType, true);
                    NGUITools.SetActive(CostObjectBreakdown, false);
                    CostPath.Path = "type.cost";
                    ContentLabel.SetText("[/s.dialog_cancelmodule_visualFullRefund_body_value]\n\n[/s.dialog_cancelmodule_visualFullRefund_body2_value]");
                    NoRefundContentLabel.SetText("[/s.dialog_cancelmodule_visualNoRefund_body_value]");
                    break;

                // concomp and conship both show CostObjectBreakdown read from cancelRefundCost;
                // only their texts differ.
                case "concomp":
                    NGUITools.SetActive(CostObjectType, false);
                    NGUITools.SetActive(CostObjectBreakdown, true);
                    CostPath.Path = "cancelRefundCost";
                    ContentLabel.SetText("[/s.dialog_cancelmodulecomponents_visualFullRefund_body_value]\n\n[/s.dialog_cancelmodulecomponents_visualFullRefund_body2_value]");
                    NoRefundContentLabel.SetText("[/s.dialog_cancelmodulecomponents_visualNoRefund_body_value]");
                    break;

                case "conship":
                    NGUITools.SetActive(CostObjectType, false);
                    NGUITools.SetActive(CostObjectBreakdown, true);
                    CostPath.Path = "cancelRefundCost";
                    ContentLabel.SetText("[/s.dialog_cancelship_visualFullRefund_body_value]\n\n[/s.dialog_cancelship_visualFullRefund_body2_value]");
                    NoRefundContentLabel.SetText("[/s.dialog_cancelship_visualNoRefund_body_value]");
                    break;

                case "upgrade":
                    NGUITools.SetActive(CostObjectType, true);
                    NGUITools.SetActive(CostObjectBreakdown, false);
                    CostPath.Path = "type.upgradesTo.cost";
                    ContentLabel.SetText("[/s.dialog_cancelmoduleupgrade_visualFullRefund_body_value]\n\n[/s.dialog_cancelmoduleupgrade_visualFullRefund_body2_value]");
                    NoRefundContentLabel.SetText("[/s.dialog_cancelmoduleupgrade_visualNoRefund_body_value]");
                    break;
            }
        }

        /// <summary>
        /// Controller value based preparation
        /// </summary>
        /// <param name="controller"></param>
        public void InitProcessDialog(ModuleController controller)
        {
            mController = controller;

            // see controller - ticker unreliable
            float timeRemaining = mController.GetRefundRemainingTime();

            // Zero or negative time switches at once and subscribes to nothing. With time left,
            // e.g. 3.5, the switch waits for OnRefundExpired.
            if (timeRemaining <= 0)
            {
                SwitchToNoRefund();
            }
            else
            {
                mController.OnRefundExpired += HandleOnRefundExpired;
            }
        }

        private void HandleOnRefundExpired(ModuleController obj)
        {
            SwitchToNoRefund();
        }

        private void SwitchToNoRefund()
        {
            // The flag is set as well as the containers so a later InitPopup keeps the no-refund
            // panel.
            mRefundTimeElapsed = true;
            NGUITools.SetActive(RefundContainer, false);
            NGUITools.SetActive(NoRefundContainer, true);
        }
    }
}
