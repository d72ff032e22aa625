namespace MeltaRo;

/// <summary>
/// The answer of the Gumroad license check.
/// </summary>
internal sealed class GumroadLicense
{
	public bool success { get; set; }
	public string message { get; set; }
	public int uses { get; set; }
	public GumroadPurchase purchase { get; set; }
}

internal sealed class GumroadPurchase
{
	public string email { get; set; }
	public int quantity { get; set; }
	public bool refunded { get; set; }
	public bool chargebacked { get; set; }
}
