using Game.Comms.Framework;
using Game.Descriptor.Framework;
using Game.UIControllers.BuyCoins.Platform.Implementation;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;

namespace Game.UIControllers.BuyCoins.Platform
{
    /// <summary>
    /// Platform Controller for the Buy Coins Dialog.
    /// Each platform will be responsible for displaying available credit blocks to purchase, carrying out the
    /// purchase process, and servicing validation checks as necessary
    /// </summary>
    public abstract class BuyCoinsPlatformController : Disposable
    {
        /// <summary>
        /// Stays null until Init runs; the constructor takes no dialog controller, so no code that
        /// runs before Init can rely on it.
        /// </summary>
        protected BuyCoinsDialogController mController;

        // ===========

        protected BuyCoinsPlatformController()
        {
        }

        /// <summary>
        /// Init this controller (this will be as much of a Constructor as you get in this class hierarchy)
        /// </summary>
        /// <param name="controller">the Dialog Controller that will hold this Platform</param>
        public virtual void Init(BuyCoinsDialogController controller)
        {
            mController = controller;
        }
        
        public override void Dispose()
        {
            // Only forwards to the base disposal; platform controllers that override Dispose
            // should still call it.
            base.Dispose();
        }

        // === Interface Methods ==============

        /// <summary>
        /// Start a purchase using the credit block provided
        /// </summary>
        /// <param name="creditBlock">the block to purchase</param>
        /// <param name="transactionId">(optional) original transaction id - allows channels
        /// to filter which payments to redeliver</param>
        /// <param name="currentCoins">The coin balance of the game at the time the payment is started</param>
        /// <returns>success or not</returns>
        public abstract bool StartPurchase(FrameworkCreditsBlockDescr creditBlock, string transactionId, string currentCoins);

        /// <summary>
        /// Get the status of a purchase
        /// </summary>
        /// <returns></returns>
        public abstract PurchaseStatus GetPurchaseStatus();

        /// <summary>
        /// Get the status label of a purchase
        /// </summary>
        /// <returns></returns>
        public abstract string GetPurchaseStatusLabel();

        /// <summary>
        /// Load the credit blocks for the platform
        /// </summary>
        /// <returns>the combined data structure with all blocks ready to display</returns>
        public abstract void LoadBlocks(Call<FrameworkTopupFullDescr> callback);

        /// <summary>
        /// Framework has responded with the credits blocks and pricing.
        /// </summary>
        /// <param name="resp">the response from the server</param>
        public abstract void OnBlocksLoaded(FrameworkResponse resp, Call<FrameworkTopupFullDescr> callback);
        
        // === Static Methods ==============

        /// <summary>
        /// Create the correct platform based on the compile constant switch
        /// </summary>
        /// <param name="controller">the Dialog Controller</param>
        /// <returns>a concrete SDK Controller.</returns>
        public static BuyCoinsPlatformController CreateController(BuyCoinsDialogController controller)
        {
            BuyCoinsPlatformController platformController = null;

            // Always builds the Google controller; nothing in this method chooses another
            // platform, so the Null controller is never returned from here.
            platformController = new GoogleBuyCoinsPlatformController();

            // Init runs before the controller is handed back, so callers never see it with
            // mController unset. Overrides of Init must call the base version, because it is the
            // only place in this class that assigns mController.
            platformController.Init(controller);

            return platformController;
        }
    }

}
