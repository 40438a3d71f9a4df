using Lib.Core;

namespace Game.Descriptor.Framework
{
	// One block of coins offered for sale, as the framework's "topup" answer lists it (JSON field names).
	// cost is the display price; the Google store controller replaces it by the store's localised price
	// and keeps the store's price and currency in google_price / google_currency.
	public class FrameworkCreditsBlockDescr : TaldevexObject
	{
		public int blockid;
		public int credits;
		public int bonus;
		public int total;
		public string cost;
		public int most_popular;
		public int best_value;
		public string google_sku;
		public string google_price;
		public string google_currency;
	}
}
