using AndroidX.RecyclerView.Widget;

namespace SubTotal;

/// <summary>
/// Decoration of the invoice list; the rows carry their own spacing, so it adds no offsets and
/// draws nothing beyond the platform's defaults.
/// </summary>
internal sealed class InvoiceDivider : RecyclerView.ItemDecoration
{
}
