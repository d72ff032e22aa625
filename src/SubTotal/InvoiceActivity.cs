/*
 * Edits a single invoice. OnCreate picks the invoice in this order: by id from the loaded invoice
 * list, then from an intent payload, otherwise a new blank one. It then binds text fields, date
 * and currency pickers and two RecyclerViews to that invoice. Edits travel both ways: view
 * handlers write into the invoice and set changesMade, while the invoice's PropertyChanged and
 * Items.CollectionChanged events push values back into the views and reload the totals. Persisting
 * happens only in TrySaveInvoice, which runs on back navigation and before each PDF action.
 */
using Android.Content.PM;
using Android.Views;
using Android.Widget;
using AndroidX.Activity.Result;
using AndroidX.Activity.Result.Contract;
using AndroidX.RecyclerView.Widget;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.View;
using AndroidX.Lifecycle;
using Google.Android.Material.AppBar;
using Google.Android.Material.DatePicker;
using Google.Android.Material.Dialog;
using Google.Android.Material.FloatingActionButton;
using Google.Android.Material.TextField;
using MeltaRo;
using System;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Linq;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using PopupMenu = AndroidX.AppCompat.Widget.PopupMenu;

namespace SubTotal
{
    /// <summary>
    /// Listing keyboard, orientation and screen-size changes keeps the activity alive on rotation,
    /// so the unsaved invoice in the fields is not lost. Exported together with the intent filter
    /// lets other apps start this screen by its action name.
    /// </summary>
    [Android.App.Activity(ConfigurationChanges = ConfigChanges.Keyboard | ConfigChanges.Orientation | ConfigChanges.ScreenSize, Exported = true)]
    [Android.App.IntentFilter(new string[] { "zenvafen.subtotal.invoice" }, Categories = new string[] { "android.intent.category.DEFAULT" })]
    sealed class InvoiceActivity : AppCompatActivity, View.IOnClickListener, IHandleOnBackPressed
    {
        // Becomes null only after a successful delete, which is how TrySaveInvoice and OnDestroy
        // know to skip their work.
        private Invoice invoice;
        // changesMade is set by every edit handler. saveInvoice marks an explicit request to store
        // an invoice that is not yet in the database. TrySaveInvoice clears both after writing.
        private bool changesMade, saveInvoice;
        // Must be registered during OnCreate, because AndroidX rejects registration after the
        // activity has started; ExportPdf uses it to open the save-file screen.
        private ActivityResultLauncher createFileLauncher;
        private TextInputLayout invoiceNoLayout, invoiceDateLayout, dueDateLayout, paymentTermsLayout, clientLayout;
        private MaterialAutoCompleteTextView currencyPicker, invoiceDatePicker, dueDatePicker, clientPicker;
        private TextInputEditText invoiceNo, paymentTerms, details;
        private MaterialToolbar toolbar;
        private RecyclerView lineItemList, totalLinesList;
        private LineItemAdapter lineItemAdapter;
        private TotalLinesAdapter totalLinesAdapter;

        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.invoice_content);

            toolbar = FindViewById<MaterialToolbar>(Resource.Id.toolbar);
            toolbar.NavigationClick += (s, e) => OnBackPressedDispatcher.OnBackPressed();
            toolbar.MenuItemClick += Toolbar_MenuItemClick;

            ViewCompat.SetOnApplyWindowInsetsListener(FindViewById(Resource.Id.invoice_root), new KeyboardPaddingListener(toolbar));

            createFileLauncher = RegisterForActivityResult(new ActivityResultContracts.StartActivityForResult(), new ActivityResultCallback(PdfGenerator.HandleSaveActivityResult));
            // -1 means no id extra, so the intent payload branch is tried next.
            int invoiceId = Intent.GetIntExtra("invoiceId", -1);
            if (invoiceId != -1)
            {
                // Find returns null for an id missing from the list, which falls through to
                // creating a new invoice below.
                invoice = DatabaseHelper.AllInvoices.Find(x => x.InvoiceId == invoiceId);
            }
            else if (Intent.HasExtra("invoice") && Intent.HasExtra("protocolVersion"))
            {
                string version = Intent.GetStringExtra("version");
                string data = Intent.GetStringExtra("invoice");
                // protocolVersion defaults to 0 when absent; the result may be null, which also
                // leads to a new invoice.
                invoice = Helper.GetInvoiceFromWorkingHours(Intent.GetIntExtra("protocolVersion", 0), version, data);
            }
            if (invoice == null)
            {
                invoice = Invoice.CreateNew(null, Intent.GetIntExtra("invoiceTypeId", -1));
            }
            // Both subscriptions are removed again in OnDestroy and in the delete callback.
            invoice.PropertyChanged += Invoice_PropertyChanged;
            invoice.Items.CollectionChanged += Items_CollectionChanged;

            // An invoice that is not yet stored shows a placeholder title; CheckHeader replaces it
            // with the number once the invoice is saved.
            toolbar.Title = invoice.ExistsInDatabase ? invoice.InvoiceNoString : Tools.GetString(Resource.String.unknown_invoice);
            toolbar.Subtitle = invoice.InvoiceType.Heading + " - " + invoice.StatusText;

            invoiceNoLayout = FindViewById<TextInputLayout>(Resource.Id.invoice_boxNo);
            paymentTermsLayout = FindViewById<TextInputLayout>(Resource.Id.payment_terms_box);
            clientLayout = FindViewById<TextInputLayout>(Resource.Id.client_box);
            clientLayout.EndIconVisible = false;
            invoiceDateLayout = FindViewById<TextInputLayout>(Resource.Id.invoice_box_date);
            invoiceDateLayout.EndIconVisible = false;
            invoiceDatePicker = FindViewById<MaterialAutoCompleteTextView>(Resource.Id.invoice_date);
            dueDateLayout = FindViewById<TextInputLayout>(Resource.Id.invoice_box_due_date);
            dueDateLayout.EndIconVisible = false;
            dueDatePicker = FindViewById<MaterialAutoCompleteTextView>(Resource.Id.invoice_due_date);

            // Runs after every layout field above is assigned, because it sets their hints from
            // the invoice type.
            CheckMenuItems();
            invoiceDatePicker.Text = invoice.InvoiceDateString;
            invoiceDatePicker.Click += InvoiceDatePicker_Click;
            // DueDate is optional; a null date leaves the field empty.
            dueDatePicker.Text = invoice.DueDate?.ToShortDateStringFixed();
            dueDatePicker.Click += DueDatePicker_Click;
            paymentTerms = FindViewById<TextInputEditText>(Resource.Id.payment_terms);
            paymentTerms.Text = invoice.PaymentTerms;
            // The handler is attached after the initial Text is set, so filling the field does not
            // count as a change.
            paymentTerms.TextChanged += (s, e) =>
            {
                changesMade = true;
                invoice.PaymentTerms = paymentTerms.Text;
            };
            // The end icon calls OnClick, which explains the custom text.
            paymentTermsLayout.SetEndIconOnClickListener(this);
            details = FindViewById<TextInputEditText>(Resource.Id.details);
            details.Text = invoice.Salutation;
            details.TextChanged += (s, e) =>
            {
                changesMade = true;
                invoice.Salutation = details.Text;
            };
            FindViewById<TextInputLayout>(Resource.Id.detailsLayout).SetEndIconOnClickListener(this);
            invoiceNo = FindViewById<TextInputEditText>(Resource.Id.invoice_no);
            invoiceNo.Text = invoice.InvoiceNo;
            invoiceNo.TextChanged += (s, e) =>
            {
                changesMade = true;
                invoice.InvoiceNo = invoiceNo.Text;
                CheckHeader();
            };

            currencyPicker = FindViewById<MaterialAutoCompleteTextView>(Resource.Id.currency_picker);
            currencyPicker.Adapter = new CurrenciesAdapter(this);
            currencyPicker.Text = Currency.All.Find(x => x.Name == invoice.Currency).Name;
            currencyPicker.ItemClick += (s, e) =>
            {
                changesMade = true;
                // The clicked position indexes straight into Currency.All, so the adapter's row
                // order must match that list.
                invoice.SetCurrency(Currency.All[e.Position].Name);
            };

            clientPicker = FindViewById<MaterialAutoCompleteTextView>(Resource.Id.client_picker);
            clientPicker.Text = invoice.BuyerName;
            clientPicker.Click += (s, e) => Tools.ShowAllowStateLoss(new ClientDialog(), SupportFragmentManager, "client");

            FindViewById<ExtendedFloatingActionButton>(Resource.Id.buttonPdf).Click += Pdf_Click;
            FindViewById<ExtendedFloatingActionButton>(Resource.Id.buttonYellow).Click += MarkAs_Click;

            lineItemList = FindViewById<RecyclerView>(Resource.Id.invoice_items);
            lineItemList.SetAdapter(lineItemAdapter = new LineItemAdapter(invoice.Items, LineItem_Clicked));
            new ItemTouchHelper(new SimpleItemTouchHelperCallback(lineItemAdapter)).AttachToRecyclerView(lineItemList);

            totalLinesList = FindViewById<RecyclerView>(Resource.Id.total_items);
            totalLinesList.SetAdapter(totalLinesAdapter = new TotalLinesAdapter(invoice, Adjustment_Clicked));
            FindViewById<Button>(Resource.Id.addItem).Click += (s, e) =>
            {
                // With MAX_ROWS rows already present, a toast appears and no row is added.
                if (invoice.Items.Count >= Invoice.MAX_ROWS)
                {
                    Tools.ShowToast(string.Format(Tools.GetString(Resource.String.maximum_lines), Invoice.MAX_ROWS), ToastLength.Short);
                    return;
                }
                // The row is added to the invoice before the dialog opens, so CollectionChanged
                // fires and the list shows the new row at once.
                Tools.ShowAllowStateLoss(InvoiceItemDialog.NewInstance(invoice.AddLineItem()), SupportFragmentManager, "item");
            };
            FindViewById<Button>(Resource.Id.addAdjustment).Click += (s, e) =>
            {
                PopupMenu popup = new PopupMenu(this, s as Button);
                popup.Menu.Add(0, AdjustmentType.TAX, 0, Resource.String.surcharge);
                popup.Menu.Add(0, AdjustmentType.DISCOUNT, 0, Resource.String.discount);
                // The menu item id carries the adjustment type (TAX or DISCOUNT). The adjustment
                // is created with an empty name and a zero amount, and the dialog then fills it
                // in.
                popup.MenuItemClick += (se, ev) => Tools.ShowAllowStateLoss(new AdjustmentDialog() { Adjustment = invoice.AddAdjustment("", decimal.Zero, ev.Item.ItemId) }, SupportFragmentManager, "adjustment");
                popup.Show();
            };

            // Routes every back press, including the toolbar navigation click, to
            // HandleOnBackPressed.
            OnBackPressedDispatcher.AddCallback(this, new MyOnBackPressedCallback(this));
        }

        private void MarkAs_Click(object sender, EventArgs e)
        {
            PopupMenu popup = new PopupMenu(this, sender as ExtendedFloatingActionButton);
            Tools.SetOptionalIconsVisible(popup.Menu);
            Helper.AddMarkAsFlyout(popup.Menu, invoice);
            // Menu item ids are cast directly to InvoiceState, so AddMarkAsFlyout must use state
            // values as ids.
            popup.MenuItemClick += (se, ev) => invoice.MarkAs((InvoiceState)ev.Item.ItemId);
            popup.Show();
        }

        protected override void OnDestroy()
        {
            // After a delete the invoice is null and its handlers have already been removed.
            if (invoice != null)
            {
                invoice.Items.CollectionChanged -= Items_CollectionChanged;
                invoice.PropertyChanged -= Invoice_PropertyChanged;
            }
            // Detaching the adapters drops the lists' references to them when the screen goes
            // away.
            lineItemList.SetAdapter(null);
            totalLinesList.SetAdapter(null);
            base.OnDestroy();
        }

        private void TrySaveInvoice()
        {
            // Traced cases: a new invoice with saveInvoice false is never stored. A new invoice
            // with saveInvoice true is stored even when unchanged. A stored invoice is written
            // only when changesMade is true, whether or not a save was requested.
            if (invoice == null || (!saveInvoice && !invoice.ExistsInDatabase) || (!changesMade && (invoice.ExistsInDatabase || !saveInvoice)))
            {
                return;
            }
            DatabaseHelper.SaveInvoice(invoice);
            changesMade = saveInvoice = false;
            // After the first save ExistsInDatabase is true, so the title switches from the
            // placeholder to the invoice number.
            CheckHeader();
        }

        private void LineItem_Clicked(View view, int position)
        {
            // The position given by LineItemAdapter indexes invoice.Items directly.
            Tools.ShowAllowStateLoss(InvoiceItemDialog.NewInstance(invoice.Items[position]), SupportFragmentManager, "item");
        }

        private void Adjustment_Clicked(View view, int position)
        {
            // The position indexes invoice.TotalLines, the collection that TotalLinesAdapter is
            // built from.
            Tools.ShowAllowStateLoss(new AdjustmentDialog() { Adjustment = invoice.TotalLines[position].Adjustment }, SupportFragmentManager, "adjustment");
        }

        private void Pdf_Click(object sender, EventArgs e)
        {
            PopupMenu popup = new PopupMenu(this, sender as ExtendedFloatingActionButton);
            Tools.SetOptionalIconsVisible(popup.Menu);
            Helper.AddPdfFlyout(popup.Menu);
            popup.MenuItemClick += (se, ev) =>
            {
                // Forces a save first, so even a brand-new unchanged invoice is stored before the
                // PDF is made from it.
                saveInvoice = true;
                TrySaveInvoice();
                // Ids 1 to 3 are view, export and share. Any other id only saves.
                if (ev.Item.ItemId == 1)
                {
                    PdfGenerator.ViewPdf(invoice);
                }
                else if (ev.Item.ItemId == 2)
                {
                    PdfGenerator.ExportPdf(invoice, createFileLauncher);
                }
                else if (ev.Item.ItemId == 3)
                {
                    PdfGenerator.SharePdf(invoice);
                }
            };
            popup.Show();
        }

        // changesMade is set even when the name and address are unchanged.
        public void SetClient(string clientName, string clientAddress)
        {
            changesMade = true;
            Client client = Helper.GetClients().Find(x => x.Name == clientName);
            // Only a name found in the stored client list can change the due date and currency
            // through invoice.SetClient, so those two fields are refreshed only when that call
            // returns true.
            if (client != null && invoice.SetClient(client))
            {
                dueDatePicker.Text = invoice.DueDate?.ToShortDateStringFixed();
                currencyPicker.Text = Currency.All.Find(x => x.Name == invoice.Currency).Name;
            }
            // The typed name and address are written in every case, so a buyer who is not in the
            // client list is still recorded.
            invoice.BuyerName = clientName;
            invoice.BuyerAddress = clientAddress;
            clientPicker.Text = invoice.BuyerName;
        }

        public Invoice GetInvoice() => invoice;

        private void DueDatePicker_Click(object sender, EventArgs e)
        {
            // A null due date gives a null selection, so the picker opens with no day chosen.
            long? selection = invoice.DueDate?.ToAndroidMillis();
            MaterialDatePicker picker = MaterialDatePicker.Builder.DatePicker().SetTitleText(Resource.String.due_date_hint).SetSelection(selection.HasValue ? (Java.Lang.Object)selection.Value : null).Build();
            picker.AddOnPositiveButtonClickListener(new DatePickerResultListener((start, end) =>
            {
                changesMade = true;
                invoice.DueDate = start.Date;
                // An empty property name fires Invoice_PropertyChanged, which refreshes the other
                // views and reloads the totals.
                invoice.RaisePropertyChanged(string.Empty);
                dueDatePicker.Text = invoice.DueDate?.ToShortDateStringFixed();
            }));
            picker.Show(SupportFragmentManager, picker.ToString());
            // Posting to the main looper delays this until after the picker's Show call has been
            // queued. picker.View can still be null, so the button lookup is null-checked.
            new Android.OS.Handler(Android.OS.Looper.MainLooper).Post(() =>
            {
                // The cancel button is turned into a clear-date action only when a due date exists
                // to clear.
                if (invoice.DueDate.HasValue)
                {
                    Button dialogCancelButton = picker.View?.FindViewById<Button>(Resource.Id.cancel_button);
                    if (dialogCancelButton != null)
                    {
                        dialogCancelButton.Visibility = ViewStates.Visible;
                        dialogCancelButton.Click += (s, ev) =>
                        {
                            picker.Dismiss();
                            changesMade = true;
                            invoice.DueDate = null;
                            invoice.RaisePropertyChanged(string.Empty);
                            dueDatePicker.Text = null;
                        };
                    }
                }
            });
        }

        private void InvoiceDatePicker_Click(object sender, EventArgs e)
        {
            // InvoiceDate is not nullable, so the picker always opens on the current invoice date.
            MaterialDatePicker picker = MaterialDatePicker.Builder.DatePicker().SetTitleText(Resource.String.invoice_date_hint).SetSelection(Tools.ToAndroidMillis(invoice.InvoiceDate)).Build();
            picker.AddOnPositiveButtonClickListener(new DatePickerResultListener((start, end) =>
            {
                changesMade = true;
                invoice.InvoiceDate = start.Date;
                invoiceDatePicker.Text = invoice.InvoiceDateString;
            }));
            picker.Show(SupportFragmentManager, picker.ToString());
        }

        public void HandleOnBackPressed(MyOnBackPressedCallback sender)
        {
            // The screen always closes after the save attempt, whether or not anything was
            // written.
            TrySaveInvoice();
            Finish();
        }

        private void Toolbar_MenuItemClick(object sender, Toolbar.MenuItemClickEventArgs e)
        {
            if (e.Item.ItemId == Resource.Id.action_save)
            {
                saveInvoice = true;
                // Saving goes through the back path, so HandleOnBackPressed performs the write and
                // then closes.
                OnBackPressedDispatcher.OnBackPressed();
            }
            else if (e.Item.ItemId == Resource.Id.action_delete)
            {
                if (invoice != null)
                {
                    // Runs only once the delete has happened. Unsubscribing and nulling invoice
                    // keeps TrySaveInvoice from saving the deleted invoice and OnDestroy from
                    // unsubscribing twice.
                    DatabaseHelper.TryDeleteInvoice(invoice, () =>
                    {
                        invoice.Items.CollectionChanged -= Items_CollectionChanged;
                        invoice.PropertyChanged -= Invoice_PropertyChanged;
                        invoice = null;
                        OnBackPressedDispatcher.OnBackPressed();
                    });
                }
            }
            else if (e.Item.ItemId == Resource.Id.action_type)
            {
                // Anchors the popup to the toolbar's action view.
                View view = FindViewById(Resource.Id.action_type);
                PopupMenu popup = new PopupMenu(this, view);
                Tools.SetOptionalIconsVisible(popup.Menu);
                Helper.AddInvoiceTypeFlyout(popup.Menu, invoice);
                // Makes menu group 0 a single-choice group, so only one type shows as checked.
                popup.Menu.SetGroupCheckable(0, true, true);
                // The menu item id is the InvoiceTypeId of the chosen type.
                popup.MenuItemClick += (se, ev) => invoice.SetInvoiceType(DatabaseHelper.AllInvoiceTypes.First(x => x.InvoiceTypeId == ev.Item.ItemId));
                popup.Show();
            }
        }

        private void CheckHeader()
        {
            if (invoice.ExistsInDatabase)
            {
                // Unsaved invoices keep the placeholder title.
                toolbar.Title = invoice.InvoiceNoString;
            }
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            changesMade = true;
            e.HandleCollectionChange(lineItemList);
            // Totals are reloaded for every action except Move, because a Move only reorders the
            // rows.
            if (e.Action != NotifyCollectionChangedAction.Move)
            {
                totalLinesAdapter.Reload();
            }
        }

        // Any property change rewrites the text fields. Those writes fire the fields' TextChanged
        // handlers, which copy the same values back into the invoice.
        private void Invoice_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            changesMade = true;
            invoiceNo.Text = invoice.InvoiceNo;
            toolbar.Subtitle = invoice.InvoiceType.Heading + " - " + invoice.StatusText;
            paymentTerms.Text = invoice.PaymentTerms;
            details.Text = invoice.Salutation;
            totalLinesAdapter.Reload();
            lineItemAdapter.NotifyDataSetChanged();
            CheckMenuItems();
        }

        private void CheckMenuItems()
        {
            // A stored invoice shows a done icon and a delete action. A new one shows back with no
            // delete, because leaving it without a save request discards it.
            toolbar.SetNavigationIcon(invoice.ExistsInDatabase ? Resource.Drawable.done : Resource.Drawable.back);
            toolbar.Menu.FindItem(Resource.Id.action_delete).SetVisible(invoice.ExistsInDatabase);
            // The hints come from the invoice type, so changing the type relabels the fields.
            invoiceNoLayout.Hint = invoice.InvoiceType.InvoiceNo;
            invoiceDateLayout.Hint = invoice.InvoiceType.InvoiceDate;
            dueDateLayout.Hint = invoice.InvoiceType.DueDate;
            clientLayout.Hint = invoice.InvoiceType.Client;
            paymentTermsLayout.Hint = invoice.InvoiceType.PaymentTerms;
        }

        // Shared by the end icons of the payment terms and details fields. It shows only an
        // explanatory message with one positive button.
        public void OnClick(View v)
        {
            Tools.SetPositiveButton(new MaterialAlertDialogBuilder(this).SetMessage(Resource.String.invoice_custom_text_message), Resource.String.positive_generic_msg).Show();
        }
    }
}
