using System.ComponentModel;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using MeltaRo;

namespace SubTotal;

/// <summary>
/// Shows the invoice templates in their order and lets them be reordered by dragging; the new
/// order is stored when a drag ends. The fragment tells it about changes of the list.
/// </summary>
internal sealed class InvoiceTypeAdapter : RecyclerView.Adapter, IItemTouchHelperAdapter
{
    private readonly SortedObservableCollection<InvoiceType> invoiceTypes;
    private readonly Action<View, int> onClick;
    private readonly Action<View, int> onLongClick;

    public InvoiceTypeAdapter(SortedObservableCollection<InvoiceType> invoiceTypes, Action<View, int> onClick, Action<View, int> onLongClick)
    {
        this.invoiceTypes = invoiceTypes;
        this.onClick = onClick;
        this.onLongClick = onLongClick;
    }

    public override int ItemCount => invoiceTypes.Count;

    public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
    {
        View view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.row_invoice_type, parent, false);
        return new InvoiceTypeViewHolder(view, onClick, onLongClick);
    }

    public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position) => ((InvoiceTypeViewHolder)holder).Bind(invoiceTypes[position]);

    public void OnItemMove(int fromPosition, int toPosition) => Helper.MoveInvoiceTypeInList(fromPosition, toPosition, invoiceTypes);

    public void OnDragComplete() => DatabaseHelper.UpdateAllInvoiceTypes();

    private sealed class InvoiceTypeViewHolder : RecyclerView.ViewHolder
    {
        private readonly View color;
        private readonly TextView name;

        private InvoiceType invoiceType;

        public InvoiceTypeViewHolder(View itemView, Action<View, int> onClick, Action<View, int> onLongClick) : base(itemView)
        {
            itemView.Click += (s, e) => onClick(itemView, BindingAdapterPosition);
            itemView.LongClick += (s, e) => onLongClick(itemView, BindingAdapterPosition);
            color = itemView.FindViewById(Resource.Id.invoiceTypeColor);
            name = itemView.FindViewById<TextView>(Resource.Id.invoiceTypeName);
        }

        /// <summary>
        /// The row follows the template it shows, so a saved edit shows at once; a recycled row
        /// leaves the one it showed before.
        /// </summary>
        public void Bind(InvoiceType newType)
        {
            if (invoiceType != null) invoiceType.PropertyChanged -= InvoiceType_PropertyChanged;
            invoiceType = newType;
            invoiceType.PropertyChanged += InvoiceType_PropertyChanged;
            Update();
        }

        private void InvoiceType_PropertyChanged(object sender, PropertyChangedEventArgs e) => Update();

        private void Update()
        {
            name.Text = invoiceType.Name;
            color.SetBackgroundColor(invoiceType.ColorStruct);
        }
    }
}
