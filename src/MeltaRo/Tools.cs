/*
 * Shared static helpers for an Android app: date and time formatting that follows device settings,
 * culture-aware number parsing, string and file-name cleanup, dialogs, toasts, intents for the
 * Play Store, browser, files and sharing, density conversion, color helpers and debug timing. The
 * static constructor fills the culture, HTTP client, epoch, random source, palette,
 * invalid-character set and display density once, and the other members read them. Activity-bound
 * helpers such as ShowDialog go through RunningActivity and quietly do nothing when no live
 * activity exists. PickFile, SaveFile and ShareFile stamp LastPickerTime before they launch
 * another app. Init is meant to run once at startup to start AppCenter and hand the keys to the
 * license helpers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Android.App;
using Android.Content;
using Android.Net;
using System.Globalization;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using System.Net.Http;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Linq;
using AndroidX.Fragment.App;
using Android.Graphics;
using AndroidX.Core.Graphics;
using Google.Android.Material.Button;
using Android.Content.Res;
using Google.Android.Material.Color;
using System.Drawing;
using AndroidX.Core.Content;
using System.IO;
using Google.Android.Material.Elevation;
using AndroidX.AppCompat.Widget;
using AndroidX.AppCompat.View.Menu;
using Google.Android.Material.Internal;
using Google.Android.Material.Slider;
using Java.Lang.Reflect;
using Google.Android.Material.Dialog;
using Android.OS;
using System.Collections;
using Android.Text.Format;
using Color = Android.Graphics.Color;
using Uri = Android.Net.Uri;
using Activity = Android.App.Activity;
using Path = System.IO.Path;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using DialogFragment = AndroidX.Fragment.App.DialogFragment;
using FragmentManager = AndroidX.Fragment.App.FragmentManager;
using PopupMenu = AndroidX.AppCompat.Widget.PopupMenu;
using AndroidX.RecyclerView.Widget;
using Java.Net;
using Microsoft.AppCenter.Analytics;
using System.Collections.Specialized;
using Android.Webkit;
using Google.Android.Material.DatePicker;
using Android.Content.PM;
using AndroidX.Core.App;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Crashes;
using Android.Icu.Text;

namespace MeltaRo
{
	static class Tools
	{
		/// <summary>
		/// Captured once at type initialization, so later culture changes on the device are not
		/// seen by the parsing and time-pattern helpers that read it.
		/// </summary>
		public static CultureInfo CurrentCulture;
		public static HttpClient HttpClient;
		public static DateTime UnixEpoch;
		public static Random Random;
		/// <summary>
		/// Fixed list of hex color strings offered by a color picker; each one can be turned into a
		/// platform color by GetColor.
		/// </summary>
		public static List<string> ColorPickerPalette;

		public static string ProVersionSettingsKey { get; set; }

		/// <summary>
		/// Runs before any member of Tools is first used and reads Application.Context for the
		/// display density, so Tools must not be touched before the application context exists.
		/// </summary>
		static Tools()
		{
			CurrentCulture = CultureInfo.CurrentCulture;
			HttpClient = new HttpClient(new Xamarin.Android.Net.AndroidMessageHandler());
			UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			Random = new Random();
			ColorPickerPalette = ["#F44336", "#E91E63", "#9C27B0", "#673AB7", "#3F51B5", "#2196F3", "#03A9F4", "#00BCD4",
				"#009688", "#4CAF50", "#8BC34A", "#CDDC39", "#FFEB3B", "#FFC107", "#FF9800", "#FF5722", "#795548", "#607D8B"];
			// Joins the platform's invalid file-name characters with the Windows-reserved ones, so
			// CleanFileName produces names that also work on other systems; Union removes
			// duplicates.
			InvalidFileNameChars = Path.GetInvalidFileNameChars().Union(['\\', ':', '*', '?', '"', '<', '>', '|']).ToArray();
			DisplayDensity = Application.Context.Resources.DisplayMetrics.Density;
		}

		/// <summary>
		/// Resource ids that the shared code uses.
		/// </summary>
		public static class ResIds
		{
			public static int ok => Resource.String.ok;
		}

		/// <summary>
		/// Java's Calendar numbers days Sunday=1 to Saturday=7 and .NET's DayOfWeek numbers
		/// Sunday=0 to Saturday=6, so subtracting 1 maps one onto the other, for example Monday 2
		/// becomes DayOfWeek.Monday 1.
		/// </summary>
		public static DayOfWeek FirstDayOfWeek => (DayOfWeek)(Java.Util.Calendar.GetInstance(Java.Util.Locale.Default).FirstDayOfWeek - 1);

		/// <summary>
		/// Uses the current culture's short day name and falls back to the invariant English one
		/// when the culture supplies a blank name.
		/// </summary>
		public static string GetAbbreviatedDayName(this DateTime date) {
			var localeName = CurrentCulture.DateTimeFormat.GetAbbreviatedDayName(date.DayOfWeek);
			if (!string.IsNullOrWhiteSpace(localeName))
				return localeName;

			return CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedDayName(date.DayOfWeek);
		}

		public static DateTime StartOfMonth(this DateTime dt) => new(dt.Year, dt.Month, 1);
		public static DateTime StartOfYear(this DateTime dt)  => new(dt.Year, 1, 1);
		/// <summary>
		/// Integer division rounds the month down to the start of its quarter: for August, (8-1)/3
		/// = 2, so 6 months are added to 1 January, giving 1 July.
		/// </summary>
		public static DateTime StartOfQuarter(this DateTime dt) => StartOfYear(dt).AddMonths(3 * ((dt.Month - 1) / 3));
		public static Color GetColor(string colorString) {
			return ColorConverters.ToPlatformColor(ColorConverters.FromHex(colorString));
		}

		/// <summary>
		/// Because this constant is false, LogDebug returns at once and every debug log in this
		/// class, including the timing output, produces nothing.
		/// </summary>
		public const bool IsDebug = false;

		static readonly char[] InvalidFileNameChars;

		public static void LogEvent(string log, Dictionary<string, object> properties = null, bool lowPriority = false)
		{
			// AppCenter takes string properties, so every value is converted with ToString; a null
			// dictionary sends the event without properties.
			Analytics.TrackEvent(log, properties?.ToDictionary(k => k.Key, v => v.Value.ToString()));
		}

		public static void LogException(this Exception exception, Dictionary<string, object> properties = null)
		{
			Crashes.TrackError(exception, properties?.ToDictionary(k => k.Key, v => v.Value.ToString()));
		}

		/// <summary>
		/// Starts AppCenter on a thread-pool task so the caller, typically startup, is not blocked
		/// by SDK initialization.
		/// </summary>
		public static void ConfigureAppCenter(string appSecret)
		{
			Task.Run(() => {
				AppCenter.Start(appSecret, typeof(Analytics), typeof(Crashes));
			});
		}

		/// <summary>
		/// Live-instance count per runtime type, created lazily by InstanceCreated and decremented
		/// by InstanceDestroyed.
		/// </summary>
		static Dictionary<Type, int> instanceCounterDict;
		public static void LogDebug(object log)
		{
			if (!IsDebug)
				return;
			Android.Util.Log.Debug("ZENVAFEN", log?.ToString());
		}

		public const string PlatformName = "Android & ChromeOS";

		public static void LaunchUri(string uri)
		{
			if (uri == null)
				return;
			// NormalizeScheme lowercases the scheme so intent filters that match on it, such as
			// browsers, still resolve for input like "HTTPS:".
			Intent intent = new(Intent.ActionView, Uri.Parse(uri).NormalizeScheme());

			try {
				// NewTask is needed because the application context, not an activity, starts the
				// intent.
				Application.Context.StartActivity(intent.SetFlags(ActivityFlags.NewTask | ActivityFlags.ClearTop));
			}
			catch (ActivityNotFoundException) {
				ShowToast("No web browser installed");
			}
		}

		public static void ConfirmDelete(string okText, string body, string heading, Action callback)
		{
			// Passing true as the last argument marks the dialog as destructive; the confirm
			// callback runs only on the positive button.
			ShowDialog(okText, GetString("Cancel"), body, heading, callback, null, null, true);
		}

		public static void ShowInfoDialog(string body, string heading = null, Action callback = null)
		{
			ShowDialog(GetString("Ok"), null, body, heading, callback);
		}

		public static void ShowMoreAppsPrompt()
		{
			ShowDialog(GetString("LetMeSee"), GetString("NotNow"),
				GetString("MoreAppsBody"), GetString("MoreAppsHeader") + " 🙌", ShowMoreApps);
		}

		/// <summary>
		/// Pixels per dp, read once in the static constructor and used by DpToPx and every helper
		/// built on it.
		/// </summary>
		public static float DisplayDensity;
		public const ConfigChanges HandledChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.Keyboard;

		/// <summary>
		/// Replaces each invalid character in turn with '_': "a:b?.txt" becomes "a_b_.txt".
		/// </summary>
		public static string CleanFileName(this string fileName) => InvalidFileNameChars.Aggregate(fileName, (current, c) => current.Replace(c, '_'));

		/// <summary>
		/// Removes the prefix repeatedly and case-insensitively: "wwwWWW.site" with "www" becomes
		/// ".site". An empty or null prefix returns the input unchanged.
		/// </summary>
		public static string TrimStart(this string input, string prefixToRemove)
		{
			if (string.IsNullOrEmpty(prefixToRemove))
				return input;

			while (input.StartsWith(prefixToRemove, StringComparison.OrdinalIgnoreCase))
				input = input.Substring(prefixToRemove.Length);

			return input;
		}

		/// <summary>
		/// Mirror of TrimStart, removing the suffix repeatedly and case-insensitively from the end.
		/// </summary>
		public static string TrimEnd(this string input, string suffixToRemove)
		{
			if (string.IsNullOrEmpty(suffixToRemove))
				return input;

			while (input.EndsWith(suffixToRemove, StringComparison.OrdinalIgnoreCase))
				input = input.Substring(0, input.Length - suffixToRemove.Length);

			return input;
		}

		public static void RunOnUiThread(Action action) => MainThread.BeginInvokeOnMainThread(action);

		public static void SendMail(string subject, string body = null)
		{
			Email.Send(subject, body ?? string.Empty);
		}

		/// <returns>True if the color is fully transparent or its luminance is below 154</returns>
		public static bool IsDarkColor(byte a, byte r, byte g, byte b) 
		{
			const double redWeight = 0.2126;
			const double greenWeight = 0.7152;
			const double blueWeight = 0.0722;

			// For a byte this holds only when alpha is 0, so a fully transparent color is always
			// reported as dark whatever its RGB.
			if (a < 0.1)
				return true;

			var rgb = redWeight * r + greenWeight * g + blueWeight * b;
			return rgb < 154;
		}

		/// <summary>
		/// Fire-and-forget for a task: the continuation runs only if the task faults, and Wait
		/// rethrows its exception so it is observed and passed to LogDebug instead of staying
		/// unobserved.
		/// </summary>
		public static void Forget(this Task task)
		{
			task.ContinueWith(t => {
				try {
					t.Wait();
				} catch (Exception ex) {
					LogDebug(ex);
				}
			}, TaskContinuationOptions.OnlyOnFaulted);
		}

		/// <summary>
		/// Rounds down to a multiple of roundTicks and keeps the Kind: with
		/// TimeSpan.TicksPerMinute, 10:37:45 becomes 10:37:00. A roundTicks of 0 throws
		/// DivideByZeroException.
		/// </summary>
		public static DateTime Trim(this DateTime date, long roundTicks) => new(date.Ticks - (date.Ticks % roundTicks), date.Kind);
		public static TimeSpan Trim(this TimeSpan timeSpan, long roundTicks) => new(timeSpan.Ticks - timeSpan.Ticks % roundTicks);

		/// <summary>
		/// Casting to DateTimeOffset treats Local and Unspecified values as device local time and
		/// Utc values as UTC before counting from the epoch.
		/// </summary>
		public static long ToUnixTimeMilliseconds(this DateTime dt) => ((DateTimeOffset)dt).ToUnixTimeMilliseconds();
		public static long ToUnixTimeSeconds(this DateTime dt)      => ((DateTimeOffset)dt).ToUnixTimeSeconds();

		public static string EnsureMaxLength(this string s, int maxLength) {
			if (s.Length > maxLength)
				return s.Substring(0, maxLength);
			return s;
		}

		public static string ToShortTimeStringFixed(this DateTime dt) => ToTimeStringFixed(dt, "t");

		public static string ToLongTimeStringFixed(this DateTime dt) => ToTimeStringFixed(dt, "T");

		/// <summary>
		/// Picks the culture's short pattern for "t" and the long one otherwise, then rewrites it
		/// when it disagrees with the device's 12/24-hour setting.
		/// </summary>
		static string ToTimeStringFixed(DateTime dt, string format) {
			var culturalFormat = format == "t" ? CurrentCulture.DateTimeFormat.ShortTimePattern : CurrentCulture.DateTimeFormat.LongTimePattern;
			// True when the device wants 24h but the pattern has an am/pm marker, or the device
			// wants 12h and the pattern has none.
			if (Is24hFormat == culturalFormat.Contains("tt")) { //If am/pm but should be 24h or the other way around
				if (Is24hFormat)
					culturalFormat = culturalFormat.Replace('h', 'H').Replace("t", "").Trim();
				else
					culturalFormat = culturalFormat.Replace('H', 'h') + " tt";
				return dt.ToString(culturalFormat);
			}

			return dt.ToString(format, CurrentCulture);
		}

		/// <summary>
		/// Java dates count milliseconds from the epoch, so the value passes through
		/// ToUnixTimeMilliseconds and keeps its local-time meaning.
		/// </summary>
		static Java.Util.Date ToJavaDate(this DateTime dt) => new(dt.ToUnixTimeMilliseconds());

		public static string ToMediumDateStringFixed(this DateTime dt) {
			// From API 24 the ICU skeleton "yMMMd" lets the locale decide field order and
			// punctuation; older devices fall back to Java's medium date format.
			if (OperatingSystem.IsAndroidVersionAtLeast(24))
				return Android.Icu.Text.DateFormat.GetInstanceForSkeleton("yMMMd").Format(dt.ToJavaDate());

			return Java.Text.DateFormat.GetDateInstance(Java.Text.DateFormat.Medium).Format(dt.ToJavaDate());
		}

		public static string ToShortDateStringFixed(this DateTime dt) => Java.Text.DateFormat.GetDateInstance(Java.Text.DateFormat.Short).Format(dt.ToJavaDate());
		public static string ToLongDateStringFixed(this DateTime dt) => Java.Text.DateFormat.GetDateInstance(Java.Text.DateFormat.Full).Format(dt.ToJavaDate());
		/// <summary>
		/// Fixed "MMMM y" pattern with the default Java locale, so the month name is localized but
		/// the order is always month then year.
		/// </summary>
		public static string ToMonthYearStringFixed(this DateTime dt) => new Java.Text.SimpleDateFormat("MMMM y").Format(dt.ToJavaDate());

		/// <summary>
		/// Keeps source items whose key is not among the other keys; because the set grows with
		/// each kept key, a repeated key in source is also dropped after its first item. Evaluation
		/// is lazy and happens when the result is enumerated.
		/// </summary>
		public static IEnumerable<T1> ExceptBy<T1, T2, R>(this IEnumerable<T1> source, IEnumerable<T2> other, Func<T1, R> keySelector1, Func<T2, R> keySelector2)
		{
			var hashSet = new HashSet<R>(other.Select(keySelector2));
			return source.Where(item => hashSet.Add(keySelector1(item)));
		}

		public static IEnumerable<T1> ExceptBy<T1, R>(this IEnumerable<T1> source, IEnumerable<T1> other, Func<T1, R> keySelector)
		{
			return source.ExceptBy(other, keySelector, keySelector);
		}

		public static IEnumerable<T1> IntersectBy<T1, R>(this IEnumerable<T1> source, IEnumerable<T1> other, Func<T1, R> keySelector)
		{
			var hashSet = new HashSet<R>(other.Select(keySelector));
			// Remove succeeds once per key, so each key in other matches at most one source item:
			// source keys [1,1,2] with other [1,2] yield the first 1 and the 2.
			return source.Where(item => hashSet.Remove(keySelector(item)));
		}

		/// <summary>
		/// Yields consecutive chunks of nSize; the last one holds the remainder, so 10 items with
		/// nSize 4 give chunks of 4, 4 and 2.
		/// </summary>
		public static IEnumerable<List<T>> SplitList<T>(this List<T> list, int nSize)
		{
			for (int i = 0; i < list.Count; i += nSize)
				yield return list.GetRange(i, Math.Min(nSize, list.Count - i));
		}

		public static string GetFileName(string name, out string extension)
		{
			// The extension keeps its leading dot and is lowercased: "Photo.JPG" gives "Photo" and
			// ".jpg".
			extension = Path.GetExtension(name).ToLower();
			return Path.GetFileNameWithoutExtension(name);
		}

		public static System.Drawing.Color GetRandomColor() => System.Drawing.Color.FromArgb(Random.Next(0, 256), Random.Next(0, 256), Random.Next(0, 256));

		/// <summary>
		/// Two uppercase hex digits per channel: RGB(255,16,32) gives "#FF1020", and "#80FF1020"
		/// when alpha 128 is included.
		/// </summary>
		public static string ToHex(this System.Drawing.Color c, bool includeAlpha = false) => $"#{(includeAlpha ? c.A.ToString("X2") : "")}{c.R.ToString("X2")}{c.G.ToString("X2")}{c.B.ToString("X2")}";

		public static bool TryParse(string txt, bool allowNegative, out double value)
		{
			// Parses as decimal and converts; on failure value is 0 and the decimal overload's
			// result is returned as is.
			bool result = TryParse(txt, allowNegative, out decimal resultDecimal);
			value = result ? (double)resultDecimal : default;
			return result;
		}

		#region License
		public static string GetPlatformLicenseHint()
		{
			// Prefixed with "*" so the hint can be tied to a starred item; PlatformName fills the
			// placeholder in the LicenseHint_Platform resource.
			return "*" + string.Format(GetString("LicenseHint_Platform"), PlatformName) + " " + GetString("LicenseHint");
		}
		#endregion

		public static bool TryParse(string txt, bool allowNegative, out decimal value)
		{
			// Only a decimal point and group separators are accepted; a leading sign is added only
			// when negatives are allowed, so "-5" fails the culture parse without it.
			NumberStyles style = NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | (allowNegative ? NumberStyles.AllowLeadingSign : default);

			var culture = CurrentCulture;

			txt = txt.Trim();
			// In cultures where '.' groups and ',' marks decimals, a single dot not followed by
			// exactly three digits is read as a decimal point: "1.5" becomes "1,5" and parses as
			// 1.5, while "1.500" stays and parses as 1500.
			if (txt.Contains('.') && !txt.Contains(',') && txt.Split('.').Last().Length != 3
				&& culture.NumberFormat.NumberGroupSeparator == "." && culture.NumberFormat.NumberDecimalSeparator == ",") {
				txt = txt.Replace('.', ',');
			}

			if (decimal.TryParse(txt, style, culture, out decimal final) && (allowNegative || final >= 0))
				value = final;
			else if (decimal.TryParse(txt, style, CultureInfo.InvariantCulture, out final) && (allowNegative || final >= 0))
				value = final;
			else {
				value = 0;
				// Empty text, or a lone "-" when negatives are allowed, counts as success with
				// value 0 so input fields that are still being typed are not flagged as invalid.
				return txt == "" || (allowNegative && txt == "-");
			}
			return true;
		}

		/// <summary>
		/// Counts as a connection problem when the exception itself is an HTTP or web exception, or
		/// when it wraps a socket or HTTP exception one level down.
		/// </summary>
		public static bool IsSyncInternetProblem(this Exception e) => (e is HttpRequestException) || (e is System.Net.WebException) || (e.InnerException is SocketException || e.InnerException is HttpRequestException);

		/// <param name="repeats">Number of times each action should run for each measurement.</param>
		public static void Benchmark(Action action1, Action action2, int repeats = 1, string id = null) {
			// A forced full collection before each run keeps garbage from the previous action from
			// being collected inside the next measurement.
			GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
			var time1 = StopTime(action1, repeats, id, false);
			GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
			var time2 = StopTime(action2, repeats, id, false);

			string result = $"{id}: 1) {time1}, 2) {time2}";
			LogDebug(result);
			RunOnUiThread(() => ShowToast(result));
		}

		/// <param name="repeats">Number of times the <paramref name="action"/> should run.</param>
		public static TimeSpan StopTime(Action action, int repeats = 1, string id = null, bool verbose = true)
		{
			// The measured time covers all repeats together, not a single run.
			var sw = new Stopwatch();
			sw.Start();
			for (int i = 0; i < repeats; i++)
				action();

			var time = sw.Elapsed;
			if (verbose)
				LogDebug(id + ": " + time.ToString());
			return time;
		}

		public static async Task<TimeSpan> StopTimeAsync(Func<Task> task, int repeats = 1, string id = null)
		{
			var sw = new Stopwatch();
			sw.Start();
			for (int i = 0; i < repeats; i++)
				await task().ConfigureAwait(false);

			var time = sw.Elapsed;
			LogDebug(id + ": " + time.ToString());
			return time;
		}

		public static void InstanceCreated(object viewController)
		{
			// Created on first use; the count for a type starts at 0 and is incremented before it
			// is logged, so the first instance logs 1.
			instanceCounterDict ??= new Dictionary<Type, int>();
			var type = viewController.GetType();
			instanceCounterDict.TryAdd(type, 0);
			LogDebug(type + " Instances " + ++instanceCounterDict[type]);
		}

		/// <summary>
		/// Expects InstanceCreated to have run first for the same type, since it indexes the
		/// dictionary directly.
		/// </summary>
		public static void InstanceDestroyed(object viewController)
		{
			var type = viewController.GetType();
			LogDebug(type + " deleted, " + --instanceCounterDict[type] + " instances left.");
		}

		public static void RunGC()
		{
			// Runs forced full collections about 1, 3 and 8 seconds after the call on a background
			// task, without blocking the caller.
			Task.Run(async () => {
				await Task.Delay(1000);
				GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
				await Task.Delay(2000);
				GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
				await Task.Delay(5000);
				GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced);
			});
		}

		public static bool IsAppOpen { get; set; }

		/// <summary>
		/// Set to current time before showing a view that might do something to pause the task.
		/// </summary>
		public static DateTime LastPickerTime { get; set; }

        public static string PlayStoreUri => "https://play.google.com/store/apps/details?id=" + Application.Context.PackageName;

        /// <summary>
        /// Returns null when there is no current activity or it is finishing or destroyed, so
        /// callers can skip UI work instead of using a dead activity.
        /// </summary>
        public static Activity RunningActivity {
			get {
				var activity = Platform.CurrentActivity;
				if (activity == null || activity.IsFinishing || activity.IsDestroyed)
					return null;

				return activity;
			}
		}

		/// <summary>
		/// Starts AppCenter and stores the pro-version settings key and the Gumroad identifiers
		/// that the license helpers read later.
		/// </summary>
		public static void Init(string appCenterId, string gumroadPermalink, string gumroadProductId, string proVersionKey) {
			ConfigureAppCenter(appCenterId);
			ProVersionSettingsKey = proVersionKey;
			GumroadHelper.Permalink = gumroadPermalink;
			GumroadHelper.Product_Id = gumroadProductId;
		}

		public static string GetString(int stringId) => Application.Context.GetString(stringId);

		public static string GetString(string stringId)
		{
			// Looks up a string resource by name at runtime; GetIdentifier returns 0 when no
			// string has that name.
			return GetString(Application.Context.Resources.GetIdentifier(stringId, "string", Application.Context.PackageName));
		}

		/// <summary>
		/// The false case uses Gone, which also removes the view from layout, not Invisible.
		/// </summary>
		public static ViewStates SetVisible(bool isTrue) => isTrue ? ViewStates.Visible : ViewStates.Gone;

		public static void ShowToast(string msg, ToastLength toastLength = ToastLength.Short) => Toast.MakeText(Application.Context, msg, toastLength).Show();

		public static void ShowToast(int id, ToastLength toastLength = ToastLength.Short) => Toast.MakeText(Application.Context, id, toastLength).Show();

		public static void ShowToast(Java.Lang.ICharSequence msg, ToastLength toastLength = ToastLength.Short) => Toast.MakeText(Application.Context, msg, toastLength).Show();

		/// <summary>
		/// Treats the keyboard Done action and both hardware Enter keys as submitting; e.Event can
		/// be null for IME actions, hence the null-conditional checks.
		/// </summary>
		public static bool EnterClicked(TextView.EditorActionEventArgs e) => e.ActionId == Android.Views.InputMethods.ImeAction.Done || e.Event?.KeyCode == Android.Views.Keycode.Enter || e.Event?.KeyCode == Android.Views.Keycode.NumpadEnter;

		public static void LaunchBatteryOptimizationIntent(Activity act) {
			PowerManager power = (PowerManager)Application.Context.GetSystemService(Context.PowerService);
			Intent intent = new("android.settings.IGNORE_BATTERY_OPTIMIZATION_SETTINGS");
			// Opens the system battery-optimization settings only when the app is still optimized
			// and that screen resolves to an exported activity; otherwise a help web page is
			// opened instead.
			if (!power.IsIgnoringBatteryOptimizations(Application.Context.PackageName)
				&& intent.ResolveActivityInfo(Application.Context.PackageManager, PackageInfoFlags.MatchDefaultOnly)?.Exported == true) {
				act.StartActivity(intent.SetFlags(ActivityFlags.NewTask | ActivityFlags.ClearTop));
			}
			else
				Tools.LaunchUri("https://dontkillmyapp.com");
		}

		public static MaterialButton GetColorButton(Context c, string color, int theme) {
			ColorRoles roles;
			Color background, target;
			// A theme other than -1 takes both colors from theme attributes through a themed
			// context; -1 means the button color comes from the color string.
			if (theme != -1) {
				Android.Views.ContextThemeWrapper context = new(c, theme);
				background = new(MaterialColors.GetColor(context, 2130968862, default));
				target = new(MaterialColors.GetColor(context, 2130968844, default));
			}
			else {
				roles = MaterialColors.GetColorRoles(background = GetColor(color), false);
				// The icon is white on a dark background and otherwise the accent-container role
				// derived from that color, so it keeps enough contrast.
				target = ColorConverters.IsDarkColor(ColorConverters.ToSystemColor(background)) ? Color.White : new Color(roles.AccentContainer);
			}
			// Builds a 36dp square button with no insets or icon padding, a 2dp stroke, and a
			// stroke made by blending the background 25% toward black.
			return new MaterialButton(c) {
				LayoutParameters = new FrameLayout.MarginLayoutParams(DpToPxRounded(36), DpToPxRounded(36)),
				IconPadding = 0, IconGravity = MaterialButton.IconGravityTextStart,
				InsetBottom = 0, InsetTop = 0, StrokeWidth = DpToPxRounded(2),
				BackgroundTintList = ColorStateList.ValueOf(background),
				IconTint = ColorStateList.ValueOf(target),
				StrokeColor = ColorStateList.ValueOf(new Color(ColorUtils.BlendARGB(background, Color.Black, 0.25f)))
			};
		}

		public static Bitmap GetBitmap(int resourceId, Context ctx, int scale = 1) {
			var drawable = ctx.Resources.GetDrawable(resourceId, ctx.Theme);
			// The bitmap is the drawable's intrinsic size multiplied by scale, and the drawable is
			// stretched to fill it, so scale 2 renders a vector at double resolution.
			var bmp = Bitmap.CreateBitmap(drawable.IntrinsicWidth * scale, drawable.IntrinsicHeight * scale, Bitmap.Config.Argb8888);
			var canvas = new Canvas(bmp);
			drawable.SetBounds(0, 0, canvas.Width, canvas.Height);
			drawable.Draw(canvas);
			return bmp;
		}

		public static void ShowAllowStateLoss(this DialogFragment dialog, FragmentManager fragManager, string tag)
		{
			// Skips adding when a fragment with the same tag already exists, so repeated taps do
			// not stack duplicate dialogs.
			if (fragManager.Fragments.Any(x => x.Tag == tag))
				return;

			// CommitNowAllowingStateLoss runs the transaction at once and still works after the
			// activity has saved its state, where a plain commit would throw.
			fragManager.BeginTransaction().Add(dialog, tag).CommitNowAllowingStateLoss();
		}

		/// <summary>
		/// Subtracts the UTC epoch without converting the Kind, so the date's clock value is
		/// counted as is.
		/// </summary>
		public static long ToAndroidMillis(this DateTime date) => (long)(date - UnixEpoch).TotalMilliseconds;

		/// <summary>
		/// The result is marked Unspecified, so a later ToUnixTimeMilliseconds reads it as local
		/// time.
		/// </summary>
		public static DateTime FromAndroidMillis(this long millis) => DateTime.SpecifyKind(UnixEpoch.AddMilliseconds(millis), DateTimeKind.Unspecified);

		public static float DpToPx(float dp) => dp * DisplayDensity;
		/// <summary>
		/// Rounds to the nearest pixel: 36dp at density 2.75 is 99px.
		/// </summary>
		public static int DpToPxRounded(this float dp) => (int)Math.Round(DpToPx(dp));
		public static void SetMargins(this ViewGroup.MarginLayoutParams mlp, int margin) => mlp.SetMargins(margin, margin, margin, margin);
		public static void SetMargins(this ViewGroup.MarginLayoutParams mlp, int horizontal, int vertical) => mlp.SetMargins(horizontal, vertical, horizontal, vertical);

		public static void SetPadding(this View view, int padding) => view.SetPadding(padding, padding, padding, padding);
		public static void SetPadding(this View view, int horizontal, int vertical) => view.SetPadding(horizontal, vertical, horizontal, vertical);

		/// <summary>
		/// Inflates the menu resource into a popup anchored to the view, shows its icons, wires the
		/// click handler and returns the menu so callers can adjust items after showing.
		/// </summary>
		public static IMenu ShowContextMenu(View anchor, int menu, EventHandler<PopupMenu.MenuItemClickEventArgs> handler) {
			PopupMenu pm = new(anchor.Context, anchor);
			pm.Inflate(menu);
			pm.Menu.SetOptionalIconsVisible();
			pm.MenuItemClick += handler;
			pm.Show();
			return pm.Menu;
		}

		/// <summary>
		/// Uses the AppCompat MenuBuilder; the cast gives null for any other IMenu implementation.
		/// </summary>
		public static void SetOptionalIconsVisible(this IMenu menu) => (menu as MenuBuilder).SetOptionalIconsVisible(true);

		/// <summary>
		/// The focus request and keyboard are posted to the view's queue with a 250 ms delay rather
		/// than run immediately.
		/// </summary>
		public static void FocusTextView(View view) => view.PostDelayed(() => Google.Android.Material.Internal.ViewUtils.RequestFocusAndShowKeyboard(view), 250);

		public static void HideKeyboard(View view) => Google.Android.Material.Internal.ViewUtils.HideKeyboard(view, false);

		/// <summary>
		/// Finds addOnChangeListener on the Java BaseSlider class by reflection and invokes it on
		/// the slider; if no such method is found, nothing is registered.
		/// </summary>
		public static void AddOnChangeListener<T>(this Slider slider, T listener) where T: Java.Lang.Object, IBaseOnChangeListener {
			var addOnChangeListener = Java.Lang.Class.ForName("com.google.android.material.slider.BaseSlider").GetDeclaredMethods()
				.FirstOrDefault(x => x.Name == "addOnChangeListener");

			addOnChangeListener?.Invoke(slider, listener);
		}

		public static bool Is24hFormat => Android.Text.Format.DateFormat.Is24HourFormat(Application.Context);

		public static void OpenReviewView() {
			// Records that a rating was given before sending the user to the store page.
			SettingsHelper.SetSetting("rating_given", true);
			GoToAppUpdates(true);
		}

		/// <summary>
		/// Tries the Play Store app first; without it, a review request opens the store listing in
		/// a browser and any other request opens the Gumroad page.
		/// </summary>
		public static void GoToAppUpdates(bool review = false) {
			try {
				LaunchPlayStore(PlayStoreUri);
			}
			catch (ActivityNotFoundException) {
				if (review)
					LaunchUri(PlayStoreUri);
				else
					GumroadHelper.OpenPage();
			}
		}

		public static void ShowMoreApps() {
			string url = "https://play.google.com/store/apps/dev?id=0000000000000000000";
			try {
				LaunchPlayStore(url);
			}
			catch (ActivityNotFoundException) {
				LaunchUri(url);
            }
		}

		/// <summary>
		/// Setting the package makes the intent resolve only to the Play Store app, so
		/// ActivityNotFoundException signals that it is not installed.
		/// </summary>
		private static void LaunchPlayStore(string url) {
			Application.Context.StartActivity(new Intent(Intent.ActionView)
				.SetFlags(ActivityFlags.NewTask | ActivityFlags.ClearTop)
				.SetData(Uri.Parse(url))
				.SetPackage("com.android.vending"));
		}

		public static bool HasPermission(string permission) => ContextCompat.CheckSelfPermission(Application.Context, permission) == Permission.Granted;

		public static Color WithAlpha(this Color c, byte alpha) {
			return new Color(ColorUtils.SetAlphaComponent(c, alpha));
		}

		public static T GetParcelableExtraCompat<T>(this Intent intent, string key) where T : Java.Lang.Object {
			// API 33 added the typed overload; older versions use the untyped call, and both
			// results are cast with "as", so a mismatched type gives null.
			if (OperatingSystem.IsAndroidVersionAtLeast(33))
				return intent.GetParcelableExtra(key, Java.Lang.Class.FromType(typeof(T))) as T;
			else
				return intent.GetParcelableExtra(key) as T;
		}

		public static List<T> GetParcelableArrayListExtraCompat<T>(this Intent intent, string key) where T : Java.Lang.Object {
			IList? result;
			if (OperatingSystem.IsAndroidVersionAtLeast(33)) {
				result = intent.GetParcelableArrayListExtra(key, Java.Lang.Class.FromType(typeof(T)));
			}
			else {
				result = intent.GetParcelableArrayListExtra(key);
			}

			// OfType drops entries that are not T; a missing extra returns null, not an empty
			// list.
			return result?.OfType<T>()?.ToList();
		}

		/// <summary>
		/// Does nothing when no live activity exists. The positive button runs callback, the
		/// optional neutral button runs secondaryAction, and the cancel button has no listener so
		/// it only closes the dialog.
		/// </summary>
		public static void ShowDialog(string okText, string cancelText, string body, string heading, Action callback = null, string secondaryActionText = null, Action secondaryAction = null, bool isDestructive = false) {
			Activity act = RunningActivity;
			if (act == null)
				return;

			AlertDialog.Builder alert = new MaterialAlertDialogBuilder(act)
				.SetMessage(body)
				.SetPositiveButton(okText, (se, ev) => callback?.Invoke());

			if (heading != null) {
				alert.SetTitle(heading);
			}

			if (secondaryActionText != null) {
				alert.SetNeutralButton(secondaryActionText, (se, ev) => secondaryAction?.Invoke());
			}

			if (cancelText != null) {
				alert.SetNegativeButton(cancelText, (IDialogInterfaceOnClickListener)null);
			}

			alert.Show();
		}

		public static bool IsShowingDialog(this FragmentActivity activity) => activity.SupportFragmentManager.Fragments.Any(x => x is DialogFragment);

		public static void HandleCollectionChange(this NotifyCollectionChangedEventArgs e, RecyclerView recyclerview) {
			var adapter = recyclerview.GetAdapter();
			// Maps each collection change to the matching RecyclerView notification so changed
			// rows animate instead of rebinding the whole list; Reset falls back to a full
			// refresh.
			if (e.Action == NotifyCollectionChangedAction.Add)
				adapter.NotifyItemRangeInserted(e.NewStartingIndex, e.NewItems.Count);
			else if (e.Action == NotifyCollectionChangedAction.Remove)
				adapter.NotifyItemRangeRemoved(e.OldStartingIndex, e.OldItems.Count);
			else if (e.Action == NotifyCollectionChangedAction.Move) {
				// A Move is reported as a single item move, using only the old and new starting
				// indexes.
				adapter.NotifyItemMoved(e.OldStartingIndex, e.NewStartingIndex);
			}
			else if (e.Action == NotifyCollectionChangedAction.Replace)
				adapter.NotifyItemRangeChanged(e.NewStartingIndex, e.NewItems.Count);
			else if (e.Action == NotifyCollectionChangedAction.Reset) {
				adapter.NotifyDataSetChanged();
			}
		}

		#region File handling

		/// <summary>
		/// A "tmp" folder under the app cache directory, used by CreateTempFile and removed by
		/// ClearTempFolder.
		/// </summary>
		static string tempPath => Path.Combine(Application.Context.CacheDir.Path, "tmp");

		public static void ClearTempFolder() {
			// Deletes the folder recursively with all temp files in it.
			if (Directory.Exists(tempPath))
				Directory.Delete(tempPath, true);
		}

		public static string CreateTempFile(string fileName, byte[] data = null) {
			if (!Directory.Exists(tempPath))
				Directory.CreateDirectory(tempPath);

			// The name is cleaned of invalid characters first; writing replaces any earlier file
			// with that name, and without data only the path is returned.
			string path = Path.Combine(tempPath, CleanFileName(fileName));
			if (data != null)
				System.IO.File.WriteAllBytes(path, data);
			return path;
		}

		/// <summary>
		/// Saves file data to local temp folder which can then be handled by a needed app.
		/// </summary>
        public static bool OpenFile(byte[] data, string fileName) {
			try {
				// MyFileProvider turns the bytes into a content URI; the read-permission flag lets
				// the receiving app open it.
				Uri uri = MyFileProvider.GetUriForData(data, fileName);
				Application.Context.StartActivity(new Intent(Intent.ActionView)
					.SetDataAndType(uri, GetMimeType(uri))
					.AddFlags(ActivityFlags.NewTask | ActivityFlags.GrantReadUriPermission));
				return true;
			}
			catch (ActivityNotFoundException) {
				// Reports the missing viewer by the file's extension and the method returns false.
				ShowToast("Didn't find app that can display " + Path.GetExtension(fileName) + " files");
            }
			return false;
		}

		static string GetMimeType(Uri uri) => Application.Context.ContentResolver.GetType(uri) ?? "*/*";

		#endregion

		public static AlertDialog.Builder SetNegativeButton(this AlertDialog.Builder builder, int resId) {
			// A null listener gives a button that only dismisses the dialog; the same holds for
			// the two helpers below.
			builder.SetNegativeButton(resId, (IDialogInterfaceOnClickListener)null);
			return builder;
		}

		public static AlertDialog.Builder SetPositiveButton(this AlertDialog.Builder builder, int resId) {
			builder.SetPositiveButton(resId, (IDialogInterfaceOnClickListener)null);
			return builder;
		}

		public static AlertDialog.Builder SetNeutralButton(this AlertDialog.Builder builder, int resId) {
			builder.SetNeutralButton(resId, (IDialogInterfaceOnClickListener)null);
			return builder;
		}

		/// By default the day is +1
		public static CalendarConstraints.Builder SetFirstDayOfWeek(this CalendarConstraints.Builder constraints, DayOfWeek day) => constraints.SetFirstDayOfWeek((int)day + 1);

		/// <summary>
		/// True when at least one installed activity can handle the intent.
		/// </summary>
		public static bool IsIntentSupported(Intent intent) => intent.ResolveActivity(Application.Context.PackageManager) != null;

		public static Color SurfaceColorWithElevation(Context ctx, float elevation) {
			ElevationOverlayProvider overlayProvider = new(ctx);
			// The elevation is given in dp and converted to pixels before the theme's surface
			// color gets its elevation overlay.
			return new Color(overlayProvider.CompositeOverlay(overlayProvider.ThemeSurfaceColor, DpToPx(elevation)));
		}

		public static void PickFile(AndroidX.Activity.Result.ActivityResultLauncher launcher, string mimeType = "*/*") {
			// Stamped before launching so code that reacts to pausing can tell the pause came from
			// the picker.
			LastPickerTime = DateTime.UtcNow;

			try {
				launcher.Launch(mimeType);
			}
			catch (ActivityNotFoundException) {
				ShowToast("No app found to pick file.");
			}
		}

		public static void SaveFile(AndroidX.Activity.Result.ActivityResultLauncher launcher, string fileName) {
			LastPickerTime = DateTime.UtcNow;
			var fileExtension = Path.GetExtension(fileName).TrimStart('.');
			var mimeType = MimeTypeMap.Singleton.GetMimeTypeFromExtension(fileExtension) ?? "*/*";

			try {
				// ACTION_CREATE_DOCUMENT with the file name as the suggested title lets the user
				// pick where the document is saved.
				launcher.Launch(new Intent(Intent.ActionCreateDocument)
					.SetType(mimeType)
					.AddCategory(Intent.CategoryOpenable)
					.PutExtra(Intent.ExtraTitle, fileName));
			}
			catch (ActivityNotFoundException) {
				ShowToast("No app found to save file.");
			}
		}

		public static void ShareFile(byte[] data, string fileName) => ShareFile(MyFileProvider.GetUriForData(data, fileName), null);

		public static void ShareFile(Uri uri, string subject = null) {
			LastPickerTime = DateTime.UtcNow;
			// Uses the current activity to open the system share chooser with the URI as the
			// stream and its resolved MIME type.
			new ShareCompat.IntentBuilder(Platform.CurrentActivity)
				.SetSubject(subject)
				.SetType(GetMimeType(uri))
				.SetStream(uri)
				.StartChooser();
		}

		public static void RegisterDialogPaddingListener(Android.App.Dialog dialog) {
			// Only from API 30, where the window can stop fitting system windows; the insets then
			// go to DialogPaddingListener for this window.
			if (OperatingSystem.IsAndroidVersionAtLeast(30) && dialog.Window is Window window) {
				window.SetDecorFitsSystemWindows(false);
				window.DecorView.SetOnApplyWindowInsetsListener(new DialogPaddingListener(window));
			}
		}
	}
}
