/*
 * Starts a resource purchase from a button and reacts to how it ends. OnBuyResourcesButtonClicked
 * passes the root view's base controller to Callback. If that succeeds, the component subscribes
 * to the first BuyBulkResourcesController found under that controller. When the store reports a
 * result, the subscription is dropped at once, and a completed purchase can close the parent
 * dialog. Only one store is listened to at a time, and OnDestroy drops any subscription that is
 * still open.
 */
using Game.Entity;
using Game.Controllers;
using Game.Controllers.Base;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using UnityEngine;

namespace Game.UIControllers.Common.GetResourcesComponent
{
    public class GetResourcesComponent : MonoBehaviour
    {
        /// <summary>
        /// The store currently subscribed to, or null. It is kept so the handler is removed from
        /// the same instance it was added to.
        /// </summary>
        private BuyBulkResourcesController mBulkResourcesStore;
        [SerializeField] private bool mCloseParentOnComplete;
        [SerializeField] private DialogController mParentDialog;

        public Call<BaseController> Callback;

        public virtual void OnDestroy()
        {
            UnRegisterBulkResourceStore();
        }

        void RegisterToBulkResourceStore(BuyBulkResourcesController controller)
        {
            // Any earlier store is dropped first, so repeated clicks never leave two handlers
            // attached.
            UnRegisterBulkResourceStore();

            mBulkResourcesStore = controller;

            if (mBulkResourcesStore != null)
            {
                mBulkResourcesStore.OnPurchaseBulkResources += OnBulkBuyResourcesCompleted;
            }
        }

        void UnRegisterBulkResourceStore()
        {
            if (mBulkResourcesStore != null)
            {
                mBulkResourcesStore.OnPurchaseBulkResources -= OnBulkBuyResourcesCompleted;
                mBulkResourcesStore = null;
            }
        }
        public void OnBuyResourcesButtonClicked()
        {
            var baseControl = RootView.Inst.BaseControl;
            // Subscription happens only when SendPurchaseResourcesCommand returns true, so with no
            // Callback set nothing is listened to.
            if (baseControl != null && SendPurchaseResourcesCommand(baseControl))
            {
                // If null is passed here, RegisterToBulkResourceStore leaves no subscription in
                // place.
                RegisterToBulkResourceStore(baseControl.FindFirstObj<BuyBulkResourcesController>());
            }
        }

        protected virtual bool SendPurchaseResourcesCommand(BaseController baseControl)
        {
            if (Callback != null)
            {
                Callback.Process(baseControl);
                return true;
            }

            return false;
        }
        void OnBulkBuyResourcesCompleted(bool purchased)
        {
            DebugUtils.Assert(mBulkResourcesStore != null);
            // Unsubscribing before acting makes the handler one-shot, so a purchase that reports
            // false also ends the listening.
            UnRegisterBulkResourceStore();
            if (purchased)
            {
                BulkBuyResourcesCompleted();
            }
        }
        /// <summary>
        /// Subclasses may override this to react to a completed purchase. The base version closes
        /// mParentDialog only when mCloseParentOnComplete is set and a dialog is assigned.
        /// </summary>
        protected virtual void BulkBuyResourcesCompleted()
        {
            if (mCloseParentOnComplete && mParentDialog != null)
            {
                mParentDialog.Close();
            }
        }
    }

}
