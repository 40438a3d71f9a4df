// Stand-in for Prime31's GoogleSkuInfo: the product id and price of a Play Store item.
public class GoogleSkuInfo
{
	public string productId { get; set; }
	public string price { get; set; }
	public string priceCurrencyCode { get; set; }
}
