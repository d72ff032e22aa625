/*
 * Keeps the observable List that the invoices screen binds to: group headers built from
 * DatabaseHelper.AllInvoices by Settings.ListGrouping, each followed by its invoices while
 * expanded, with invoices hidden when their template is out of the filter. ReloadList rebuilds
 * everything. AddInvoice, RemoveInvoice, RearrangeInvoice and ToggleGrouping patch the list in
 * place and keep each invoice's Grouping pointing at its header. Descriptions of earlier line
 * items are also collected on a worker thread to feed suggestions.
 */
using MeltaRo;

namespace SubTotal;

/// <summary>
/// The invoice list as the invoices screen shows it: group headers by Settings.ListGrouping, each
/// followed by its invoices while it is expanded, filtered by template.
/// </summary>
static class ListManager
{
    public static SortedObservableCollection<ListEntry> List { get; } = new();

    /// <summary>
    /// Templates whose invoices are shown (or hidden when inverted); null shows all.
    /// </summary>
    public static List<InvoiceType> InvoiceTypeFilterList { get; set; }
    public static bool InvoiceTypeFilterInverted { get; set; }
    public static bool FilterActive => InvoiceTypeFilterList != null;

    /// <summary>
    /// Whether an invoice shows is decided by its template's IsInFilter, not by reading
    /// InvoiceTypeFilterList here.
    /// </summary>
    public static bool AppliesFilter(Invoice invoice) => invoice.InvoiceType.IsInFilter;

    public static void DisableFilter()
    {
        InvoiceTypeFilterList = null;
        InvoiceTypeFilterInverted = false;
        // A full reload is needed because headers whose invoices were all filtered out were never
        // added and must now appear.
        ReloadList();
    }

    public static void ReloadList()
    {
        List.Clear();
        var grouping = Settings.ListGrouping;
        if (grouping == ListGrouping.None)
        {
            // Every invoice, including hidden ones, loses its header reference, so RemoveInvoice
            // and RearrangeInvoice treat it as ungrouped.
            DatabaseHelper.AllInvoices.ForEach(x => x.Grouping = null);
            List.AddRange(DatabaseHelper.AllInvoices.Where(AppliesFilter));
            return;
        }
        foreach (var invoices in DatabaseHelper.AllInvoices.GroupBy(x => x.GetGroupingValue(grouping)))
        {
            // Each group keeps all invoices with the same key as children, filtered or not, and
            // starts expanded.
            var group = new GroupingItem(invoices.Key, invoices.ToList()) { IsCollapsed = false };
            foreach (var invoice in invoices)
                invoice.Grouping = group;
            AddGroup(group);
        }
    }

    static void AddGroup(GroupingItem group)
    {
        var invoices = group.FilteredChildInvoices;
        // A group with no invoice passing the filter gets no header. Its invoices still point to
        // it, but AddInvoice searches only List, so a new invoice with that key starts a fresh
        // group.
        if (invoices.Count == 0) return;
        List.Add(group);
        if (group.IsExpanded)
            List.AddRange(invoices);
    }

    public static void AddInvoice(Invoice invoice)
    {
        var grouping = Settings.ListGrouping;
        if (grouping == ListGrouping.None)
        {
            if (AppliesFilter(invoice)) List.Add(invoice);
            return;
        }
        // Only headers currently in List are searched.
        var group = List.OfType<GroupingItem>().FirstOrDefault(x => x.IsSameGrouping(invoice, grouping));
        if (group == null)
        {
            // If this single invoice is filtered out, AddGroup adds nothing.
            group = new GroupingItem(invoice.GetGroupingValue(grouping), [invoice]) { IsCollapsed = false };
            invoice.Grouping = group;
            AddGroup(group);
            return;
        }
        invoice.Grouping = group;
        group.AddChildInvoice(invoice);
        if (group.IsExpanded && AppliesFilter(invoice)) List.Add(invoice);
    }

    public static void RemoveInvoice(Invoice invoice)
    {
        List.Remove(invoice);
        if (invoice.Grouping is not { } group) return;
        group.RemoveChildInvoice(invoice);
        // The header goes once no visible child is left, even if hidden children remain in the
        // group.
        if (group.FilteredChildInvoices.Count == 0) List.Remove(group);
        invoice.Grouping = null;
    }

    /// <summary>
    /// Puts a changed invoice in its place again, moving it to another group when the value it is
    /// grouped by changed.
    /// </summary>
    public static void RearrangeInvoice(Invoice invoice)
    {
        var grouping = Settings.ListGrouping;
        // "!= true" also catches a null Grouping, for example an invoice added while grouping was
        // None. Both that case and a changed grouping value take the remove-then-add path.
        if (grouping != ListGrouping.None && invoice.Grouping?.IsSameGrouping(invoice, grouping) != true)
        {
            RemoveInvoice(invoice);
            AddInvoice(invoice);
        }
        else
            List.RearrangeItem(invoice);
    }

    public static void ToggleGrouping(GroupingItem group)
    {
        // The flag flips before the loop, so the loop reads the new state: collapsing removes the
        // visible children, expanding adds them back.
        group.IsCollapsed = !group.IsCollapsed;
        foreach (var invoice in group.FilteredChildInvoices)
        {
            if (group.IsCollapsed) List.Remove(invoice);
            else List.Add(invoice);
        }
        group.RaisePropertyChanged();
    }

    /// <summary>
    /// Earlier line items by description, newest first, one per description; null until built.
    /// </summary>
    public static List<InvoiceItem> DescriptionCache { get; set; }

    /// <summary>
    /// The work runs on the thread pool. DescriptionCache is assigned only once the list is
    /// complete, so readers see either null or the whole list.
    /// </summary>
    public static Task BuildDescriptionCache() => Task.Run(() =>
    {
        // Newest invoices come first and DistinctBy keeps the first item per name, so each name
        // maps to its most recent line item.
        DescriptionCache = DatabaseHelper.AllInvoices.OrderByDescending(x => x.InvoiceDate)
            .SelectMany(x => x.Items).DistinctBy(x => x.Name).ToList();
    });

    public static List<InvoiceItem> GetDescriptionSuggestions(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || DescriptionCache == null) return [];
        // The exact text is left out by case-sensitive equality, but matching ignores case. For
        // the text "Paint", an item named "paint" is still suggested.
        return DescriptionCache.Where(x => x.Name != text && x.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)).ToList();
    }
}
