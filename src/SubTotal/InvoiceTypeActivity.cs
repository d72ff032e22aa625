/*
 * Lets the user create, edit, preview or delete an invoice type, which is an invoice template with
 * a font, layout, language, accent colour, tax mode, per-field label texts and per-column display
 * choices. OnCreate loads the type named by the "typeId" intent extra, or starts a fresh one, then
 * wires every widget so that user edits write straight into that shared InvoiceType object. In the
 * other direction, InitColumns copies the object's label and column values back into the widgets,
 * both at startup and whenever the object raises PropertyChanged. Closing, saving and deleting all
 * go through the back-press dispatcher into HandleOnBackPressed, which decides whether to persist
 * before finishing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Widget;
using AndroidX.AppCompat.App;
using Google.Android.Material.AppBar;
using Google.Android.Material.Button;
using Google.Android.Material.TextField;
using MeltaRo;

namespace SubTotal;

/// <summary>
/// The activity handles keyboard, orientation and screen-size changes itself, so it is not
/// recreated and the fields holding the edited invoice type persist across rotation.
/// </summary>
[Activity(ConfigurationChanges = ConfigChanges.Keyboard | ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
internal sealed class InvoiceTypeActivity : AppCompatActivity, IOnColorSelectedListener, IHandleOnBackPressed
{
    /// <summary>
    /// Display texts for the column choices; an InvoiceType Show* value is an index into this list.
    /// The strings are resolved once, when the class is first used, because the list is static.
    /// </summary>
    private static List<string> Values { get; } = new()
    {
        Tools.GetString(Resource.String.item_number),
        Tools.GetString(Resource.String.description),
        Tools.GetString(Resource.String.subtotal)
    };

    /// <summary>
    /// Same as Values, except that the third choice for the unit column is volume instead of
    /// subtotal, so ShowUnit indexes this list.
    /// </summary>
    private static List<string> UnitValues { get; } = new()
    {
        Tools.GetString(Resource.String.item_number),
        Tools.GetString(Resource.String.description),
        Tools.GetString(Resource.String.volume)
    };

    private TextInputLayout colorPickerWrapper;
    private TextInputEditText lineItemNoBox;
    private TextInputEditText descriptionBox;
    private TextInputEditText quantityBox;
    private TextInputEditText unitBox;
    private TextInputEditText unitPriceBox;
    private TextInputEditText taxBox;
    private TextInputEditText totalBox;
    private TextInputEditText nameBox;
    private TextInputEditText headingBox;
    private TextInputEditText invoiceNoBox;
    private TextInputEditText invoiceDateBox;
    private TextInputEditText dueDateBox;
    private TextInputEditText fromBox;
    private TextInputEditText clientBox;
    private TextInputEditText paymentTermsBox;
    private TextInputEditText paymentInfoBox;
    private TextInputEditText contactInfoBox;
    private TextInputEditText subtotalBox;
    private TextInputEditText totalSumBox;
    private TextInputEditText lineItemSumBox;
    private MaterialAutoCompleteTextView lineItemNoComboBox;
    private MaterialAutoCompleteTextView descriptionComboBox;
    private MaterialAutoCompleteTextView quantityComboBox;
    private MaterialAutoCompleteTextView unitComboBox;
    private MaterialAutoCompleteTextView unitPriceComboBox;
    private MaterialAutoCompleteTextView taxComboBox;
    private MaterialAutoCompleteTextView totalComboBox;
    private MaterialAutoCompleteTextView colorPicker;
    private MaterialToolbar toolbar;

    /// <summary>
    /// The template being edited. The delete callback sets it to null, which HandleOnBackPressed
    /// and OnDestroy check for.
    /// </summary>
    private InvoiceType invoiceType;
    /// <summary>
    /// Set only by the save menu item, so that a new, never-stored type is persisted on close;
    /// existing types are saved on any close.
    /// </summary>
    private bool saveInvoiceType;

    /// <summary>
    /// The order matters: views are looked up and their handlers attached before InitColumns fills
    /// them, and the back callback is registered last.
    /// </summary>
    protected override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        SetContentView(Resource.Layout.activity_invoice_type);

        toolbar = FindViewById<MaterialToolbar>(Resource.Id.toolbar)!;
        // Navigation and save both go through the dispatcher, so the save-or-discard decision
        // lives only in HandleOnBackPressed.
        toolbar.NavigationClick += (_, _) => OnBackPressedDispatcher.OnBackPressed();
        toolbar.MenuItemClick += (_, e) =>
        {
            if (e.Item.ItemId == Resource.Id.save)
            {
                saveInvoiceType = true;
                OnBackPressedDispatcher.OnBackPressed();
            }
            else if (e.Item.ItemId == Resource.Id.delete && invoiceType != null)
            {
                // A type that was never stored has nothing to delete, so it is closed right away,
                // and HandleOnBackPressed discards it unless save was pressed earlier.
                if (invoiceType.ExistsInDatabase)
                {
                    DatabaseHelper.TryDeleteInvoiceType(invoiceType, () =>
                    {
                        // Unsubscribing and nulling the field before closing means
                        // HandleOnBackPressed skips the save, so the deleted type is not written
                        // back.
                        if (invoiceType == null) return;
                        invoiceType.PropertyChanged -= InvoiceType_PropertyChanged;
                        invoiceType = null;
                        OnBackPressedDispatcher.OnBackPressed();
                    });
                }
                else
                {
                    OnBackPressedDispatcher.OnBackPressed();
                }
            }
        };
        AndroidX.Core.View.ViewCompat.SetOnApplyWindowInsetsListener(FindViewById(Resource.Id.wrapper)!, new KeyboardPaddingListener(toolbar));

        // -1 means no id was passed. If the id matches no stored type, FirstOrDefault yields null
        // and the next step creates a new one.
        var typeId = Intent.GetIntExtra("typeId", -1);
        if (typeId != -1) invoiceType = DatabaseHelper.AllInvoiceTypes.FirstOrDefault(x => x.InvoiceTypeId == typeId);

        invoiceType ??= InvoiceType.CreateNew();
        invoiceType.PropertyChanged += InvoiceType_PropertyChanged;

        // An existing type shows a back arrow because its edits are saved on close; a new one
        // shows a close icon and hides delete.
        toolbar.SetNavigationIcon(invoiceType.ExistsInDatabase ? Resource.Drawable.ic_arrow_back : Resource.Drawable.ic_close);
        toolbar.Menu!.FindItem(Resource.Id.delete).SetVisible(invoiceType.ExistsInDatabase);

        var fontPicker = FindViewById<MaterialAutoCompleteTextView>(Resource.Id.fontPicker)!;
        // A company-wide font overrides the per-type choice, so the picker shows that font's name
        // and cannot be changed.
        if (App.MyCompany.HasFont)
        {
            fontPicker.Text = App.MyCompany.FontName;
            fontPicker.Enabled = false;
        }
        else
        {
            fontPicker.Adapter = new FontAdapter(this);
            fontPicker.Text = invoiceType.Font;
            // The font name doubles as the asset file name, so "Roboto" loads "Roboto.ttf" to
            // preview the picker text in that face.
            fontPicker.Typeface = Typeface.CreateFromAsset(Assets, invoiceType.Font + ".ttf");
            fontPicker.ItemClick += (_, e) =>
            {
                invoiceType.Font = PdfGenerator.Fonts[e.Position];

                // Without the pro version only "Roboto" is allowed: the chosen font is assigned
                // first and then reset, and the picker text is restored.
                if (!App.IsProVersion && invoiceType.Font != "Roboto")
                {
                    invoiceType.Font = "Roboto";
                    fontPicker.Text = invoiceType.Font;
                    Helper.ShowProFeaturePrompt();
                }
                else
                {
                    fontPicker.Typeface = Typeface.CreateFromAsset(Assets, invoiceType.Font + ".ttf");
                }
            };
        }

        var layoutPicker = FindViewById<MaterialAutoCompleteTextView>(Resource.Id.layoutPicker)!;
        // Entries are "#1" to "#N" for N = AMOUNT_LAYOUTS, so list position i corresponds to
        // zero-based Layout i.
        layoutPicker.Adapter = new NoFilterArrayAdapter(this, Enumerable.Range(1, PdfGenerator.AMOUNT_LAYOUTS).Select(x => "#" + x).ToList());
        // Layout is zero-based and the label is one-based, so layout 0 reads "#1".
        layoutPicker.Text = "#" + (invoiceType.Layout + 1);
        layoutPicker.ItemClick += (_, e) =>
        {
            invoiceType.Layout = e.Position;

            // Without the pro version, any layout other than DEFAULT is reverted and the picker
            // label is reset to match.
            if (!App.IsProVersion && e.Position != InvoiceType.LayoutType.DEFAULT)
            {
                invoiceType.Layout = InvoiceType.LayoutType.DEFAULT;
                layoutPicker.Text = "#" + (invoiceType.Layout + 1);
                Helper.ShowProFeaturePrompt();
            }
        };

        var localePicker = FindViewById<MaterialAutoCompleteTextView>(Resource.Id.localePicker)!;
        localePicker.Adapter = new NoFilterArrayAdapter(this, Helper.SupportedLanguages.Select(x => x.Item2).ToList());
        // The label is the culture display name of the stored language code, while a click passes
        // the list position into SupportedLanguages to ResetWithLanguage.
        localePicker.Text = new CultureInfo(invoiceType.Language).DisplayName;
        localePicker.ItemClick += (_, e) => invoiceType.ResetWithLanguage(e.Position);

        colorPicker = FindViewById<MaterialAutoCompleteTextView>(Resource.Id.colorPicker)!;
        colorPickerWrapper = FindViewById<TextInputLayout>(Resource.Id.colorPickerWrapper)!;
        colorPickerWrapper.SetStartIconTintList(Android.Content.Res.ColorStateList.ValueOf(invoiceType.ColorStruct));
        colorPickerWrapper.EndIconVisible = false;
        // Shown as hex text.
        colorPicker.Text = Tools.ToHex(invoiceType.ColorObject);
        // The dialog reports its choice back through OnColorSelected; ShowAllowStateLoss is used
        // so that showing it does not depend on fragment state having been saved.
        colorPicker.Click += (_, _) => Tools.ShowAllowStateLoss(ColorDialog.NewInstance(invoiceType.Color, Resource.String.accent_color), SupportFragmentManager, "picker");

        // TaxMode 0 means net prices (tax exclusive) and any other value gross (tax inclusive).
        // Only the inclusive button is observed, since switching within the toggle group always
        // changes its checked state.
        FindViewById<MaterialButtonToggleGroup>(Resource.Id.taxGroup)!.Check(invoiceType.TaxMode == InvoiceType.TaxModeType.EXCLUSIVE ? Resource.Id.taxExclusive : Resource.Id.taxInclusive);
        FindViewById<MaterialButton>(Resource.Id.taxInclusive)!.CheckedChange += (_, e) =>
        {
            // e.P1 is the inclusive button's new checked state, and its negation is what
            // ChangeTaxMode receives.
            DatabaseHelper.ChangeTaxMode(invoiceType, !e.P1);
        };

        nameBox = FindViewById<TextInputEditText>(Resource.Id.nameBox)!;
        headingBox = FindViewById<TextInputEditText>(Resource.Id.headingBox)!;
        invoiceNoBox = FindViewById<TextInputEditText>(Resource.Id.invoiceNoBox)!;
        invoiceDateBox = FindViewById<TextInputEditText>(Resource.Id.invoiceDateBox)!;
        dueDateBox = FindViewById<TextInputEditText>(Resource.Id.dueDateBox)!;
        fromBox = FindViewById<TextInputEditText>(Resource.Id.fromBox)!;
        clientBox = FindViewById<TextInputEditText>(Resource.Id.clientBox)!;
        paymentTermsBox = FindViewById<TextInputEditText>(Resource.Id.paymentTermsBox)!;
        paymentInfoBox = FindViewById<TextInputEditText>(Resource.Id.paymentInfoBox)!;
        contactInfoBox = FindViewById<TextInputEditText>(Resource.Id.contactInfoBox)!;
        subtotalBox = FindViewById<TextInputEditText>(Resource.Id.subtotalBox)!;
        totalSumBox = FindViewById<TextInputEditText>(Resource.Id.totalSumBox)!;
        lineItemSumBox = FindViewById<TextInputEditText>(Resource.Id.lineItemSumBox)!;
        lineItemNoBox = FindViewById<TextInputEditText>(Resource.Id.lineItemNoBox)!;
        descriptionBox = FindViewById<TextInputEditText>(Resource.Id.descriptionBox)!;
        quantityBox = FindViewById<TextInputEditText>(Resource.Id.quantityBox)!;
        unitBox = FindViewById<TextInputEditText>(Resource.Id.unitBox)!;
        unitPriceBox = FindViewById<TextInputEditText>(Resource.Id.unitPriceBox)!;
        taxBox = FindViewById<TextInputEditText>(Resource.Id.taxBox)!;
        totalBox = FindViewById<TextInputEditText>(Resource.Id.totalBox)!;

        // Each handler stores the trimmed text, so leading or trailing spaces typed by the user
        // never reach the template. The name also becomes the toolbar title.
        nameBox.TextChanged += (_, _) => toolbar.Title = invoiceType.Name = nameBox.Text!.Trim();
        headingBox.TextChanged += (_, _) => invoiceType.Heading = headingBox.Text!.Trim();
        invoiceNoBox.TextChanged += (_, _) => invoiceType.InvoiceNo = invoiceNoBox.Text!.Trim();
        invoiceDateBox.TextChanged += (_, _) => invoiceType.InvoiceDate = invoiceDateBox.Text!.Trim();
        dueDateBox.TextChanged += (_, _) => invoiceType.DueDate = dueDateBox.Text!.Trim();
        fromBox.TextChanged += (_, _) => invoiceType._From = fromBox.Text!.Trim();
        clientBox.TextChanged += (_, _) => invoiceType.Client = clientBox.Text!.Trim();
        paymentTermsBox.TextChanged += (_, _) => invoiceType.PaymentTerms = paymentTermsBox.Text!.Trim();
        paymentInfoBox.TextChanged += (_, _) => invoiceType.PaymentInformation = paymentInfoBox.Text!.Trim();
        contactInfoBox.TextChanged += (_, _) => invoiceType.ContactInformation = contactInfoBox.Text!.Trim();
        subtotalBox.TextChanged += (_, _) => invoiceType.SubTotal = subtotalBox.Text!.Trim();
        totalSumBox.TextChanged += (_, _) => invoiceType.TotalSum = totalSumBox.Text!.Trim();
        lineItemSumBox.TextChanged += (_, _) => invoiceType.LineItemSum = lineItemSumBox.Text!.Trim();
        lineItemNoBox.TextChanged += (_, _) => invoiceType.LineItemNo = lineItemNoBox.Text!.Trim();
        descriptionBox.TextChanged += (_, _) => invoiceType.Description = descriptionBox.Text!.Trim();
        quantityBox.TextChanged += (_, _) => invoiceType.Quantity = quantityBox.Text!.Trim();
        unitBox.TextChanged += (_, _) => invoiceType.Unit = unitBox.Text!.Trim();
        unitPriceBox.TextChanged += (_, _) => invoiceType.UnitPrice = unitPriceBox.Text!.Trim();
        taxBox.TextChanged += (_, _) => invoiceType.Tax = taxBox.Text!.Trim();
        totalBox.TextChanged += (_, _) => invoiceType.LineTotal = totalBox.Text!.Trim();

        lineItemNoComboBox = FindViewById<MaterialAutoCompleteTextView>(Resource.Id.lineItemNoComboBox)!;
        descriptionComboBox = FindViewById<MaterialAutoCompleteTextView>(Resource.Id.descriptionComboBox)!;
        quantityComboBox = FindViewById<MaterialAutoCompleteTextView>(Resource.Id.quantityComboBox)!;
        unitComboBox = FindViewById<MaterialAutoCompleteTextView>(Resource.Id.unitComboBox)!;
        unitPriceComboBox = FindViewById<MaterialAutoCompleteTextView>(Resource.Id.unitPriceComboBox)!;
        taxComboBox = FindViewById<MaterialAutoCompleteTextView>(Resource.Id.taxComboBox)!;
        totalComboBox = FindViewById<MaterialAutoCompleteTextView>(Resource.Id.totalComboBox)!;

        // The description, unit price and total columns get only the first two choices (item
        // number, description). Their stored index therefore stays 0 or 1, which also reads
        // correctly from the full Values list in InitColumns.
        lineItemNoComboBox.Adapter = new NoFilterArrayAdapter(this, Values);
        descriptionComboBox.Adapter = new NoFilterArrayAdapter(this, Values.Take(2).ToList());
        quantityComboBox.Adapter = new NoFilterArrayAdapter(this, Values);
        unitComboBox.Adapter = new NoFilterArrayAdapter(this, UnitValues);
        unitPriceComboBox.Adapter = new NoFilterArrayAdapter(this, Values.Take(2).ToList());
        taxComboBox.Adapter = new NoFilterArrayAdapter(this, Values);
        totalComboBox.Adapter = new NoFilterArrayAdapter(this, Values.Take(2).ToList());

        // The clicked position is stored as the column setting itself, so the adapter order above
        // defines the meaning of each Show* value.
        lineItemNoComboBox.ItemClick += (_, e) => invoiceType.ShowLineItemNo = e.Position;
        descriptionComboBox.ItemClick += (_, e) => invoiceType.ShowDescription = e.Position;
        quantityComboBox.ItemClick += (_, e) => invoiceType.ShowQuantity = e.Position;
        unitComboBox.ItemClick += (_, e) => invoiceType.ShowUnit = e.Position;
        unitPriceComboBox.ItemClick += (_, e) => invoiceType.ShowUnitPrice = e.Position;
        taxComboBox.ItemClick += (_, e) => invoiceType.ShowTax = e.Position;
        totalComboBox.ItemClick += (_, e) => invoiceType.ShowLineTotal = e.Position;

        // Runs after every box and handler exists, so setting the texts also passes through the
        // TextChanged handlers into the template.
        InitColumns();

        // Renders a sample invoice from the in-memory template, so unsaved edits appear in the
        // preview.
        FindViewById<Button>(Resource.Id.invoiceButton)!.Click += (_, _) => PdfGenerator.ViewDemoInvoice(invoiceType);

        OnBackPressedDispatcher.AddCallback(this, new MyOnBackPressedCallback(this));
    }

    /// <summary>
    /// Persists when save was pressed or the type is already stored; a new type closed without
    /// saving is dropped. After a delete, invoiceType is null and nothing is saved.
    /// </summary>
    public void HandleOnBackPressed(MyOnBackPressedCallback sender)
    {
        if (invoiceType != null && (saveInvoiceType || invoiceType.ExistsInDatabase))
        {
            DatabaseHelper.SaveInvoiceType(invoiceType);
        }

        Finish();
    }

    /// <summary>
    /// Any property change on the template, for example after ResetWithLanguage replaces the label
    /// texts, refreshes all boxes and combo labels.
    /// </summary>
    private void InvoiceType_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        InitColumns();
    }

    /// <summary>
    /// Copies the template into the widgets; it does not touch the font, layout, locale, colour or
    /// tax controls, which OnCreate sets once.
    /// </summary>
    private void InitColumns()
    {
        toolbar.Title = nameBox.Text = invoiceType.Name;
        headingBox.Text = invoiceType.Heading;
        invoiceNoBox.Text = invoiceType.InvoiceNo;
        invoiceDateBox.Text = invoiceType.InvoiceDate;
        dueDateBox.Text = invoiceType.DueDate;
        fromBox.Text = invoiceType._From;
        clientBox.Text = invoiceType.Client;
        paymentTermsBox.Text = invoiceType.PaymentTerms;
        paymentInfoBox.Text = invoiceType.PaymentInformation;
        contactInfoBox.Text = invoiceType.ContactInformation;
        subtotalBox.Text = invoiceType.SubTotal;
        totalSumBox.Text = invoiceType.TotalSum;
        lineItemSumBox.Text = invoiceType.LineItemSum;
        lineItemNoBox.Text = invoiceType.LineItemNo;
        descriptionBox.Text = invoiceType.Description;
        quantityBox.Text = invoiceType.Quantity;
        unitBox.Text = invoiceType.Unit;
        unitPriceBox.Text = invoiceType.UnitPrice;
        taxBox.Text = invoiceType.Tax;
        totalBox.Text = invoiceType.LineTotal;

        // Show* values index the same lists the adapters were built from, so a value of 2 on
        // lineItemNo reads "subtotal" and on unit reads "volume".
        lineItemNoComboBox.Text = Values[invoiceType.ShowLineItemNo];
        descriptionComboBox.Text = Values[invoiceType.ShowDescription];
        quantityComboBox.Text = Values[invoiceType.ShowQuantity];
        unitComboBox.Text = UnitValues[invoiceType.ShowUnit];
        unitPriceComboBox.Text = Values[invoiceType.ShowUnitPrice];
        taxComboBox.Text = Values[invoiceType.ShowTax];
        totalComboBox.Text = Values[invoiceType.ShowLineTotal];
    }

    /// <summary>
    /// The instance may come from DatabaseHelper.AllInvoiceTypes and outlive this activity, so the
    /// handler is removed to stop the template from keeping the activity referenced.
    /// </summary>
    protected override void OnDestroy()
    {
        if (invoiceType != null)
        {
            invoiceType.PropertyChanged -= InvoiceType_PropertyChanged;
        }

        base.OnDestroy();
    }

    /// <summary>
    /// Called by the colour dialog; it stores the new colour and then refreshes the icon tint and
    /// hex text from the template's derived colour values.
    /// </summary>
    public void OnColorSelected(string newColor, string key, bool amoledChanged)
    {
        invoiceType.Color = newColor;
        colorPickerWrapper.SetStartIconTintList(Android.Content.Res.ColorStateList.ValueOf(invoiceType.ColorStruct));
        colorPicker.Text = Tools.ToHex(invoiceType.ColorObject);
    }
}
