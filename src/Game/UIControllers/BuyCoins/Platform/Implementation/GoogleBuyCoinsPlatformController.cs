/*
 * Drives Google Play in-app billing for the buy-coins dialog. It fetches credit blocks from the
 * game server, prices their SKUs from Google inventory, and runs each purchase in four steps: a
 * server request for a developer payload, a Google purchase, server validation of the receipt, and
 * a consume. Google results arrive as static GoogleIABManager events that Init attaches and
 * Dispose detaches. The block list goes to the LoadBlocks callback, or null on failure. Purchase
 * progress is read through mPurchaseStatus and mPurchaseStatusLabel.
 */
using System.Collections.Generic;
using Game.Comms.Framework;
using Game.Descriptor.Framework;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Utils;
using Lib.Engine.GameData;
using Lib.Core.Logging;

namespace Game.UIControllers.BuyCoins.Platform.Implementation
{
    /// <summary>
    /// Platform Controller for the Buy Coins Dialog that will use Google Play as the platform
    /// </summary>
    public sealed class GoogleBuyCoinsPlatformController : BuyCoinsPlatformController
    {
        /// <summary>
        /// Stored by OnBlocksLoaded and reused by every later path that ends the load: the
        /// inventory handler passes the priced blocks, while billingNotSupported,
        /// productListRequestFailedEvent and a failed server response pass null.
        /// </summary>
        private Call<FrameworkTopupFullDescr> mBuyCoinsCallback;
        /// <summary>
        /// Parsed server block list; its credit_blocks entries are priced in place from Google
        /// inventory and are what the callback receives.
        /// </summary>
        private FrameworkTopupFullDescr mBuyCoinsData;
        /// <summary>
        /// Block being bought; purchaseSuccessfulEvent and finalisePayment read its SKU, price and
        /// currency, so it is set before a purchase completes, either by StartPurchase or by the
        /// pending-purchase path in productListReceivedEvent.
        /// </summary>
        private FrameworkCreditsBlockDescr mCurrentPurchaseBlock;
        /// <summary>
        /// Starts PENDING, becomes COMPLETED after server validation or RESET on any failure or
        /// cancel, and StartPurchase sets it back to PENDING.
        /// </summary>
        private PurchaseStatus mPurchaseStatus = PurchaseStatus.PENDING;
        private string mPurchaseStatusLabel = string.Empty;

        /// <summary>
        /// These two flags settle the race between Google billing setup and the server block
        /// download, so whichever finishes second sends the inventory query: if blocks arrive
        /// first, OnBlocksLoaded sets mSKUsReady and billingSupported queries later; if billing is
        /// ready first, OnBlocksLoaded queries at once.
        /// </summary>
        private bool mBillingSupported;
        private bool mSKUsReady;
        /// <summary>
        /// Only the first five credit blocks are read, so the server list is expected to hold at
        /// least that many; mGoogleSKUs has the matching size.
        /// </summary>
        private int mCreditBlocksLength = 5;
        private string[] mGoogleSKUs = new string[5];

        private static Logger log = Log.GetLoggerForClass(typeof(GoogleBuyCoinsPlatformController));

        // ================

        public GoogleBuyCoinsPlatformController()
        {
        }

        /// <summary>
        /// Handlers are attached before GoogleIAB.init so the billing supported or not supported
        /// event that follows has a listener.
        /// </summary>
        public override void Init(BuyCoinsDialogController controller)
        {
            log.Info("Init Google Buy Coins");
            base.Init(controller);
            RegisterForEvents();
            GoogleIAB.init(Singleton<Config>.Inst.GOOGLE_STORE_KEY);
        }

        /// <summary>
        /// Detaches from the static GoogleIABManager events, which would otherwise keep this
        /// instance reachable and keep calling its handlers after the dialog is gone.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            UnregisterFromEvents();
        }

        private void RegisterForEvents()
        {
            // Removing first keeps repeated Init calls from attaching each handler twice; removing
            // a handler that is not attached does nothing.
            UnregisterFromEvents();
            GoogleIABManager.billingSupportedEvent += billingSupported;
            GoogleIABManager.billingNotSupportedEvent += billingNotSupported;
            GoogleIABManager.queryInventorySucceededEvent += productListReceivedEvent;
            GoogleIABManager.queryInventoryFailedEvent += productListRequestFailedEvent;
            GoogleIABManager.purchaseSucceededEvent += purchaseSuccessfulEvent;
            GoogleIABManager.purchaseFailedEvent += purchaseFailedEvent;
        }
        private void UnregisterFromEvents()
        {
            GoogleIABManager.billingSupportedEvent -= billingSupported;
            GoogleIABManager.billingNotSupportedEvent -= billingNotSupported;
            GoogleIABManager.queryInventorySucceededEvent -= productListReceivedEvent;
            GoogleIABManager.queryInventoryFailedEvent -= productListRequestFailedEvent;
            GoogleIABManager.purchaseSucceededEvent -= purchaseSuccessfulEvent;
            GoogleIABManager.purchaseFailedEvent -= purchaseFailedEvent;
        }

        private void billingSupported()
        {
            log.Info("Got billing supported event.");
            // Blocks already arrived and are waiting for billing, so the query is sent here.
            if (mSKUsReady)
            {
                GoogleIAB.queryInventory(mGoogleSKUs);
            }
            mBillingSupported = true;
        }

        private void billingNotSupported(string error)
        {
            // Ends the load with null through the stored callback, so the dialog gets no blocks.
            log.Error("Billing not supported for Google, error: ", error);
            mPurchaseStatusLabel = Context.Root.Process("[/s.purchase_not_supported]");

            mBuyCoinsData = null;
            mBuyCoinsCallback.Process(mBuyCoinsData);
        }

        /// <summary>
        /// Load the credit blocks for the platform
        /// </summary>
        /// <returns>the combined data structure with all blocks ready to display</returns>
        public override void LoadBlocks(Call<FrameworkTopupFullDescr> callback)
        {
            // Call.Make pairs OnBlocksLoaded with the caller's callback, matching OnBlocksLoaded's
            // two parameters, so the callback travels with the async reply.
            Singleton<global::Game.Entity.RootView>.Inst.FrameworkComms.GetCreditsBlock(
                Call<FrameworkResponse>.Make<Call<FrameworkTopupFullDescr>>(OnBlocksLoaded, callback));

            mPurchaseStatusLabel = Context.Root.Process("[/s.purchase_load_belvora]");
        }

        /// <summary>
        /// Framework has responded with the credits blocks and pricing.
        /// </summary>
        /// <param name="response">the response from the server</param>
        public override void OnBlocksLoaded(FrameworkResponse response, Call<FrameworkTopupFullDescr> callback)
        {
            log.Info("Received framework response with blocks: ", response.Data);
            
            mPurchaseStatusLabel = Context.Root.Process("[/s.purchase_load_gplay]");

            //Store this in case of failure, already closure
            mBuyCoinsCallback = callback;

            // Both the success flag and non-empty data are required; otherwise the load ends with
            // null.
            if (response.Successful && !string.IsNullOrEmpty(response.Data))
            {
                mBuyCoinsData = JSONUtils.DeserialiseStr<FrameworkTopupFullDescr>(response.Data);

                for (int i = 0; i < mCreditBlocksLength; i++)
                {
                    // SKUs keep block order, so mGoogleSKUs[i] belongs to credit_blocks[i].
                    mGoogleSKUs[i] = mBuyCoinsData.topup_data.credit_blocks[i].google_sku;
                }

                if (mBillingSupported)
                {
                    GoogleIAB.queryInventory(mGoogleSKUs);
                }
                else
                {
                    // If the block received before the billing supported event we need to wait
                    mSKUsReady = true;
                }
            }
            else
            {
                mPurchaseStatusLabel = Context.Root.Process("[/s.purchase_belvora_fail]");
                mBuyCoinsData = null;
                mBuyCoinsCallback.Process(mBuyCoinsData);
            }
        }

        /// <summary>
        /// Google inventory reply. With no pending purchases it copies local prices onto matching
        /// blocks and delivers them. With a pending purchase it resumes that purchase instead and
        /// returns before the callback runs.
        /// </summary>
        private void productListReceivedEvent(List<GooglePurchase> purchases, List<GoogleSkuInfo> productList)
        {
            //If we have an un-consumed purchase, we need to consume it first on startup
            if (purchases.Count >= 1)
            {
                mPurchaseStatusLabel = Context.Root.Process("[/s.purchase_consume]");

                // Only the first pending purchase is handled on this pass.
                GooglePurchase purchase = purchases[0];

                //find the credit block
                for (int i = 0; i < mCreditBlocksLength; i++)
                {
                    if (mBuyCoinsData.topup_data.credit_blocks[i].google_sku == purchase.productId)
                    {
                        // The price sent for validation is taken from the block's server cost,
                        // with currency set to USD.
                        mBuyCoinsData.topup_data.credit_blocks[i].google_price = mBuyCoinsData.topup_data.credit_blocks[i].cost;
                        mBuyCoinsData.topup_data.credit_blocks[i].google_currency = "USD";

                        mCurrentPurchaseBlock = mBuyCoinsData.topup_data.credit_blocks[i];
                    }
                }

                // If no block matched the purchase SKU, or the match has no cost, block 0 is used
                // so validation still has a block to read.
                if (mCurrentPurchaseBlock == null || mCurrentPurchaseBlock.cost == null)
                {
                    //We didn't get a response from belvora saying to buy this item
                    mCurrentPurchaseBlock = mBuyCoinsData.topup_data.credit_blocks[0];
                }

                // Reuses the normal success path so the pending purchase is validated by the
                // server and then consumed.
                purchaseSuccessfulEvent(purchase);
                return;
            }

            foreach (GoogleSkuInfo product in productList)
            {
                for (int i = 0; i < mCreditBlocksLength; i++)
                {
                    if (mBuyCoinsData.topup_data.credit_blocks[i].google_sku == product.productId)
                    {
                        // Display cost joins Google's price and currency code with a space, e.g.
                        // price 0.99 and code EUR give "0.99 EUR"; both parts are also kept
                        // separately for validation.
                        mBuyCoinsData.topup_data.credit_blocks[i].cost = product.price + " " + product.priceCurrencyCode;
                        mBuyCoinsData.topup_data.credit_blocks[i].google_price = product.price;
                        mBuyCoinsData.topup_data.credit_blocks[i].google_currency = product.priceCurrencyCode;
                    }
                }
            }

            mPurchaseStatusLabel = string.Empty;

            // Any block whose SKU was missing from productList keeps its server cost.
            mBuyCoinsCallback.Process(mBuyCoinsData);
        }

        private void productListRequestFailedEvent(string error)
        {
            log.Info("Product list failed: ", error);
            mPurchaseStatusLabel = Context.Root.Process("[/s.purchase_google_fail]");

            mBuyCoinsData = null;
            mBuyCoinsCallback.Process(mBuyCoinsData);
        }

        /// <summary>
        /// Start a purchase using the credit block provided
        /// </summary>
        /// <param name="creditBlock">the block to purchase</param>
        /// <param name="transactionId">(optional) original transaction id - allows channels
        /// to filter which payments to redeliver</param>
        /// <param name="currentCoins">The coin balance of the game at the time the payment is started</param>
        /// <returns>success or not</returns>
        public override bool StartPurchase(FrameworkCreditsBlockDescr creditBlock, string transactionId, string currentCoins)
        {
            // Returns true as soon as the request is sent; the outcome arrives later through
            // mPurchaseStatus. The server reply goes to ShowPaymentDialog, which opens the Google
            // purchase.
            log.Info("StartPurchase called, resetting to pending");
            mPurchaseStatus = PurchaseStatus.PENDING;
            mCurrentPurchaseBlock = creditBlock;

            Dictionary<string, string> data = new Dictionary<string, string>();
            data.Add("blockid", mCurrentPurchaseBlock.blockid.ToString());
            data.Add("transaction_id", transactionId);

            var jsonstr = MiniJSON.Json.Serialize(data);
            Singleton<global::Game.Entity.RootView>.Inst.FrameworkComms.PutGooglePayment(jsonstr, Call<FrameworkResponse>.Make(ShowPaymentDialog));

            mPurchaseStatusLabel = Context.Root.Process("[/s.purchase_starting_belvora]");

            return true;
        }

        private void ShowPaymentDialog(FrameworkResponse response)
        {
            log.Info("Got payment start response: ", response.Data);

            if (response.Successful)
            {
                // A successful reply must carry a non-null developerPayload. It is passed to
                // Google with the block's SKU, and the receipt returns it in
                // transaction.developerPayload for validation.
                var answer =  MiniJSON.Json.Deserialize(response.Data) as Dictionary<string, object>;

                object devPayload;
                if (((answer != null) && answer.TryGetValue("developerPayload", out devPayload)) && (devPayload != null))
                {
                    log.Info("Starting purchase for SKU: ", mCurrentPurchaseBlock.google_sku);
                    GoogleIAB.purchaseProduct(mCurrentPurchaseBlock.google_sku, devPayload.ToString());
                    mPurchaseStatusLabel = Context.Root.Process("[/s.purchase_starting_google]");
                }
                else
                {
                    mPurchaseStatusLabel = Context.Root.Process("[/s.purchase_start_fail_belvora]");
                    // Without a payload no Google purchase starts and the state resets.
                    mPurchaseStatus = PurchaseStatus.RESET;
                }
            }
            else
            {
                mPurchaseStatusLabel = Context.Root.Process("[/s.purchase_start_fail_belvora]");
                mPurchaseStatus = PurchaseStatus.RESET;
            }
        }

        /// <summary>
        /// Failed purchase event - this can be the user cancelling it.
        /// To keep things simple our state is reset, and the dialog should re-enable the buttons
        /// so allowing another attempt
        /// </summary>
        /// <param name="error"></param>
        private void purchaseFailedEvent(string error)
        {
            log.Info("Purchase failed, probably cancel: ", error);
            mPurchaseStatusLabel = string.Empty;
            mPurchaseStatus = PurchaseStatus.RESET;
        }

        /// <summary>
        /// Purchase has been completed by the user
        /// </summary>
        private void purchaseSuccessfulEvent(GooglePurchase transaction)
        {
            // Sends Google's payload, signature and raw receipt JSON, with the block's price and
            // currency, to the server; finalisePayment handles the reply.
            log.Info("Got a successful purchase, need to validate: ", transaction);

            Dictionary<string, string> data = new Dictionary<string, string>();
            data.Add("developerPayload", transaction.developerPayload);
            data.Add("signature", transaction.signature);
            data.Add("receipt", transaction.originalJson);
            data.Add("price", mCurrentPurchaseBlock.google_price);
            data.Add("currency", mCurrentPurchaseBlock.google_currency);

            var jsonstr = MiniJSON.Json.Serialize(data);
            mPurchaseStatusLabel = Context.Root.Process("[/s.purchase_google_complete]");

            Singleton<global::Game.Entity.RootView>.Inst.FrameworkComms.PostGooglePayment(jsonstr, Call<FrameworkResponse>.Make(finalisePayment));
        }

        /// <summary>
        /// Purchase has completed with validation from Framework. Consume the iab item
        /// </summary>
        /// <param name="response"></param>
        private void finalisePayment(FrameworkResponse response)
        {
            log.Info("Got payment completed response: " + response.Data);

			// Validation counts only if the reply holds a non-null productPrice. Only then is the
			// item consumed; otherwise the purchase stays unconsumed and comes back as a pending
			// purchase in the next inventory query.
			if (response.Successful)
            {
                var answer =  MiniJSON.Json.Deserialize(response.Data) as Dictionary<string, object>;
                object priceObject;

                if (((answer != null) && answer.TryGetValue("productPrice", out priceObject)) && (priceObject != null))
                {
                    // Currently we are safe to use the same SKUs, may need to so something different later if this changes
                    GoogleIAB.consumeProduct(mCurrentPurchaseBlock.google_sku);
                    // Reports the server's productPrice, not the local Google price, together with
                    // the block's currency.
                    Singleton<global::Game.Entity.RootView>.Inst.PlatformComms.CallPurchasePixels(priceObject.ToString(), mCurrentPurchaseBlock.google_currency);
                    mPurchaseStatusLabel = string.Empty;
                    mPurchaseStatus = PurchaseStatus.COMPLETED;
                }
                else
                {
                    mPurchaseStatusLabel = Context.Root.Process("[/s.purchase_payment_failed]");
                    mPurchaseStatus = PurchaseStatus.RESET;
                }
            }
            else
            {
                mPurchaseStatusLabel = Context.Root.Process("[/s.purchase_payment_failed]");
                mPurchaseStatus = PurchaseStatus.RESET;
            }
        }

        /// <summary>
        /// Get the status of a purchase
        /// </summary>
        /// <returns></returns>
        public override PurchaseStatus GetPurchaseStatus()
        {
            return mPurchaseStatus;
        }

        /// <summary>
        /// Get the status label of a purchase
        /// </summary>
        /// <returns></returns>
        public override string GetPurchaseStatusLabel()
        {
            return mPurchaseStatusLabel;
        }
    }
}
