/*
 * Edits one discount or fee adjustment of the invoice open in InvoiceActivity, in a Material alert
 * dialog. The caller sets Adjustment before the dialog is shown. The name and value fields write
 * into that object as the user types, and each edit raises a "TotalLines" change on the invoice.
 * Done only closes the dialog, and the negative button deletes the adjustment through
 * DatabaseHelper.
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

namespace SubTotal
{
    internal sealed class AdjustmentDialog : DialogFragment
    {
        public InvoiceAdjustment Adjustment { get; set; }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Adjustment is held only in memory, so a dialog recreated from saved state would have
            // none; it is dismissed instead of being rebuilt, and OnCreateDialog gives it a plain
            // dialog meanwhile.
            if (savedInstanceState != null) DismissAllowingStateLoss();
        }

        public override Dialog OnCreateDialog(Bundle savedInstanceState)
        {
            // With no adjustment, as in the recreated case dismissed in OnCreate, the base dialog
            // is returned so nothing below reads a null Adjustment.
            if (Adjustment == null) return base.OnCreateDialog(savedInstanceState);
            View view = LayoutInflater.From(Activity).Inflate(Resource.Layout.layout_adjustment_edit, null);
            Invoice invoice = (Activity as InvoiceActivity).GetInvoice();
            TextInputEditText description = view.FindViewById<TextInputEditText>(Resource.Id.invoicename);
            description.Text = Adjustment.Name;
            description.TextChanged += (s, e) =>
            {
                Adjustment.Name = description.Text;
                invoice.RaisePropertyChanged("TotalLines");
            };
            if (string.IsNullOrEmpty(Adjustment.Name)) Tools.FocusTextView(description);
            TextInputEditText percentage_input = view.FindViewById<TextInputEditText>(Resource.Id.editTextPercentage);
            percentage_input.Text = Adjustment.ValueString;
            percentage_input.TextChanged += (s, e) =>
            {
                // Unparsable text keeps the last valid Value and only shows an error on the field,
                // so the totals never see a bad number.
                if (Tools.TryParse(e.Text.ToString(), false, out decimal value))
                {
                    Adjustment.Value = value;
                    // Totals are invalidated before the notification, so handlers reacting to
                    // TotalLines work from the new value.
                    invoice.InvalidateTotals();
                    invoice.RaisePropertyChanged("TotalLines");
                }
                else percentage_input.Error = Tools.GetString(Resource.String.errorInvalidNumber);
            };
            // A DISCOUNT type gets the discount title, and any other type gets the fee title.
            return new MaterialAlertDialogBuilder(Activity)
                .SetTitle(Tools.GetString(Adjustment.Type == AdjustmentType.DISCOUNT ? Resource.String.discount : Resource.String.fee))
                .SetView(view).SetNegativeButton(Resource.String.deleteItem, (se, ev) => DatabaseHelper.DeleteAdjustment(Adjustment, invoice))
                .SetPositiveButton(Resource.String.dialogDone)
                .Create();
        }
    }
}
