/*
 * Edits one line of the invoice open in InvoiceActivity, found by its index in invoice.Items,
 * which is passed through the arguments bundle. Each input field parses its text and writes it
 * into the item, then OnItemChanged refreshes the read-only total and notifies listeners. The
 * field labels come from the invoice's InvoiceType, which can also remove the unit field. Each
 * edit of the description resets a Delayer, and when the Delayer fires, Timer_Elapsed refills the
 * dropdown with matching earlier items. Picking a suggestion copies its quantity, price, unit and
 * tax into the other fields.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using Google.Android.Material.Dialog;
using Google.Android.Material.TextField;
using MeltaRo;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SubTotal
{
    internal sealed class InvoiceItemDialog : DialogFragment
    {
        /// <summary>
        /// Bundle key for the item's position; the item itself is looked up again from the invoice
        /// when the dialog is built.
        /// </summary>
        private const string ITEM_POSITION = "ITEM_POSITION";

        private InvoiceItem invoiceItem;
        private TextInputEditText totalPrice;
        private MaterialAutoCompleteTextView description;

        private Delayer delayer;
        private List<InvoiceItem> suggestions;

        public static InvoiceItemDialog NewInstance(InvoiceItem item)
        {
            Bundle arguments = new Bundle(1);
            // The position is stored instead of the item. The item must belong to
            // item.Invoice.Items, and that list must keep its order until OnCreateDialog resolves
            // the index.
            arguments.PutInt(ITEM_POSITION, item.Invoice.Items.IndexOf(item));
            return new InvoiceItemDialog() { Arguments = arguments };
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            if (savedInstanceState != null) DismissAllowingStateLoss();
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            View view = LayoutInflater.From(Activity).Inflate(Resource.Layout.invoice_line_edit, null);
            Invoice invoice = (Activity as InvoiceActivity).GetInvoice();
            invoiceItem = invoice.Items[Arguments.GetInt(ITEM_POSITION)];
            totalPrice = view.FindViewById<TextInputEditText>(Resource.Id.linetotal);
            // The TextInputLayout is two parents up because the edit text sits inside the layout's
            // inner frame; every field below uses the same cast.
            TextInputLayout totalWrapper = (TextInputLayout)totalPrice.Parent.Parent;
            totalWrapper.Hint = invoice.InvoiceType.LineTotal;
            totalPrice.Text = invoiceItem.TotalString;


            TextInputEditText amountInput = view.FindViewById<TextInputEditText>(Resource.Id.editTextAmount);
            TextInputLayout amountWrapper = (TextInputLayout)amountInput.Parent.Parent;
            amountWrapper.Hint = invoice.InvoiceType.Quantity;
            amountInput.Text = invoiceItem.QuantityString;
            amountInput.TextChanged += (s, e) =>
            {
                if (Tools.TryParse(e.Text.ToString(), false, out decimal value))
                {
                    invoiceItem.Quantity = value;
                    OnItemChanged();
                }
                else amountInput.Error = Tools.GetString(Resource.String.errorInvalidNumber);
            };


            TextInputEditText unitInput = view.FindViewById<TextInputEditText>(Resource.Id.editTextUnit);
            TextInputLayout unitWrapper = (TextInputLayout)unitInput.Parent.Parent;
            // When ShowUnit is 1, the unit field is removed from the grid. Otherwise the total
            // field's column spec starts at column 0, spans 2 columns with weight 1, and the unit
            // field is wired up.
            if (invoice.InvoiceType.ShowUnit == 1)
            {
                GridLayout layout = view.FindViewById<GridLayout>(Resource.Id.GridLayout);
                layout.RemoveView(unitWrapper);
            }
            else
            {
                ((GridLayout.LayoutParams)totalWrapper.LayoutParameters).ColumnSpec = GridLayout.InvokeSpec(0, 2, 1f);
                unitWrapper.Hint = invoice.InvoiceType.Unit;
                unitInput.Text = invoiceItem.Unit;
                unitInput.TextChanged += (s, e) =>
                {
                    invoiceItem.Unit = unitInput.Text;
                    OnItemChanged();
                };
            }

            TextInputEditText unitPriceInput = view.FindViewById<TextInputEditText>(Resource.Id.editTextUnitPrice);
            TextInputLayout unitPriceWrapper = (TextInputLayout)unitPriceInput.Parent.Parent;
            unitPriceWrapper.Hint = invoice.InvoiceType.UnitPrice;
            unitPriceInput.Text = invoiceItem.UnitPriceString;
            unitPriceInput.TextChanged += (s, e) =>
            {
                // The unit price is parsed with the flag true, while quantity and tax pass false.
                if (Tools.TryParse(e.Text.ToString(), true, out decimal value))
                {
                    invoiceItem.UnitPrice = value;
                    OnItemChanged();
                }
                else unitPriceInput.Error = Tools.GetString(Resource.String.errorInvalidNumber);
            };


            TextInputEditText taxInput = view.FindViewById<TextInputEditText>(Resource.Id.editTextTax);
            TextInputLayout taxWrapper = (TextInputLayout)taxInput.Parent.Parent;
            taxWrapper.Hint = invoice.InvoiceType.Tax + " %";
            taxInput.Text = invoiceItem.TaxPercentString;
            taxInput.TextChanged += (s, e) =>
            {
                if (Tools.TryParse(e.Text.ToString(), false, out decimal value))
                {
                    invoiceItem.TaxPercent = value;
                    OnItemChanged();
                }
                else taxInput.Error = Tools.GetString(Resource.String.errorInvalidNumber);
            };


            // Builds the description cache in the background, then runs Timer_Elapsed so the
            // dropdown matches the current text. The task is passed to Forget instead of being
            // awaited.
            Tools.Forget(ListManager.BuildDescriptionCache().ContinueWith(t => Timer_Elapsed()));
            description = view.FindViewById<MaterialAutoCompleteTextView>(Resource.Id.invoiceline);
            TextInputLayout descriptionWrapper = (TextInputLayout)description.Parent.Parent;
            descriptionWrapper.Hint = invoice.InvoiceType.Description;
            description.Text = invoiceItem.Name;
            description.TextChanged += (s, e) =>
            {
                invoiceItem.Name = description.Text;
                OnItemChanged();
                // Each edit resets the Delayer, so Timer_Elapsed runs only once the wait has
                // passed after the latest edit.
                delayer.ResetAndTick();
            };
            if (string.IsNullOrEmpty(invoiceItem.Name)) Tools.FocusTextView(description);

            // Starts empty and is refilled by Timer_Elapsed. ItemClick uses e.Position to index
            // suggestions, so the adapter entries must stay in the same order as that list.
            description.Adapter = new NoFilterArrayAdapter(Activity, new List<string>() { });
            description.ItemClick += (s, e) =>
            {
                InvoiceItem suggestion = suggestions[e.Position];
                amountInput.Text = suggestion.QuantityString;
                unitPriceInput.Text = suggestion.UnitPriceString;
                // Setting these texts fires each attached TextChanged handler, so the suggestion's
                // values are parsed and stored in the item just as if the user had typed them.
                unitInput.Text = suggestion.Unit;
                taxInput.Text = suggestion.TaxPercentString;
            };

            delayer = new Delayer(250, Timer_Elapsed);

            return new MaterialAlertDialogBuilder(Activity)
                .SetTitle(Tools.GetString(Resource.String.invoiceline) + " " + (invoiceItem.OrderIndex + 1))
                .SetView(view).SetNegativeButton(Resource.String.deleteItem, (se, ev) => DatabaseHelper.DeleteLineItem(invoiceItem))
                .SetPositiveButton(Resource.String.dialogDone)
                .Create();
        }

        private void Timer_Elapsed()
        {
            // Posted to the UI thread because this runs from the cache task's continuation, which
            // by default runs off the UI thread, and it touches views.
            Tools.RunOnUiThread(() =>
            {
                suggestions = ListManager.GetDescriptionSuggestions(description.Text);
                ((TextInputLayout)description.Parent.Parent).EndIconMode = suggestions.Count > 0 ? TextInputLayout.EndIconDropdownMenu : TextInputLayout.EndIconClearText;
                ((NoFilterArrayAdapter)description.Adapter).Clear();
                ((NoFilterArrayAdapter)description.Adapter).AddAll(suggestions.Select(x => x.Name_SingleLine).ToList());
            });
        }

        private void OnItemChanged()
        {
            // The total field has no handler of its own, so it is refreshed here after every
            // change that affects the line.
            totalPrice.Text = invoiceItem.TotalString;
            invoiceItem.NotifyChanged("");
        }
    }
}
