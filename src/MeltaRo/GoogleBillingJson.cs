namespace MeltaRo;

/// <summary>
/// The original JSON of a Play purchase, as far as the license check reads it.
/// </summary>
internal sealed class GoogleBillingJson
{
	public string packageName { get; set; }
	public string productId { get; set; }
	public string purchaseToken { get; set; }
}

/// <summary>
/// The license server's view of a purchase; purchaseState 0 means purchased.
/// </summary>
internal sealed class PlayProductPurchase
{
	public int purchaseState { get; set; }
}
