/*
 * Maps one row of the InvoiceAdjustments table through SQLite attributes, tying an adjustment to
 * an invoice by InvoiceId, with Type holding an AdjustmentType constant.
 */
using SQLite;
using MeltaRo;

namespace SubTotal;

[Table("InvoiceAdjustments")]
[Preserve(AllMembers = true)]
sealed class InvoiceAdjustment
{
    [PrimaryKey]
    [NotNull]
    [AutoIncrement]
    public int InvoiceAdjustmentId { get; set; }
    [NotNull]
    public int InvoiceId { get; set; }
    [NotNull]
    public int Type { get; set; }
    [NotNull]
    public string Name { get; set; } = string.Empty;
    [NotNull]
    public decimal Value { get; set; }
    /// <summary>
    /// Shows up to six decimals without trailing zeros, so 12.500 displays as 12.5, using the
    /// current culture's separator.
    /// </summary>
    public string ValueString { get { return Value.ToString("0.######", Tools.CurrentCulture); } }
    /// <summary>
    /// The auto-increment key stays 0 until the row is inserted.
    /// </summary>
    public bool ExistsInDatabase { get { return InvoiceAdjustmentId != 0; } }
}

/// <summary>
/// Values of InvoiceAdjustment.Type.
/// </summary>
static class AdjustmentType
{
    public const int TAX = 0;
    public const int DISCOUNT = 1;
}
