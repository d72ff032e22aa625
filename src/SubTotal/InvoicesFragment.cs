/*
 * Shows ListManager.List, which mixes Invoice rows with GroupingItem headers, and shows an
 * empty-state message when the list has no entries. A tap opens an invoice or toggles a group. A
 * long press on an invoice opens a context menu whose submenus are filled by Helper, and the
 * chosen items are told apart by group id. The floating button starts a new invoice directly or,
 * when ShowInvoiceTypeSelectionPopup is set, first offers the invoice types and a settings entry.
 * Collection changes update the empty state, the RecyclerView and the scroll position.
 */
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using Google.Android.Material.FloatingActionButton;
using MeltaRo;
using System.Collections.Specialized;
using System.Linq;

namespace SubTotal
{
    internal sealed class InvoicesFragment : Fragment
    {
        /// <summary>
        /// Registered in OnCreateView and handed to PdfGenerator.ExportPdf; its results go to
        /// PdfGenerator.HandleSaveActivityResult.
        /// </summary>
        private AndroidX.Activity.Result.ActivityResultLauncher createFileLauncher;

        private SortedObservableCollection<ListEntry> mainList;

        private LinearLayout noItemsWrapper;
        private TextView noItemsBody;

        private RecyclerView recyclerView;


        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.layout_invoices, container, false);

            mainList = ListManager.List;
            mainList.CollectionChanged += List_CollectionChanged;
            recyclerView = view.FindViewById<RecyclerView>(Resource.Id.recyclerview);
            recyclerView.HasFixedSize = true;
            recyclerView.SetAdapter(new InvoicesAdapter(mainList, Context, Element_Clicked, Element_LongClicked));
            recyclerView.AddItemDecoration(new InvoiceDivider());

            noItemsWrapper = view.FindViewById<LinearLayout>(Resource.Id.noInvoicesYetLinearLayout);
            noItemsBody = view.FindViewById<TextView>(Resource.Id.noinvoicesyetTextView);
            CheckForNoItems();

            createFileLauncher = RegisterForActivityResult(new AndroidX.Activity.Result.Contract.ActivityResultContracts.StartActivityForResult(), new ActivityResultCallback(PdfGenerator.HandleSaveActivityResult));

            ExtendedFloatingActionButton fab = view.FindViewById<ExtendedFloatingActionButton>(Resource.Id.addFloatingActionButton);
            fab.Click += (s, e) =>
            {
                if (Helper.ShowInvoiceTypeSelectionPopup)
                {
                    AndroidX.AppCompat.Widget.PopupMenu popup = new AndroidX.AppCompat.Widget.PopupMenu(fab.Context, fab);
                    Tools.SetOptionalIconsVisible(popup.Menu);
                    Helper.AddInvoiceTypeFlyout(popup.Menu);
                    // Id -1 marks the settings entry, which opens InvoiceTypeActivity. Any other
                    // id is passed on as invoiceTypeId, so type ids added by AddInvoiceTypeFlyout
                    // must not be -1.
                    popup.Menu.Add(0, -1, 0, Resource.String.settings).SetIcon(Resource.Drawable.baseline_settings_24);
                    popup.MenuItemClick += (se, ev) =>
                    {
                        StartActivity(ev.Item.ItemId == -1 ? new Intent(Activity, typeof(InvoiceTypeActivity)) : new Intent(Activity, typeof(InvoiceActivity)).PutExtra("invoiceTypeId", ev.Item.ItemId));
                    };
                    popup.Show();

                }
                else StartActivity(new Intent(Activity, typeof(InvoiceActivity)));
            };

            return view;
        }

        private void CheckForNoItems()
        {
            // The message tells apart an empty result under an active filter from having no
            // invoices at all.
            noItemsBody.Text = Tools.GetString(ListManager.FilterActive ? Resource.String.noinvoicesfoundfilter : Resource.String.noinvoicesyet);
            noItemsWrapper.Visibility = Tools.SetVisible(mainList.Count == 0);
        }

        private void Element_LongClicked(View view, int position)
        {
            // NoPosition means the holder is no longer bound to an adapter position, so such
            // clicks are ignored.
            if (position == RecyclerView.NoPosition) return;
            // Long presses on group headers do nothing.
            if (!(mainList[position] is Invoice invoice)) return;

            IMenu menu = Tools.ShowContextMenu(view, Resource.Menu.contextdoubletopfouritems, (se, ev) =>
            {
                if (ev.Item.ItemId == Resource.Id.duplicateItem)
                    DatabaseHelper.AddUpdateInvoice(invoice.CreateDuplicate());
                else if (ev.Item.ItemId == Resource.Id.deleteItem)
                    DatabaseHelper.TryDeleteInvoice(invoice);
                else if (ev.Item.GroupId == 0)
                {
                    if (ev.Item.ItemId == 1) PdfGenerator.ViewPdf(invoice);
                    else if (ev.Item.ItemId == 2) PdfGenerator.ExportPdf(invoice, createFileLauncher);
                    else if (ev.Item.ItemId == 3) PdfGenerator.SharePdf(invoice);
                }
                else if (ev.Item.GroupId == 1) invoice.MarkAs((InvoiceState)ev.Item.ItemId);
                else if (ev.Item.GroupId == 2) invoice.SetInvoiceType(DatabaseHelper.AllInvoiceTypes.First(x => x.InvoiceTypeId == ev.Item.ItemId));
            });
            // The submenus are filled after the menu is shown, through FindItem on the IMenu it
            // returns.
            Helper.AddPdfFlyout(menu.FindItem(Resource.Id.PdfmenuItem).SubMenu);
            Helper.AddMarkAsFlyout(menu.FindItem(Resource.Id.invoicestatus_button).SubMenu, invoice);
            Helper.AddInvoiceTypeFlyout(menu.FindItem(Resource.Id.invoicetype_button).SubMenu, invoice);
        }

        private void Element_Clicked(View view, int position)
        {
            if (position == RecyclerView.NoPosition) return;

            ListEntry clickedItem = mainList[position];

            if (clickedItem is Invoice invoice)
                StartActivity(new Intent(Activity, typeof(InvoiceActivity)).PutExtra("invoiceId", invoice.InvoiceId));
            else if (clickedItem is GroupingItem item)
                ListManager.ToggleGrouping(item);
        }

        public override void OnDestroyView()
        {
            mainList.CollectionChanged -= List_CollectionChanged;
            // Detaching the adapter and the handler keeps the shared ListManager.List from holding
            // on to this destroyed view.
            recyclerView.SetAdapter(null);
            base.OnDestroyView();
        }

        private void List_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            CheckForNoItems();
            Tools.HandleCollectionChange(e, recyclerView);
            // An entry added at index 0 scrolls the list to the top so that the new first entry is
            // visible.
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex == 0) recyclerView.SmoothScrollToPosition(0);
        }
    }
}
