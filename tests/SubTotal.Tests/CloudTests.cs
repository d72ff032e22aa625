using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using MeltaRo;

namespace SubTotal.Tests;

/// <summary>
/// The cloud stand-in (stubs/CloudStandIn) on a free port with a folder of its own, started once
/// for a test class; Log holds the lines it printed (one a request).
/// </summary>
public sealed class CloudServer : IDisposable
{
    static readonly string Dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../../stubs/CloudStandIn/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0/CloudStandIn.dll"));
    readonly Process process;
    readonly StringBuilder log = new();
    readonly HttpClient http = new();

    public string Url { get; }
    public string Folder { get; } = DeviceProcess.NewDataDir();

    public CloudServer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        process = Process.Start(new ProcessStartInfo("dotnet", [Dll, "--urls", Url, "--Folder", Folder]) { RedirectStandardOutput = true })!;
        process.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        for (var watch = Stopwatch.StartNew(); ; Thread.Sleep(100))
            try { Set(""); break; }
            catch (HttpRequestException) when (watch.Elapsed < TimeSpan.FromSeconds(30)) { }
    }

    /// <summary>Changes the stand-in's settings: refuse=true|false, tokenSeconds=N, recordError=CODE.</summary>
    public void Set(string query) => http.PostAsync($"{Url}/standin?{query}", null).GetAwaiter().GetResult().EnsureSuccessStatusCode();

    public string Log { get { lock (log) return log.ToString(); } }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
        process.Dispose();
    }
}

/// <summary>The cloud sync jobs on the device, one provider a test: sign-in, account, first upload.</summary>
public sealed class CloudTests(CloudServer cloud) : IClassFixture<CloudServer>
{
    [Theory]
    [InlineData(1, "https://login.microsoftonline.com/common/oauth2/v2.0/authorize?", "graph/data_v1.st", "graph/backup_")]
    [InlineData(2, "https://accounts.google.com/o/oauth2/v2/auth?", "drive.json", "\"name\":\"backup_")]
    [InlineData(3, "https://www.dropbox.com/oauth2/authorize?", "dropbox/data_v1.st", "dropbox/backup_")]
    [InlineData(5, "https://api.apple-cloudkit.com/standin/signin/", "records.json", "\"recordName\":\"backup_")]
    public void ChoosingAProviderSignsInThroughTheBrowserAndUploads(int mode, string signIn, string dataFile, string backup)
    {
        var data = DeviceProcess.NewDataDir();
        Directory.CreateDirectory(Path.Combine(data, "shared_prefs"));
        File.WriteAllText(Path.Combine(data, "shared_prefs", "zenvafen.subtotal_preferences.json"), """{ "ntpServer": { "type": "string", "value": "" } }""");

        var output = DeviceProcess.RunWith(["--cloud", cloud.Url], data, "dialog positive", "nav nav_settings", $"pref pref_sync_mode {mode}",
            "pref pref_resetLogin", $"pref pref_sync_mode {mode}");

        var steps = output.Split("\n> ");
        Assert.Contains("browser: " + signIn, steps[3]);
        // Reset login turns sync off; choosing the provider again signs in again.
        Assert.Contains("pref pref_sync_mode \"Sync with\" value=\"0\" (Off)", steps[4]);
        Assert.DoesNotContain("pref_syncNow", steps[4]);
        Assert.Contains("browser: " + signIn, steps[5]);
        Assert.Contains("toast: Sync complete: your data was uploaded", output);
        if (mode != 5) // the iCloud helper names no account
            Assert.Contains("summary=\"Signed in as standin@example.com\"", output);
        var stored = string.Join("\n", Directory.GetFiles(cloud.Folder, "*", SearchOption.AllDirectories).Select(f =>
            Path.GetRelativePath(cloud.Folder, f) + (f.EndsWith(".json") ? " " + File.ReadAllText(f) : "")));
        Assert.Contains(dataFile, stored);
        Assert.Contains(backup, stored);
    }
}

/// <summary>
/// The rules the cloud helpers rest on, run in the shared app against a stand-in of this class's
/// own: token expiry, refresh and the retry after a rejected token, refused sign-in, CloudKit's
/// per-record errors, the id token.
/// </summary>
[Collection("app")]
public sealed class CloudRuleTests(AppFixture app, CloudServer cloud) : IClassFixture<CloudServer>
{
    /// <summary>Runs a forced sync in mode <paramref name="mode"/> against the stand-in and returns the screen after it.</summary>
    string Sync(SyncMode mode, Action arrange = null)
    {
        app.Device.CloudUrl = cloud.Url;
        var ntp = app.Device.OnMain(() => Settings.NtpServer);
        try
        {
            var task = app.Device.OnMain(() =>
            {
                Settings.NtpServer = "";
                Settings.SyncMode = mode;
                arrange?.Invoke();
                return SyncManager.Sync(forced: true);
            });
            Assert.True(SpinWait.SpinUntil(() => task.IsCompleted, 30_000), "the sync did not end");
            return Command("screen");
        }
        finally
        {
            app.Device.CloudUrl = null;
            app.Device.OnMain(() => Settings.NtpServer = ntp);
        }
    }

    /// <summary>
    /// Runs a device command, settling for at most a second: the tests running beside these keep
    /// the thread pool of this process busy, which the device would wait out.
    /// </summary>
    string Command(string command)
    {
        var settle = app.Device.SettleTimeoutMillis;
        app.Device.SettleTimeoutMillis = 1000;
        try { return app.Device.Run(command); }
        finally { app.Device.SettleTimeoutMillis = settle; }
    }

    static string Token(string accessToken, DateTime expires, string expiresField) =>
        $$"""{"access_token":"{{accessToken}}","refresh_token":"rt.kept","expires_in":3600,"{{expiresField}}":"{{expires:O}}"}""";

    /// <summary>
    /// A stored token that has run out (by the stored expiry, less six minutes) is refreshed before
    /// any request; one the service rejects while it looks valid is refreshed after the 401 and the
    /// sync runs once more. Either way no new sign-in, and reset login forgets the tokens.
    /// </summary>
    [Theory]
    [InlineData((int)SyncMode.GoogleDrive, GoogleDriveHelper.UserName, "expires_at", 5, 0)]
    [InlineData((int)SyncMode.GoogleDrive, GoogleDriveHelper.UserName, "expires_at", 60, 1)]
    [InlineData((int)SyncMode.OneDrive, OneDriveHelper.UserName, "expires_on", 5, 0)]
    [InlineData((int)SyncMode.OneDrive, OneDriveHelper.UserName, "expires_on", 60, 1)]
    [InlineData((int)SyncMode.Dropbox, DropboxHelper.UserName, "expires_at", 5, 0)]
    [InlineData((int)SyncMode.Dropbox, DropboxHelper.UserName, "expires_at", 60, 1)]
    public void AnExpiredOrRejectedTokenIsRefreshedWithoutSigningIn(int mode, string key, string expiresField, int storedMinutesLeft, int rejected)
    {
        var before = cloud.Log.Length;
        var events = app.Device.Events.Count;
        // The access token itself ran out a minute ago at the service.
        var expired = $"at.{DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeSeconds()}.x";

        Sync((SyncMode)mode, () =>
        {
            Settings.CloudUser = "someone";
            SecureStorage.Set(key, Token(expired, DateTime.UtcNow.AddMinutes(storedMinutesLeft), expiresField));
        });

        var log = cloud.Log[before..];
        Assert.Equal(1, log.Split("token: refresh_token granted").Length - 1);
        Assert.Equal(rejected, log.Split("-> 401").Length - 1);
        Assert.DoesNotContain(app.Device.Events.Skip(events), e => e.StartsWith("browser:"));
        Assert.Contains("toast: Sync complete", string.Join("\n", app.Device.Events.Skip(events)));
        app.Device.OnMain(() =>
        {
            var stored = SecureStorage.Get(key);
            Assert.DoesNotContain(expired, stored);
            // Google and Dropbox answer a refresh without a refresh token: the used one is kept.
            Assert.Equal(mode != (int)SyncMode.OneDrive, stored.Contains("rt.kept"));
            SyncManager.ClearCachedAuthToken();
            Assert.Null(SecureStorage.Get(key));
            Settings.SyncMode = SyncMode.Disabled;
        });
    }

    [Theory]
    [InlineData((int)SyncMode.OneDrive, OneDriveHelper.UserName)]
    [InlineData((int)SyncMode.GoogleDrive, GoogleDriveHelper.UserName)]
    [InlineData((int)SyncMode.Dropbox, DropboxHelper.UserName)]
    public void ARefusedSignInTurnsSyncOff(int mode, string key)
    {
        var events = app.Device.Events.Count;
        cloud.Set("refuse=true");
        try
        {
            Sync((SyncMode)mode, () => SecureStorage.Remove(key));
        }
        finally
        {
            cloud.Set("refuse=false");
        }

        Assert.Contains(app.Device.Events.Skip(events), e => e.StartsWith("browser:"));
        Assert.Equal(SyncMode.Disabled, app.Device.OnMain(() => Settings.SyncMode));
    }

    /// <summary>CloudKit answers 200 with an error in the record; the helper takes it as the request's failure.</summary>
    [Fact]
    public void ACloudKitRecordErrorIsTheSyncsError()
    {
        cloud.Set("recordError=QUOTA_EXCEEDED");
        string screen;
        try
        {
            screen = Sync(SyncMode.iCloud, () => SecureStorage.Set("iCloud", "ck.test"));
        }
        finally
        {
            cloud.Set("recordError=");
            app.Device.OnMain(() => { SecureStorage.Remove("iCloud"); Settings.SyncMode = SyncMode.Disabled; });
        }

        Assert.Contains("Not enough storage space", screen);
        Assert.False(File.Exists(Path.Combine(cloud.Folder, "records.json")));
        Command("dialog positive");
    }

    /// <summary>The id token's payload is base64url without padding, whatever its length.</summary>
    [Theory]
    [InlineData("a@example.com")]
    [InlineData("ab@example.com")]
    [InlineData("abc@example.com")]
    public void TheAccountIsReadFromTheIdToken(string user)
    {
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var read = typeof(OneDriveHelper).GetMethod("GetValueFromIdToken", BindingFlags.NonPublic | BindingFlags.Static)!;
        var token = new GraphAuthResult { id_token = Part("{\"alg\":\"none\"}") + "." + Part($"{{\"preferred_username\":\"{user}\",\"n\":\"?>\"}}") + "." };

        Assert.Equal(user, read.Invoke(null, [token, "preferred_username"]));
        Assert.Null(read.Invoke(null, [token, "tid"]));
    }
}
