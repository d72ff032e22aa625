/*
 * Thin static helpers over the Android platform: tracking the foreground activity through
 * lifecycle callbacks, reading the app's label and version, opening its settings page, posting
 * work to the UI thread, keeping strings in a private preferences file, opening an email composer
 * and converting colors. Platform.Init must be given the Application before CurrentActivity holds
 * anything, and Email.Send depends on that tracked activity.
 */
#nullable enable
using Android.App;
using Android.Content;
using Android.OS;

namespace MeltaRo;

/// <summary>
/// Keeps track of the activity in the foreground, for dialogs and intents started from code that
/// has no activity at hand.
/// </summary>
static class Platform
{
	static readonly ActivityTracker tracker = new();

	public static Activity? CurrentActivity { get; private set; }

	public static void Init(Application application) => application.RegisterActivityLifecycleCallbacks(tracker);

	sealed class ActivityTracker : Java.Lang.Object, Application.IActivityLifecycleCallbacks
	{
		/// <summary>
		/// The last activity created or resumed wins. Pausing or stopping never clears it, so an
		/// activity that has moved to the background can still be returned.
		/// </summary>
		public void OnActivityCreated(Activity activity, Bundle? savedInstanceState) => CurrentActivity = activity;
		public void OnActivityResumed(Activity activity) => CurrentActivity = activity;
		/// <summary>
		/// It is cleared only when the tracked activity itself is destroyed, so destroying another
		/// activity in the background keeps the current one.
		/// </summary>
		public void OnActivityDestroyed(Activity activity) { if (CurrentActivity == activity) CurrentActivity = null; }
		public void OnActivityPaused(Activity activity) { }
		public void OnActivitySaveInstanceState(Activity activity, Bundle outState) { }
		public void OnActivityStarted(Activity activity) { }
		public void OnActivityStopped(Activity activity) { }
	}
}

/// <summary>
/// Name and version of the app, as the package manager reports them.
/// </summary>
static class AppInfo
{
	public static string Name => Application.Context.ApplicationInfo!.LoadLabel(Application.Context.PackageManager!);

	public static string VersionString => Application.Context.PackageManager!.GetPackageInfo(Application.Context.PackageName!, 0)!.VersionName!;

	/// <summary>
	/// The intent starts from the application context rather than an activity, so Android requires
	/// the NewTask flag.
	/// </summary>
	public static void ShowSettingsUI(string packageName) =>
		Application.Context.StartActivity(new Intent("android.settings.APPLICATION_DETAILS_SETTINGS")
			.SetData(Android.Net.Uri.Parse("package:" + packageName))
			.SetFlags(ActivityFlags.NewTask));
}

static class MainThread
{
	/// <summary>
	/// A new Handler is made on each call. The action is always queued, so it runs later even when
	/// the call comes from the main thread.
	/// </summary>
	public static void BeginInvokeOnMainThread(Action action) => new Handler(Looper.MainLooper!).Post(action);
}

/// <summary>
/// Keeps secrets such as sign-in tokens in private preferences of their own.
/// </summary>
static class SecureStorage
{
	/// <summary>
	/// The preferences file "secure_storage" is private to the app and separate from the default
	/// preferences that settings use.
	/// </summary>
	static ISharedPreferences Prefs => Application.Context.GetSharedPreferences("secure_storage", FileCreationMode.Private)!;

	public static string? Get(string key) => Prefs.GetString(key, null);

	/// <summary>
	/// Apply updates the in-memory copy at once and writes to disk in the background, so a Get
	/// right after Set sees the new value.
	/// </summary>
	public static void Set(string key, string value) => Prefs.Edit()!.PutString(key, value)!.Apply();

	public static void Remove(string key) => Prefs.Edit()!.Remove(key)!.Apply();
}

static class Email
{
	/// <summary>
	/// SENDTO with a bare "mailto:" offers only email apps and fills in no recipient. With no
	/// tracked activity the call does nothing.
	/// </summary>
	public static void Send(string subject, string body) =>
		Platform.CurrentActivity?.StartActivity(new Intent(Intent.ActionSendto)
			.SetData(Android.Net.Uri.Parse("mailto:"))
			.PutExtra(Intent.ExtraSubject, subject)
			.PutExtra(Intent.ExtraText, body));
}

static class ColorConverters
{
	/// <summary>
	/// Reads #RGB, #RRGGBB and #AARRGGBB; a missing alpha means opaque.
	/// </summary>
	public static System.Drawing.Color FromHex(string hex)
	{
		// For example "#1E90FF" becomes "1E90FF", parses to 0x1E90FF and has opaque alpha added,
		// giving 0xFF1E90FF. "#abc" is first doubled to "aabbcc".
		hex = hex.TrimStart('#');
		if (hex.Length == 3)
			hex = string.Concat(hex.Select(c => $"{c}{c}"));
		// Text that is not hex throws FormatException, and more than eight digits throw
		// OverflowException. Lengths other than 3, 6 and 8 are parsed as they stand, with no alpha
		// added.
		var argb = Convert.ToUInt32(hex, 16);
		if (hex.Length == 6)
			argb |= 0xFF000000;
		// The cast is unchecked by default, so 0xFF1E90FF wraps to a negative int, which FromArgb
		// takes as the same bits.
		return System.Drawing.Color.FromArgb((int)argb);
	}

	/// <summary>
	/// The Android constructor takes red, green, blue, alpha, while System.Drawing's FromArgb in
	/// the next method takes alpha first.
	/// </summary>
	public static Android.Graphics.Color ToPlatformColor(System.Drawing.Color color) => new(color.R, color.G, color.B, color.A);

	public static System.Drawing.Color ToSystemColor(Android.Graphics.Color color) => System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);

	public static bool IsDarkColor(System.Drawing.Color color) => Tools.IsDarkColor(color.A, color.R, color.G, color.B);

	public static bool IsDarkColor(this Android.Graphics.Color color) => Tools.IsDarkColor(color.A, color.R, color.G, color.B);
}
