/*
 * Checks what starting the app does to the data folder. The first start creates the database with
 * the default company and two templates at user_version 6, and later starts keep it while counting
 * starts in the preferences. A database set back to version 5 is migrated forward on start.
 * SettingsTests, in the shared app, checks that settings read back from the stored preferences,
 * not the cache, match what was written.
 */
using SQLite;

namespace SubTotal.Tests;

public sealed class StartTests
{
    [Fact]
    public void FirstStartCreatesTheDatabaseAndLaterStartsKeepIt()
    {
        var data = DeviceProcess.NewDataDir();

        var first = DeviceProcess.Run(data, "dialog positive");
        Assert.Contains("No invoices yet", first);
        Assert.Contains("What's new", first);

        // No commands are needed, because no What's new dialog opens on the second start. The only
        // file in shared_prefs is read for the count.
        var second = DeviceProcess.Run(data);
        Assert.DoesNotContain("What's new", second);
        Assert.Contains("\"startupCount\": {\n    \"type\": \"int\",\n    \"value\": 2", File.ReadAllText(Directory.GetFiles(Path.Combine(data, "shared_prefs"))[0]));
        using var db = new SQLiteConnection(Path.Combine(data, "files", "data.db"));
        Assert.Equal(["My company"], db.QueryScalars<string>("SELECT Name FROM Companies"));
        Assert.Equal(["Invoice", "Estimate"], db.QueryScalars<string>("SELECT Name FROM InvoiceTypes ORDER BY OrderIndex"));
        Assert.Equal(6, db.ExecuteScalar<int>("PRAGMA user_version"));
    }

    [Fact]
    public void AnOlderDatabaseIsMigratedOnStart()
    {
        var data = DeviceProcess.NewDataDir();
        DeviceProcess.Run(data, "dialog positive");
        var path = Path.Combine(data, "files", "data.db");
        using (var db = new SQLiteConnection(path))
        {
            // Back to the schema of version 5: no adjustments, units, tax modes or template order.
            db.Execute("DROP TABLE InvoiceAdjustments");
            db.Execute("ALTER TABLE InvoiceItems DROP COLUMN Unit");
            // These columns, the InvoiceItems Unit column and the adjustments table are what
            // version 6 adds, so the migration must restore each of them.
            foreach (var column in new[] { "TaxMode", "LineItemSum", "OrderIndex", "Unit", "ShowUnit" })
                db.Execute($"ALTER TABLE InvoiceTypes DROP COLUMN {column}");
            db.Execute("PRAGMA user_version = 5");
        }

        var output = DeviceProcess.Run(data);

        Assert.Contains("No invoices yet", output);
        using var migrated = new SQLiteConnection(path);
        Assert.Equal(6, migrated.ExecuteScalar<int>("PRAGMA user_version"));
        // The migration fills OrderIndex as 0 and 1 in template id order.
        Assert.Equal([0, 1], migrated.QueryScalars<int>("SELECT OrderIndex FROM InvoiceTypes ORDER BY InvoiceTypeId"));
        Assert.Equal(0, migrated.ExecuteScalar<int>("SELECT COUNT(*) FROM InvoiceAdjustments"));
        Assert.Equal(1, migrated.ExecuteScalar<int>("SELECT COUNT(*) FROM pragma_table_info('InvoiceItems') WHERE name='Unit'"));
    }
}

[Collection("app")]
public sealed class SettingsTests(AppFixture app)
{
    [Fact]
    public void SettingsRoundTripThroughThePreferences()
    {
        // A fixed UTC value, so the round trip can be compared exactly.
        var when = new DateTimeOffset(2026, 3, 4, 5, 6, 7, TimeSpan.Zero);
        var (grouping, date, mode) = app.Device.OnMain(() =>
        {
            Settings.ListGrouping = ListGrouping.ByClient;
            Settings.LastBackupPromptShown = when;
            Settings.SyncMode = SyncMode.WebDAV;
            // Without the cache the values come back from the stored preferences.
            foreach (var key in new[] { "listGrouping", "lastBackupPromptShown", "syncMode" })
                MeltaRo.SettingsHelper.RemoveFromCache(key);
            // The values are captured in a tuple before being overwritten, and the asserts run on
            // that tuple after OnMain returns.
            var result = (Settings.ListGrouping, Settings.LastBackupPromptShown, Settings.SyncMode);
            Settings.ListGrouping = ListGrouping.ByMonth;
            Settings.SyncMode = SyncMode.Disabled;
            return result;
        });
        Assert.Equal(ListGrouping.ByClient, grouping);
        Assert.Equal(when, date);
        Assert.Equal(SyncMode.WebDAV, mode);
    }
}
