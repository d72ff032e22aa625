/*
 * Holds shared helpers: a collection that reports ranges, a preference store with a read cache,
 * parsing of auth callback URLs, a one-shot UI timer, a WebDAV credentials prompt and license
 * checks against the Gumroad verify API. GumroadHelper.CheckLicense reads and writes its license
 * key and activation flag through SettingsHelper, so both share one cache. Work that needs the UI
 * goes through Tools.RunOnUiThread or Tools.RunningActivity. Dialogs hand their results back to
 * async callers through TaskCompletionSource.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Android;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Database;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Provider;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.CoordinatorLayout.Widget;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using AndroidX.Core.View;
using AndroidX.Fragment.App;
using AndroidX.Preference;
using AndroidX.RecyclerView.Widget;
using AndroidX.ViewPager2.Widget;
using Google.Android.Material.AppBar;
using Google.Android.Material.Button;
using static Android.Graphics.Paint;
using Activity = Android.App.Activity;
using Math = System.Math;
using AndroidUri = Android.Net.Uri;
using File = Java.IO.File;
using Path = System.IO.Path;
using Process = System.Diagnostics.Process;
using Trace = System.Diagnostics.Trace;
using Android.Runtime;
using MaterialShapeDrawable = Google.Android.Material.Shape.MaterialShapeDrawable;
using Android.Views.InputMethods;
using System.Diagnostics.CodeAnalysis;

namespace MeltaRo;

class ObservableRangeCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>
{
	public ObservableRangeCollection()
		: base() {
	}
	public ObservableRangeCollection(IEnumerable<T> collection)
		: base(collection) {
	}
	public ObservableRangeCollection(List<T> list)
		: base(list) {
	}

	/// <summary>
	/// The cast relies on the base storage being a List&lt;T&gt;, which is what gives the range
	/// methods below a fast InsertRange and RemoveRange.
	/// </summary>
	protected new List<T> Items => (List<T>)base.Items;

	/// <summary>
	/// Raises one Add notification for the whole range instead of one per item.
	/// </summary>
	public void InsertRange(int index, List<T> items) {
		Items.InsertRange(index, items);
		OnCollectionChanged(new(NotifyCollectionChangedAction.Add, items, index));
	}

	/// <summary>
	/// Removes items.Count elements starting at index, without checking that they match items; the
	/// list is only passed to the Remove notification.
	/// </summary>
	public void RemoveRange(int index, List<T> items) {
		Items.RemoveRange(index, items.Count);
		OnCollectionChanged(new(NotifyCollectionChangedAction.Remove, items, index));
	}

	public virtual void AddRange(IEnumerable<T> items) {
		// The input is copied once, so a lazy sequence is enumerated only once. An empty input
		// returns early and raises no notification.
		var list = items.ToList();
		if (list.Count == 0) return;

		// Throws if a handler changes the collection while a notification is being handled.
		CheckReentrancy();

		var startIndex = Count;
		Items.InsertRange(startIndex, list);
		OnCollectionChanged(new(NotifyCollectionChangedAction.Add, list, startIndex));
	}
}

static class SettingsHelper
{
	/// <summary>
	/// Every read and write goes through the app's default shared preferences.
	/// </summary>
	static ISharedPreferences Prefs = PreferenceManager.GetDefaultSharedPreferences(Application.Context)!;
	/// <summary>
	/// Holds values as the caller's type, so a read that hits the cache does not convert again.
	/// </summary>
	static Dictionary<string, object> SettingsCache = [];

	/// <summary>
	/// Needed when a preference changes outside SetSetting, such as from a preference screen;
	/// otherwise GetSetting keeps returning the stale cached value.
	/// </summary>
	public static void RemoveFromCache(string key) {
		SettingsCache.Remove(key);
	}

	public static T GetSetting<T>(string key) {
		// On a cache miss the stored value is converted to T. A missing key yields false, 0, a
		// zero tick value, an empty array or null. Any other T throws.
		if (!SettingsCache.TryGetValue(key, out var value)) {
			if (typeof(T) == typeof(bool))
				value = (T)(object)Prefs.GetBoolean(key, false);
			else if (typeof(T) == typeof(int))
				value = (T)(object)Prefs.GetInt(key, default);
			else if (typeof(T) == typeof(long))
				value = (T)(object)Prefs.GetLong(key, default);
			else if (typeof(T) == typeof(DateTimeOffset))
				value = (T)(object)new DateTimeOffset(Prefs.GetLong(key, default), TimeSpan.Zero);
			else if (typeof(T) == typeof(DateTime))
				value = (T)(object)new DateTime(Prefs.GetLong(key, 0L));
			else if (typeof(T) == typeof(TimeSpan))
				value = (T)(object)new TimeSpan(Prefs.GetLong(key, default));
			else if (typeof(T) == typeof(double))
				value = (T)(object)Convert.ToDouble(Prefs.GetFloat(key, default));
			else if (typeof(T) == typeof(string[]))
				value = (T)(object)Prefs.GetStringSet(key, [])!.ToArray();
			else if (typeof(T) == typeof(string))
				value = (T)(object)Prefs.GetString(key, null)!;
			else
				throw new();
			lock (SettingsCache)
				SettingsCache[key] = value!;
		}
		// A double is stored as a float, so 0.1 reads back as about 0.10000000149 once the cache
		// entry is gone, while the cache itself keeps the exact value.
		return (T)value!;
	}

	public static void SetSetting<T>(string key, T value) {
		// A null removes the key and caches null, so a later GetSetting<string?> returns null
		// without going to the preferences.
		if (value == null) {
			Prefs.Edit()
				.Remove(key)
				.Apply();
		}
		else if (value is bool boolValue)
			Prefs.Edit()
				.PutBoolean(key, boolValue)
				.Apply();
		else if (value is int intValue)
			Prefs.Edit()
				.PutInt(key, intValue)
				.Apply();
		else if (value is long longValue)
			Prefs.Edit()
				.PutLong(key, longValue)
				.Apply();
		else if (value is DateTimeOffset dateTimeOffsetValue)
			Prefs.Edit()
				.PutLong(key, dateTimeOffsetValue.UtcTicks)
				.Apply();
		else if (value is DateTime dateTimeValue)
			Prefs.Edit()
				.PutLong(key, dateTimeValue.Ticks)
				.Apply();
		else if (value is TimeSpan timeSpanValue)
			Prefs.Edit()
				.PutLong(key, timeSpanValue.Ticks)
				.Apply();
		else if (value is double doubleValue)
			Prefs.Edit()
				.PutFloat(key, Convert.ToSingle(doubleValue))
				.Apply();
		else if (value is string[] arrayValue)
			Prefs.Edit()
				.PutStringSet(key, arrayValue)
				.Apply();
		else if (value is string stringValue)
			Prefs.Edit()
				.PutString(key, stringValue)
				.Apply();
		else
			throw new();
		lock (SettingsCache)
			SettingsCache[key] = value!;
	}

	/// <summary>
	/// Writes a default only when the key was never stored; an existing value is left alone.
	/// </summary>
	public static void CheckSetting(string key, object value) {
		if (Prefs.Contains(key)) return;
		SetSetting(key, value);
	}
}
static class UnifiedAuth
{
	public static async Task<AuthResult?> AuthenticateAsync(string url, string callbackUrl, CancellationToken cancelToken = default) {
		cancelToken.ThrowIfCancellationRequested();
		// The callbackUrl argument is not used; the URL returned by the activity is parsed into
		// key/value pairs.
		return new(await AuthorizationManagementActivity.AuthenticateAsync(url, cancelToken).ConfigureAwait(false));
	}

	public static void LaunchSyncFAQ() {
		Tools.LaunchUri("https://support.example/faq?" +
			"app=" + AppInfo.Name +
			"&topic=sync");
	}

	/// <summary>
	/// Remembers the credentials in <see cref="WebDAV"/>, which the credentials dialog fills in.
	/// </summary>
	public static void SetLastWebDAVCredentials(WebDavCredentials c) {
		WebDAV.LastWebDAVUrl = c.URL;
		WebDAV.LastWebDAVUserName = c.Username;
		WebDAV.LastWebDAVPassword = c.Password;
	}

	/// <summary>
	/// Asks the user for the WebDAV server's URL, user name and password (WebDAVDialog). Null when
	/// the user cancels, or when no activity is there to show the dialog.
	/// </summary>
	static public async Task<WebDavCredentials?> GetWebDAVCredentials(CancellationToken cancelToken) {
		// The dialog completes this source, which is how the user's input reaches the awaiting
		// caller.
		var tcs = new TaskCompletionSource<WebDavCredentials?>();
		cancelToken.ThrowIfCancellationRequested();

		if (Tools.RunningActivity is not FragmentActivity fragmentActivity) return null;

		var d = new WebDAVDialog
		{
			tcs = tcs
		};

		// Cancelling dismisses the dialog. The registration is disposed when the method returns,
		// after the await.
		using var cancelReg = cancelToken.Register(d.DismissAllowingStateLoss, true);

		// CommitNow adds the dialog at once, before the method awaits.
		fragmentActivity.SupportFragmentManager.BeginTransaction()
			.Add(d, "webdav")
			.CommitNow();

		return await tcs.Task.ConfigureAwait(false);
	}
}

internal sealed class WebDavCredentials
{
	public string URL { get; set; } = null!;
	public string Username { get; set; } = null!;
	public string Password { get; set; } = null!;
}
sealed class AuthResult
{
	Dictionary<string, string> properties = [];

	public AuthResult(string url) {
		if (string.IsNullOrWhiteSpace(url)) return;
		int i = url.IndexOf('?');
		if (i < 0) i = url.IndexOf('#');
		// Returns with no properties when there is no separator or it is the last character.
		if (i < 0 || url.Length - 1 < i + 1) return;
		foreach (var authKeyVal in url[(i + 1)..].Split('&')) {
			// Splitting at the first '=' only keeps any later '=' in the value. A pair without '='
			// is skipped, and a repeated key keeps its last value.
			var keyValSplit = authKeyVal.Split('=', 2);
			if (keyValSplit.Length == 2)
				properties[keyValSplit[0]] = System.Net.WebUtility.UrlDecode(keyValSplit[1]);
		}
	}

	public string? Get(string key) => properties.TryGetValue(key, out var value) ? value : null;
}

sealed partial class Delayer : System.Timers.Timer
{
	public Delayer(long millis, Action action) : base(millis) {
		// One-shot timer. ResetAndTick restarts the countdown, so the action runs only after
		// millis with no further reset, and always on the UI thread.
		AutoReset = false;
		Elapsed += (s, e) => Tools.RunOnUiThread(action);
	}

	public void ResetAndTick() {
		Stop();
		Start();
	}
}
#nullable enable
static class GumroadHelper
{
	public const bool IsGumroad = false;

	public static string Permalink { get; set; } = null!;
	public static string Product_Id { get; set; } = null!;
	public static string Link => "https://gum.co/" + Permalink;

	public static async Task<bool> CheckLicense(string? newKey = null, Action? voidLicenseCallback = null) {
		// A new key is stored upper-cased before it is checked.
		if (newKey is not null)
			SettingsHelper.SetSetting("licenseKey", newKey.ToUpperInvariant());
		var licenseKey = SettingsHelper.GetSetting<string?>("licenseKey");
		if (licenseKey is null) {
			// With no stored key, the user is asked for one and the check runs again. A prompted
			// key is stored as typed, not upper-cased.
			SettingsHelper.SetSetting("licenseKey", await Prompt(Tools.GetString("EnterLicenseKey"), "License key", "XXXXXXXX-XXXXXXXX-XXXXXXXX-XXXXXXXX"));
			return await CheckLicense();
		}

		if (licenseKey == "<MASTER-LICENSE-KEY>") {
			SettingsHelper.SetSetting(Tools.ProVersionSettingsKey, true);
			return true;
		}

		// A device that was already activated is not counted as a new use, and it stays activated
		// when the server cannot be reached.
		var wasActivated = SettingsHelper.GetSetting<bool>(Tools.ProVersionSettingsKey);

		GumroadLicense licenseResponse;
		try {
			using var response = await Tools.HttpClient.PostAsync("https://api.gumroad.com/v2/licenses/verify", new FormUrlEncodedContent(new Dictionary<string, string> {
				["product_id"] = Product_Id,
				["license_key"] = licenseKey,
				["increment_uses_count"] = wasActivated ? "false" : "true"
			}));
			licenseResponse = (await response.Content.ReadFromJsonAsync(GumroadJsonContext.Default.GumroadLicense))!;

			var isLicenseDisabled = licenseResponse.message == "This license key has been disabled.";

			if (licenseResponse.success || isLicenseDisabled) {
				string? resetReason = null;
				if (isLicenseDisabled)
					resetReason = "License has been disabled.";
				else if (licenseResponse.purchase.refunded)
					resetReason = "Purchase was refunded.";
				else if (licenseResponse.purchase.chargebacked)
					resetReason = "Purchase was charged back.";
				else if (!wasActivated && licenseResponse.uses > licenseResponse.purchase.quantity * 5) {
					if (licenseResponse.uses <= licenseResponse.purchase.quantity * 50) {
						var email = await Prompt("Please enter the email you used for purchasing " + AppInfo.Name,
							"Email", "sample@example.com");
						if (!email.Trim().Equals(licenseResponse.purchase.email, StringComparison.OrdinalIgnoreCase))
							resetReason = "Email doesn't match license key.";
					}
					else
						resetReason = "License was used too often.";
				}
				// Any reset reason calls the callback, clears the key and the pro flag, and
				// returns false.
				if (resetReason is null)
				{
					if (!wasActivated)
						SettingsHelper.SetSetting(Tools.ProVersionSettingsKey, true);
				}
				else {
					voidLicenseCallback?.Invoke();
					ResetLicense(resetReason);
				}

				return resetReason is null;
			}
		}
		catch (Exception e) {
			// Network or parse failures fall through to the same handling as an unsuccessful
			// response.
			licenseResponse = new()
			{
				message = "Could not validate license key: " + e.Message
			};
		}

		// A failed check clears a key that was never activated and shows the server's message; an
		// activated install keeps its state.
		if (!wasActivated)
			ResetLicense(licenseResponse.message);

		return wasActivated;
	}

	static void ResetLicense(string reason) {
		SettingsHelper.SetSetting("licenseKey", (string?)null);
		SettingsHelper.SetSetting(Tools.ProVersionSettingsKey, false);
		Tools.RunOnUiThread(() =>
			Tools.ShowToast(reason, ToastLength.Short));
	}

	public static void OpenPage() {
		Tools.LaunchUri(Link);
	}

	/// <summary>
	/// The dialog cannot be cancelled and has only a positive button, so the task completes only
	/// when the user presses OK.
	/// </summary>
	static async Task<string> Prompt(string prompt, string hint, string placeholder) {
		var tcs = new TaskCompletionSource<string>();
		var activity = Tools.RunningActivity;
		var container = new FrameLayout(activity);
		var lp = new FrameLayout.LayoutParams(
			ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
		// 24dp side margins and an 8dp top margin inset the field within the dialog.
		lp.SetMargins(Tools.DpToPxRounded(24), Tools.DpToPxRounded(8), Tools.DpToPxRounded(24), 0);
		var inputLayout = new Google.Android.Material.TextField.TextInputLayout(activity)
		{
			Hint = hint,
			PlaceholderText = placeholder
		};
		container.AddView(inputLayout, lp);

		var editText = new Google.Android.Material.TextField.TextInputEditText(inputLayout.Context)
		{
			InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationEmailAddress
		};
		inputLayout.AddView(editText, new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent,
														   ViewGroup.LayoutParams.WrapContent));

		new Google.Android.Material.Dialog.MaterialAlertDialogBuilder(activity)
		.SetTitle(prompt)
		.SetCancelable(false)
		.SetView(container)
		.SetPositiveButton(Tools.ResIds.ok, (s, e) => {
			tcs.TrySetResult(editText.Text!);
		})
		.Show();

		return await tcs.Task.ConfigureAwait(false);
	}
}
