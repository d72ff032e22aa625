/*
 * Builds the app's settings screen from an XML preference resource, then binds list, switch and
 * action entries to the static Settings values and saves each change back. Two activity-result
 * launchers are registered while preferences are created, one for database import and one for
 * export. The import launcher feeds a picked file to Helper.ImportDatabase, and the export
 * launcher writes compressed database data to a chosen location. Changing the sync mode, or
 * resetting the login, changes Settings.SyncMode and Settings.CloudUser. TrySetCloudUser then
 * updates which sync entries are visible and what the login summary says, so it depends on both
 * preference fields being assigned first.
 */
using System;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Widget;
using AndroidX.Preference;
using Google.Android.Material.Dialog;
using MeltaRo;
using static MeltaRo.Tools;

namespace SubTotal;

internal sealed class SettingsFragment : PreferenceFragmentCompat
{
	/// <summary>
	/// Array positions double as enum values: picking entry i stores i as ListGrouping, so the
	/// order here must match the ListGrouping enum.
	/// </summary>
	private static string[] groupings = new string[] { "——", Tools.GetString(Resource.String.header_client), Tools.GetString(Resource.String.header_customer), Tools.GetString(Resource.String.label_customerContact), Tools.GetString(Resource.String.header_vendor), Tools.GetString(Resource.String.label_vendorContact), Tools.GetString(Resource.String.header_representative) };
	private static string[] paperSizes = new string[] { "A4", "Letter", "Legal" };
	/// <summary>
	/// Static, so the symbol and code shown in brackets are read once, when the class is first
	/// initialised.
	/// </summary>
	private static string[] currencyFormats = new string[] { Tools.GetString(Resource.String.currencyFormat_symbol) + " (" + Helper.CurrencySymbol + ")", Tools.GetString(Resource.String.currencyFormat_code) + " (" + Helper.CurrencyCode + ")" };

	private AndroidX.Activity.Result.ActivityResultLauncher pickFileLauncher;
	private AndroidX.Activity.Result.ActivityResultLauncher createFileLauncher;

	private Preference syncNowPref;
	private Preference resetLoginPref;

	public override void OnCreatePreferences(Bundle savedInstanceState, string rootKey)
	{
		AddPreferencesFromResource(Resource.Xml.preferences);

		// File launchers

		pickFileLauncher = RegisterForActivityResult(new AndroidX.Activity.Result.Contract.ActivityResultContracts.GetContent(),
			new ContentResultCallback(async (uri) =>
			{
				// An unreadable URI returns without any message.
				if (!IOUtil.CanReadUri(uri)) { return; }
				try
				{
					using var inputStream = await IOUtil.GetStream(uri);
					await Helper.ImportDatabase(inputStream);
				}
				catch (Exception e)
				{
					// A failure either opening the stream or importing is shown as a long toast
					// that includes the exception text.
					ShowToast(Tools.GetString(Resource.String.message_errorReadingFile) + " (" + e.Message + ")", ToastLength.Long);
				}
			}));
		createFileLauncher = RegisterForActivityResult(new AndroidX.Activity.Result.Contract.ActivityResultContracts.StartActivityForResult(),
			new ActivityResultCallback(result =>
			{
				// The data is supplied as a delegate, so compression happens only when WriteToUrl
				// calls it.
				IOUtil.WriteToUrl(result, () => DatabaseHelper.GetCompressedDatabaseData(), () => ShowToast(Resource.String.message_exportComplete));
			})
		  );

		// Preferences

		ListPreference listGrouping = FindPreference("pref_listGrouping") as ListPreference;
		// Entry values are the strings "0" to "6". Choosing the third label stores "2", which the
		// handler below parses and casts back to enum value 2.
		listGrouping.SetEntryValues(Enumerable.Range(0, groupings.Length).Select(x => x.ToString()).ToArray());
		listGrouping.SetEntries(groupings);
		listGrouping.SetValueIndex((int)Settings.ListGrouping);
		listGrouping.PreferenceChange += (s, e) => Settings.ListGrouping = (ListGrouping)int.Parse((string)e.NewValue);

		ListPreference paperSize = FindPreference("pref_paperSize") as ListPreference;
		paperSize.SetEntryValues(Enumerable.Range(0, paperSizes.Length).Select(x => x.ToString()).ToArray());
		paperSize.SetEntries(paperSizes);
		paperSize.SetValueIndex(Settings.PaperSize);
		paperSize.PreferenceChange += (s, e) => Settings.PaperSize = int.Parse((string)e.NewValue);

		ListPreference currencyFormat = FindPreference("pref_currencyFormat") as ListPreference;
		currencyFormat.SetEntryValues(Enumerable.Range(0, currencyFormats.Length).Select(x => x.ToString()).ToArray());
		currencyFormat.SetEntries(currencyFormats);
		currencyFormat.SetValueIndex(Settings.CurrencyFormat);
		currencyFormat.PreferenceChange += (s, e) => Settings.CurrencyFormat = int.Parse((string)e.NewValue);

		SwitchPreferenceCompat pageNumbering = FindPreference("pref_pagenumbering") as SwitchPreferenceCompat;
		pageNumbering.Checked = Settings.PageNumbering == PageNumbering.Plain;
		// Only two states are possible: on maps to Plain and off maps to 0.
		pageNumbering.PreferenceChange += (s, e) => Settings.PageNumbering = ((bool)e.NewValue) ? PageNumbering.Plain : 0;
		
		var syncPref = FindPreference("pref_sync_mode") as ListPreference;
		syncPref.SetValueIndex((int)Settings.SyncMode);
		syncPref.PreferenceChange += async (s, e) =>
		{
			// The cloud user is cleared first, so the summary never shows an account from the
			// previous mode.
			Settings.CloudUser = null;
			Settings.SyncMode = (SyncMode)int.Parse((string)e.NewValue);
			TrySetCloudUser();

			if (Settings.SyncMode == SyncMode.Disabled) return;
			if (App.IsProVersion)
			{
				// The list is disabled during the forced sync so it can't be changed again
				// mid-sync.
				syncPref.Enabled = false;
				await SyncManager.Sync(forced: true);
				// The selection is re-read after the sync, so the list shows whatever mode
				// Settings holds once the sync finishes.
				syncPref.SetValueIndex((int)Settings.SyncMode);
				syncPref.Enabled = true;
			}
			else
			{
				Helper.ShowProFeaturePrompt();
				// Without the pro version, the mode is reverted. Setting Handled to false makes
				// the change listener reject the new value, so the list keeps its earlier
				// selection.
				Settings.SyncMode = SyncMode.Disabled;
				e.Handled = false;
			}
			TrySetCloudUser();
		};

		FindPreference("pref_import_database").PreferenceClick += (s, e) =>
		{
			new MaterialAlertDialogBuilder(Activity)
				.SetTitle(Resource.String.action_importDatabase)
				.SetMessage(Resource.String.message_importDatabase)
				.SetNegativeButton(Resource.String.action_cancel)
				.SetPositiveButton(Resource.String.action_continue, (se, ev) => PickFile(pickFileLauncher, "*/*"))
				.Show();
		};
		FindPreference("pref_export_database").PreferenceClick += (s, e) =>
		{
			new MaterialAlertDialogBuilder(Activity)
				.SetTitle(Resource.String.action_exportDatabase)
				.SetNegativeButton(Resource.String.action_cancel)
				.SetItems([Tools.GetString(Resource.String.action_saveFile), Tools.GetString(Resource.String.action_share)], (se, ev) =>
				{
					// Item 0 is "save file", which goes through the create-file launcher. Any
					// other item shares the compressed data directly.
					if (ev.Which == 0) SaveFile(createFileLauncher, "SubTotal.st");
					else ShareFile(DatabaseHelper.GetCompressedDatabaseData(), "SubTotal.st");
				})
					.Show();
		};
		FindPreference("pref_reset_database").PreferenceClick += (s, e) =>
		{
			Helper.ShowResetDatabasePrompt();
		};

		syncNowPref = FindPreference("pref_syncNow");
		syncNowPref.PreferenceClick += async (s, e) =>
		{
			// Disabled while syncing, so repeated taps can't start overlapping syncs.
			syncNowPref.Enabled = false;
			await SyncManager.Sync(forced: true);
			syncNowPref.Enabled = true;
		};

		resetLoginPref = FindPreference("pref_resetLogin");
		resetLoginPref.PreferenceClick += (s, e) =>
		{
			SyncManager.ClearCachedAuthToken();
			ShowToast(Resource.String.message_loginReset);
			// Sync is off until a provider is chosen again; index 0 is the disabled mode.
			Settings.SyncMode = SyncMode.Disabled;
			syncPref.SetValueIndex((int)SyncMode.Disabled);
			TrySetCloudUser();
		};

		TrySetCloudUser();
	}

	/// <summary>
	/// Example: with sync enabled and CloudUser set, "Sync now" is shown and the reset entry's
	/// summary shows the login name. With sync disabled, the summary is empty, even if a user is
	/// still stored.
	/// </summary>
	private void TrySetCloudUser()
	{
		syncNowPref.Visible = Settings.SyncMode != SyncMode.Disabled;

		resetLoginPref.Visible = SyncManager.CanClearCachedAuthToken();

		bool isAccountLoggedIn = Settings.SyncMode != SyncMode.Disabled && Settings.CloudUser != null;
		resetLoginPref.Summary = isAccountLoggedIn ? string.Format(Tools.GetString(Resource.String.message_loginAs), Settings.CloudUser) : "";
	}
}
