using System;

namespace Game.Controllers.Base
{
	// An offer from the server to buy, with coins, the resources missing for something the player
	// wants (purchaserType). The player's answer goes back to the server and to whoever waits for it.
	public class BuyBulkResourcesController : BaseObjectController
	{
		// true when the player accepted the purchase
		public event Action<bool> OnPurchaseBulkResources;

		public void AcceptPurchase(bool accept)
		{
			if (accept)
			{
				Controller.BaseComms.Accept(Id, true);
			}
			else
			{
				Controller.BaseComms.Cancel(Id);
			}

			if (OnPurchaseBulkResources != null)
			{
				OnPurchaseBulkResources(accept);
			}
		}

		public override void Dispose()
		{
			OnPurchaseBulkResources = null;
			base.Dispose();
		}
	}
}
