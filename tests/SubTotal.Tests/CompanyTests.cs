/*
 * Drives the company-profile screen end to end with DeviceProcess.Run scripts, then checks the
 * printed screens, the rows in the app's SQLite file and the generated PDF; CompanyRuleTests
 * instead calls the profile rules inside the shared app fixture. Each Run call takes a data
 * folder, so a second Run on the same folder acts as a restart that must find what the first one
 * stored. Splitting a Run output on "\n> " gives the startup screen at index 0 and, at index n,
 * the screen after the n-th command counting from 1. Image and NoImage make files for the file
 * picker, and Preview opens a template's PDF so PdfOf can read it.
 */
using System.Text;
using System.Text.RegularExpressions;
using SkiaSharp;
using SQLite;
using static SubTotal.Tests.TemplatesJobTests;

namespace SubTotal.Tests;

public sealed class CompanyJobTests
{
    /// <summary>An image of one colour, encoded in the format its name ends with.</summary>
    internal static string Image(int width, int height, string extension)
    {
        using var bitmap = new SKBitmap(width, height);
        bitmap.Erase(SKColors.Teal);
        // Each call makes a fresh data folder, so several images in one test never overwrite one
        // another.
        var file = Path.Combine(DeviceProcess.NewDataDir(), "logo." + extension);
        // Any extension other than "png" is encoded as JPEG at quality 90, so the content always
        // matches the extension the picker sees.
        using var data = bitmap.Encode(extension == "png" ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 90);
        File.WriteAllBytes(file, data.ToArray());
        return file;
    }

    /// <summary>
    /// A file named like a PNG that holds only text, used to check that an undecodable file is
    /// refused and leaves the earlier choice in place.
    /// </summary>
    static string NoImage()
    {
        var file = Path.Combine(DeviceProcess.NewDataDir(), "notes.png");
        File.WriteAllText(file, "no image");
        return file;
    }

    /// <summary>
    /// Opens the invoice types screen, taps the first template and its invoice button to produce a
    /// preview PDF, then goes back; the output then holds a "view: ... .pdf (application/pdf)"
    /// line.
    /// </summary>
    static readonly string[] Preview = ["nav nav_invoice_types", "tap recyclerview 0", "tap invoiceButton", "back"];

    /// <summary>
    /// Takes the path from the first "view:" line and decodes the bytes as Latin-1, which maps
    /// every byte to one char, so raw PDF syntax such as /Width or /BaseFont can be searched as
    /// text.
    /// </summary>
    static string PdfOf(string output) =>
        Encoding.Latin1.GetString(File.ReadAllBytes(Regex.Match(output, @"view: (.+\.pdf) \(application/pdf\)").Groups[1].Value));

    [Fact]
    public void TheDetailsAreStoredAndPrinted()
    {
        var data = DeviceProcess.NewDataDir();
        // The first run answers the startup dialog, fills all four fields and leaves the screen
        // for the invoices; the test expects the values to be stored by then.
        DeviceProcess.Run(data, "dialog positive", "nav nav_my_company", "type name_field Acme Ltd", "type address_field 1 Main Street",
            "type contact_info_field info@acme.test", "type payment_info_field IBAN DE00 1234", "nav nav_invoices");
        // The second run on the same folder is a restart, so the fields must come back from
        // storage before the preview opens.
        var output = DeviceProcess.Run(data, ["nav nav_my_company", .. Preview]);

        // Texts(...)[0] is the first time each field is printed, which is the company screen right
        // after the restart.
        Assert.Equal(["Acme Ltd", "1 Main Street", "info@acme.test", "IBAN DE00 1234"],
            new[] { "name_field", "address_field", "contact_info_field", "payment_info_field" }.Select(id => Texts(output, id)[0]));
        var text = PdfText.Of(File.ReadAllBytes(Regex.Match(output, @"view: (.+\.pdf) \(application/pdf\)").Groups[1].Value));
        foreach (var expected in new[] { "Acme Ltd", "1 Main Street", "info@acme.test", "IBAN DE00 1234" })
            Assert.Contains(expected, text);
    }

    [Fact]
    public void TheColourIsPickedAndStored()
    {
        var data = DeviceProcess.NewDataDir();
        // steps[4] follows the palette choice, steps[7] the wheel touch and steps[8] the dialog
        // that confirms it.
        var picked = DeviceProcess.Run(data, "dialog positive", "nav nav_my_company", "tap color_picker", "tap colorpickerpalette 3",
            "tap color_picker", "dialog positive", "touch ColorWheel 900 500", "dialog positive", "nav nav_invoices");
        var restarted = DeviceProcess.Run(data, "nav nav_my_company");

        var steps = picked.Split("\n> ");
        // The wheel colour is read from the card preview, keeping six hex digits and dropping the
        // leading FF alpha.
        var preview = "#" + Regex.Match(steps[7], "MaterialCardView color=#FF(\\w{6})").Groups[1].Value;
        Assert.Equal(["#673AB7"], Texts(steps[4], "color_picker"));
        // The wheel colour must differ from palette entry 3, so the later checks prove the wheel
        // choice replaced the palette one.
        Assert.NotEqual("#673AB7", preview);
        Assert.Equal([preview], Texts(steps[8], "color_picker"));
        Assert.Equal([preview], Texts(restarted, "color_picker"));
    }

    [Fact]
    public void ALogoIsScaledShownPrintedAndRemovedAndANonImageChangesNothing()
    {
        var data = DeviceProcess.NewDataDir();
        // A 1400x900 JPEG is chosen first, then the text-only file.
        var output = DeviceProcess.Run(data, ["dialog positive", "nav nav_my_company", "tap company_logo_btn", "file " + Image(1400, 900, "jpg"),
            "tap company_logo_btn", "file " + NoImage(), .. Preview]);
        var removed = DeviceProcess.Run(data, "nav nav_my_company", "tap remove_logo_btn", "nav nav_invoices", "nav nav_my_company");

        var steps = output.Split("\n> ");
        // 1400x900 is halved to 700x450 so its longest edge is 700.
        Assert.Contains("company_logo_btn MaterialButton icon=bitmap 700x450", steps[4]);
        // The undecodable file gives an error toast and the 700x450 logo stays.
        Assert.Contains("toast: Error: Could not retrieve data", steps[6]);
        Assert.Contains("company_logo_btn MaterialButton icon=bitmap 700x450", steps[6]);
        Assert.Contains("/Width 700/Height 450", PdfOf(output));
        // Index 1 is the screen right after the restart, still showing the stored logo; the last
        // index follows the removal and shows the button text again.
        Assert.Contains("company_logo_btn MaterialButton icon=bitmap 700x450", removed.Split("\n> ")[1]);
        Assert.Contains("company_logo_btn MaterialButton \"Choose logo\"", removed.Split("\n> ")[^1]);
        using var db = new SQLiteConnection(Path.Combine(data, "files", "data.db"));
        // Removal has to clear the Logo column, not only the screen.
        Assert.Equal(0, db.ExecuteScalar<int>("SELECT COUNT(*) FROM Companies WHERE Logo IS NOT NULL"));
    }

    [Fact]
    public void AFontIsCheckedUsedShownByTheTemplatesAndRemovedAndWithoutProPrompts()
    {
        var data = DeviceProcess.NewDataDir();
        var font = Path.Combine(AppContext.BaseDirectory, "Assets", "Comfortaa.ttf");
        // A TrueType file from the test assets is chosen, then the text-only file, then the
        // preview, and finally the font is removed.
        var output = DeviceProcess.Run(data, ["dialog positive", "nav nav_my_company", "tap font_btn", "file " + font,
            "tap font_btn", "file " + NoImage(), .. Preview, "nav nav_my_company", "tap remove_font_btn"]);
        // EndTrial changes the same data folder, so the next run starts outside the trial.
        EndTrial(data);
        var ended = DeviceProcess.Run(data, "nav nav_my_company", "tap font_btn");

        var steps = output.Split("\n> ");
        Assert.Equal(["File: Comfortaa Regular"], Texts(steps[4], "font_btn"));
        // An unreadable font file gives a toast and keeps the font chosen before.
        Assert.Contains("toast: The font could not be read", steps[6]);
        Assert.Equal(["File: Comfortaa Regular"], Texts(steps[6], "font_btn"));
        // steps[8] is the template opened from the types list; its font picker shows the company
        // font and is disabled.
        Assert.Contains("fontPicker MaterialAutoCompleteTextView \"Comfortaa Regular\" [disabled]", steps[8]);
        // The PDF names the embedded font in its /BaseFont entry.
        Assert.Contains("Comfortaa", Regex.Match(PdfOf(output), "/BaseFont/(\\S+)").Groups[1].Value);
        Assert.Equal(["Choose font file"], Texts(steps[12], "font_btn"));
        Assert.Contains("dialog: \"Pro feature\"", ended);
    }

    [Fact]
    public void TheProfileFieldAddsAndSwitchesProfilesWithTheirOwnInvoices()
    {
        // Saves an invoice numbered 7 under whichever profile is active.
        string[] newInvoice = ["nav nav_invoices", "tap addFloatingActionButton", "menu Invoice", "type invoice_no 7", "menu action_save"];
        var output = DeviceProcess.Run(DeviceProcess.NewDataDir(), ["dialog positive", "tap addFloatingActionButton", "menu Invoice", "menu action_save",
            "nav nav_my_company", "pick company_field 1", "type name_field Second", .. newInvoice,
            "nav nav_my_company", "pick company_field 0", "nav nav_invoices"]);

        var steps = output.Split("\n> ");
        Assert.Contains("company_field MaterialAutoCompleteTextView \"My company\" choices: My company | Add company", steps[5]);
        // Picking choice 1, "Add company", adds a second profile with the same default name, so
        // the list holds it twice.
        Assert.Contains("company_field MaterialAutoCompleteTextView \"My company\" choices: My company | My company | Add company", steps[6]);
        // steps[8] is the list of the new profile, empty although the first profile has an
        // invoice.
        Assert.Contains("recyclerview RecyclerView (0 rows)", steps[8]);
        Assert.Equal(["Invoice #7"], Texts(steps[12], "invoiceNumber"));
        // Typing a name renames the active profile among the choices.
        Assert.Contains("choices: My company | Second | Add company", steps[13]);
        // Back on profile 0 the list shows only its own invoice, numbered 1.
        Assert.Equal(["Invoice #1"], Texts(steps[15], "invoiceNumber"));
    }
}

public sealed class LogoRuleTests
{
    [Fact]
    public void ALogoIsScaledToAtMostTheLongestEdgeAndStoredAsPng()
    {
        (int Width, int Height, string Format, string Stored)[] logos =
            [(2800, 1400, "png", "700x350"), (500, 2000, "jpg", "175x700"), (700, 300, "jpg", "700x300"), (701, 10, "png", "700x9"), (300, 200, "png", "300x200")];
        // The longest edge is scaled down to 700 with the other side in proportion: 2800x1400
        // gives 700x350, 500x2000 gives 175x700; 700x300 and 300x200 stay; 701x10 gives 700x9, so
        // 10 × 700 / 701 ≈ 9.99 is rounded down.
        var data = DeviceProcess.NewDataDir();
        var output = DeviceProcess.Run(data, ["dialog positive", "nav nav_my_company",
            .. logos.SelectMany(x => new[] { "tap company_logo_btn", "file " + CompanyJobTests.Image(x.Width, x.Height, x.Format) }), "nav nav_invoices"]);

        // Each segment after a "> file " command holds the screen after that choice; its first
        // icon=bitmap size must match the expected sizes in order.
        Assert.Equal(logos.Select(x => x.Stored), output.Split("\n> file ").Skip(1).Select(step => Regex.Match(step, @"icon=bitmap (\d+x\d+)").Groups[1].Value));
        using var db = new SQLiteConnection(Path.Combine(data, "files", "data.db"));
        // Each choice replaces the previous logo, so the single stored one is the last, 300x200.
        var logo = db.ExecuteScalar<byte[]>("SELECT Logo FROM Companies");
        // The stored bytes begin with the PNG signature.
        Assert.Equal("\x89PNG", Encoding.Latin1.GetString(logo, 0, 4));
        using var bitmap = SKBitmap.Decode(logo);
        Assert.Equal((300, 200), (bitmap.Width, bitmap.Height));
    }
}

[Collection("app")]
public sealed class CompanyRuleTests(AppFixture app)
{
    [Fact]
    public void EachProfileLoadsOnlyItsOwnInvoices()
    {
        // The whole scenario runs through app.Device.OnMain; its tuple is unpacked into both
        // invoice ids and the ids each profile saw.
        var (mine, theirs, whileTheirs, backToMine) = app.Device.OnMain(() =>
        {
            var first = App.MyCompany;
            var own = Invoice.CreateNew();
            DatabaseHelper.SaveInvoice(own);
            // AddCompany leaves the new profile active, which App.MyCompany then returns as other.
            DatabaseHelper.AddCompany();
            var other = App.MyCompany;
            var others = Invoice.CreateNew();
            DatabaseHelper.SaveInvoice(others);
            var seenByOther = DatabaseHelper.AllInvoices.Select(x => x.InvoiceId).ToList();
            App.SetActiveCompany(first);
            var seenByFirst = DatabaseHelper.AllInvoices.Select(x => x.InvoiceId).ToList();
            // The test rows are deleted straight from the database so the shared app keeps no
            // second profile or test invoices.
            using (var db = new SQLiteConnection(Path.Combine(app.Device.DataDir, "files", "data.db")))
            {
                db.Execute("DELETE FROM Invoices WHERE InvoiceId IN (?, ?)", own.InvoiceId, others.InvoiceId);
                db.Execute("DELETE FROM Companies WHERE ID = ?", other.ID);
            }
            // The first profile is made active again after the deletes, leaving the shared app on
            // it.
            App.SetActiveCompany(first);
            return (own.InvoiceId, others.InvoiceId, seenByOther, seenByFirst);
        });

        // While the second profile was active the list held only its invoice; back on the first,
        // its own invoice shows and the other's does not.
        Assert.Equal([theirs], whileTheirs);
        Assert.Contains(mine, backToMine);
        Assert.DoesNotContain(theirs, backToMine);
    }
}
