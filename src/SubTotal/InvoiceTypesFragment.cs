/*
 * Lists all invoice types in a RecyclerView backed by the shared DatabaseHelper.AllInvoiceTypes
 * collection. A tap opens InvoiceTypeActivity with that type's id, and the floating button opens
 * it with no id. A long press offers duplicate or delete through DatabaseHelper.
 * List_CollectionChanged relays collection changes to the RecyclerView; it is subscribed in
 * OnCreateView and removed in OnDestroyView, where the adapter is also detached.
 */
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using Google.Android.Material.FloatingActionButton;
using MeltaRo;
using System.Collections.Specialized;

namespace SubTotal
{
    internal sealed class InvoiceTypesFragment : Fragment
    {
        private RecyclerView recyclerView;

        private SortedObservableCollection<InvoiceType> invoiceTypeList = DatabaseHelper.AllInvoiceTypes;

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.layout_settings, container, false);

            invoiceTypeList.CollectionChanged += List_CollectionChanged;
            recyclerView = view.FindViewById<RecyclerView>(Resource.Id.recyclerview);
            recyclerView.HasFixedSize = true;

            InvoiceTypeAdapter adapter = new InvoiceTypeAdapter(invoiceTypeList, Element_Clicked, Element_LongClicked);
            recyclerView.SetAdapter(adapter);

            // Touch gestures on rows go to SimpleItemTouchHelperCallback, which works on the same
            // adapter.
            new ItemTouchHelper(new SimpleItemTouchHelperCallback(adapter)).AttachToRecyclerView(recyclerView);

            ExtendedFloatingActionButton fab = view.FindViewById<ExtendedFloatingActionButton>(Resource.Id.addFloatingActionButton);
            fab.Click += (s, e) => StartActivity(new Intent(Activity, typeof(InvoiceTypeActivity)));

            return view;
        }

        private void Element_Clicked(View view, int position) => StartActivity(new Intent(Activity, typeof(InvoiceTypeActivity)).PutExtra("typeId", invoiceTypeList[position].InvoiceTypeId));

        private void Element_LongClicked(View view, int position)
        {
            // The type is read when the long press happens, so the menu acts on that type even if
            // the list shifts before the user chooses.
            InvoiceType invoiceType = invoiceTypeList[position];
            Tools.ShowContextMenu(view, Resource.Menu.contextdoubletop, (se, ev) =>
            {
                if (ev.Item.ItemId == Resource.Id.duplicateItem)
                    DatabaseHelper.DuplicateInvoiceType(invoiceType);
                else if (ev.Item.ItemId == Resource.Id.deleteItem)
                    DatabaseHelper.TryDeleteInvoiceType(invoiceType);
            });
        }

        private void List_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e) => Tools.HandleCollectionChange(e, recyclerView);

        public override void OnDestroyView()
        {
            // Unsubscribing here keeps the long-lived shared collection from calling into a
            // destroyed view.
            invoiceTypeList.CollectionChanged -= List_CollectionChanged;
            recyclerView.SetAdapter(null);
            base.OnDestroyView();
        }
    }
}
