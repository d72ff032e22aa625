/*
 * Typed properties over SettingsHelper, each tied to a fixed string key. Enums are stored as their
 * int value and cast back, and DateTimeOffset, bool and string values go through as they are. Init
 * must run at startup before InstallationDate is read. Changing ListGrouping also rebuilds
 * ListManager's list. The key strings are what stored values are found by, so renaming one loses
 * what was saved under it.
 */
using MeltaRo;

namespace SubTotal;

/// <summary>
/// Typed access to the app's settings, stored in the default shared preferences through
/// SettingsHelper.
/// </summary>
static class Settings
{
    /// <summary>
    /// Stamps the installation date on the first start; later starts keep the stored date.
    /// </summary>
    public static void Init()
    {
        // The stamp is taken in UTC.
        SettingsHelper.CheckSetting(InstallationDateHelper.Key, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Setting this replaces the stamp, and Init will not restore it because a value is then
    /// stored.
    /// </summary>
    public static DateTimeOffset InstallationDate
    {
        // The key comes from InstallationDateHelper.Key, so this property and that class read the
        // same entry.
        get => SettingsHelper.GetSetting<DateTimeOffset>(InstallationDateHelper.Key);
        set => SettingsHelper.SetSetting(InstallationDateHelper.Key, value);
    }

    public static bool IsProVersion
    {
        // The key comes from Tools.ProVersionSettingsKey, so code there reading or writing it sees
        // the same value.
        get => SettingsHelper.GetSetting<bool>(Tools.ProVersionSettingsKey);
        set => SettingsHelper.SetSetting(Tools.ProVersionSettingsKey, value);
    }

    public static int StartupCount
    {
        get => SettingsHelper.GetSetting<int>("startupCount");
        set => SettingsHelper.SetSetting("startupCount", value);
    }

    public static ListGrouping ListGrouping
    {
        // The cast to the enum is unchecked, so a stored number with no matching member comes back
        // as that number without an exception.
        get => (ListGrouping)SettingsHelper.GetSetting<int>("listGrouping");
        set
        {
            // The value is written before the reload because ReloadList reads
            // Settings.ListGrouping. The reverse order would rebuild with the old grouping.
            SettingsHelper.SetSetting("listGrouping", (int)value);
            ListManager.ReloadList();
        }
    }

    /// <summary>
    /// Index into A4, Letter, Legal.
    /// </summary>
    public static int PaperSize
    {
        get => SettingsHelper.GetSetting<int>("paperSize");
        set => SettingsHelper.SetSetting("paperSize", value);
    }

    /// <summary>
    /// 0 shows the currency symbol, 1 the ISO code.
    /// </summary>
    public static int CurrencyFormat
    {
        get => SettingsHelper.GetSetting<int>("currencyFormat");
        set => SettingsHelper.SetSetting("currencyFormat", value);
    }

    /// <summary>
    /// 1 prints page numbers on the PDFs, 0 doesn't.
    /// </summary>
    public static int PageNumbering
    {
        // 1 matches PageNumbering.Plain.
        get => SettingsHelper.GetSetting<int>("pageNumbering");
        set => SettingsHelper.SetSetting("pageNumbering", value);
    }

    public static SyncMode SyncMode
    {
        // This is an unchecked int-to-enum cast, as with ListGrouping.
        get => (SyncMode)SettingsHelper.GetSetting<int>("syncMode");
        set => SettingsHelper.SetSetting("syncMode", (int)value);
    }

    public static string CloudUser
    {
        get => SettingsHelper.GetSetting<string>("cloudUser");
        set => SettingsHelper.SetSetting("cloudUser", value);
    }

    public static int ActiveCompanyId
    {
        get => SettingsHelper.GetSetting<int>("activeCompanyId");
        set => SettingsHelper.SetSetting("activeCompanyId", value);
    }

    public static int LastStartupPromptId
    {
        get => SettingsHelper.GetSetting<int>("lastStartupPromptId");
        set => SettingsHelper.SetSetting("lastStartupPromptId", value);
    }

    public static DateTimeOffset LastBackupPromptShown
    {
        get => SettingsHelper.GetSetting<DateTimeOffset>("lastBackupPromptShown");
        set => SettingsHelper.SetSetting("lastBackupPromptShown", value);
    }

    public static DateTimeOffset LastBackgroundTaskExecution
    {
        get => SettingsHelper.GetSetting<DateTimeOffset>("lastBackgroundTaskExecution");
        set => SettingsHelper.SetSetting("lastBackgroundTaskExecution", value);
    }

    /// <summary>
    /// Shares its key with Tools.OpenReviewView.
    /// </summary>
    public static bool RatingGiven
    {
        // The snake_case key differs from its neighbours. It must match the literal used by
        // Tools.OpenReviewView, so changing it here needs the same change there.
        get => SettingsHelper.GetSetting<bool>("rating_given");
        set => SettingsHelper.SetSetting("rating_given", value);
    }

    public static bool ReviewPromptShown
    {
        get => SettingsHelper.GetSetting<bool>("reviewPromptShown");
        set => SettingsHelper.SetSetting("reviewPromptShown", value);
    }

    public static bool UnaskedReviewPromptShown
    {
        get => SettingsHelper.GetSetting<bool>("unaskedReviewPromptShown");
        set => SettingsHelper.SetSetting("unaskedReviewPromptShown", value);
    }

    public static bool CrossPlatformPromptShown
    {
        get => SettingsHelper.GetSetting<bool>("crossPlatformPromptShown");
        set => SettingsHelper.SetSetting("crossPlatformPromptShown", value);
    }

    public static bool CrossPromoLinkClicked
    {
        get => SettingsHelper.GetSetting<bool>("crossPromoLinkClicked");
        set => SettingsHelper.SetSetting("crossPromoLinkClicked", value);
    }

    public static bool MoreAppsShown
    {
        get => SettingsHelper.GetSetting<bool>("moreAppsShown");
        set => SettingsHelper.SetSetting("moreAppsShown", value);
    }

    /// <summary>
    /// The NTP server ("host" or "host:port") that SyncManager.GetTimeDifference asks for network
    /// time; empty turns the lookup off (the difference stays zero).
    /// </summary>
    public static string NtpServer
    {
        // Only a missing (null) value falls back to pool.ntp.org. An empty string passes through
        // ?? unchanged, which is how the lookup is switched off.
        get => SettingsHelper.GetSetting<string>("ntpServer") ?? "pool.ntp.org";
        set => SettingsHelper.SetSetting("ntpServer", value);
    }

    // Local and remote modification times of the last sync, one pair per provider.
    public static DateTimeOffset SyncedTimestamp_WebDav { get => SettingsHelper.GetSetting<DateTimeOffset>("syncedDatabaseTimestampWebDav"); set => SettingsHelper.SetSetting("syncedDatabaseTimestampWebDav", value); }
    /// <summary>
    /// The WebDav cloud key just above has the same shape as the other providers' pairs.
    /// </summary>
    public static DateTimeOffset SyncedTimestampCloud_WebDav { get => SettingsHelper.GetSetting<DateTimeOffset>("syncedDatabaseTimestampCloudWebDav"); set => SettingsHelper.SetSetting("syncedDatabaseTimestampCloudWebDav", value); }
    public static DateTimeOffset SyncedTimestamp_Dropbox { get => SettingsHelper.GetSetting<DateTimeOffset>("syncedDatabaseTimestampDropbox"); set => SettingsHelper.SetSetting("syncedDatabaseTimestampDropbox", value); }
    public static DateTimeOffset SyncedTimestampCloud_Dropbox { get => SettingsHelper.GetSetting<DateTimeOffset>("syncedDatabaseTimestampCloudDropbox"); set => SettingsHelper.SetSetting("syncedDatabaseTimestampCloudDropbox", value); }
    public static DateTimeOffset SyncedTimestamp_GoogleDrive { get => SettingsHelper.GetSetting<DateTimeOffset>("syncedDatabaseTimestampGoogleDrive"); set => SettingsHelper.SetSetting("syncedDatabaseTimestampGoogleDrive", value); }
    public static DateTimeOffset SyncedTimestampCloud_GoogleDrive { get => SettingsHelper.GetSetting<DateTimeOffset>("syncedDatabaseTimestampCloudGoogleDrive"); set => SettingsHelper.SetSetting("syncedDatabaseTimestampCloudGoogleDrive", value); }
    /// <summary>
    /// OneDrive's local timestamp uses the bare key "syncedDatabaseTimestamp" with no provider
    /// suffix, unlike its cloud partner and the other providers. Values are read only under that
    /// exact key.
    /// </summary>
    public static DateTimeOffset SyncedTimestamp_OneDrive { get => SettingsHelper.GetSetting<DateTimeOffset>("syncedDatabaseTimestamp"); set => SettingsHelper.SetSetting("syncedDatabaseTimestamp", value); }
    public static DateTimeOffset SyncedTimestampCloud_OneDrive { get => SettingsHelper.GetSetting<DateTimeOffset>("syncedDatabaseTimestampCloudOneDrive"); set => SettingsHelper.SetSetting("syncedDatabaseTimestampCloudOneDrive", value); }
    public static DateTimeOffset SyncedTimestamp_iCloud { get => SettingsHelper.GetSetting<DateTimeOffset>("syncedDatabaseTimestampiCloud"); set => SettingsHelper.SetSetting("syncedDatabaseTimestampiCloud", value); }
    public static DateTimeOffset SyncedTimestampCloud_iCloud { get => SettingsHelper.GetSetting<DateTimeOffset>("syncedDatabaseTimestampCloudiCloud"); set => SettingsHelper.SetSetting("syncedDatabaseTimestampCloudiCloud", value); }
}

/// <summary>
/// Values of Settings.PageNumbering.
/// </summary>
static class PageNumbering
{
    /// <summary>
    /// This is the only named value; 0, which turns numbering off, has no constant.
    /// </summary>
    public const int Plain = 1;
}
