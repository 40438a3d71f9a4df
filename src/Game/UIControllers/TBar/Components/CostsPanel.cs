/*
 * Adds a bulk resource purchase flow to a details panel. A button click asks the subclass to send
 * the purchase command, and only when that reports success does the panel subscribe to the first
 * BuyBulkResourcesController found on the base. The subscription is one-shot: the completion
 * callback unsubscribes and, on a successful purchase, closes the parent dialog by default.
 */
using UnityEngine;
using Lib.Core;
using Lib.Core.Utils;
using Game.Entity;
using Game.Controllers;
using Game.Controllers.Base;

namespace Game.UIControllers.TBar.Components
{
    public class CostsPanel : DetailsPanel
    {
        private BuyBulkResourcesController mBulkResourcesStore = null;
        public override void OnDestroy()
        {
            UnRegisterBulkResourceStore();
            base.OnDestroy();
        }

        private void RegisterToBulkResourceStore(BuyBulkResourcesController controller)
        {
            // Drops any earlier subscription first, so at most one store is listened to at a time.
            UnRegisterBulkResourceStore();

            mBulkResourcesStore = controller;
            if (mBulkResourcesStore != null)
            {
                mBulkResourcesStore.OnPurchaseBulkResources += OnBulkBuyResourcesCompleted;
            }

        }
        private void UnRegisterBulkResourceStore()
        {
            if (mBulkResourcesStore != null)
            {
                mBulkResourcesStore.OnPurchaseBulkResources -= OnBulkBuyResourcesCompleted;
                mBulkResourcesStore = null;
            }
        }
        #region ButtonsHandlers

        public void OnBuyResourcesButtonClicked()
        {
            BaseController baseControl = RootView.Inst.BaseControl;
            if (baseControl != null)
            {
                if (SendPurchaseResourcesCommand(baseControl))
                {
                    RegisterToBulkResourceStore(baseControl.FindFirstObj<BuyBulkResourcesController>());
                }
            }
        }

        protected virtual bool SendPurchaseResourcesCommand(BaseController baseControl)
        {
            // Returns false here, so without an override no store is ever subscribed.
            return false;
        }

        private void OnBulkBuyResourcesCompleted(bool purchased)
        {
            DebugUtils.Assert(mBulkResourcesStore != null);
            // Unsubscribes before acting, so each click gets one completion callback; a cancelled
            // purchase only ends the listening.
            UnRegisterBulkResourceStore();
            if (purchased)
            {
                BulkBuyResourcesCompleted();
            }
        }

        protected virtual void BulkBuyResourcesCompleted()
        {
            if (mParentDialog != null)
            {
                mParentDialog.Close();
            }
        }

        #endregion
    }
}
