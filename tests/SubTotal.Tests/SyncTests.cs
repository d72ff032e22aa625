using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace SubTotal.Tests;

/// <summary>
/// The real WebDAV server of stubs/WebDav (Apache with mod_dav, user sub, password total) on a free
/// port with a run folder of its own, started once for a test class.
/// </summary>
public sealed class WebDavServer : IDisposable
{
    static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    // Made by the start script (not a private temp folder: the server's workers must enter it).
    readonly string run = Path.Combine(Path.GetTempPath(), "subtotal-webdav-" + Guid.NewGuid().ToString("N"));
    readonly int port;
    readonly HttpClient http = new() { DefaultRequestHeaders = { Authorization = new("Basic", Convert.ToBase64String("sub:total"u8)) } };

    public WebDavServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Script("start");
    }

    void Script(string name)
    {
        var start = new ProcessStartInfo("bash", [Path.Combine(Root, "stubs/WebDav", name), run]) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["WEBDAV_PORT"] = port.ToString();
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, output.Result + errors);
    }

    /// <summary>A new empty folder on the server, so each test syncs on its own.</summary>
    public string NewFolder()
    {
        var url = $"http://127.0.0.1:{port}/{Guid.NewGuid():N}/";
        http.Send(new HttpRequestMessage(new HttpMethod("MKCOL"), url)).EnsureSuccessStatusCode();
        return url;
    }

    /// <summary>The multistatus answer for a folder and its files, with all their properties.</summary>
    public string List(string url)
    {
        var request = new HttpRequestMessage(new HttpMethod("PROPFIND"), url) { Headers = { { "Depth", "1" } } };
        return http.Send(request).Content.ReadAsStringAsync().Result;
    }

    public void Dispose()
    {
        Script("stop");
        Directory.Delete(run, true);
    }
}

/// <summary>
/// The app kept running on the console device between batches of commands, so that another device
/// can sync in between.
/// </summary>
sealed class RunningDevice : IDisposable
{
    readonly Process process;
    readonly StringBuilder output = new();
    int marks, read;

    public RunningDevice(string dataDir)
    {
        process = Process.Start(new ProcessStartInfo("dotnet", [DeviceProcess.HostDll, "--data", dataDir])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = Path.GetDirectoryName(DeviceProcess.HostDll)!
        })!;
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        Run();
    }

    /// <summary>Runs the commands and returns what the device printed for them.</summary>
    public string Run(params string[] commands)
    {
        // The device echoes a command when it starts it, so the echo of this mark says the commands
        // before it (and the background work they started) are done.
        var mark = $"wait {++marks}";
        foreach (var command in commands.Append(mark))
            process.StandardInput.WriteLine(command);
        var watch = Stopwatch.StartNew();
        while (true)
        {
            lock (output)
            {
                var text = output.ToString();
                var end = text.IndexOf($"> {mark}\n", read);
                if (end >= 0)
                {
                    var result = text[read..end];
                    read = end;
                    return result;
                }
            }
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "the device did not answer");
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        process.StandardInput.WriteLine("quit");
        process.StandardInput.Close();
        if (!process.WaitForExit(30_000))
            process.Kill();
        process.Dispose();
    }
}

/// <summary>
/// The WebDAV sync jobs, each data folder a device of its own. A change within two seconds of a
/// sync is not seen as a change: each command takes at least 0.3 s (the device waits for the app
/// to be quiet that long), and where fewer than seven commands lie between a sync and an edit the
/// device waits a little more.
/// </summary>
public sealed class SyncTests(WebDavServer server) : IClassFixture<WebDavServer>
{
    /// <summary>A new data folder; no network time lookup (the server is empty).</summary>
    static string NewDevice(long installedTicks = 0)
    {
        var data = DeviceProcess.NewDataDir();
        Directory.CreateDirectory(Path.Combine(data, "shared_prefs"));
        var installed = installedTicks == 0 ? "" : $$""", "installationDate": { "type": "long", "value": {{installedTicks}} }""";
        File.WriteAllText(Path.Combine(data, "shared_prefs", "zenvafen.subtotal_preferences.json"),
            $$"""{ "ntpServer": { "type": "string", "value": "" }{{installed}} }""");
        return data;
    }

    static string[] ChooseWebDav(string url, string password = "total") =>
        ["pref pref_sync_mode 4", $"type webdav_url {url}", "type webdav_username sub", $"type webdav_password {password}", "dialog positive"];

    static string[] NewInvoice(int number) =>
        ["tap addFloatingActionButton", "menu Invoice", $"type invoice_no {number}", "menu action_save"];

    /// <summary>What the device printed for the last run of the command.</summary>
    static string After(string output, string command) => output[output.LastIndexOf("> " + command)..].Split("\n> ")[0];

    [Fact]
    public void ChoosingWebDavAsksForTheLoginAndUploadsTheDatabase()
    {
        var url = server.NewFolder();

        var output = DeviceProcess.Run(NewDevice(), ["dialog positive", "nav nav_settings", .. ChooseWebDav(url)]);

        Assert.Contains("dialog (WebDAVDialog): \"WebDAV\"", output);
        Assert.Contains("toast: Sync complete: your data was uploaded", output);
        Assert.Contains("pref pref_resetLogin \"Sign out\" summary=\"Signed in as sub\"", output);
        var files = server.List(url + "SubTotal/");
        Assert.Contains("/SubTotal/data_v1.st</D:href>", files);
        Assert.Matches(@"/SubTotal/backup_\d{4}-\d\d-\d\d_v1\.st</D:href>", files);
        Assert.Matches(@"<ns\d:clientModifiedDate>\d{4}-", files);
    }

    [Fact]
    public void ASecondDeviceChoosingWebDavGetsTheInvoices()
    {
        var url = server.NewFolder();
        DeviceProcess.Run(NewDevice(), ["dialog positive", .. NewInvoice(41), "nav nav_settings", .. ChooseWebDav(url)]);

        var output = DeviceProcess.Run(NewDevice(), ["dialog positive", "nav nav_settings", .. ChooseWebDav(url)]);

        Assert.Contains("toast: Sync complete: your data was downloaded", output);
        // The app shows its main screen again with the downloaded data.
        Assert.Contains("invoiceNumber TextView \"Invoice #41\"", After(output, "dialog positive"));
    }

    [Fact]
    public void ChangesComeAcrossAndChangesOnBothSidesAreMerged()
    {
        var url = server.NewFolder();
        var a = NewDevice();
        DeviceProcess.Run(a, ["dialog positive", .. NewInvoice(1), "nav nav_settings", .. ChooseWebDav(url)]);
        // B: a copy of A after its sync, as a second device that has synced.
        var b = DeviceProcess.NewDataDir();
        foreach (var file in Directory.GetFiles(a, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(b, Path.GetRelativePath(a, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        using var deviceA = new RunningDevice(a);

        // B changes an invoice and syncs; A's scheduled job downloads it.
        Assert.Contains("your data was uploaded", DeviceProcess.Run(b, "tap recyclerview 0", "type invoice_no 5", "menu action_save", "nav nav_settings", "pref pref_syncNow"));
        Assert.Contains("\"Invoice #5\"", deviceA.Run("jobs"));

        // A changes first, B changes later and syncs first: A's sync downloads (the remote side is
        // newer), merges its own invoice in and uploads.
        deviceA.Run(["wait 1200", .. NewInvoice(42)]);
        DeviceProcess.Run(b, [.. NewInvoice(43), "nav nav_settings", "pref pref_syncNow"]);
        var merged = deviceA.Run("nav nav_settings", "pref pref_syncNow");
        Assert.Contains("toast: Sync complete: the changes of both sides were merged", merged);
        Assert.Contains("\"Invoice #42\"", merged);
        Assert.Contains("\"Invoice #43\"", merged);

        // B (after downloading the merge at start) changes and syncs, A changes later: A's sync
        // would upload (its side is newer), sees the remote change, and merges first.
        DeviceProcess.Run(b, ["wait 1200", .. NewInvoice(44), "nav nav_settings", "pref pref_syncNow"]);
        var uploaded = deviceA.Run([.. NewInvoice(45), "nav nav_settings", "pref pref_syncNow"]);
        var list = After(uploaded, "pref pref_syncNow");
        Assert.Contains("toast: Sync complete: the changes of both sides were merged", list);
        Assert.All(new[] { 5, 42, 43, 44, 45 }, n => Assert.Contains($"\"Invoice #{n}\"", list));
    }

    [Fact]
    public void LoginErrorsNameTheServersStatusAndResetLoginForgetsTheCredentials()
    {
        var url = server.NewFolder();
        var data = NewDevice();

        var output = DeviceProcess.Run(data, ["dialog positive", "nav nav_settings",
            .. ChooseWebDav(url, "wrong"), "dialog positive",
            .. ChooseWebDav(url + "no/folder/"), "dialog positive",
            .. ChooseWebDav(url["http://".Length..]), "dialog positive",
            "pref pref_sync_mode 4", "dialog negative",
            .. ChooseWebDav(url), "pref pref_resetLogin", "pref pref_sync_mode 4"]);

        Assert.Contains("The server returned error \\\"401: Unauthorized\\\"", output);
        Assert.Contains("The server returned error \\\"409: Conflict\\\"", output);
        // An address without a scheme goes out as https, which this http server cannot answer.
        Assert.Contains("The SSL connection could not be established", output);
        Assert.Contains("pref pref_sync_mode \"Sync with\" value=\"0\" (Off)", After(output, "dialog negative"));
        Assert.Contains("Signed in as sub", After(output, "dialog positive"));
        var signedOut = After(output, "pref pref_resetLogin");
        Assert.Contains("toast: Signed out", signedOut);
        Assert.Contains("pref pref_sync_mode \"Sync with\" value=\"0\" (Off)", signedOut);
        Assert.DoesNotContain("pref_syncNow", signedOut);
        Assert.DoesNotContain("WebDAV", File.ReadAllText(Path.Combine(data, "shared_prefs", "secure_storage.json")));
        // Choosing WebDAV again asks for the login again.
        Assert.Contains("dialog (WebDAVDialog)", After(output, "pref pref_sync_mode 4"));
    }

    [Fact]
    public void AStartADayAfterTheLastBackgroundSyncOffersTheBatterySettings()
    {
        var data = NewDevice();
        var first = DeviceProcess.Run(data, ["dialog positive", "nav nav_settings", .. ChooseWebDav(server.NewFolder())]);
        var file = Path.Combine(data, "shared_prefs", "zenvafen.subtotal_preferences.json");
        void Stamp(TimeSpan ago)
        {
            var prefs = JsonNode.Parse(File.ReadAllText(file))!;
            prefs["lastBackgroundTaskExecution"] = new JsonObject { ["type"] = "long", ["value"] = DateTimeOffset.UtcNow.Subtract(ago).UtcTicks };
            File.WriteAllText(file, prefs.ToJsonString());
        }

        Stamp(TimeSpan.FromDays(2));
        var old = DeviceProcess.Run(data, "dialog positive");
        Stamp(TimeSpan.FromHours(2));
        var recent = DeviceProcess.Run(data);

        Assert.DoesNotContain("Background sync blocked", first);
        Assert.Contains("dialog: \"Background sync blocked\"", old);
        Assert.Contains("browser: https://dontkillmyapp.com", After(old, "dialog positive"));
        Assert.DoesNotContain("Background sync blocked", recent);
    }

    [Fact]
    public void WithoutProOrTrialChoosingSyncShowsTheProPromptAndLeavesSyncOff()
    {
        var data = NewDevice(DateTimeOffset.UtcNow.AddDays(-30).UtcTicks);

        var output = After(DeviceProcess.Run(data, "dialog positive", "nav nav_settings", "pref pref_sync_mode 4"), "pref pref_sync_mode");

        Assert.Contains("dialog: \"Pro feature\"", output);
        Assert.Contains("pref pref_sync_mode \"Sync with\" value=\"0\" (Off)", output);
        Assert.DoesNotContain("WebDAVDialog", output);
    }
}

public sealed class SyncRuleTests
{
    /// <summary>
    /// Seconds from the stored synced timestamps to the local write time and to the remote file's
    /// time (null: no remote file); timeDiff is this device's clock minus network time.
    /// </summary>
    [Theory]
    [InlineData(0.0, 0.0, null, "Upload")]      // nothing on the server yet
    [InlineData(0.0, 0.0, 0.0, "None")]
    [InlineData(0.0, 1.9, -1.9, "None")]        // within the two seconds: no change
    [InlineData(0.0, 2.1, 0.0, "Upload")]       // only local changed
    [InlineData(0.0, -2.1, 0.0, "Upload")]      // an older local file is a change too
    [InlineData(0.0, 0.0, 2.1, "Download")]     // only remote changed
    [InlineData(0.0, 10.0, 5.0, "Upload")]      // both: local newer
    [InlineData(0.0, 5.0, 10.0, "Download")]    // both: remote newer
    [InlineData(8.0, 10.0, 5.0, "Download")]    // both: local clock 8 s ahead, so local is older in network time
    public void GetSyncActionComparesBothSidesWithTheLastSync(double timeDiff, double local, double? remote, string expected)
    {
        var synced = new DateTimeOffset(2026, 3, 4, 5, 6, 7, TimeSpan.Zero);

        var action = SyncManager.GetSyncAction(TimeSpan.FromSeconds(timeDiff), synced.AddSeconds(local),
            remote is { } r ? synced.AddSeconds(r) : null, synced, synced);

        Assert.Equal(expected, action.ToString());
    }
}
