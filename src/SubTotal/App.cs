using Android.App;
using Android.Content;
using Android.Runtime;
using AndroidX.Preference;
using Google.Android.Material.Color;
using MeltaRo;

namespace SubTotal;

[Application(Label = "SubTotal", Icon = "@mipmap/ic_launcher", Theme = "@style/MyTheme.Splash", AllowBackup = false)]
internal sealed class App : Application, Application.IActivityLifecycleCallbacks
{
    private int numStarted;

    public App(nint handle, JniHandleOwnership transfer) : base(handle, transfer) { }

    public static bool PendingRestart { get; set; }
    
    public override void OnCreate()
    {
        base.OnCreate();

        Task.Run(() => DateTime.Today);

        GoogleBillingHelper.Init(BASE64_PUBLIC_KEY, (_, _) => { Settings.IsProVersion = true; });
        RegisterActivityLifecycleCallbacks(this);
        Platform.Init(this);
        Tools.Init("YOUR_APP_SECRET", null, null, "proVersion");
        
        Initialize();
    }
    
    public void OnActivityCreated(Activity activity, Android.OS.Bundle? savedInstanceState)
    {
        activity.SetTheme(Resource.Style.MyTheme); // Ensure all activities are set to the same theme before dynamic theme
        DynamicColors.ApplyToActivityIfAvailable(activity); // Dynamic theme
    }

    public void OnActivityDestroyed(Activity activity) { }

    public void OnActivityPaused(Activity activity) { }

    public void OnActivityResumed(Activity activity) { }

    public void OnActivitySaveInstanceState(Activity activity, Android.OS.Bundle? outState) { }

    public async void OnActivityStarted(Activity activity)
    {
        // A restart requested while the app was in the background runs here, on the next activity
        // start.
        if (PendingRestart)
        {
            PendingRestart = false;
            activity.StartActivity(MainActivity.GetIntent(activity));
        }
        
        // Counts activities that have started but not yet stopped. When one activity opens
        // another, the new one starts before the old one stops, so the count never drops to zero
        // between screens. It only reaches 1 when the app comes to the foreground.
        if (++numStarted == 1)
        {
            Tools.IsAppOpen = true;

            // continue autoOpenPicker if user was out of app for 3 minutes
            if (DateTime.UtcNow - Tools.LastPickerTime > TimeSpan.FromMinutes(3))
            {
                await Task.Delay(100); // Wait 0.1 seconds for preferences to save
                await SyncManager.Sync(isAutomatic: false, isExiting: false);
            }
        }
    }

    public async void OnActivityStopped(Activity activity)
    {
        // Zero means every activity is stopped and the app is in the background.
        if (--numStarted == 0)
        {
            Tools.IsAppOpen = false;

            if (!(DateTime.UtcNow - Tools.LastPickerTime > TimeSpan.FromMinutes(3))) return;
            await SyncManager.Sync(isAutomatic: false, isExiting: true);
        }
    }
    
    public static void Restart()
    {
        DatabaseHelper.Reset();
        
        var currentActivity = Tools.RunningActivity;
        if (Tools.IsAppOpen && currentActivity != null) // If not in background
        {
            currentActivity.StartActivity(MainActivity.GetIntent(currentActivity)); // Start intent from same task
        }
        else
        {
            PendingRestart = true;
        }
    }

    internal static List<Company>? MyCompanies { get; set; }
    internal static Company? MyCompany { get; set; }
    
    public static string DatabasePath = Path.Combine(Application.Context.FilesDir!.AbsolutePath, "data.db");

    /// <summary>
    /// Version of the synced data file, part of its remote name (data_v1.st) in every provider.
    /// </summary>
    public const int DbVersion = 1;

    /// <summary>
    /// The build's type, part of the name of the iCloud backup record.
    /// </summary>
#if DEBUG
    public const string BuildType = "debug";
#else
    public const string BuildType = "release";
#endif

    internal static void SetActiveCompany(Company company)
    {
        MyCompany = company;
        Settings.ActiveCompanyId = company.ID;
        DatabaseHelper.Init();
    }

    /// <summary>
    /// Pro features stay on while the seven-day trial from the installation date is still running.
    /// </summary>
    public static bool IsProVersion => Settings.IsProVersion || InTrialPhase;

    // A placeholder that parses as base64 and is no RSA key, so no purchase verifies against it.
    private const string BASE64_PUBLIC_KEY = "YOUR/BASE64/PUBLIC/KEY==";

    private static DateTimeOffset TrialEndDate => Settings.InstallationDate.AddDays(7);
    public static bool InTrialPhase => TrialEndDate > DateTimeOffset.UtcNow;
    
    public static string GetTrialDaysRemainingText()
    {
        // Floor rounds partial days down. For example, 2.9 days left shows as 2, and 0.5 days left
        // shows as 0.
        var daysLeft = (int)Math.Floor((TrialEndDate - DateTimeOffset.UtcNow).TotalDays);
        return $"{Tools.GetString("Currently")}: {Tools.GetString("ProVersionTrial")} ({string.Format(Tools.GetString("DaysLeft")!, daysLeft)})";
    }

    public static void Initialize()
    {
        Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");
        
        // First load any preferences to ensure we have correct sync settings
        Settings.Init();
                
        // This must follow Settings.Init so the increment applies to the stored count.
        Settings.StartupCount++;
        
        DatabaseHelper.Init();
    }

    public static void TryResetProFeatures()
    {
        if (IsProVersion) return;
        // Nothing changes when sync is already disabled and every invoice type uses Roboto with
        // the legacy layout. This stops the prompt from showing again once pro features are
        // already reset.
        if (Settings.SyncMode == SyncMode.Disabled
            && DatabaseHelper.AllInvoiceTypes.All(x => x.Font == "Roboto" && x.Layout == InvoiceType.LayoutType.DEFAULT)) return;

        Settings.SyncMode = SyncMode.Disabled;
        DatabaseHelper.ResetProFeatures();
        Helper.ShowProFeaturePrompt();
    }
}
