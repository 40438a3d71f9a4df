using Game.Comms.Framework;
using Game.Descriptor.Framework;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Utils;

namespace Game.UIControllers.BuyCoins.Platform.Implementation
{
    /// <summary>
    /// Null (i.e. Dummy) platform controller for debugging purposes - its hardcoded and just returns success
    /// </summary>
    public sealed class NullBuyCoinsPlatformController : BuyCoinsPlatformController
    {
        /// <summary>
        /// LoadBlocks and OnBlocksLoaded never invoke their callback, so a dialog waiting on blocks
        /// gets no result from this controller.
        /// </summary>
        public NullBuyCoinsPlatformController()
        {
        }

        /// <summary>
        /// Load the credit blocks for the platform
        /// </summary>
        /// <returns>the combined data structure with all blocks ready to display</returns>
        public override void LoadBlocks(Call<FrameworkTopupFullDescr> callback)
        {
        }

        /// <summary>
        /// Blocks loaded event, including framework block data.
        /// </summary>
        /// <param name="resp">response from the server</param>
        public override void OnBlocksLoaded(FrameworkResponse resp, Call<FrameworkTopupFullDescr> callback)
        {
        }

        /// <summary>
        /// Debug update
        /// </summary>
        public override bool StartPurchase(FrameworkCreditsBlockDescr creditBlock, string transactionId, string currentCoins)
        {
            // Claims success without starting any purchase.
            return true;
        }

        /// <summary>
        /// Debug status cancelled
        /// </summary>
        /// <returns></returns>
        public override PurchaseStatus GetPurchaseStatus()
        {
            // Reports CANCELLED even though StartPurchase returned true, so a caller polling
            // status after starting treats the purchase as cancelled.
            return PurchaseStatus.CANCELLED;
        }

        /// <summary>
        /// Debug status label
        /// </summary>
        /// <returns></returns>
        public override string GetPurchaseStatusLabel()
        {
            // No label text accompanies the cancelled status.
            return string.Empty;
        }
    }
}
