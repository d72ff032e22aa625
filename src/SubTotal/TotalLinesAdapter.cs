using Android.Views;
using AndroidX.RecyclerView.Widget;

namespace SubTotal;

/// <summary>
/// Shows the total lines of an invoice. The lines are read from the invoice each time, so after a
/// change of items or adjustments the activity only calls <see cref="Reload"/>.
/// </summary>
internal sealed class TotalLinesAdapter : RecyclerView.Adapter
{
    private readonly Invoice invoice;
    private readonly Action<View, int> onAdjustmentClick;

    public TotalLinesAdapter(Invoice invoice, Action<View, int> onAdjustmentClick)
    {
        this.invoice = invoice;
        this.onAdjustmentClick = onAdjustmentClick;
    }

    public override int ItemCount => invoice.TotalLines.Count;

    public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
    {
        View view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.total_line, parent, false);
        return new TotalLinesViewHolder(view, Line_Clicked);
    }

    public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position) => ((TotalLinesViewHolder)holder).UpdateValues(invoice.TotalLines[position]);

    public void Reload() => NotifyDataSetChanged();

    /// <summary>
    /// Only discount and added tax lines have an adjustment to edit; taps on the others are
    /// ignored.
    /// </summary>
    private void Line_Clicked(View view, int position)
    {
        if (position >= 0 && position < invoice.TotalLines.Count && invoice.TotalLines[position].IsAdjustment)
            onAdjustmentClick(view, position);
    }
}
