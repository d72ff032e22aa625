/*
 * Tests the pro upgrade, the seven-day trial and the start-up prompts in two ways. ProTests seeds
 * the preferences JSON of a fresh data folder with SetPrefs, launches the app through
 * DeviceProcess.Run, and uses SettingsJobTests.After to cut out the screen printed after a given
 * command. ProRulesTests calls App, Settings and Helper directly in the shared app. Each of its
 * tests backdates Settings.InstallationDate through Installed, and restores counts, flags and open
 * dialogs in finally blocks so later tests in the "app" collection start clean.
 */
using System.Text.Json.Nodes;
using SQLite;
using static SubTotal.Tests.SettingsJobTests;

namespace SubTotal.Tests;

/// <summary>The pro screen, the trial and the start-up prompts on the device.</summary>
public sealed class ProTests
{
    /// <summary>Writes preferences into the data folder's preferences file, as earlier starts would have left them.</summary>
    static void SetPrefs(string data, params (string Key, string Type, JsonNode Value)[] prefs)
    {
        // Creates shared_prefs if it is missing and merges into any existing file, so values from
        // earlier runs are kept. Each entry is an object with "type" and "value", the same shape
        // the app writes back.
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(data, "shared_prefs")).FullName, "zenvafen.subtotal_preferences.json");
        var root = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsObject() : new JsonObject();
        foreach (var (key, type, value) in prefs)
            root[key] = new JsonObject { ["type"] = type, ["value"] = value };
        File.WriteAllText(file, root.ToJsonString());
    }

    /// <summary>
    /// The installation date is stored as UTC ticks with type "long", set back by the given number
    /// of days.
    /// </summary>
    static (string, string, JsonNode) InstalledDaysAgo(int days) => ("installationDate", "long", DateTimeOffset.UtcNow.AddDays(-days).UtcTicks);

    static string Prefs(string data) => File.ReadAllText(Path.Combine(data, "shared_prefs", "zenvafen.subtotal_preferences.json"));

    const string ProPrompt = "dialog: \"Pro feature\"";

    [Fact]
    public void TheProScreenShowsThePriceAndBuyingLeavesTheAppUnpaid()
    {
        var data = DeviceProcess.NewDataDir();
        SetPrefs(data, InstalledDaysAgo(8));

        // Eight days after installation the trial is over, so the font button prompts. Accepting
        // the prompt opens the pro screen, where the script buys, goes back and taps the font
        // button again.
        var output = DeviceProcess.Run(data, "dialog positive", "nav nav_my_company", "tap font_btn", "dialog positive", "tap buy_pro_version_btn", "back", "tap font_btn");

        Assert.Contains(ProPrompt, After(output, "tap font_btn"));
        Assert.Contains("buttons: positive \"Show me\" | negative \"Not now\"", After(output, "tap font_btn"));
        // Index 1 is the screen after the second "dialog positive": the first one dismisses the
        // start-up dialog and the second accepts the pro prompt.
        var iap = After(output, "dialog positive", 1);
        Assert.Contains("activity: SubTotal.IapActivity", iap);
        Assert.Contains("howAmIGoingToBenefitTextLabel TextView \"• All invoice layouts\\n", iap);
        Assert.Contains("Other platforms are licensed separately. Learn more\"", iap);
        Assert.Contains("buy_pro_version_btn MaterialButton \"$4.99\"", iap);
        var bought = After(output, "tap buy_pro_version_btn");
        Assert.Contains("activity: SubTotal.IapActivity", bought);
        Assert.DoesNotContain("toast:", bought);
        Assert.Contains(ProPrompt, After(output, "tap font_btn", 1));
        // The purchase stored no proVersion preference, and the second font tap still prompts, so
        // the app stays unpaid.
        Assert.DoesNotContain("proVersion", Prefs(data));
    }

    [Fact]
    public void AfterTheTrialTheProFeaturesAreResetAndPrompted()
    {
        var data = DeviceProcess.NewDataDir();
        // This first run is inside the trial, so the font and layout picks are saved without a
        // prompt, and exactly one template then differs from Roboto and layout 0.
        var trial = DeviceProcess.Run(data, "dialog positive", "nav nav_invoice_types", "tap recyclerview 0", "pick fontPicker 2", "pick layoutPicker 2", "menu save");
        using var db = new SQLiteConnection(Path.Combine(data, "files", "data.db"));
        var proTemplates = "SELECT COUNT(*) FROM InvoiceTypes WHERE Font<>'Roboto' OR Layout<>0";
        Assert.DoesNotContain(ProPrompt, trial);
        Assert.Equal(1, db.ExecuteScalar<int>(proTemplates));

        // Both values are written before the second start, so it begins with an expired trial, a
        // pro template and sync mode 4.
        SetPrefs(data, InstalledDaysAgo(8), ("syncMode", "int", 4));
        var expired = DeviceProcess.Run(data, "dialog negative", "nav nav_invoice_types", "tap recyclerview 0", "pick fontPicker 2", "dialog negative",
            "pick layoutPicker 2", "dialog negative", "back", "nav nav_my_company", "tap font_btn", "dialog negative", "nav nav_settings", "pref pref_sync_mode 4");

        // Everything before the first echoed command ("> ") is the start-up screen. The prompt
        // appears there because starting after the trial resets pro features, and the first
        // "dialog negative" closes it.
        Assert.Contains(ProPrompt, expired[..expired.IndexOf("> ", StringComparison.Ordinal)]);
        // This connection was opened before the second run, yet it now counts no pro templates, so
        // the reset was written to the file.
        Assert.Equal(0, db.ExecuteScalar<int>(proTemplates));
        // Each pro choice after the trial falls back at once (the font to Roboto, the layout to
        // "#1") and shows the prompt again.
        Assert.Contains("fontPicker MaterialAutoCompleteTextView \"Roboto\"", After(expired, "pick fontPicker 2"));
        Assert.Contains(ProPrompt, After(expired, "pick fontPicker 2"));
        Assert.Contains("layoutPicker MaterialAutoCompleteTextView \"#1\"", After(expired, "pick layoutPicker 2"));
        Assert.Contains(ProPrompt, After(expired, "pick layoutPicker 2"));
        Assert.Contains(ProPrompt, After(expired, "tap font_btn"));
        var sync = After(expired, "pref pref_sync_mode 4");
        Assert.Contains(ProPrompt, sync);
        // The sync preference reads 0 (Off) on screen and in the stored file. The expected text
        // matches the indented JSON the app writes.
        Assert.Contains("pref pref_sync_mode \"Sync with\" value=\"0\" (Off)", sync);
        Assert.Contains("\"syncMode\": {\n    \"type\": \"int\",\n    \"value\": 0", Prefs(data));
    }

    [Fact]
    public void WhatsNewShowsOnceTheBackupReminderMonthlyAndPaidInvoicesNag()
    {
        var data = DeviceProcess.NewDataDir();
        const string backup = "Export a backup regularly";

        // The first start shows What's new and no backup reminder. The second start shows the
        // reminder instead.
        var first = DeviceProcess.Run(data, "dialog positive");
        Assert.Contains("What's new", first);
        Assert.DoesNotContain(backup, first);
        var second = DeviceProcess.Run(data, "dialog positive");
        Assert.DoesNotContain("What's new", second);
        Assert.Contains(backup, second);

        // Fifteen days since installation and a stored startupCount of 29. The count goes up on
        // each start, as StartTests shows, so this start sees 30.
        SetPrefs(data, InstalledDaysAgo(15), ("startupCount", "int", 29));
        string[] paid = ["tap buttonYellow", "menu Paid"], draft = ["tap buttonYellow", "menu Draft"];
        // The status is switched between Paid and Draft, and each switch to Paid may show the next
        // nag: a review question (declined), a cross-platform dialog (accepted, opens the
        // browser), a more-apps dialog (accepted, opens the browser), then the in-app review, then
        // nothing.
        var third = DeviceProcess.Run(data, ["tap addFloatingActionButton", "menu Invoice", .. paid, "dialog negative", .. draft, .. paid, "dialog positive",
            .. draft, .. paid, "dialog positive", .. draft, .. paid, .. draft, .. paid]);

        Assert.DoesNotContain(backup, third);
        Assert.Contains("dialog: \"Enjoying SubTotal?\"", After(third, "menu Paid"));
        Assert.Contains("dialog: \"SubTotal on your computer\"", After(third, "menu Paid", 1));
        Assert.Contains("browser: https://vendor.example/subtotal?app=SubTotal", After(third, "dialog positive"));
        Assert.Contains("dialog: \"More apps 🙌\"", After(third, "menu Paid", 2));
        Assert.Contains("browser: https://play.google.com/store/apps/dev", After(third, "dialog positive", 1));
        Assert.Contains("review: shown", After(third, "menu Paid", 3));
        Assert.DoesNotContain("dialog:", After(third, "menu Paid", 4));
        Assert.DoesNotContain("review:", After(third, "menu Paid", 4));
    }
}

/// <summary>The trial, the reset of pro features and the order of the nags, called directly in the shared app.</summary>
[Collection("app")]
public sealed class ProRulesTests(AppFixture app)
{
    /// <summary>Runs the code with the installation date set back, then puts the date back.</summary>
    T Installed<T>(TimeSpan ago, Func<T> code)
    {
        // The backdating and the code run in one OnMain call. The saved date is put back even when
        // the code throws.
        var installed = app.Device.OnMain(() => Settings.InstallationDate);
        try { return app.Device.OnMain(() => { Settings.InstallationDate = DateTimeOffset.UtcNow - ago; return code(); }); }
        finally { app.Device.OnMain(() => Settings.InstallationDate = installed); }
    }

    /// <summary>Closes the dialog the screen shows, without waiting for the app to settle (parallel tests keep the thread pool busy).</summary>
    void Dismiss(string screen)
    {
        // A screen with no dialog needs no action. The zero timeout is restored in finally.
        if (!screen.Contains("dialog:")) return;
        var timeout = app.Device.SettleTimeoutMillis;
        app.Device.SettleTimeoutMillis = 0;
        try { app.Device.Run("dialog negative"); }
        finally { app.Device.SettleTimeoutMillis = timeout; }
    }

    [Theory]
    [InlineData(0, false, true, true, 6)]
    [InlineData(7 * 24 * 60 - 1, false, true, true, 0)]
    [InlineData(7 * 24 * 60 + 1, false, false, false, 0)]
    [InlineData(30 * 24 * 60, true, false, true, 0)]
    public void TheTrialRunsSevenDaysFromTheInstallation(int minutesAgo, bool purchased, bool inTrial, bool pro, int daysLeft)
    {
        var (trial, isPro, text) = Installed(TimeSpan.FromMinutes(minutesAgo), () =>
        {
            // The purchase flag is set inside the backdated call and always cleared again before
            // it returns.
            Settings.IsProVersion = purchased;
            try { return (App.InTrialPhase, App.IsProVersion, App.GetTrialDaysRemainingText()); }
            finally { Settings.IsProVersion = false; }
        });
        Assert.Equal((inTrial, pro), (trial, isPro));
        // The days-left text is checked only while the trial runs.
        if (inTrial)
            Assert.Equal($"Currently: Pro version trial ({daysLeft} days left)", text);
    }

    [Theory]
    [InlineData(false, false, false, false)]
    [InlineData(false, false, true, true)]
    [InlineData(false, true, false, true)]
    [InlineData(true, true, true, false)]
    public void ProFeaturesAreResetOnlyAfterTheTrialAndOnlyOnce(bool inTrial, bool syncOn, bool otherFont, bool reset)
    {
        var mode = syncOn ? SyncMode.WebDAV : SyncMode.Disabled;
        var font = otherFont ? PdfGenerator.Fonts[2] : "Roboto";
        var screen = "";
        var after = Installed(TimeSpan.FromDays(inTrial ? 0 : 8), () =>
        {
            Settings.SyncMode = mode;
            DatabaseHelper.AllInvoiceTypes[0].Font = font;
            App.TryResetProFeatures();
            return (Settings.SyncMode, DatabaseHelper.AllInvoiceTypes[0].Font);
        });
        // The screen is read before cleanup so the prompt can be checked. If reading it throws,
        // screen stays empty and Dismiss does nothing.
        try { screen = app.Device.Screen(); }
        finally
        {
            app.Device.OnMain(() => { Settings.SyncMode = SyncMode.Disabled; DatabaseHelper.AllInvoiceTypes[0].Font = "Roboto"; });
            Dismiss(screen);
        }
        Assert.Equal(reset, screen.Contains("dialog: \"Pro feature\""));
        // After a reset the values are Disabled and Roboto. Without one, the values the test set
        // are still there.
        Assert.Equal(reset ? (SyncMode.Disabled, "Roboto") : (mode, font), after);
    }

    /// <summary>
    /// These are Settings property names, set by reflection below and all cleared after each case.
    /// </summary>
    static readonly string[] Flags = ["ReviewPromptShown", "RatingGiven", "CrossPlatformPromptShown", "MoreAppsShown", "UnaskedReviewPromptShown"];

    [Theory]
    [InlineData(4, 30, "", "")]
    [InlineData(8, 4, "", "")]
    [InlineData(8, 6, "", "Enjoying SubTotal?")]
    [InlineData(30, 30, "RatingGiven", "SubTotal on your computer")]
    [InlineData(30, 30, "ReviewPromptShown,CrossPlatformPromptShown", "More apps 🙌")]
    [InlineData(19, 30, "ReviewPromptShown,CrossPlatformPromptShown", "review: shown")]
    [InlineData(30, 13, "ReviewPromptShown,CrossPlatformPromptShown,MoreAppsShown", "")]
    [InlineData(30, 30, "RatingGiven,CrossPlatformPromptShown,MoreAppsShown", "")]
    public void APaidInvoiceNagsWithTheFirstPromptDue(int startups, int daysAgo, string shown, string expected)
    {
        var count = app.Device.OnMain(() => Settings.StartupCount);
        // The number of events so far is recorded, so only events raised by this CheckNags are
        // examined.
        var events = app.Device.Events.Count;
        var screen = "";
        try
        {
            Installed(TimeSpan.FromDays(daysAgo), () =>
            {
                Settings.StartupCount = startups;
                foreach (var flag in Flags)
                    typeof(Settings).GetProperty(flag)!.SetValue(null, shown.Split(',').Contains(flag));
                Helper.CheckNags();
                return 0;
            });
            screen = app.Device.Screen();
        }
        finally
        {
            Dismiss(screen);
            app.Device.OnMain(() =>
            {
                Settings.StartupCount = count;
                foreach (var flag in Flags)
                    typeof(Settings).GetProperty(flag)!.SetValue(null, false);
            });
        }
        // The in-app review shows up as a device event, not a dialog, so the new events are
        // checked first. Otherwise the dialog title is taken from the screen, or nothing if no
        // dialog is shown.
        var nag = app.Device.Events.Skip(events).Contains("review: shown") ? "review: shown" : System.Text.RegularExpressions.Regex.Match(screen, "dialog: \"(.*)\"").Groups[1].Value;
        Assert.Equal(expected, nag);
    }
}
