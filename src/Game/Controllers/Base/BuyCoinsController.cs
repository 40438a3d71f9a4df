/*
 * Tracks the id of a pending coin purchase so that it can be cancelled through the base comms
 * layer. The id arrives when the base property under the transaction key is set. It goes back to
 * -1, meaning none pending, on completion or cancellation. Init seeds several context values to
 * zero.
 */
using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Controllers.Base
{
    public class BuyCoinsController : BaseObjectController
    {
        private const string TRANSACTION_ID_CONTEXT_KEY = "trans_id";

        /// <summary>
        /// -1 means no transaction is pending; any other value is the id last received from the
        /// context.
        /// </summary>
        private int mTransactionId = -1;

        public BuyCoinsController()
            : base()
        {
        }

        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);

            CurrentContext["loading"] = 0;
            CurrentContext["processing"] = 0;
            CurrentContext["nusTimeRem"] = 0.0f;
            CurrentContext["split"] = 0;
        }

        public int GetCurrentTransactionId()
        {
            return mTransactionId;
        }

        public void CancelCurrentTransation()
        {
            // Cancels only when a transaction is pending and the root view and its comms exist.
            // Otherwise the id is kept, so a later call can still cancel it.
            if (mTransactionId != -1 && Singleton<global::Game.Entity.RootView>.Inst != null && Singleton<global::Game.Entity.RootView>.Inst.BaseComms != null)
            {
                Singleton<global::Game.Entity.RootView>.Inst.BaseComms.CancelCoinPurchaseTransaction(mTransactionId);
                mTransactionId = -1;
                if (CurrentContext != null)
                {
                    // Writes -1 back so the context value matches the cleared field.
                    CurrentContext[TRANSACTION_ID_CONTEXT_KEY] = mTransactionId;
                }
            }
        }

        public void CompletedTransaction()
        {
            mTransactionId = -1;
        }

        public override void OnBasePropertySet(string name, object value)
        {
            base.OnBasePropertySet(name, value);

            switch (name)
            {
                case TRANSACTION_ID_CONTEXT_KEY:
                    // The cast expects a boxed int; a value of any other type throws
                    // InvalidCastException.
                    mTransactionId = (int)value;
                    break;
            }
        }
    }
}
