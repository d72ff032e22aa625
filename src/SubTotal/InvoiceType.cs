/*
 * Stores the settings of one invoice type as a row of the InvoiceTypes SQLite table: printed
 * labels, column visibility values, colour, font, language, tax mode and sort position. CreateNew
 * picks a supported language from the current culture and places the new type after all existing
 * ones. It then fills the labels through ResetWithLanguage. CreateDuplicate copies the settings
 * into an unsaved instance. The filter properties check membership against ListManager's shared
 * filter list.
 */
using System.Collections.Generic;
using System.Linq;
using MeltaRo;
using SQLite;

namespace SubTotal;

[Table("InvoiceTypes")]
[Preserve(AllMembers = true)]
sealed class InvoiceType : ObservableBase, IComparable<InvoiceType> {
    /// <summary>
    /// The result is negative when this type's OrderIndex is lower, so sorting puts lower indexes
    /// first.
    /// </summary>
    public int CompareTo(InvoiceType other) {
        return OrderIndex - other.OrderIndex;
    }
    public static InvoiceType CreateNew() {
        // This fallback is kept when no supported language matches the current culture.
        var lng = "en-US";
        foreach(var system_lng in new string[] { Tools.CurrentCulture.ToString() }) {
            // An exact culture-code match is tried first. After that, the part before the first
            // hyphen is compared, so a culture "de-AT" could match a supported "de-DE".
            var found_lng = Helper.SupportedLanguages.FirstOrDefault(x => x.Code == system_lng).Code ??
                Helper.SupportedLanguages.FirstOrDefault(x => x.Code.Split('-')[0] == system_lng.Split('-')[0]).Code;
            if (found_lng != null) {
                lng = found_lng;
                break;
            }
        }

        var invoiceType = new InvoiceType {
            Name = Helper.LocalizedString("Invoice", lng),
            Color = Tools.ToHex(Tools.GetRandomColor(), true)
        };

        // Takes one more than the largest existing OrderIndex. With no types, DefaultIfEmpty(-1)
        // yields 0. With existing indexes 0 and 3, the new type gets 4.
        invoiceType.OrderIndex = (DatabaseHelper.AllInvoiceTypes.Select(x => x.OrderIndex).DefaultIfEmpty(-1).Max()) + 1;
        // Sets Language and all localized labels. Name and Color stay as assigned above.
        invoiceType.ResetWithLanguage(lng);
        return invoiceType;
    }
    /// <summary>
    /// Stays 0 until the row is inserted, which is what ExistsInDatabase checks.
    /// </summary>
    [PrimaryKey, NotNull, AutoIncrement]
    public int InvoiceTypeId { get; set; }
    public string Name { get; set; } = null;
    public string Heading { get; set; } = null;
    public string Color { get; set; } = null;
    public string Font { get; set; } = "Roboto";
    public string Language { get; set; } = null;
    public int Layout { get; set; } = LayoutType.DEFAULT;
    public string InvoiceNo { get; set; } = null;
    public string InvoiceDate { get; set; } = null;
    public string DueDate { get; set; } = null;
    public string _From { get; set; } = null;
    public string Client { get; set; } = null;
    public string PaymentTerms { get; set; } = null;
    public string PaymentInformation { get; set; } = null;
    public string ContactInformation { get; set; } = null;
    public string SubTotal { get; set; } = null;
    public string TotalSum { get; set; } = null;
    public string LineItemSum { get; set; } = null;
    public string LineItemNo { get; set; } = "#";
    public string Description { get; set; } = null;
    public string Quantity { get; set; } = null;
    public string Unit { get; set; } = null;
    public string UnitPrice { get; set; } = null;
    public string Tax { get; set; } = null;
    public string LineTotal { get; set; } = null;
    public int ShowLineItemNo { get; set; } = 2;
    public int ShowDescription { get; set; } = 0;
    public int ShowQuantity { get; set; } = 2;
    public int ShowUnit { get; set; } = 1;
    public int ShowUnitPrice { get; set; } = 0;
    public int ShowTax { get; set; } = 2;
    public int ShowLineTotal { get; set; } = 0;
    public int OrderIndex { get; set; }
    /// <summary>
    /// InvoiceTotals uses net calculation only for EXCLUSIVE. Every other value takes the gross
    /// path.
    /// </summary>
    public int TaxMode { get; set; } //0: Net, 1: Gross

    public static class LayoutType
    {
        public const int DEFAULT = 0;
    }

    public static class TaxModeType
    {
        public const int EXCLUSIVE = 0;
        public const int INCLUSIVE = 1;
    }
    public bool ExistsInDatabase => InvoiceTypeId != 0;

    /// <summary>
    /// Built anew on each access, so it follows any change to Language.
    /// </summary>
    public System.Globalization.CultureInfo Culture => new(Language);
    public string CurrencyCode {
        get {
            // Uses the region tied to the culture's LCID. For example, a Language of "de-DE"
            // yields "EUR".
            return new System.Globalization.RegionInfo(Culture.LCID).ISOCurrencySymbol;
        }
    }
    /// <summary>
    /// Color is stored as a hex string and converted on each access.
    /// </summary>
    public System.Drawing.Color ColorObject => ColorConverters.FromHex(Color);
    public Android.Graphics.Color ColorStruct => ColorConverters.ToPlatformColor(ColorObject);

    internal List<Invoice> Invoices { get; } = new();

    /// <summary>
    /// True only when a filter list exists and contains this type. Unlike IsInFilter, it ignores
    /// inversion and is false when there is no list.
    /// </summary>
    public bool IsInFilter_CB => ListManager.InvoiceTypeFilterList?.Contains(this) ?? false;

    /// <summary>
    /// Indicates whether the type is in the filter list and whether that should be inverted.
    /// </summary>
    public bool IsInFilter => ListManager.InvoiceTypeFilterList == null || ListManager.InvoiceTypeFilterList.Contains(this) != ListManager.InvoiceTypeFilterInverted;

    /// <summary>
    /// Creates an identical, not yet saved instance. Does not duplicate ID.
    /// </summary>
    /// <returns></returns>
    public InvoiceType CreateDuplicate() {
        // InvoiceTypeId and OrderIndex are not copied and stay 0, and Invoices starts empty. The
        // caller must therefore set an order position before saving.
        return new InvoiceType {
            Name = Name,
            Heading = Heading,
            Color = Color,
            Language = Language,
            Layout = Layout,
            Font = Font,
            InvoiceNo = InvoiceNo,
            InvoiceDate = InvoiceDate,
            DueDate = DueDate,
            _From = _From,
            Client = Client,
            PaymentTerms = PaymentTerms,
            PaymentInformation = PaymentInformation,
            ContactInformation = ContactInformation,
            SubTotal = SubTotal,
            TotalSum = TotalSum,
            LineItemSum = LineItemSum,
            LineItemNo = LineItemNo,
            Description = Description,
            Quantity = Quantity,
            Unit = Unit,
            UnitPrice = UnitPrice,
            Tax = Tax,
            LineTotal = LineTotal,
            ShowLineItemNo = ShowLineItemNo,
            ShowDescription = ShowDescription,
            ShowQuantity = ShowQuantity,
            ShowUnit = ShowUnit,
            ShowUnitPrice = ShowUnitPrice,
            ShowTax = ShowTax,
            ShowLineTotal = ShowLineTotal,
            TaxMode = TaxMode,
        };
    }

    /// <summary>
    /// lngIndex must be a valid index into Helper.SupportedLanguages.
    /// </summary>
    public void ResetWithLanguage(int lngIndex) {
        ResetWithLanguage(Helper.SupportedLanguages[lngIndex].Code);
    }
    public void ResetWithLanguage(string lng) {
        // Only the language and the translated labels change. Name, Color, Font, LineItemNo and
        // the Show and TaxMode settings keep their values.
        Language = lng;
        Heading = Helper.LocalizedString("Invoice", lng);
        InvoiceNo = Helper.LocalizedString("InvoiceNo", lng);
        InvoiceDate = Helper.LocalizedString("InvoiceDate", lng);
        DueDate = Helper.LocalizedString("DueDate", lng);
        _From = Helper.LocalizedString("From", lng);
        Client = Helper.LocalizedString("Client", lng);
        PaymentTerms = Helper.LocalizedString("PaymentTerms", lng);
        PaymentInformation = Helper.LocalizedString("PaymentInformation", lng);
        ContactInformation = Helper.LocalizedString("ContactInformation", lng);
        SubTotal = Helper.LocalizedString("_Subtotal", lng);
        TotalSum = Helper.LocalizedString("TotalSum", lng);
        LineItemSum = Helper.LocalizedString("LineItemSum", lng);
        Description = Helper.LocalizedString("Description", lng);
        Quantity = Helper.LocalizedString("Quantity", lng);
        Unit = Helper.LocalizedString("Unit", lng);
        UnitPrice = Helper.LocalizedString("UnitPrice", lng);
        Tax = Helper.LocalizedString("VAT", lng);
        LineTotal = Helper.LocalizedString("Amount", lng);

        // The auto-properties raise no change notifications of their own. This single call, made
        // after all assignments, is what tells bound views that the labels changed.
        RaisePropertyChanged("");
    }
}
