/*
 * Tests the invoice list, the editor, its dialogs and the import on the device through
 * DeviceProcess.Run scripts, checking the printed screens and the rows in the app's SQLite file;
 * InvoiceRulesTests calls the totals, numbering, state, parsing, grouping and price-format rules
 * directly in the shared app fixture. Seeded prepares a data folder so screen tests start from one
 * known invoice, and After picks the screen printed after a given command. Tests on the shared app
 * add invoices to DatabaseHelper.AllInvoices and change settings only inside try blocks, undoing
 * both in finally so later tests in the collection find the app unchanged.
 */
using System.Globalization;
using SQLite;

namespace SubTotal.Tests;

/// <summary>The invoice list, the editor and its dialogs, and the import, run on the device.</summary>
public sealed class InvoicesTests
{
    /// <summary>The screen printed after the n-th (from 0) run of this command.</summary>
    static string After(string output, string command, int n = 0) => SettingsJobTests.After(output, command, n);

    /// <summary>
    /// Opens the app's database file inside the data folder; callers dispose the connection.
    /// </summary>
    static SQLiteConnection Db(string data) => new(Path.Combine(data, "files", "data.db"));

    /// <summary>A data folder after a first start, with one stored invoice dated today; the templates show units.</summary>
    static string Seeded(int extraItems = 0)
    {
        var data = DeviceProcess.NewDataDir();
        // A first start answers the opening dialog, so the database exists before rows are
        // inserted directly.
        DeviceProcess.Run(data, "dialog positive");
        using var db = Db(data);
        // ShowUnit is cleared on every invoice type.
        db.Execute("UPDATE InvoiceTypes SET ShowUnit=0");
        var invoice = new Invoice { InvoiceTypeId = 1, CompanyId = 1, InvoiceNo = "A-1", InvoiceDate = DateTime.Today, DueDate = DateTime.Today.AddDays(14),
            Currency = "EUR", BuyerName = "ACME Ltd", BuyerAddress = "1 Road\nTown", PaymentTerms = "Pay soon" };
        // Insert fills invoice.InvoiceId, which the item and adjustment rows below refer to.
        db.Insert(invoice);
        // Consulting is 2 × 50 at 19%; Travel and Hotel set no quantity.
        db.Insert(new InvoiceItem { InvoiceId = invoice.InvoiceId, OrderIndex = 0, Name = "Consulting", Quantity = 2, Unit = "h", UnitPrice = 50, TaxPercent = 19 });
        db.Insert(new InvoiceItem { InvoiceId = invoice.InvoiceId, OrderIndex = 1, Name = "Travel", UnitPrice = 30, TaxPercent = 7 });
        db.Insert(new InvoiceItem { InvoiceId = invoice.InvoiceId, OrderIndex = 2, Name = "Hotel", UnitPrice = 80, TaxPercent = 7 });
        // Extra items take OrderIndex 3 upward; with 56 of them the invoice holds 59 items, one
        // short of the limit of 60.
        for (var i = 0; i < extraItems; i++)
            db.Insert(new InvoiceItem { InvoiceId = invoice.InvoiceId, OrderIndex = 3 + i, Name = "x" + i, UnitPrice = 1 });
        db.Insert(new InvoiceAdjustment { InvoiceId = invoice.InvoiceId, Type = AdjustmentType.TAX, Name = "Extra", Value = 5 });
        db.Insert(new InvoiceAdjustment { InvoiceId = invoice.InvoiceId, Type = AdjustmentType.DISCOUNT, Name = "Loyal", Value = 10 });
        return data;
    }

    [Fact]
    public void ANewInvoiceIsFilledInAndSavedIntoTheList()
    {
        var data = DeviceProcess.NewDataDir();
        // Builds an estimate in the editor with dates, the client dialog, EUR, two items, a
        // surcharge and a discount, then saves it.
        var output = DeviceProcess.Run(data, "dialog positive", "tap addFloatingActionButton", "menu Estimate",
            "type invoice_no E-7", "tap invoice_date", "date 2020-03-02", "tap invoice_due_date", "date 2020-03-16",
            "tap client_picker", "type clientname ACME Ltd", @"type clientaddress 1 Road\nTown", "dialog positive",
            "pick currency_picker " + Currency.All.FindIndex(x => x.Name == "EUR"), "type payment_terms Pay in 14 days", "type details Thanks",
            "tap addItem", "type invoiceline Consulting", "type editTextAmount 2", "type editTextUnitPrice 50", "type editTextTax 19",
            "type editTextAmount 2x", "dialog positive",
            "tap addItem", "type invoiceline Travel", "type editTextAmount 1", "type editTextUnitPrice 30", "type editTextTax 7", "dialog positive",
            "tap addAdjustment", "menu Surcharge", "type invoicename Extra", "type editTextPercentage 5", "dialog positive",
            "tap addAdjustment", "menu Discount", "type invoicename Loyal", "type editTextPercentage 10", "dialog positive",
            "menu action_save");

        Assert.Contains("toolbar: \"New invoice\" / \"Estimate - Draft\"", After(output, "menu Estimate"));
        // "2x" is refused while the line total keeps the last valid 2 × 50 = €100.00; confirming
        // the dialog stores quantity 2.
        var badNumber = After(output, "type editTextAmount 2x");
        Assert.Contains("editTextAmount TextInputEditText \"2x\" error=\"Invalid number\"", badNumber);
        Assert.Contains("linetotal TextInputEditText \"€100.00\"", badNumber);
        // The Surcharge menu opens a dialog titled "Fee".
        Assert.Contains("dialog (AdjustmentDialog): \"Fee\"", After(output, "menu Surcharge"));
        Assert.Contains("dialog (AdjustmentDialog): \"Discount\"", After(output, "menu Discount"));
        // Index 5 is the sixth confirmation, the one for the discount. Totals: items 100 + 30 =
        // 130, 10% discount -13, subtotal 117, 7% VAT on the discounted 27 = 1.89, 19% VAT on 90 =
        // 17.10, 5% extra on 117 = 5.85, total 141.84.
        var totals = After(output, "dialog positive", 5);
        var rows = new[] { ("Items Total", "€130.00"), ("Loyal (10%)", "-€13.00"), ("Subtotal", "€117.00"), ("VAT (7%)", "€1.89"),
            ("VAT (19%)", "€17.10"), ("Extra (5%)", "€5.85"), ("Total", "€141.84") };
        // Matches all totals rows as one block, in order and with the printed indentation.
        Assert.Contains(string.Join("\n", rows.Select((r, i) => $"      [{i}]\n        textViewTitle TextView \"{r.Item1}\"\n        textViewValue TextView \"{r.Item2}\"")), totals);
        var list = After(output, "menu action_save");
        Assert.Contains("invoiceNumber TextView \"Estimate #E-7\"", list);
        Assert.Contains("invoiceTotal TextView \"€141.84\"", list);

        using var db = Db(data);
        var invoice = db.Table<Invoice>().Single();
        // InvoiceTypeId 2 is the Estimate type chosen first; the details text is stored as
        // Salutation.
        Assert.Equal((2, "E-7", "ACME Ltd", "1 Road\nTown", "EUR", "Pay in 14 days", "Thanks", new DateTime(2020, 3, 16)),
            (invoice.InvoiceTypeId, invoice.InvoiceNo, invoice.BuyerName, invoice.BuyerAddress, invoice.Currency, invoice.PaymentTerms, invoice.Salutation, invoice.DueDate));
        Assert.Equal(["Consulting 2 50 19", "Travel 1 30 7"],
            db.Table<InvoiceItem>().OrderBy(x => x.OrderIndex).ToList().Select(x => FormattableString.Invariant($"{x.Name} {x.Quantity:0.##} {x.UnitPrice:0.##} {x.TaxPercent:0.##}")));
        // Ordered by Type, the added tax prints as 0 and the discount as 1.
        Assert.Equal(["0 Extra 5", "1 Loyal 10"], db.Table<InvoiceAdjustment>().OrderBy(x => x.Type).ToList().Select(x => FormattableString.Invariant($"{x.Type} {x.Name} {x.Value:0.##}")));
    }

    [Fact]
    public void EditsOfAStoredInvoiceAreKeptAndAnUnsavedNewOneIsNot()
    {
        var data = Seeded();
        using (var db = Db(data))
            db.Execute("UPDATE Invoices SET InvoiceDate=?, DueDate=?", new DateTime(2020, 1, 1).Ticks, new DateTime(2020, 1, 15).Ticks);

        // After the drag Hotel is first, so item 1 is Consulting; the negative answers on it and
        // on totals row 1 remove that item and the Loyal discount. Cancelling the due-date picker
        // clears the due date, and the last new invoice is left with back without saving.
        var output = DeviceProcess.Run(data, "dialog positive", "tap recyclerview 0", "type payment_terms Pay now",
            "drag invoice_items 2 0", "tap invoice_items 1", "dialog negative", "tap total_items 1", "dialog negative",
            "tap buttonYellow", "menu Sent", "tap buttonYellow", "menu Paid", "menu action_type", "menu Estimate",
            "tap invoice_due_date", "tap cancel_button", "back",
            "tap addFloatingActionButton", "menu Invoice", "type invoice_no N-1", "back");

        // Sent with a past due date shows as Due in the toolbar.
        Assert.Contains("toolbar: \"Invoice #A-1\" / \"Invoice - Due\"", After(output, "menu Sent"));
        Assert.Contains("invoiceStatus TextView \"Paid\"", After(output, "back"));
        using var stored = Db(data);
        var invoice = stored.Table<Invoice>().Single();
        // Single() proves the unsaved new invoice was not stored; the type change, Paid, the
        // cleared due date and the new terms were kept.
        Assert.Equal((2, InvoiceState.Paid, null, "Pay now"), (invoice.InvoiceTypeId, invoice.State, invoice.DueDate, invoice.PaymentTerms));
        Assert.Equal(["0 Hotel", "1 Travel"], stored.Table<InvoiceItem>().OrderBy(x => x.OrderIndex).ToList().Select(x => $"{x.OrderIndex} {x.Name}"));
        Assert.Equal(["Extra"], stored.Table<InvoiceAdjustment>().ToList().Select(x => x.Name));
    }

    [Fact]
    public void EarlierClientsAndLineItemsAreSuggested()
    {
        var data = Seeded();

        // Picks the stored client, types the taken number A-1 and picks the suggested item; a
        // second invoice adds "Hosting, 12 months" to check that a name with a comma is suggested
        // whole.
        var output = DeviceProcess.Run(data, "dialog positive", "tap addFloatingActionButton", "menu Invoice",
            "pick currency_picker 0", "tap invoice_due_date", "tap cancel_button",
            "tap client_picker", "pick clientname 0", "dialog positive", "type invoice_no A-1",
            "tap addItem", "type invoiceline cons", "wait 400", "pick invoiceline 0", "dialog positive", "menu action_save",
            "tap addFloatingActionButton", "menu Invoice", "tap addItem", "type invoiceline Hosting, 12 months", "type editTextUnitPrice 9",
            "dialog positive", "menu action_save", "tap addFloatingActionButton", "menu Invoice", "tap addItem", "type invoiceline host", "wait 400");

        Assert.Contains("clientaddress TextInputEditText \"1 Road\\nTown\"", After(output, "pick clientname 0"));
        Assert.Contains("invoiceline MaterialAutoCompleteTextView \"cons\" choices: Consulting", After(output, "wait 400"));
        // Choosing the suggested item also fills its unit, h.
        Assert.Contains("editTextUnit TextInputEditText \"h\"", After(output, "pick invoiceline 0"));
        Assert.Contains("invoiceline MaterialAutoCompleteTextView \"host\" choices: Hosting, 12 months", After(output, "wait 400", 1));
        // A-1 belongs to the seeded invoice, so the number becomes A-2 on save.
        Assert.Contains("toast: Invoice number A-1 is empty or already in use. It was changed to A-2.", output);
        using var db = Db(data);
        var invoice = db.Table<Invoice>().Single(x => x.InvoiceNo == "A-2");
        // Although currency 0 was picked and the due date cleared before, the stored invoice has
        // EUR and a 14-day term like the seeded one, so both came with the chosen client.
        Assert.Equal(("ACME Ltd", "1 Road\nTown", "EUR", 14), (invoice.BuyerName, invoice.BuyerAddress, invoice.Currency, (invoice.DueDate - invoice.InvoiceDate)?.Days));
        var item = db.Table<InvoiceItem>().Single(x => x.InvoiceId == invoice.InvoiceId);
        Assert.Equal(("Consulting", 2m, "h", 50m, 19m), (item.Name, item.Quantity, item.Unit, item.UnitPrice, item.TaxPercent));
    }

    [Fact]
    public void TheListGroupsAndItsContextMenuDuplicatesMarksAndDeletes()
    {
        var data = Seeded(extraItems: 56);

        // Grouping 2 is set in the settings; tapping the group row twice collapses and reopens it.
        var output = DeviceProcess.Run(data, "dialog positive", "nav nav_settings", "pref pref_listGrouping 2", "nav nav_invoices",
            "tap recyclerview 0", "tap recyclerview 0",
            "long recyclerview 1", "menu Duplicate", "long recyclerview 1", "menu invoicestatus_button", "menu Sent",
            "long recyclerview 1", "menu invoicetype_button", "menu Estimate",
            "tap recyclerview 2", "tap addItem", "dialog positive", "tap addItem", "back",
            "long recyclerview 1", "menu deleteItem", "dialog positive", "long recyclerview 1", "menu deleteItem", "dialog positive");

        // Collapsed, only the group row is left; reopened, the group and its invoice make 2 rows.
        Assert.Contains("recyclerview RecyclerView (1 rows)", After(output, "tap recyclerview 0"));
        Assert.Contains("recyclerview RecyclerView (2 rows)", After(output, "tap recyclerview 0", 1));
        // The copy keeps the extra tax and the discount, so both show the same total.
        var totals = TemplatesJobTests.Texts(After(output, "menu Duplicate"), "invoiceTotal");
        Assert.Equal(2, totals.Count);
        Assert.Equal(totals[0], totals[1]);
        // The copy was numbered A-2; after marking it Sent and changing it to Estimate, the list
        // holds the group and two invoices.
        var changed = After(output, "menu Estimate");
        Assert.Contains("recyclerview RecyclerView (3 rows)", changed);
        Assert.Contains("invoiceNumber TextView \"Estimate #A-2\"", changed);
        Assert.Contains("invoiceStatus TextView \"Sent\"", changed);
        // The first add would be the 60th item and is allowed; the second add is refused with a
        // toast.
        Assert.DoesNotContain("toast:", After(output, "tap addItem"));
        Assert.Contains("toast: An invoice can have at most 60 line items.", After(output, "tap addItem", 1));
        Assert.Contains("message: \"Do you want to delete this invoice?\"", After(output, "menu deleteItem"));
        // Index 3 confirms the second delete, after which the list shows its empty text.
        Assert.Contains("noinvoicesyetTextView TextView \"No invoices yet.", After(output, "dialog positive", 3));
        using var db = Db(data);
        Assert.Equal(0, db.Table<Invoice>().Count());
    }

    [Fact]
    public void AnInvoiceFromTheTimeTrackingAppOpensInTheEditor()
    {
        var data = DeviceProcess.NewDataDir();
        var file = Path.Combine(data, "invoice.json");
        // The currency is given as a symbol and the first quantity has three decimals.
        File.WriteAllText(file, """{"Currency":"€","Items":[{"Name":"Development","Quantity":1.335,"UnitPrice":80},{"Name":"Meeting","Quantity":0.5,"UnitPrice":60}]}""");

        // The same file is sent twice: with protocol 1 it opens the editor; after back, protocol 2
        // with a newer version shows a message instead.
        var output = DeviceProcess.Run(data, "dialog positive", $"intent zenvafen.subtotal.invoice invoice=@{file} protocolVersion=1 version=1.0", "back",
            $"intent zenvafen.subtotal.invoice invoice=@{file} protocolVersion=2 version=2.4.0");

        var imported = After(output, "intent zenvafen.subtotal.invoice invoice=@" + file + " protocolVersion=1 version=1.0");
        // The € symbol resolves to EUR and the quantity 1.335 is shown as 1.34.
        Assert.Contains("currency_picker MaterialAutoCompleteTextView \"EUR\"", imported);
        Assert.Contains("lineItemName TextView \"Development\"\n        lineItemAmount TextView \"1.34 × €80.00\"", imported);
        Assert.Contains("lineItemAmount TextView \"0.5 × €60.00\"", imported);
        var newer = After(output, "intent zenvafen.subtotal.invoice invoice=@" + file + " protocolVersion=2 version=2.4.0");
        // The newer protocol names the version needed and loads no items.
        Assert.Contains("needs SubTotal 2.4.0 or later", newer);
        Assert.DoesNotContain("lineItemName", newer);
        using var db = Db(data);
        // Neither import stores an invoice by itself.
        Assert.Equal(0, db.Table<Invoice>().Count());
    }
}

/// <summary>The rules the invoice screens rest on, called directly in the shared app.</summary>
[Collection("app")]
public sealed class InvoiceRulesTests(AppFixture app)
{
    /// <summary>An invoice in memory; items are "PRICE@TAX", adjustments are percentages.</summary>
    static Invoice Build(int taxMode, string items, string discounts = "", string taxes = "")
    {
        // The type language is fixed to en-US so formatting does not follow the device; items keep
        // input order and set no quantity.
        var type = InvoiceType.CreateNew();
        type.Language = "en-US";
        type.TaxMode = taxMode;
        var invoice = new Invoice { InvoiceType = type, Currency = "USD", InvoiceNo = "T", InvoiceDate = DateTime.Today };
        // "100@19" splits on ',' then '@' and is parsed invariantly as unit price 100 at 19% tax.
        foreach (var item in items.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('@')))
            invoice.Items.Add(new InvoiceItem { Invoice = invoice, OrderIndex = invoice.Items.Count, UnitPrice = decimal.Parse(item[0], CultureInfo.InvariantCulture), TaxPercent = decimal.Parse(item[1], CultureInfo.InvariantCulture) });
        foreach (var d in discounts.Split(',', StringSplitOptions.RemoveEmptyEntries))
            invoice.AddAdjustment("D", decimal.Parse(d, CultureInfo.InvariantCulture), AdjustmentType.DISCOUNT);
        foreach (var t in taxes.Split(',', StringSplitOptions.RemoveEmptyEntries))
            invoice.AddAdjustment("T", decimal.Parse(t, CultureInfo.InvariantCulture), AdjustmentType.TAX);
        return invoice;
    }

    /// <summary>
    /// In the gross case each discounted item is divided by one plus its rate plus the added rate:
    /// Travel 27 / 1.12 = 24.11, tax 7% = 1.69; Consulting 90 / 1.24 = 72.58, tax 19% = 13.79; 5%
    /// of 96.69 = 4.83. A 0% item with a -100% added tax would give a divisor of 0 and yields an
    /// InvalidTax line of 0 instead.
    /// </summary>
    [Theory]
    // Net: discounts come off the item sum, item taxes per rate on the discounted amounts, added taxes on the net amount.
    [InlineData(0, "100@19,30@7", "10,5", "5", "LineItemSum 130|Discount -13|Discount -6.5|Subtotal 110.5|Tax 1.79|Tax 16.15|Tax 5.53|GrandTotal 133.97")]
    [InlineData(0, "100@0", "", "", "GrandTotal 100")]
    // Gross: the discounted sum is the total, taxes are taken out of it.
    [InlineData(1, "100@19,30@7", "10", "5", "LineItemSum 130|Discount -13|GrandTotal 117|Tax 1.69|Tax 13.79|Tax 4.83|Subtotal 96.69")]
    [InlineData(1, "119@19", "", "", "GrandTotal 119|Tax 19|Subtotal 100")]
    [InlineData(1, "100@0", "", "-100", "GrandTotal 100|InvalidTax 0")]
    public void TotalsFollowTheTaxMode(int taxMode, string items, string discounts, string taxes, string expected)
    {
        var lines = app.Device.OnMain(() => Build(taxMode, items, discounts, taxes).TotalLines.Select(x => FormattableString.Invariant($"{x.Type} {x.Value:0.##}")).ToList());
        Assert.Equal(expected, string.Join("|", lines));
    }

    [Theory]
    [InlineData("", null, "1")]
    [InlineData("no number", null, "1")]
    [InlineData("INV-0099", null, "INV-0100")]
    [InlineData("999", null, "1000")]
    [InlineData("{Y}-005", null, "{Y}-006")]
    [InlineData("INV-{Y}", null, "INV-{Y+1}")]
    // Newest first, one step each without a base: 8 is taken, so the older 8 gives 9.
    [InlineData("7,8", null, "9")]
    // With a base the step grows until a number is free.
    [InlineData("A-1,A-2", "A-1", "A-3")]
    public void UniqueInvoiceNumbersCountUpFromExistingOnes(string existing, string baseNo, string expected)
    {
        // Replaces {Y} and {Y+1} with this and next year, so the cases hold in any year.
        string Year(string s) => s?.Replace("{Y+1}", (DateTime.Today.Year + 1).ToString()).Replace("{Y}", DateTime.Today.Year.ToString());
        var result = app.Device.OnMain(() =>
        {
            // Invoices are dated today, yesterday and so on in list order, so the first one is the
            // newest.
            var invoices = Year(existing).Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select((no, i) => new Invoice { InvoiceNo = no, InvoiceDate = DateTime.Today.AddDays(-i) }).ToList();
            // They are in the shared list only for this call and are removed in finally, even if
            // it throws.
            DatabaseHelper.AllInvoices.AddRange(invoices);
            // Without a base the next number comes from the existing ones: INV-0099 keeps its
            // width as INV-0100, 999 grows to 1000, and text with no number starts at 1.
            try { return Helper.GetUniqueInvoiceNo(baseNo == null ? null : invoices.First(x => x.InvoiceNo == baseNo)); }
            finally { invoices.ForEach(x => DatabaseHelper.AllInvoices.Remove(x)); }
        });
        Assert.Equal(Year(expected), result);
    }

    [Theory]
    [InlineData("Draft", "Sent,Paid")]
    [InlineData("Sent", "Paid,Uncollectible")]
    [InlineData("Paid", "Draft")]
    [InlineData("Uncollectible", "Draft")]
    public void MarkAsOffersTheNextStates(string state, string expected) =>
        Assert.Equal(expected, string.Join(",", new Invoice { State = Enum.Parse<InvoiceState>(state) }.GetAvailableMarkAsStates()));

    [Theory]
    [InlineData("Sent", -1, "Due")]
    [InlineData("Sent", 0, "Due")]
    [InlineData("Sent", 1, "Sent")]
    [InlineData("Sent", null, "Sent")]
    [InlineData("Paid", -1, "Paid")]
    [InlineData("Draft", -1, "Draft")]
    public void ASentInvoiceFromItsDueDateOnIsDue(string state, int? dueInDays, string expected) =>
        Assert.Equal(expected, new Invoice { State = Enum.Parse<InvoiceState>(state), DueDate = dueInDays == null ? null : DateTime.Today.AddDays(dueInDays.Value) }.ResolvedState.ToString());

    [Theory]
    [InlineData("en-US", " 12.5 ", false, true, 12.5)]
    [InlineData("en-US", "1,234.5", false, true, 1234.5)]
    [InlineData("en-US", "-3", false, false, 0)]
    [InlineData("en-US", "-3", true, true, -3)]
    [InlineData("en-US", "", false, true, 0)]
    [InlineData("en-US", "-", true, true, 0)]
    [InlineData("en-US", "-", false, false, 0)]
    [InlineData("en-US", "2x", false, false, 0)]
    [InlineData("de-DE", "2,75", false, true, 2.75)]
    [InlineData("de-DE", "3.5", false, true, 3.5)]
    [InlineData("de-DE", "1.500", false, true, 1500)]
    // What the current culture can't read is read the invariant way.
    [InlineData("fr-FR", "2.5", false, true, 2.5)]
    public void NumbersAreParsedInTheCurrentCulture(string culture, string text, bool allowNegative, bool ok, double expected)
    {
        var (result, value) = app.Device.OnMain(() =>
        {
            // The culture is switched for the call and put back in finally, since the app is
            // shared.
            var saved = MeltaRo.Tools.CurrentCulture;
            MeltaRo.Tools.CurrentCulture = new CultureInfo(culture);
            // On failure the value is 0: "2x", "-3" without allowNegative and a lone "-" are
            // refused, while "" and, with negatives allowed, "-" succeed as 0. In de-DE "1.500"
            // reads as 1500 with dot grouping, yet "3.5" reads as 3.5.
            try { return (MeltaRo.Tools.TryParse(text, allowNegative, out decimal v), v); }
            finally { MeltaRo.Tools.CurrentCulture = saved; }
        });
        Assert.Equal((ok, (decimal)expected), (result, value));
    }

    [Theory]
    // Without grouping: newest first, then number descending.
    [InlineData("None", false, "A-3|A-10|A-2|A-1")]
    [InlineData("ByMonth", false, "[2020-03]|A-3|A-10|[2020-01]|A-2|A-1")]
    [InlineData("ByMonth", true, "[2020-03]|A-3|A-10|[2020-01]")]
    [InlineData("ByClient", false, "[Alpha]|A-10|A-1|[Beta]|A-3|A-2")]
    public void TheListIsSortedAndGrouped(string grouping, bool collapseJanuary, string expected)
    {
        var rows = app.Device.OnMain(() =>
        {
            // The first stored invoice type is borrowed for these in-memory invoices.
            var type = DatabaseHelper.AllInvoiceTypes[0];
            // A-3 and A-10 share 5 March 2020, A-1 and A-2 fall in January, and the clients split
            // them into Alpha and Beta.
            var invoices = new[] { ("A-1", 1, 10, "Alpha"), ("A-2", 1, 20, "Beta"), ("A-3", 3, 5, "Beta"), ("A-10", 3, 5, "Alpha") }
                .Select(x => new Invoice { InvoiceNo = x.Item1, InvoiceDate = new DateTime(2020, x.Item2, x.Item3), BuyerName = x.Item4, InvoiceType = type, Currency = "USD" }).ToList();
            DatabaseHelper.AllInvoices.AddRange(invoices);
            try
            {
                Settings.ListGrouping = Enum.Parse<ListGrouping>(grouping);
                // Collapses the group that holds A-1, which is the January group under ByMonth.
                if (collapseJanuary) ListManager.ToggleGrouping(ListManager.List.OfType<GroupingItem>().First(g => g.ChildInvoices.Contains(invoices[0])));
                // Only these invoices and their groups, whatever else the shared app holds.
                return ListManager.List.Where(x => x is GroupingItem g ? g.ChildInvoices.Intersect(invoices).Any() : invoices.Contains(x)).Select(x => x is GroupingItem g ? $"[{g.GroupingDate?.ToString("yyyy-MM") ?? g.GroupingClient}]" : ((Invoice)x).InvoiceNo).ToList();
            }
            finally
            {
                // Removes the test invoices and sets grouping back to None.
                invoices.ForEach(x => DatabaseHelper.AllInvoices.Remove(x));
                Settings.ListGrouping = ListGrouping.None;
            }
        });
        Assert.Equal(expected, string.Join("|", rows));
    }

    [Theory]
    [InlineData(0, "en-US", "USD", 1234.5, "$1,234.50")]
    [InlineData(0, "en-US", "EUR", -3, "-€3.00")]
    [InlineData(0, "de-DE", "EUR", 1234.5, "1.234,50 €")]
    [InlineData(1, "en-US", "USD", 1234.5, "USD 1,234.50")]
    [InlineData(1, "en-US", "USD", -3, "USD -3.00")]
    [InlineData(1, "de-DE", "EUR", 1234.5, "1.234,50 EUR")]
    [InlineData(1, "de-DE", "EUR", -3, "-3,00 EUR")]
    public void PricesShowTheSymbolOrTheCode(int format, string language, string currency, double price, string expected)
    {
        var text = app.Device.OnMain(() =>
        {
            // The currency format setting is restored in finally.
            var saved = Settings.CurrencyFormat;
            Settings.CurrencyFormat = format;
            try
            {
                // An empty invoice is enough, since only its language and currency are read.
                var invoice = Build(0, "");
                invoice.InvoiceType.Language = language;
                invoice.Currency = currency;
                // The space before a trailing symbol is a no-break one in some ICU versions.
                return Helper.FormatPrice((decimal)price, invoice).Replace('\u00a0', ' ');
            }
            finally { Settings.CurrencyFormat = saved; }
        });
        // Format 0 puts the minus before the culture's symbol; format 1 uses the code, before the
        // amount in en-US and after it in de-DE, with the minus on the amount.
        Assert.Equal(expected, text);
    }
}
