/*
 * Models invoices, their line items and the group headers that organize them in one sorted list,
 * with SQLite table attributes for storage. ListEntry.CompareTo gives headers and invoices a
 * single order: a header sorts just before its own invoices, groups follow Settings.ListGrouping,
 * and invoices within a group run newest first. Invoice caches its computed totals in an
 * InvoiceTotals object, and callers must invalidate that cache whenever items, adjustments or the
 * type change; InvoiceItem.NotifyChanged does this for its parent. New invoices and line items
 * take default values from existing entries in DatabaseHelper.AllInvoices.
 */
using System.Diagnostics;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Text.Format;
using Android.Runtime;
using AndroidX.Core.Content;
using Android.BillingClient.Api;
using Java.Lang;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using SQLite;
using MeltaRo;
using Fragment = AndroidX.Fragment.App.Fragment;
using Debug = System.Diagnostics.Debug;
namespace SubTotal;

internal class ListEntry : ObservableBase, IComparable<ListEntry>
{
    /// <inheritdoc />
    public int CompareTo(ListEntry other)
    {
        // Two invoices in different groups are ordered by their headers, which re-enters this
        // method for the two headers. Within a group, the later date comes first, and then
        // InvoiceNo is compared as a string in descending order, so "9" sorts before "10".
        if (this is Invoice thisInvoice && other is Invoice otherInvoice)
        {
            if (thisInvoice.Grouping != otherInvoice.Grouping)
                return thisInvoice.Grouping!.CompareTo(otherInvoice.Grouping);

            if (DateTime.Compare(thisInvoice.InvoiceDate, otherInvoice.InvoiceDate) != 0)
                return DateTime.Compare(otherInvoice.InvoiceDate, thisInvoice.InvoiceDate);

            return otherInvoice.InvoiceNo.CompareTo(thisInvoice.InvoiceNo);
        }

        // An invoice compared with its own header returns 1, so the header is placed above its
        // children.
        if ((this as Invoice)?.Grouping == other)
            return 1;
        if ((other as Invoice)?.Grouping == this)
            return -1;

        // This point is reached for two headers, or for a header and an invoice from another
        // group, and each side is reduced to a header. An Invoice reaching here must have a
        // non-null Grouping.
        var ourGrouping = (this as GroupingItem) ?? (this as Invoice)!.Grouping;
        var otherGrouping = (other as GroupingItem) ?? (other as Invoice)!.Grouping;

        switch (Settings.ListGrouping)
        {
            case ListGrouping.ByClient:
                return ourGrouping.GroupingClient!.CompareTo(otherGrouping.GroupingClient);
            case ListGrouping.ByInvoiceStatus:
                // Enum values are subtracted, so status groups sort by ascending underlying value.
                return ourGrouping.GroupingState!.Value - otherGrouping.GroupingState!.Value;
            case ListGrouping.ByInvoiceType:
                return ourGrouping.GroupingType!.InvoiceTypeId - otherGrouping.GroupingType!.InvoiceTypeId;
            default:
                // The subtraction is other minus ours, so newer periods come first. With ours in
                // March and other in January the difference is negative and -1 is returned,
                // putting March first. The result is clamped to -1, 0 or 1 because the Ticks
                // difference is a long and would overflow an int.
                var diff = (otherGrouping.GroupingDate!.Value - ourGrouping.GroupingDate!.Value).Ticks;
                return diff == 0 ? 0 : diff > 0 ? 1 : -1;
        }
    }
}

internal sealed class GroupingItem : ListEntry
{
    public GroupingItem(object grouping, List<Invoice> invoices)
    {
        ChildInvoices = invoices;
        // Only the field that matches the runtime type of grouping is set. The value normally
        // comes from Invoice.GetGroupingValue. Any other type leaves every field null, and
        // GroupingText then throws.
        switch (grouping)
        {
            case string str:
                GroupingClient = str;
                break;
            case DateTime date:
                GroupingDate = date;
                break;
            case InvoiceState state:
                GroupingState = state;
                break;
            case InvoiceType type:
                GroupingType = type;
                break;
        }
    }
    
    public List<Invoice> ChildInvoices { get; }
    public bool IsCollapsed { get; set; } = true;
    
    internal DateTime? GroupingDate { get; set; }
    internal string? GroupingClient { get; set; }
    internal InvoiceState? GroupingState { get; set; }
    internal InvoiceType? GroupingType  { get; set; }

    /// <summary>
    /// When a filter is active this builds a new filtered list on each read. Otherwise it returns
    /// the live ChildInvoices list.
    /// </summary>
    public List<Invoice> FilteredChildInvoices => ListManager.FilterActive ? ChildInvoices.Where(ListManager.AppliesFilter).ToList() : ChildInvoices;
    public bool IsExpanded => !this.IsCollapsed;
    public string Icon => IsCollapsed ? "\uF2A4" : "\uF2B7";
    public string GroupingText
    {
        get
        {
            if (GroupingClient != null)
                return GroupingClient;
            if (GroupingDate.HasValue)
            {
                var date = GroupingDate.Value;
                // A weekly header shows the start date and the date six days later. For example, a
                // week starting on the 3rd reads as the 3rd to the 9th.
                return Settings.ListGrouping switch
                {
                    ListGrouping.ByWeek => date.ToMediumDateStringFixed() + " - " + date.AddDays(6).ToMediumDateStringFixed(),
                    ListGrouping.ByMonth => date.ToMonthYearStringFixed(),
                    ListGrouping.ByYear => date.Year.ToString(),
                    _ => ""
                };
            }
            // The resource key is built from the enum name, for example "InvoiceState_Paid".
            if (GroupingState != null)
                return Tools.GetString("InvoiceState_" + GroupingState);
            if (GroupingType != null)
                return GroupingType.Name;

            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Produces one line per currency, summing GrandTotal over the filtered children and formatting
    /// with the first invoice of that currency. Two EUR invoices of 10 and 5 plus one USD invoice
    /// of 3 give two lines: 15 EUR and 3 USD.
    /// </summary>
    public string GrandTotalString => string.Join('\n',
        FilteredChildInvoices
            .GroupBy(x => x.Currency)
            .Select(x => Helper.FormatPrice(x.Sum(y => y.GrandTotal), x.First())));
    
    /// <summary>
    /// Raises a change notification so a bound header can refresh its totals.
    /// </summary>
    public void AddChildInvoice(Invoice invoice)
    {
        ChildInvoices.Add(invoice);
        RaisePropertyChanged();
    }

    /// <summary>
    /// Compares this header with the invoice's value for the given grouping. Date groupings compare
    /// period start dates. A value of the wrong type casts to null, which matches only if the
    /// header field is also null.
    /// </summary>
    public bool IsSameGrouping(Invoice invoice, ListGrouping grouping)
    {
        var other = invoice.GetGroupingValue(grouping);
        return grouping switch
        {
            ListGrouping.ByClient => GroupingClient == (other as string),
            ListGrouping.ByInvoiceStatus => GroupingState == (other as InvoiceState?),
            ListGrouping.ByInvoiceType => GroupingType == (other as InvoiceType),
            _ => GroupingDate == (other as DateTime?)
        };
    }
    
    public void RemoveChildInvoice(Invoice invoice)
    {
        ChildInvoices.Remove(invoice);
        RaisePropertyChanged();
    }
}

[Table("Invoices"), Preserve(AllMembers = true)]
internal sealed class Invoice : ListEntry
{
    [PrimaryKey, NotNull, AutoIncrement]
    public int                 InvoiceId     { get; set; }
    [NotNull]
    public int                 InvoiceTypeId { get; set; }
    [NotNull]
    public string              InvoiceNo     { get; set; }
    [NotNull]
    public int                 CompanyId     { get; set; }
    [NotNull]
    public DateTime            InvoiceDate   { get; set; }
    public DateTime?            DueDate       { get; set; }
    [NotNull]
    public string              Currency      { get; set; }
    [NotNull]
    public InvoiceState        State         { get; set; }
    [NotNull]
    public string              BuyerName     { get; set; } = string.Empty;
    [NotNull]
    public string              BuyerAddress  { get; set; } = string.Empty;
    [NotNull]
    public string              PaymentTerms  { get; set; } = string.Empty;
    [NotNull]
    public string              Salutation    { get; set; } = string.Empty;

    internal SortedObservableCollection<InvoiceItem> Items    { get; } = new();
    internal List<InvoiceAdjustment> Discounts { get; } = new();
    internal List<InvoiceAdjustment> Taxes     { get; } = new();

    public const int MAX_ROWS = 60;
    
    private InvoiceType? _invoiceType;
    internal InvoiceType InvoiceType
    {
        get => _invoiceType!;
        set
        {
            _invoiceType = value;
            InvalidateTotals();
        }
    }

    internal GroupingItem? Grouping { get; set; }

    public void NotifyChanged()
    {
        RaisePropertyChanged();
        Grouping?.RaisePropertyChanged("");
    }

    /// <summary>
    /// With no base invoice given, the first invoice in list order is used, optionally limited to
    /// invoiceTypeId, where -1 means any type. The type then comes from that invoice, or else from
    /// the type with the most invoices. At least one matching type must exist, or reading
    /// invoiceType below fails. The due date keeps the base invoice's day offset: issued on the 1st
    /// and due on the 15th gives today plus 14 days.
    /// </summary>
    public static Invoice CreateNew(Invoice? baseInvoice = null, int invoiceTypeId = -1)
    {
        baseInvoice ??= DatabaseHelper.AllInvoices.OrderBy(x => x).FirstOrDefault(x => invoiceTypeId == -1 || x.InvoiceType.InvoiceTypeId == invoiceTypeId);
        var invoiceType = baseInvoice?.InvoiceType ?? DatabaseHelper.AllInvoiceTypes.OrderByDescending(x => x.Invoices.Count).FirstOrDefault(x => invoiceTypeId == -1 || x.InvoiceTypeId == invoiceTypeId)!;
        return new Invoice
        {
            CompanyId          = App.MyCompany.ID,
            Currency           = baseInvoice?.Currency ?? invoiceType.CurrencyCode,
            InvoiceDate        = DateTime.Today,
            DueDate            = baseInvoice?.DueDate == null ? null : (DateTime.Today.AddDays((baseInvoice.DueDate - baseInvoice.InvoiceDate)!.Value.Days)),
            InvoiceNo          = Helper.GetUniqueInvoiceNo(baseInvoice),
            PaymentTerms       = baseInvoice?.PaymentTerms ?? "",
            Salutation         = baseInvoice?.Salutation ?? "",
            InvoiceTypeId = invoiceType.InvoiceTypeId,
            InvoiceType   = invoiceType
        };
    }

    /// <summary>
    /// Builds on CreateNew(this), so the currency, terms and salutation carry over. Items are
    /// copied through AddLineItem, and adjustments are re-added under the duplicate's InvoiceId,
    /// which stays 0 until the duplicate is saved.
    /// </summary>
    public Invoice CreateDuplicate()
    {
        var duplicate = CreateNew(this);
        duplicate.BuyerName = BuyerName;
        duplicate.BuyerAddress = BuyerAddress;
        duplicate.DueDate = DueDate == null ? null : (DateTime.Today.AddDays((DueDate - InvoiceDate)!.Value.Days));
        foreach (var item in Items)
        {
            item.CreateDuplicate(duplicate);
        }
        foreach (var adjustment in Taxes.Concat(Discounts))
        {
            duplicate.AddAdjustment(adjustment.Name, adjustment.Value, adjustment.Type);
        }
        
        return duplicate;
    }

    public bool ExistsInDatabase => InvoiceId != 0;
    
    public string InvoiceNoString => InvoiceType.Heading + " #" + InvoiceNo;

    public string SalutationFinal => FillPlaceholders(Salutation);
    public string PaymentTermsFinal => FillPlaceholders(PaymentTerms);

    /// <summary>
    /// Replaces the placeholder tokens with the current buyer, the dates and the formatted total. A
    /// missing due date renders as "???".
    /// </summary>
    private string FillPlaceholders(string s)
    {
        return s
            .Replace("{client}", BuyerName)
            .Replace("{date_invoice}", InvoiceDateString)
            .Replace("{date_due}", DueDateString ?? "???")
            .Replace("{total}", GrandTotalString);
    }
    
    public string FileName => InvoiceNoString.CleanFileName() + ".pdf";

    /// <summary>
    /// Totals are computed lazily and then reused until InvalidateTotals clears the cache. Any
    /// change that affects amounts must call it, or stale totals are shown.
    /// </summary>
    public InvoiceTotals Totals => _totals ??= new(this);
    private InvoiceTotals? _totals;

    public void InvalidateTotals()
    {
        _totals = null;
    }
    
    public List<InvoiceTotalLine> TotalLines => Totals.Lines;
    
    public decimal GrandTotal => Totals.GrandTotal;
    public string GrandTotalString => Helper.FormatPrice(GrandTotal, this);
    public string InvoiceDateString => GetLocalizedDateString(InvoiceDate);
    public string? DueDateString => DueDate.HasValue ? GetLocalizedDateString(DueDate.Value) : null;

    /// <summary>
    /// A Sent invoice whose due date is today or earlier reports Due. A null DueDate makes the
    /// comparison false, so such an invoice stays Sent.
    /// </summary>
    public InvoiceState ResolvedState => State == InvoiceState.Sent && DueDate <= DateTime.Today
        ? InvoiceState.Due
        : State;

    public Android.Graphics.Color StatusColorStruct => Tools.GetColor(ResolvedState switch
    {
        InvoiceState.Draft => "#8E8E93",
        InvoiceState.Due => "#FF9500",
        InvoiceState.Sent => "#5856D6",
        InvoiceState.Paid => "#33BF56",
        InvoiceState.Uncollectible => "#FF3B30",
        _ => throw new NotImplementedException()
    });

    public bool DarkColor => InvoiceType.ColorStruct.IsDarkColor();
    public bool DarkStatus => StatusColorStruct.IsDarkColor();

    public string StatusText => Tools.GetString("InvoiceState_" + ResolvedState);

    public void SetCurrency(string currency)
    {
        Currency = currency;
        RaisePropertyChanged();
        foreach (var item in Items)
        {
            item.RaisePropertyChanged();
        }
    }

    /// <summary>
    /// A saved invoice is written back through DatabaseHelper. An unsaved one only raises a change
    /// notification.
    /// </summary>
    public void MarkAs(InvoiceState newState)
    {
        State = newState;

        if (newState == InvoiceState.Paid)
            Helper.CheckNags();
        
        if (ExistsInDatabase)
            DatabaseHelper.AddUpdateInvoice(this);
        else
            RaisePropertyChanged();
    }

    /// <summary>
    /// Allowed transitions are Draft to Sent or Paid, Sent to Paid or Uncollectible, and Paid or
    /// Uncollectible back to Draft. These use the stored State, not ResolvedState, so an overdue
    /// invoice is offered the Sent options.
    /// </summary>
    public List<InvoiceState> GetAvailableMarkAsStates()
    {
        var result = new List<InvoiceState>();

        if (State == InvoiceState.Draft)
            result.Add(InvoiceState.Sent);

        if (State is InvoiceState.Draft or InvoiceState.Sent)
            result.Add(InvoiceState.Paid);

        if (State == InvoiceState.Sent)
            result.Add(InvoiceState.Uncollectible);

        if (State is InvoiceState.Uncollectible or InvoiceState.Paid)
            result.Add(InvoiceState.Draft);

        return result;
    }

    /// <summary>
    /// Each InvoiceType flag uses 0 for "always show" and 2 for "show when useful"; any other value
    /// hides the column. Here, 2 shows line numbers only when there are at least two items.
    /// </summary>
    public bool ShowLineNo => InvoiceType.ShowLineItemNo == 0 || (InvoiceType.ShowLineItemNo == 2 && Items.Count > 1);
    public bool ShowDescription => InvoiceType.ShowDescription == 0;
    /// <summary>
    /// In conditional mode, quantity is shown when units are shown or when any item's quantity is
    /// not 1.
    /// </summary>
    public bool ShowQuantity => InvoiceType.ShowQuantity == 0 || (InvoiceType.ShowQuantity == 2 && (ShowUnit || Items.Any(x => x.Quantity != 1)));
    public bool ShowUnit => InvoiceType.ShowUnit == 0;
    public bool ShowUnitPrice => InvoiceType.ShowUnitPrice == 0;
    public bool ShowTax => InvoiceType.ShowTax == 0 || (InvoiceType.ShowTax == 2 && Items.Any(x => x.TaxPercent != 0));
    public bool ShowLineTotal => InvoiceType.ShowLineTotal == 0;

    public InvoiceItem AddLineItem()
    {
        var newItem = InvoiceItem.CreateNew(this);
        Items.Add(newItem);
        InvalidateTotals();
        return newItem;
    }

    /// <summary>
    /// An adjustment whose type equals AdjustmentType.TAX goes to Taxes, and every other type goes
    /// to Discounts. The InvoiceId is copied when the adjustment is created, so it is 0 for an
    /// unsaved invoice. TotalLines is announced because the totals are rebuilt on the next read.
    /// </summary>
    public InvoiceAdjustment AddAdjustment(string text, decimal value, int type)
    {
        var adjustment = new InvoiceAdjustment
        {
            InvoiceId = InvoiceId,
            Name = text,
            Value = value,
            Type = type
        };
        if (type == AdjustmentType.TAX)
            Taxes.Add(adjustment);
        else
            Discounts.Add(adjustment);
        InvalidateTotals();
        RaisePropertyChanged(nameof(TotalLines));
        return adjustment;
    }

    /// <summary>
    /// Date groupings are normalized to the start of their period, so every invoice in the same
    /// week, month or year yields an equal key.
    /// </summary>
    public object GetGroupingValue(ListGrouping grouping)
    {
        return grouping switch
        {
            ListGrouping.ByWeek => Helper.StartOfWeek(InvoiceDate),
            ListGrouping.ByMonth => InvoiceDate.StartOfMonth(),
            ListGrouping.ByYear => InvoiceDate.StartOfYear(),
            ListGrouping.ByClient => BuyerName,
            ListGrouping.ByInvoiceStatus => ResolvedState,
            ListGrouping.ByInvoiceType => InvoiceType,
            _ => throw new NotImplementedException()
        };
    }

    /// <summary>
    /// Only an unsaved invoice copies the due-date offset and currency from the first invoice with
    /// the same buyer name. If that invoice has no due date, DueDate becomes null. Returns whether
    /// such a reference was found.
    /// </summary>
    public bool SetClient(Client client)
    {
        BuyerName = client.Name;
        BuyerAddress = client.Address;
        var reference =
            !ExistsInDatabase ? DatabaseHelper.AllInvoices.Find(x => x.BuyerName == client.Name) : null;
        if (reference == null)
            return false;
        DueDate    = InvoiceDate + (reference.DueDate - reference.InvoiceDate);
        Currency   = reference.Currency;
        return true;
    }

    /// <summary>
    /// The invoice must be removed from the old type's Invoices list before InvoiceType is
    /// reassigned, because the removal reads the current type. An unsaved invoice instead copies
    /// non-blank payment terms and salutation from the first invoice of the new type.
    /// </summary>
    public void SetInvoiceType(InvoiceType invoiceType)
    {
        if (ExistsInDatabase)
            InvoiceType.Invoices.Remove(this);
        InvoiceTypeId = invoiceType.InvoiceTypeId;
        InvoiceType   = invoiceType;
        if (ExistsInDatabase)
        {
            InvoiceType.Invoices.Add(this);
            DatabaseHelper.AddUpdateInvoice(this);
        }
        else
        {
            var reference = DatabaseHelper.AllInvoices.OrderBy(x => x).FirstOrDefault(x => x.InvoiceType == invoiceType);
            if (reference != null && !string.IsNullOrWhiteSpace(reference.PaymentTerms))
            {
                PaymentTerms = reference.PaymentTerms;
            }
            if (reference != null && !string.IsNullOrWhiteSpace(reference.Salutation))
            {
                Salutation = reference.Salutation;
            }
            RaisePropertyChanged();
        }

    }

    private string GetLocalizedDateString(DateTime date)
    {
        // "d" is the short date pattern of the invoice type's culture.
        return date.ToString("d", InvoiceType.Culture);
    }
}

[Table("InvoiceItems"), Preserve(AllMembers = true)]
internal sealed class InvoiceItem : ObservableBase, IComparable<InvoiceItem>
{
    [PrimaryKey, NotNull, AutoIncrement]
    public int     InvoiceItemId { get; set; }
    [NotNull]
    public int InvoiceId     { get; set; }
    [NotNull]
    public int     OrderIndex    { get; set; }
    [NotNull]
    public string  Name          { get; set; } = string.Empty;
    [NotNull]
    public decimal Quantity      { get; set; } = 1;
    [NotNull]
    public decimal UnitPrice     { get; set; }
    [NotNull]
    public string Unit          { get; set; } = string.Empty;
    [NotNull]
    public decimal TaxPercent    { get; set; }

    internal Invoice Invoice     { get; set; }
    
    /// <summary>
    /// Also clears the parent's cached totals and notifies the parent, so Invoice must be set
    /// before this is called.
    /// </summary>
    public void NotifyChanged(string name = "")
    {
        RaisePropertyChanged(name);
        Invoice.InvalidateTotals();
        Invoice.RaisePropertyChanged();
    }

    /// <inheritdoc />
    public int CompareTo(InvoiceItem other)
    {
        // Sorts items by ascending OrderIndex, and this order is what keeps Invoice.Items sorted.
        return OrderIndex - other.OrderIndex;
    }

    /// <summary>
    /// The reference is this invoice if it already has items, else the last invoice for the same
    /// buyer, else the last invoice overall. The price and tax come from the reference's last item,
    /// and the unit is the one used most often in the reference. The item is appended at the index
    /// equal to the current count but is not added to Items; AddLineItem adds it.
    /// </summary>
    public static InvoiceItem CreateNew(Invoice invoice)
    {
        var referenceInvoice = invoice is { Items.Count: > 0 } ? invoice :
                                   DatabaseHelper.AllInvoices.LastOrDefault(x => x.BuyerName == invoice.BuyerName);
        if (referenceInvoice is not { Items.Count: > 0 })
            referenceInvoice = DatabaseHelper.AllInvoices.LastOrDefault();
        var foundItem = referenceInvoice?.Items.LastOrDefault();
        var unit = referenceInvoice?.Items.GroupBy(x => x.Unit).OrderByDescending(x => x.Count())
            .FirstOrDefault()?.FirstOrDefault()?.Unit  ?? "";
        return new InvoiceItem
        {
            Invoice       = invoice,
            InvoiceId     = invoice.InvoiceId,
            OrderIndex    = invoice.Items.Count,
            UnitPrice     = foundItem?.UnitPrice ?? 0,
            TaxPercent    = foundItem?.TaxPercent ?? 0,
            Unit          = unit
        };
    }

    /// <summary>
    /// AddLineItem assigns the next index, which is then overwritten with the source's OrderIndex
    /// so the original order is kept.
    /// </summary>
    public void CreateDuplicate(Invoice newInvoice)
    {
        var duplicate = newInvoice.AddLineItem();
        duplicate.Name          = Name;
        duplicate.OrderIndex    = OrderIndex;
        duplicate.UnitPrice     = UnitPrice;
        duplicate.Quantity      = Quantity;
        duplicate.Unit          = Unit;
        duplicate.TaxPercent    = TaxPercent;
    }
    
    /// <summary>
    /// Copies everything except Name, which the autocomplete already supplies.
    /// </summary>
    public void AutocompleteChosen(InvoiceItem suggestion)
    {
        Quantity = suggestion.Quantity;
        Unit = suggestion.Unit;
        UnitPrice = suggestion.UnitPrice;
        TaxPercent = suggestion.TaxPercent;
        NotifyChanged();
    }

    public string Name_SingleLine => Name.Replace('\n', ' ');
    public bool ExistsInDatabase => InvoiceItemId != 0;
    
    public decimal Total => (UnitPrice * Quantity).Round();
    public string TotalString => Helper.FormatPrice(Total, Invoice);
    /// <summary>
    /// A quantity of 2, a unit of "h" and a price of 50 read as "2 h × " followed by the formatted
    /// price. TrimEnd removes the trailing space when the unit is empty, and ShowUnit == 1 leaves
    /// the unit out entirely.
    /// </summary>
    public string AmountUnitPriceString => Quantity + (Invoice.InvoiceType.ShowUnit == 1 ? "" : (" " + Unit)).TrimEnd() + " × " + Helper.FormatPrice(UnitPrice, Invoice);

    /// <summary>
    /// Quantity shows up to ten decimals with none forced, while the unit price always shows at
    /// least two.
    /// </summary>
    public string QuantityString => Quantity.ToString("0.##########", Tools.CurrentCulture);
    public string UnitPriceString => UnitPrice.ToString("0.00########", Tools.CurrentCulture);
    public string TaxPercentString => TaxPercent.ToString("0.######", Tools.CurrentCulture);
}
