/*
 * Checks the invoice PDF from end to end. The job tests script the app through DeviceProcess.Run
 * and scan its printed output for "view:", "share:" and toast lines. The layout tests build an
 * Invoice in memory and render it on the shared app's main thread through the AppFixture. Both
 * kinds read the bytes back through PdfText, which runs pdftotext, so every assertion is about
 * extracted text or word positions, not PDF structure. Tests that change global Settings or
 * company data put them back in a finally block, because every class in the "app" collection uses
 * the same app instance.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using PdfSharp.Pdf.IO;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;

namespace SubTotal.Tests;

public sealed class PdfJobTests
{
    [Fact]
    public void TheEditorsPdfMenuViewsSavesAndShares()
    {
        var data = DeviceProcess.NewDataDir();
        var saved = Path.Combine(data, "saved.pdf");

        // The script fills in a client, one item at 120, and placeholders in the terms and
        // details. It then uses the PDF menu four times: entry 1 views, entry 2 with a cancelled
        // file picker, entry 2 saving to the given path, and entry 3 shares. Only the completed
        // save gives a toast.
        var output = DeviceProcess.Run(data, "dialog positive", "tap addFloatingActionButton", "menu Invoice",
            "tap client_picker", "type clientname Acme Ltd", "type clientaddress 1 Main Street", "dialog positive",
            "tap addItem", "type invoiceline Consulting work", "type editTextUnitPrice 120", "dialog positive",
            "type payment_terms Please pay {total} by {date_due}.", "type details Dear {client},",
            "tap buttonPdf", "menu 1",
            "tap buttonPdf", "menu 2", "file cancel",
            "tap buttonPdf", "menu 2", "file " + saved,
            "tap buttonPdf", "menu 3");

        // The path printed with the view event is read back, so the viewed file and the saved file
        // can be shown to hold the same text.
        var viewed = Regex.Match(output, @"view: (.+\.pdf) \(application/pdf\)").Groups[1].Value;
        Assert.Matches(@"share: .+\.pdf", output);
        Assert.Single(Regex.Matches(output, "toast: PDF saved"));
        var text = PdfText.Of(File.ReadAllBytes(saved));
        Assert.Equal(text, PdfText.Of(File.ReadAllBytes(viewed)));
        // The expected strings show the placeholders filled in: {client} becomes the client name
        // and {total} becomes $120.00. {date_due} comes out as ??? because the script never sets a
        // due date.
        foreach (var expected in new[] { "INVOICE", "Invoice No.:", "Acme Ltd", "1 Main Street", "Dear Acme Ltd,",
                     "Please pay $120.00 by ???.", "Consulting work", "UNIT PRICE", "Total", "My company" })
            Assert.Contains(expected, text);
    }

    [Fact]
    public void TheListsPdfSubMenuViewsAndSaves()
    {
        var data = DeviceProcess.NewDataDir();
        var saved = Path.Combine(data, "saved.pdf");

        // The invoice is viewed once from the editor, then the script goes back to the list and
        // uses the first row's long-press menu three times. The editor view and the last list view
        // both open "Invoice #1.pdf", so two view lines are expected.
        var output = DeviceProcess.Run(data, "dialog positive", "tap addFloatingActionButton", "menu Invoice",
            "tap buttonPdf", "menu 1", "back",
            "long recyclerview 0", "menu PdfmenuItem", "menu 2", "file cancel",
            "long recyclerview 0", "menu PdfmenuItem", "menu 2", "file " + saved,
            "long recyclerview 0", "menu PdfmenuItem", "menu 1");

        Assert.Equal(2, Regex.Matches(output, @"view: .+Invoice #1\.pdf \(application/pdf\)").Count);
        Assert.Single(Regex.Matches(output, "toast: PDF saved"));
        Assert.Contains("Invoice No.:", PdfText.Of(File.ReadAllBytes(saved)));
    }

    [Fact]
    public void TheTemplatePreviewShowsTheDemoInvoiceInTheChosenLayout()
    {
        var output = DeviceProcess.Run(DeviceProcess.NewDataDir(), "dialog positive", "nav nav_invoice_types",
            "tap recyclerview 0", "pick layoutPicker 3", "tap invoiceButton");

        var text = PdfText.Of(File.ReadAllBytes(Regex.Match(output, @"view: (.+\.pdf) \(application/pdf\)").Groups[1].Value));
        Assert.Contains("Michael Spencer", text);
        // Only the fourth layout puts the payment terms label before the terms.
        Assert.Matches(@"Payment Terms:\s+Please transfer", text);
    }
}

[Collection("app")]
public sealed class PdfLayoutTests(AppFixture app)
{
    /// <summary>
    /// Builds an unsaved invoice on the CreateDuplicate result of the first template and sets the
    /// layout there. Each item has quantity 1 at 10, so n items total 10n. OrderIndex i keeps the
    /// rows in the order that name(i) gives them.
    /// </summary>
    static Invoice Sample(int layout, int items, Func<int, string> name)
    {
        var invoice = new Invoice
        {
            InvoiceType = DatabaseHelper.AllInvoiceTypes.First().CreateDuplicate(), Currency = "USD",
            InvoiceDate = new DateTime(2026, 3, 4), InvoiceNo = "7", BuyerName = "Acme Ltd", BuyerAddress = "1 Main Street"
        };
        invoice.InvoiceType.Layout = layout;
        for (int i = 0; i < items; i++)
            invoice.Items.Add(new InvoiceItem { Invoice = invoice, Name = name(i), OrderIndex = i, Quantity = 1, UnitPrice = 10 });
        return invoice;
    }

    /// <summary>
    /// Rendering always runs on the app's main thread through the fixture's device.
    /// </summary>
    byte[] Render(Invoice invoice) => app.Device.OnMain(() => invoice.GetBytes());

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public void SixtyItemsFlowOntoNumberedPagesWithTheFooter(int layout)
    {
        // The names "Thing{i}x" are all different, so each row can be counted exactly once in the
        // text of all the pages.
        var invoice = Sample(layout, Invoice.MAX_ROWS, i => $"Thing{i}x");
        app.Device.OnMain(() => { Settings.PageNumbering = PageNumbering.Plain; App.MyCompany.PaymentInfo = "IBAN TEST 42"; });
        byte[] pdf;
        try { pdf = Render(invoice); }
        finally { app.Device.OnMain(() => { Settings.PageNumbering = 0; App.MyCompany.PaymentInfo = ""; }); }

        // pdftotext ends each page with a form feed. RemoveEmptyEntries drops the empty piece
        // after the last one, so the array length equals the page count.
        var pages = PdfText.Of(pdf).Split('\f', StringSplitOptions.RemoveEmptyEntries);
        Assert.True(pages.Length > 1);
        for (int i = 0; i < pages.Length; i++)
        {
            // With Plain numbering, each page shows "page/total", for example "2/3" on the second
            // of three pages. The payment-info footer is checked on every page, but only for
            // layouts 0 to 2.
            Assert.Contains($"{i + 1}/{pages.Length}", pages[i]);
            if (layout < 3)
                Assert.Contains("IBAN TEST 42", pages[i]);
        }
        // Counting the rows across all pages shows that no row is lost or repeated at a page
        // break.
        Assert.Equal(Invoice.MAX_ROWS, Regex.Matches(string.Concat(pages), @"Thing\d+x").Count);
    }

    [Theory]
    [InlineData(0, 595, 842)]
    [InlineData(1, 612, 792)]
    [InlineData(2, 612, 1008)]
    public void ThePaperSizeSettingSetsThePageSize(int paperSize, int width, int height)
    {
        app.Device.OnMain(() => Settings.PaperSize = paperSize);
        byte[] pdf;
        try { pdf = Render(Sample(2, 1, _ => "One")); }
        finally { app.Device.OnMain(() => Settings.PaperSize = 0); }

        // PdfSharp opens the bytes in import mode only to read the first page's size. Rounding
        // absorbs fractional point values.
        var page = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import).Pages[0];
        Assert.Equal((width, height), ((int)Math.Round(page.Width.Point), (int)Math.Round(page.Height.Point)));
    }

    [Fact]
    public void ALongDescriptionWrapsInsideItsColumn()
    {
        // A single item whose description is "lorem" repeated sixty times. Words returns each word
        // with its bounding box.
        var words = PdfText.Words(Render(Sample(0, 1, _ => string.Join(" ", Enumerable.Repeat("lorem", 60)))));

        var lorem = words.Where(w => w.Text == "lorem").ToList();
        Assert.Equal(60, lorem.Count);
        // More than one distinct Top means the description wrapped onto several lines. Every lorem
        // must also end left of the leftmost "$10.00", which shows the wrapping stays inside the
        // description column.
        Assert.True(lorem.Select(w => w.Top).Distinct().Count() > 1);
        var prices = words.Where(w => w.Text == "$10.00").Min(w => w.Left);
        Assert.All(lorem, w => Assert.True(w.Right < prices));
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(8, true)]
    public void WithoutProOrTrialTheFirstLayoutCarriesTheCreatedByLink(int installedDaysAgo, bool link)
    {
        // The real installation date is read first and restored in finally. 0 days ago is inside
        // the trial and 8 days is past it, so the link is expected only in the 8-day case.
        var installed = app.Device.OnMain(() => Settings.InstallationDate);
        app.Device.OnMain(() => Settings.InstallationDate = DateTimeOffset.UtcNow.AddDays(-installedDaysAgo));
        byte[] pdf;
        try { pdf = Render(Sample(0, 1, _ => "One")); }
        finally { app.Device.OnMain(() => Settings.InstallationDate = installed); }

        Assert.Equal(link, PdfText.Of(pdf).Contains("Created by SubTotal"));
    }

    [Fact]
    public void AStreamThatIsNoFontIsRejected()
    {
        // The Syncfusion font constructor must throw PdfException for bytes that are not a font.
        Assert.Throws<PdfException>(() => new PdfTrueTypeFont(new MemoryStream("no font at all"u8.ToArray()), 10));
    }
}

/// <summary>Reads the text of a PDF with poppler's pdftotext.</summary>
static class PdfText
{
    /// <summary>
    /// "-layout" keeps the physical arrangement of the text, so a label and the value beside it
    /// stay on one line, where patterns such as "Payment Terms:\s+Please transfer" can match them.
    /// </summary>
    public static string Of(byte[] pdf) => Run(pdf, "-layout");

    public record Word(string Text, double Left, double Right, double Top);

    /// <summary>
    /// "-bbox" prints one word element per word with its coordinates. The regex takes xMin, yMin,
    /// xMax and the text, and ignores yMax. Groups 1, 3 and 2 become Left, Right and Top. The text
    /// is not HTML-decoded.
    /// </summary>
    public static List<Word> Words(byte[] pdf) =>
        Regex.Matches(Run(pdf, "-bbox"), @"<word xMin=""([\d.]+)"" yMin=""([\d.]+)"" xMax=""([\d.]+)"" yMax=""[\d.]+"">([^<]*)</word>")
            .Select(m => new Word(m.Groups[4].Value, double.Parse(m.Groups[1].Value), double.Parse(m.Groups[3].Value), double.Parse(m.Groups[2].Value)))
            .ToList();

    static string Run(byte[] pdf, string option)
    {
        // pdftotext reads from a path, so the bytes go to a temp file first. The "-" argument
        // sends the text to standard output, which is read to the end before WaitForExit.
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, pdf);
        using var process = Process.Start(new ProcessStartInfo("pdftotext", [option, file, "-"]) { RedirectStandardOutput = true })!;
        var text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        File.Delete(file);
        return text;
    }
}
