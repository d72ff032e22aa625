/*
 * Lets the user pick or type the buyer of the invoice open in InvoiceActivity. Choosing an
 * autocomplete suggestion copies that client's address into the address field. Nothing is stored
 * while typing: only Done passes both texts to the activity's SetClient, and Cancel discards them.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using Google.Android.Material.Dialog;
using Google.Android.Material.TextField;
using Google.Android.Material.TextView;
using MeltaRo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SubTotal
{
    internal sealed class ClientDialog : DialogFragment
    {
        /// <summary>
        /// Loaded once, when the fragment is constructed; the same list feeds the suggestions and
        /// the address lookup.
        /// </summary>
        private List<Client> clients = Helper.GetClients();

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            View view = LayoutInflater.From(Activity).Inflate(Resource.Layout.invoice_client_edit, null);
            InvoiceActivity activity = Activity as InvoiceActivity;
            Invoice invoice = activity.GetInvoice();
            TextInputEditText clientAddress = view.FindViewById<TextInputEditText>(Resource.Id.clientaddress);
            clientAddress.Text = invoice.BuyerAddress;
            MaterialAutoCompleteTextView clientName = view.FindViewById<MaterialAutoCompleteTextView>(Resource.Id.clientname);
            clientName.SetSimpleItems(clients.Select(x => x.Name).ToArray());
            clientName.Text = invoice.BuyerName;
            clientName.ItemClick += (s, e) =>
            {
                string txt = (e.View as MaterialTextView).Text;
                // This takes the first client whose name matches the tapped text exactly, so with
                // duplicate names the earliest client's address is used.
                clientAddress.Text = clients.First(x => x.Name == txt).Address;
            };

            if (string.IsNullOrEmpty(invoice.BuyerName)) Tools.FocusTextView(clientName);
            return new MaterialAlertDialogBuilder(Activity)
                .SetTitle(Resource.String.client_details)
                .SetView(view).SetNegativeButton(Resource.String.cancel)
                .SetPositiveButton(Resource.String.dialogDone, (sw, ev) => activity.SetClient(clientName.Text, clientAddress.Text))
                .Create();
        }

        public override void OnResume()
        {
            base.OnResume();
            Tools.RegisterDialogPaddingListener(Dialog);
        }
    }
}
