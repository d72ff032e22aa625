/*
 * Tests invoice templates in two ways. TemplatesJobTests drive the app through DeviceProcess.Run
 * with scripted commands, then read its printed screen output and sometimes the SQLite database in
 * the data directory. TemplateRuleTests call the template rules directly on the shared app
 * fixture. A data directory from NewDataDir keeps its state across runs, so a later Run on the
 * same directory sees what an earlier one saved, and EndTrial can only change the prefs between
 * runs. Texts pulls view texts out of the output, and splitting the output on a command echo
 * limits an assertion to what followed that command.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MeltaRo;
using SQLite;

namespace SubTotal.Tests;

/// <summary>
/// Texts matches lines made of an optional indent, the view id, one word and then a text in double
/// quotes, so a line reading invoiceTypeName TextView "Quote" yields Quote.
/// </summary>
public sealed class TemplatesJobTests
{
    /// <summary>The texts of the views with this id in the output, in order.</summary>
    internal static List<string> Texts(string output, string id) =>
        Regex.Matches(output, "^ *" + id + @" \w+ ""([^""]*)""", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToList();

    /// <summary>Moves the installation date back a month, so the trial is over at the next start.</summary>
    internal static void EndTrial(string data)
    {
        // Only the first file in shared_prefs is edited, so an earlier run must have written the
        // prefs file that holds installationDate.
        var file = Directory.GetFiles(Path.Combine(data, "shared_prefs"))[0];
        var prefs = JsonNode.Parse(File.ReadAllText(file))!;
        // The stored value is read as a long count of ticks, so thirty days' worth of ticks is
        // taken off it.
        prefs["installationDate"]!["value"] = (long)prefs["installationDate"]!["value"]! - TimeSpan.FromDays(30).Ticks;
        File.WriteAllText(file, prefs.ToJsonString());
    }

    [Fact]
    public void ADraggedOrderHoldsAfterARestart()
    {
        // Both runs share this directory, so the second run reads the order the first one saved.
        var data = DeviceProcess.NewDataDir();
        var dragged = DeviceProcess.Run(data, "dialog positive", "nav nav_invoice_types", "drag recyclerview 0 1");
        var restarted = DeviceProcess.Run(data, "nav nav_invoice_types");

        // The dragged output prints the list twice, before and after row 0 is dragged onto row 1;
        // after the restart only the swapped order shows.
        Assert.Equal(["Invoice", "Estimate", "Estimate", "Invoice"], Texts(dragged, "invoiceTypeName"));
        Assert.Equal(["Estimate", "Invoice"], Texts(restarted, "invoiceTypeName"));
    }

    [Fact]
    public void ASavedNewTemplateIsListedAndOfferedAndAnUnsavedOneIsDropped()
    {
        // After Quote is saved, a second template is named Dropped and then left with back,
        // without saving.
        var output = DeviceProcess.Run(DeviceProcess.NewDataDir(), "dialog positive", "nav nav_invoice_types",
            "tap addFloatingActionButton", "type nameBox Quote", "type headingBox Quotation", "menu save",
            "tap addFloatingActionButton", "type nameBox Dropped", "back",
            "nav nav_invoices", "tap addFloatingActionButton");

        Assert.Contains("headingBox TextInputEditText \"Invoice\"", output);
        // The text after the back command covers the template list and the new invoice, where only
        // the three saved templates appear.
        Assert.Equal(["Invoice", "Estimate", "Quote"], Texts(output.Split("> back")[1], "invoiceTypeName"));
        Assert.Matches(@"popup menu:\n  1 ""Invoice""\n  2 ""Estimate""\n  3 ""Quote""\n", output);
    }

    [Fact]
    public void EditedLabelsTheGrossButtonAndALanguageReachTheTemplatesInvoices()
    {
        var data = DeviceProcess.NewDataDir();
        // The localePicker pick command takes an index into SupportedLanguages, so the Italian
        // entry is looked up by its code.
        var italian = Helper.SupportedLanguages.FindIndex(x => x.Code == "it-IT");
        // The script saves an invoice on the Invoice template with one item at 100 and 20% tax. It
        // then relabels row 0 and makes it tax-inclusive, which brings up the warning because an
        // invoice uses it. Finally it reopens the invoice and gives row 1 (Estimate) the Italian
        // language.
        var output = DeviceProcess.Run(data, "dialog positive", "tap addFloatingActionButton", "menu Invoice",
            "tap addItem", "type invoiceline Work", "type editTextUnitPrice 100", "type editTextTax 20", "dialog positive",
            "menu action_save", "nav nav_invoice_types", "tap recyclerview 0", "type totalSumBox Grand", "check taxInclusive",
            "dialog positive", "back", "nav nav_invoices", "tap recyclerview 0", "back",
            "nav nav_invoice_types", "tap recyclerview 1", $"pick localePicker {italian}", "back");

        Assert.Contains("message: \"Invoices already use this template. Changing the tax mode changes their totals.\"", output);
        // Gross prices: the total is the items' sum and contains the tax.
        var totals = output.Split("> tap recyclerview 0")[^1];
        Assert.Equal(["Grand", "VAT (20%)", "Subtotal"], Texts(totals, "textViewTitle").Take(3));
        Assert.Equal(["$100.00", "$16.67", "$83.33"], Texts(totals, "textViewValue").Take(3));
        using var db = new SQLiteConnection(Path.Combine(data, "files", "data.db"));
        // Picking the language rewrote Estimate's stored heading and labels in Italian.
        Assert.Equal(["Fattura it-IT Totale IVA"], db.QueryScalars<string>("SELECT Heading || ' ' || Language || ' ' || TotalSum || ' ' || Tax FROM InvoiceTypes WHERE Name='Estimate'"));
    }

    [Fact]
    public void ThePaletteAndTheWheelSetTheColour()
    {
        var output = DeviceProcess.Run(DeviceProcess.NewDataDir(), "dialog positive", "nav nav_invoice_types", "tap recyclerview 0",
            "tap colorPicker", "tap colorpickerpalette 0",
            "tap colorPicker", "dialog positive", "touch ColorWheel 900 500", "touch GradientSeekBar 500 5", "dialog positive");

        // Splitting on the echoed prompt makes steps[k] the output of the k-th command, with
        // steps[0] holding what came before the first one.
        var steps = output.Split("\n> ");
        string Preview(int step) => Regex.Match(steps[step], "MaterialCardView color=#FF(\\w{6})").Groups[1].Value;
        // Step 5 is the palette tap, and the picker then shows the first palette colour.
        Assert.Equal(["#F44336"], Texts(steps[5], "colorPicker"));
        Assert.Equal("F44336", Preview(7));
        // Each touch, first on the wheel and then on the gradient bar, changes the preview, and
        // the last confirm in step 10 puts the final preview on the picker.
        Assert.NotEqual(Preview(7), Preview(8));
        Assert.NotEqual(Preview(8), Preview(9));
        Assert.Equal(["#" + Preview(9)], Texts(steps[10], "colorPicker"));
    }

    [Fact]
    public void FontAndLayoutArePickedInTheTrialAndRevertWithoutPro()
    {
        var data = DeviceProcess.NewDataDir();
        var trial = DeviceProcess.Run(data, "dialog positive", "nav nav_invoice_types", "tap recyclerview 0",
            "pick fontPicker 1", "pick layoutPicker 2", "back", "tap recyclerview 0");
        // The trial is ended between the two runs, so the second start finds it over.
        EndTrial(data);
        var ended = DeviceProcess.Run(data, "nav nav_invoice_types", "tap recyclerview 1",
            "pick fontPicker 1", "dialog negative", "pick layoutPicker 2", "dialog negative");

        // During the trial both picks stick: reopening the template shows Roboto Slab and #3.
        Assert.Equal(["Roboto Slab", "#3"], [Texts(trial, "fontPicker")[^1], Texts(trial, "layoutPicker")[^1]]);
        Assert.DoesNotContain("Pro feature", trial);
        // Once the trial is over, each pick brings up a Pro feature dialog, which is declined
        // here, and the pickers stay at Roboto and #1.
        Assert.Equal(2, Regex.Matches(ended.Split("> tap recyclerview 1")[1], "dialog: \"Pro feature\"").Count);
        Assert.Equal(["Roboto", "#1"], [Texts(ended, "fontPicker")[^1], Texts(ended, "layoutPicker")[^1]]);
    }

    [Fact]
    public void DuplicateAndDeleteAskAndTheLastTemplateStays()
    {
        var data = DeviceProcess.NewDataDir();
        // An invoice is saved on the Invoice template, then Estimate is duplicated, the copy is
        // deleted, Invoice is deleted, and deleting the last template is attempted.
        var output = DeviceProcess.Run(data, "dialog positive", "tap addFloatingActionButton", "menu Invoice",
            "menu action_save", "nav nav_invoice_types",
            "long recyclerview 1", "menu duplicateItem", "long recyclerview 2", "menu deleteItem", "dialog positive",
            "long recyclerview 0", "menu deleteItem", "dialog positive", "dialog positive",
            "long recyclerview 0", "menu deleteItem", "dialog positive", "nav nav_invoices");

        var steps = output.Split("\n> ");
        // Step 7 follows the duplicate command, step 9 the first delete request and step 10 its
        // confirmation.
        Assert.Equal(["Invoice", "Estimate", "Estimate"], Texts(steps[7], "invoiceTypeName"));
        Assert.Contains("Do you want to delete this template?", steps[9]);
        Assert.Equal(["Invoice", "Estimate"], Texts(steps[10], "invoiceTypeName"));
        // The saved invoice uses Invoice, so a second warning follows the first confirmation
        // before the deletion goes through.
        Assert.Contains("Invoices use this template. They will be deleted too.", steps[13]);
        Assert.Equal(["Estimate"], Texts(steps[14], "invoiceTypeName"));
        Assert.Contains("The last template cannot be deleted.", steps[16]);
        // The invoice list is empty because the invoice went with its template.
        Assert.Contains("recyclerview RecyclerView (0 rows)", steps[18]);
        // The copy went last, so the second deletion took it and the first Estimate stays.
        using var db = new SQLiteConnection(Path.Combine(data, "files", "data.db"));
        Assert.Equal(2, db.Table<InvoiceType>().Single().InvoiceTypeId);
    }

    [Fact]
    public void DeletingATemplateDeletesTheLinesOfEveryProfilesInvoices()
    {
        var data = DeviceProcess.NewDataDir();
        // A first run creates the database, and rows are then added to it directly.
        DeviceProcess.Run(data, "dialog positive");
        var file = Path.Combine(data, "files", "data.db");
        // The block closes the connection before the app opens the same file again.
        using (var db = new SQLiteConnection(file))
        {
            db.Insert(new Company { Name = "Other" });
            var invoice = new Invoice { InvoiceTypeId = 1, CompanyId = 2, InvoiceNo = "9", Currency = "EUR", InvoiceDate = DateTime.Today };
            db.Insert(invoice);
            // Insert fills invoice.InvoiceId with the new row's key, so the item and the
            // adjustment point at that invoice.
            db.Insert(new InvoiceItem { InvoiceId = invoice.InvoiceId, Name = "Work", UnitPrice = 5 });
            db.Insert(new InvoiceAdjustment { InvoiceId = invoice.InvoiceId, Type = AdjustmentType.DISCOUNT, Value = 10 });
        }

        // Two confirmations are needed: the delete question and the warning that invoices use the
        // template.
        DeviceProcess.Run(data, "nav nav_invoice_types", "long recyclerview 0", "menu deleteItem", "dialog positive", "dialog positive");

        using var after = new SQLiteConnection(file);
        // The invoice, its item and its adjustment are all gone, even though the invoice belongs
        // to the inserted company.
        Assert.Equal([0, 0, 0], [after.Table<Invoice>().Count(), after.Table<InvoiceItem>().Count(), after.Table<InvoiceAdjustment>().Count()]);
    }
}

/// <summary>
/// Tests in the app collection share one AppFixture, whose Device runs code on the main thread.
/// </summary>
[Collection("app")]
public sealed class TemplateRuleTests(AppFixture app)
{
    /// <summary>
    /// Builds A, B and C with OrderIndex 0, 1 and 2.
    /// </summary>
    static InvoiceType[] Three() => new[] { "A", "B", "C" }.Select((name, i) => new InvoiceType { Name = name, OrderIndex = i }).ToArray();

    [Theory]
    [InlineData(0, 2, "BCA")]
    [InlineData(2, 0, "CAB")]
    [InlineData(1, 2, "ACB")]
    [InlineData(1, 0, "BAC")]
    public void AMoveShiftsTheOthersAndNumbersTheOrderAnew(int from, int to, string order)
    {
        // For a move from 0 to 2, A is taken out and put at index 2, giving BCA, and the indices
        // are then renumbered 0, 1, 2.
        var list = new SortedObservableCollection<InvoiceType>();
        list.AddRange(Three());

        Helper.MoveInvoiceTypeInList(from, to, list);

        Assert.Equal(order, string.Concat(list.Select(x => x.Name)));
        Assert.Equal([0, 1, 2], list.Select(x => x.OrderIndex));
    }

    [Theory]
    [InlineData("it-IT", "it-IT", "Fattura")]
    [InlineData("es-MX", "es-MX", "Factura")]
    [InlineData("it-SM", "it-", "Fattura")]
    [InlineData("de-DE", "de-DE", "Invoice")]
    [InlineData("kea-CV", "en-US", "Invoice")]
    public void ANewTemplateTakesTheDeviceLanguageOrItsLanguagePartOrEnglish(string device, string language, string heading)
    {
        // The culture is swapped on the main thread and restored in finally, so later tests in the
        // collection see the old one.
        var type = app.Device.OnMain(() =>
        {
            var before = Tools.CurrentCulture;
            Tools.CurrentCulture = new CultureInfo(device);
            try { return InvoiceType.CreateNew(); }
            finally { Tools.CurrentCulture = before; }
        });

        // For it-SM only the it- prefix is checked, kea-CV falls back to en-US, and de-DE keeps
        // its language but gets the heading Invoice.
        Assert.StartsWith(language, type.Language);
        Assert.Equal([heading, heading], [type.Name, type.Heading]);
        // A new template is placed after the highest existing OrderIndex.
        Assert.Equal(DatabaseHelper.AllInvoiceTypes.Max(x => x.OrderIndex) + 1, type.OrderIndex);
    }

    [Theory]
    [InlineData("es-ES", "Factura", "Importe", "Fecha de vencimiento")]
    [InlineData("it-CH", "Fattura", "Importo", "Data di scadenza")]
    [InlineData("en-GB", "Invoice", "Amount", "Due Date")]
    public void ALanguageResetsEveryLabelButKeepsTheName(string language, string heading, string amount, string dueDate)
    {
        // Every label starts as x, so each one the reset touches can be seen to change.
        var type = new InvoiceType { Name = "Mine", Heading = "x", LineTotal = "x", DueDate = "x", Unit = "x" };
        app.Device.OnMain(() => type.ResetWithLanguage(Helper.SupportedLanguages.FindIndex(x => x.Code == language)));

        // The name stays Mine while the language, heading and labels follow the picked language.
        Assert.Equal(["Mine", language, heading, amount, dueDate], [type.Name, type.Language, type.Heading, type.LineTotal, type.DueDate]);
        Assert.NotEqual("x", type.Unit);
    }

    [Theory]
    [InlineData(0, "Subtotal 100 Tax 20 GrandTotal 120")]
    [InlineData(1, "GrandTotal 100 Tax 16.67 Subtotal 83.33")]
    public void TheTotalsFollowTheTemplatesTaxMode(int taxMode, string lines)
    {
        // The tax mode is set on a duplicate rather than on the listed template itself.
        var type = DatabaseHelper.AllInvoiceTypes.First().CreateDuplicate();
        type.TaxMode = taxMode;
        var invoice = new Invoice { InvoiceType = type, Currency = "USD" };
        invoice.Items.Add(new InvoiceItem { Invoice = invoice, Name = "Work", Quantity = 1, UnitPrice = 100, TaxPercent = 20 });

        // In mode 0 tax is added on top, 100 + 20% = 120, and the "0.##" format drops trailing
        // zeros, so 100.00 prints as 100.
        Assert.Equal(lines, string.Join(" ", invoice.TotalLines.Select(x => $"{x.Type} {x.Value.ToString("0.##", CultureInfo.InvariantCulture)}")));
    }
}
