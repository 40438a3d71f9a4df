// Stand-in for Prime31's GooglePurchase: the fields of a Play Store purchase that the game reads.
public class GooglePurchase
{
	public string productId { get; set; }
	public string developerPayload { get; set; }
	public string signature { get; set; }
	public string originalJson { get; set; }

	public override string ToString()
	{
		return "<GooglePurchase> productId: " + productId + ", developerPayload: " + developerPayload;
	}
}
