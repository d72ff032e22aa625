/*
 * Drives the settings screen through DeviceProcess.Run, then checks both the printed screens and
 * the SQLite file the app leaves in files/data.db, read with sqlite-net. After cuts out the screen
 * printed after one command and is also used by ProTests. A backup is the database file
 * gzip-compressed with a .st name: Gzip builds such files for import, and the export test
 * decompresses one and compares bytes. SettingsRulesTests calls DatabaseHelper directly in the
 * shared app and puts the original database back afterwards.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using PdfSharp.Pdf.IO;
using SQLite;

namespace SubTotal.Tests;

/// <summary>The settings screen on the device: list and PDF options, database export, import and reset.</summary>
public sealed class SettingsJobTests
{
    /// <summary>The screen printed after the n-th (from 0) run of this command.</summary>
    internal static string After(string output, string command, int n = 0)
    {
        // Each search starts one past the previous hit, so n = 1 finds the second echo of the
        // command. The trailing newline in the pattern stops a command from matching a longer one
        // that starts with it. The slice ends before the next echoed command, or at the end of the
        // output.
        var start = -1;
        for (var i = 0; i <= n; i++)
            start = output.IndexOf("> " + command + "\n", start + 1, StringComparison.Ordinal);
        Assert.True(start >= 0, "no command " + command);
        var end = output.IndexOf("\n> ", start + 1, StringComparison.Ordinal);
        return end < 0 ? output[start..] : output[start..end];
    }

    /// <summary>
    /// Creates and saves an invoice for client Acme with one item at 100. The scripts splice it in
    /// with the spread operator.
    /// </summary>
    static readonly string[] NewInvoice = ["tap addFloatingActionButton", "menu Invoice", "tap client_picker", "type clientname Acme", "dialog positive",
        "tap addItem", "type editTextUnitPrice 100", "dialog positive", "menu action_save"];

    static SQLiteConnection Db(string data) => new(Path.Combine(data, "files", "data.db"));

    static string Gzip(string dbFile)
    {
        // The file name is the database path plus ".st", so the tests look for the screen after
        // "file " + path + ".st".
        var file = dbFile + ".st";
        using (var output = new GZipStream(File.Create(file), CompressionMode.Compress))
            output.Write(File.ReadAllBytes(dbFile));
        return file;
    }

    [Fact]
    public void TheChosenGroupingRegroupsTheListAndSurvivesARestart()
    {
        var data = DeviceProcess.NewDataDir();
        // Dialog item 4 is Client in the list of choices checked below.
        var output = DeviceProcess.Run(data, ["dialog positive", .. NewInvoice, "nav nav_settings", "pref pref_listGrouping", "dialog item 4", "nav nav_invoices"]);

        Assert.Contains("items: 0 \"——\" | 1 \"Week\" | 2 \"Month\" | 3 \"Year\" | 4 \"Client\" | 5 \"Status\" | 6 \"Template\"", After(output, "pref pref_listGrouping"));
        Assert.Contains("groupText TextView \"Acme\"", After(output, "nav nav_invoices"));
        // The second start runs without any command, yet it shows the Client grouping, so the
        // choice was stored.
        var restarted = DeviceProcess.Run(data, "nav nav_settings");
        Assert.Contains("groupText TextView \"Acme\"", restarted);
        Assert.Contains("pref pref_listGrouping \"Group invoices by\" value=\"4\" (Client)", After(restarted, "nav nav_settings"));
    }

    [Fact]
    public void PaperSizePageNumbersAndCurrencyFormatReachTheListEditorAndPdf()
    {
        // The editor screen is captured before the settings change, so it still shows "$100.00".
        // Currency format 1 then shows "USD 100.00" in the list, the editor and the PDF, and paper
        // size 1 gives Letter pages.
        var output = DeviceProcess.Run(DeviceProcess.NewDataDir(), ["dialog positive", .. NewInvoice, "nav nav_settings",
            "pref pref_paperSize 1", "pref pref_pagenumbering true", "pref pref_currencyFormat 1", "nav nav_invoices", "tap recyclerview 0", "tap buttonPdf", "menu 1"]);

        Assert.Contains("invoiceTotal TextView \"$100.00\"", After(output, "menu action_save"));
        Assert.Contains("invoiceTotal TextView \"USD 100.00\"", After(output, "nav nav_invoices"));
        Assert.Contains("lineItemTotal TextView \"USD 100.00\"", After(output, "tap recyclerview 0"));
        var pdf = File.ReadAllBytes(Regex.Match(output, @"view: (.+\.pdf) \(application/pdf\)").Groups[1].Value);
        var page = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import).Pages[0];
        Assert.Equal((612, 792), ((int)Math.Round(page.Width.Point), (int)Math.Round(page.Height.Point)));
        var text = PdfText.Of(pdf);
        Assert.Contains("USD 100.00", text);
        // A one-page invoice with page numbering shows "1/1".
        Assert.Contains("1/1", text);
    }

    [Fact]
    public void ExportSavesTheCompressedDatabaseOrSharesIt()
    {
        var data = DeviceProcess.NewDataDir();
        var file = Path.Combine(data, "backup.st");
        // Dialog item 0 saves through the file picker and item 1 shares a file named SubTotal.st.
        var output = DeviceProcess.Run(data, "dialog positive", "nav nav_settings", "pref pref_export_database", "dialog item 0", "file " + file,
            "pref pref_export_database", "dialog item 1");

        Assert.Contains("toast: Export complete", After(output, "file " + file));
        Assert.Matches(@"share: .+SubTotal\.st", After(output, "dialog item 1"));
        using var unzipped = new MemoryStream();
        using (var zip = new GZipStream(File.OpenRead(file), CompressionMode.Decompress))
            zip.CopyTo(unzipped);
        // The saved backup must decompress to exactly the bytes of the app's data.db.
        Assert.Equal(File.ReadAllBytes(Path.Combine(data, "files", "data.db")), unzipped.ToArray());
    }

    [Fact]
    public void ImportReplacesTheDataAndRefusesFilesItCannotUse()
    {
        var data = DeviceProcess.NewDataDir();
        // One start creates data.db. Its copy gains IMP-1 while the live database gains LOCAL-1,
        // so the import can be shown to replace data rather than merge it.
        DeviceProcess.Run(data, "dialog positive");
        var exported = Path.Combine(data, "other.db");
        File.Copy(Path.Combine(data, "files", "data.db"), exported);
        using (var db = new SQLiteConnection(exported))
            db.Insert(new Invoice { InvoiceTypeId = 1, CompanyId = 1, InvoiceNo = "IMP-1", InvoiceDate = DateTime.Today, Currency = "USD" });
        using (var db = Db(data))
            db.Insert(new Invoice { InvoiceTypeId = 1, CompanyId = 1, InvoiceNo = "LOCAL-1", InvoiceDate = DateTime.Today, Currency = "USD" });
        // An otherwise empty database with user_version 7, newer than the version 6 the app
        // reports.
        var newer = Path.Combine(data, "newer.db");
        using (var db = new SQLiteConnection(newer))
            db.Execute("PRAGMA user_version = 7");
        var noDatabase = Path.Combine(data, "note.st");
        File.WriteAllText(noDatabase, "no database");
        string[] import = ["pref pref_import_database", "dialog positive"];

        // Each import confirms the replace dialog and then picks a file: first text that is not
        // gzip, then the too-new database, then the valid copy.
        var output = DeviceProcess.Run(data, ["nav nav_settings", .. import, "file " + noDatabase, .. import, "file " + Gzip(newer), .. import, "file " + Gzip(exported)]);

        Assert.Contains("message: \"Importing a database replaces all data in the app. Continue?\"", After(output, "pref pref_import_database"));
        Assert.Contains("toast: The file could not be read (", After(output, "file " + noDatabase));
        Assert.Contains("toast: The file could not be read (Database is not compatible (new DB: v7, app: v6). Please update the app.)", output);
        var imported = After(output, "file " + exported + ".st");
        Assert.Contains("toast: Database imported.", imported);
        Assert.Contains("invoiceNumber TextView \"Invoice #IMP-1\"", imported);
        Assert.Contains("nav_invoices \"Invoices\" [selected]", imported);
        using var stored = Db(data);
        // Only IMP-1 remains, so LOCAL-1 was replaced.
        Assert.Equal(["IMP-1"], stored.QueryScalars<string>("SELECT InvoiceNo FROM Invoices"));
    }

    [Fact]
    public void AnOlderVersionDatabaseIsMigratedOnImport()
    {
        var data = DeviceProcess.NewDataDir();
        var old = Path.Combine(data, "v1.db");
        using (var db = new SQLiteConnection(old))
        {
            // The schema of version 1: no templates, company ids, fonts, salutations, adjustments or units.
            db.Execute("CREATE TABLE Invoices(InvoiceId integer primary key autoincrement not null, InvoiceNo varchar not null, InvoiceDate bigint not null, DueDate bigint, Currency varchar not null, State integer not null, BuyerName varchar not null, BuyerAddress varchar not null, PaymentTerms varchar not null)");
            db.Execute("CREATE TABLE InvoiceItems(InvoiceItemId integer primary key autoincrement not null, InvoiceId integer not null, OrderIndex integer not null, Name varchar not null, Quantity float not null, UnitPrice float not null, TaxPercent float not null)");
            db.Execute("CREATE TABLE Companies(ID integer primary key autoincrement not null, Name varchar not null, Address varchar not null, ContactInfo varchar not null, PaymentInfo varchar not null, Color varchar not null, Logo blob)");
            db.Execute("INSERT INTO Companies(Name,Address,ContactInfo,PaymentInfo,Color) VALUES ('Old Co','','','','#FF5875F7')");
            // InvoiceDate holds DateTime ticks in a bigint column.
            db.Execute("INSERT INTO Invoices(InvoiceNo,InvoiceDate,Currency,State,BuyerName,BuyerAddress,PaymentTerms) VALUES ('OLD-1',?,'USD',0,'Acme','','')", DateTime.Today.Ticks);
            db.Execute("INSERT INTO InvoiceItems(InvoiceId,OrderIndex,Name,Quantity,UnitPrice,TaxPercent) VALUES (1,0,'Work',2,25,0)");
            db.Execute("PRAGMA user_version = 1");
        }

        // The script visits My company after the import to show that the company row survived the
        // migration.
        var output = DeviceProcess.Run(data, "dialog positive", "nav nav_settings", "pref pref_import_database", "dialog positive", "file " + Gzip(old), "nav nav_my_company");

        var imported = After(output, "file " + old + ".st");
        Assert.Contains("invoiceNumber TextView \"Invoice #OLD-1\"", imported);
        // The migrated item gives 2 × 25 = $50.00.
        Assert.Contains("invoiceTotal TextView \"$50.00\"", imported);
        Assert.Contains("name_field TextInputEditText \"Old Co\"", After(output, "nav nav_my_company"));
        using var db2 = Db(data);
        // The import brings the file to version 6, adds the two default templates, and creates an
        // empty adjustments table.
        Assert.Equal(6, db2.ExecuteScalar<int>("PRAGMA user_version"));
        Assert.Equal(["Invoice", "Estimate"], db2.QueryScalars<string>("SELECT Name FROM InvoiceTypes ORDER BY InvoiceTypeId"));
        Assert.Equal(0, db2.ExecuteScalar<int>("SELECT COUNT(*) FROM InvoiceAdjustments"));
    }

    [Fact]
    public void ResetStartsAFreshDatabase()
    {
        var data = DeviceProcess.NewDataDir();
        var output = DeviceProcess.Run(data, ["dialog positive", .. NewInvoice, "nav nav_settings", "pref pref_reset_database", "dialog positive"]);

        Assert.Contains("dialog: \"Are you sure?\"", After(output, "pref pref_reset_database"));
        // LastIndexOf is used because the script has several "dialog positive" steps; the last one
        // confirms the reset.
        var reset = output[output.LastIndexOf("> dialog positive", StringComparison.Ordinal)..];
        Assert.Contains("toast: All data has been reset.", reset);
        Assert.Contains("No invoices yet", reset);
        using var db = Db(data);
        // After the reset there is one company, two templates and no invoices.
        Assert.Equal((1, 2, 0), (db.ExecuteScalar<int>("SELECT COUNT(*) FROM Companies"), db.ExecuteScalar<int>("SELECT COUNT(*) FROM InvoiceTypes"),
            db.ExecuteScalar<int>("SELECT COUNT(*) FROM Invoices")));
    }
}

/// <summary>The merge path of the database import, called directly in the shared app.</summary>
[Collection("app")]
public sealed class SettingsRulesTests(AppFixture app)
{
    [Fact]
    public async Task AMergeKeepsLocalInvoicesWhoseNumberTheImportLacks()
    {
        // original is the untouched data. import is taken after M-1 is saved with buyer "Imported"
        // and before the local edits: M-1's buyer changes to "Local", and M-2 with one line exists
        // only locally.
        byte[] original = null, import = null;
        app.Device.OnMain(() =>
        {
            original = DatabaseHelper.GetCompressedDatabaseData();
            var both = Invoice.CreateNew();
            both.InvoiceNo = "M-1";
            both.BuyerName = "Imported";
            DatabaseHelper.SaveInvoice(both);
            import = DatabaseHelper.GetCompressedDatabaseData();
            both.BuyerName = "Local";
            DatabaseHelper.AddUpdateInvoice(both);
            var local = Invoice.CreateNew();
            local.InvoiceNo = "M-2";
            local.AddLineItem().Name = "Kept line";
            DatabaseHelper.SaveInvoice(local);
        });
        try
        {
            // ApplyNewDatabase is awaited off the main thread and must return true. Init then runs
            // before AllInvoices is read.
            Assert.True(await DatabaseHelper.ApplyNewDatabase(new MemoryStream(import), merge: true));
            var invoices = app.Device.OnMain(() =>
            {
                DatabaseHelper.Init();
                return DatabaseHelper.AllInvoices.Where(x => x.InvoiceNo.StartsWith("M-")).OrderBy(x => x.InvoiceNo)
                    .Select(x => $"{x.InvoiceNo} {x.BuyerName} {string.Join(",", x.Items.Select(i => i.Name))}").ToList();
            });
            // M-1 takes the imported buyer and has no items, which leaves a trailing space. M-2 is
            // kept with its line, and its empty buyer name gives the double space.
            Assert.Equal(["M-1 Imported ", "M-2  Kept line"], invoices);
        }
        finally
        {
            // Replacing the database with the original snapshot and running Init removes M-1 and
            // M-2 for the other tests in the collection.
            await DatabaseHelper.ApplyNewDatabase(new MemoryStream(original));
            app.Device.OnMain(DatabaseHelper.Init);
        }
    }
}
