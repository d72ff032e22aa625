namespace SubTotal;

/// <summary>
/// An invoice as the time-tracking app sends it: a currency name or symbol and the tracked items.
/// </summary>
internal sealed class WorkingHoursInvoice
{
    public string Currency { get; set; }
    public List<WorkingHoursInvoiceItem> Items { get; set; } = [];
}

internal sealed class WorkingHoursInvoiceItem
{
    public string Name { get; set; }
    /// <summary>
    /// Hours worked.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
}
