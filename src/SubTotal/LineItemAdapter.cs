using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using MeltaRo;

namespace SubTotal;

/// <summary>
/// Shows the line items of an invoice and lets them be reordered by dragging. The activity tells
/// it about changes of the items.
/// </summary>
internal sealed class LineItemAdapter : RecyclerView.Adapter, IItemTouchHelperAdapter
{
    private readonly SortedObservableCollection<InvoiceItem> items;
    private readonly Action<View, int> onClick;

    public LineItemAdapter(SortedObservableCollection<InvoiceItem> items, Action<View, int> onClick)
    {
        this.items = items;
        this.onClick = onClick;
    }

    public override int ItemCount => items.Count;

    public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
    {
        View view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.row_line_item, parent, false);
        return new LineItemViewHolder(view, onClick);
    }

    public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position) => ((LineItemViewHolder)holder).Update(items[position]);

    /// <summary>
    /// Each step reorders the items, whose move notification reaches the list through the
    /// activity.
    /// </summary>
    public void OnItemMove(int fromPosition, int toPosition) => Helper.MoveInvoiceItemInList(fromPosition, toPosition, items);

    /// <summary>
    /// The line numbers follow the new order.
    /// </summary>
    public void OnDragComplete() => NotifyDataSetChanged();

    private sealed class LineItemViewHolder : RecyclerView.ViewHolder
    {
        private readonly TextView lineNo, name, amount, total;

        public LineItemViewHolder(View itemView, Action<View, int> onClick) : base(itemView)
        {
            itemView.Click += (s, e) => onClick(itemView, BindingAdapterPosition);
            lineNo = itemView.FindViewById<TextView>(Resource.Id.lineItemNo);
            name = itemView.FindViewById<TextView>(Resource.Id.lineItemName);
            amount = itemView.FindViewById<TextView>(Resource.Id.lineItemAmount);
            total = itemView.FindViewById<TextView>(Resource.Id.lineItemTotal);
        }

        public void Update(InvoiceItem item)
        {
            // Numbered like the item dialog and the PDF, from the order index.
            lineNo.Text = (item.OrderIndex + 1).ToString();
            name.Text = item.Name;
            amount.Text = item.AmountUnitPriceString;
            total.Text = item.TotalString;
        }
    }
}
