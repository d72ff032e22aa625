using System.ComponentModel;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using MeltaRo;

namespace SubTotal;

/// <summary>
/// Shows the invoice list: group headers and invoices, as they stand in the shared list. The
/// owner tells it about changes of the list; each row follows changes of its own entry.
/// </summary>
internal sealed class InvoicesAdapter : RecyclerView.Adapter
{
    private const int TYPE_GROUP = 0;
    private const int TYPE_INVOICE = 1;

    private readonly SortedObservableCollection<ListEntry> list;
    private readonly Context context;
    private readonly Action<View, int> onClick;
    private readonly Action<View, int> onLongClick;

    public InvoicesAdapter(SortedObservableCollection<ListEntry> list, Context context, Action<View, int> onClick, Action<View, int> onLongClick)
    {
        this.list = list;
        this.context = context;
        this.onClick = onClick;
        this.onLongClick = onLongClick;
    }

    public override int ItemCount => list.Count;

    public override int GetItemViewType(int position) => list[position] is GroupingItem ? TYPE_GROUP : TYPE_INVOICE;

    public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
    {
        View view = LayoutInflater.From(context).Inflate(viewType == TYPE_GROUP ? Resource.Layout.row_invoice_group : Resource.Layout.row_invoice, parent, false);
        return new EntryViewHolder(view, onClick, onLongClick);
    }

    public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position) => ((EntryViewHolder)holder).Bind(list[position]);

    /// <summary>
    /// One row, either a group header or an invoice; the views it looks up are those of its
    /// layout, the others stay null.
    /// </summary>
    private sealed class EntryViewHolder : RecyclerView.ViewHolder
    {
        private readonly TextView groupText, groupTotal, groupIcon;
        private readonly View invoiceColor;
        private readonly TextView invoiceNumber, invoiceClient, invoiceDate, invoiceTotal, invoiceStatus;

        private ListEntry entry;

        public EntryViewHolder(View itemView, Action<View, int> onClick, Action<View, int> onLongClick) : base(itemView)
        {
            // The position is read at click time; it is -1 while the row is being removed.
            itemView.Click += (s, e) => onClick(itemView, BindingAdapterPosition);
            itemView.LongClick += (s, e) => onLongClick(itemView, BindingAdapterPosition);

            groupText = itemView.FindViewById<TextView>(Resource.Id.groupText);
            groupTotal = itemView.FindViewById<TextView>(Resource.Id.groupTotal);
            groupIcon = itemView.FindViewById<TextView>(Resource.Id.groupIcon);

            invoiceColor = itemView.FindViewById(Resource.Id.invoiceColor);
            invoiceNumber = itemView.FindViewById<TextView>(Resource.Id.invoiceNumber);
            invoiceClient = itemView.FindViewById<TextView>(Resource.Id.invoiceClient);
            invoiceDate = itemView.FindViewById<TextView>(Resource.Id.invoiceDate);
            invoiceTotal = itemView.FindViewById<TextView>(Resource.Id.invoiceTotal);
            invoiceStatus = itemView.FindViewById<TextView>(Resource.Id.invoiceStatus);
        }

        /// <summary>
        /// The row leaves the entry it showed before, so a recycled row no longer follows it.
        /// </summary>
        public void Bind(ListEntry newEntry)
        {
            if (entry != null) entry.PropertyChanged -= Entry_PropertyChanged;
            entry = newEntry;
            entry.PropertyChanged += Entry_PropertyChanged;
            Update();
        }

        private void Entry_PropertyChanged(object sender, PropertyChangedEventArgs e) => Update();

        private void Update()
        {
            if (entry is GroupingItem group)
            {
                groupText.Text = group.GroupingText;
                groupTotal.Text = group.GrandTotalString;
                groupIcon.Text = group.Icon;
            }
            else if (entry is Invoice invoice)
            {
                invoiceColor.SetBackgroundColor(invoice.InvoiceType.ColorStruct);
                invoiceNumber.Text = invoice.InvoiceNoString;
                invoiceClient.Text = invoice.BuyerName;
                invoiceDate.Text = invoice.InvoiceDateString;
                invoiceTotal.Text = invoice.GrandTotalString;
                invoiceStatus.Text = invoice.StatusText;
                invoiceStatus.SetBackgroundColor(invoice.StatusColorStruct);
                invoiceStatus.SetTextColor(invoice.DarkStatus ? Color.White : Color.Black);
            }
        }
    }
}
