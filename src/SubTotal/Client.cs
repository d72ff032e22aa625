namespace SubTotal;

/// <summary>
/// A buyer as its latest invoice names it.
/// </summary>
internal sealed class Client(Invoice invoice)
{
    public string Name { get; } = invoice.BuyerName;
    public string Address { get; } = invoice.BuyerAddress;
}
