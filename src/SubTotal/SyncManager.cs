using System.Text;
using MeltaRo;

namespace SubTotal;

/// <summary>
/// Runs the sync of the database with the storage that Settings.SyncMode names, and holds what the
/// providers share: the sync decision, the network time difference, the signed-in user and the
/// error dialogs.
/// </summary>
static class SyncManager
{
	/// <summary>
	/// Changes closer together than this count as the same time: remote services round
	/// modification times (to whole seconds, for example).
	/// </summary>
	public static readonly TimeSpan Tolerance = TimeSpan.FromSeconds(2);

	/// <summary>
	/// How long GetTimeDifference waits for the network time server.
	/// </summary>
	static readonly TimeSpan NtpTimeout = TimeSpan.FromSeconds(3);

	/// <summary>
	/// One sync at a time.
	/// </summary>
	static readonly SemaphoreSlim syncLock = new(1, 1);

	/// <summary>
	/// The sync running now, if any.
	/// </summary>
	public static SyncFeedbackHost CurrentSync { get; private set; }

	/// <param name="isAutomatic">Started without the user asking: nothing may ask the user.</param>
	/// <param name="isExiting">Started as the app goes to the background.</param>
	/// <param name="forced">Started by the user (settings): waits for a sync already running and reports the result.</param>
	public static async Task Sync(bool isAutomatic = false, bool isExiting = false, bool forced = false)
	{
		if (Settings.SyncMode == SyncMode.Disabled) return;
		// Sync is a pro feature: without pro or trial the mode is turned off at the next start
		// (App.TryResetProFeatures); until then nothing syncs.
		if (!App.IsProVersion) return;

		if (forced)
			await syncLock.WaitAsync();
		else if (!await syncLock.WaitAsync(0))
			return;

		try
		{
			// The mode may have been turned off while waiting.
			if (Settings.SyncMode == SyncMode.Disabled) return;

			// Without a user at hand nothing may ask: an automatic sync, the sync as the app leaves
			// the foreground, and any sync while no activity can show a dialog (the background job
			// while the app is closed).
			bool fromBackground = isAutomatic || isExiting || !Tools.IsAppOpen || Tools.RunningActivity is null;
			var feedbackHost = new SyncFeedbackHost(fromBackground, forced);
			CurrentSync = feedbackHost;

			switch (Settings.SyncMode)
			{
				case SyncMode.OneDrive:
					await OneDriveHelper.Sync(feedbackHost);
					break;
				case SyncMode.GoogleDrive:
					await GoogleDriveHelper.Sync(feedbackHost);
					break;
				case SyncMode.Dropbox:
					await DropboxHelper.Sync(feedbackHost);
					break;
				case SyncMode.iCloud:
					await ICloudHelper.Sync(feedbackHost);
					break;
				case SyncMode.WebDAV:
					await WebDAVHelper.Sync(feedbackHost);
					break;
			}

			// While sync stays on, the background job keeps syncing every 15 minutes.
			if (Settings.SyncMode != SyncMode.Disabled)
				JobSchedulerService.ScheduleJob();
		}
		catch (Exception ex)
		{
			// The providers report their own errors; this only keeps a fault from reaching the
			// callers (async void lifecycle handlers, the job).
			Tools.LogException(ex);
		}
		finally
		{
			CurrentSync = null;
			syncLock.Release();
		}
	}

	/// <summary>
	/// Decides the direction of a sync. The local database counts as changed when its write time is
	/// more than <see cref="Tolerance"/> away from the one stored at the last sync, the remote file
	/// when its modification time is more than that away from the remote time stored at the last
	/// sync. No remote file: upload. Only one side changed: that side wins. Both changed: the newer
	/// side (local time taken to network time with <paramref name="timeDiff"/>) decides the
	/// direction; either way the providers then merge (an upload over a changed remote file
	/// downloads and merges first, a download over local changes merges). Neither: nothing to do.
	/// </summary>
	/// <param name="timeDiff">This device's clock minus network time.</param>
	/// <param name="dbLastWriteTime">Write time of the local database (this device's clock).</param>
	/// <param name="remoteModified">Modification time of the remote file (network time), null when there is none.</param>
	/// <param name="syncedTimestamp">The local write time stored at the last sync.</param>
	/// <param name="syncedTimestampCloud">The remote modification time stored at the last sync.</param>
	public static SyncAction GetSyncAction(TimeSpan timeDiff, DateTimeOffset dbLastWriteTime, DateTimeOffset? remoteModified,
		DateTimeOffset syncedTimestamp, DateTimeOffset syncedTimestampCloud)
	{
		if (remoteModified is not { } remote)
			return SyncAction.Upload;

		bool localChanged = (dbLastWriteTime - syncedTimestamp).Duration() > Tolerance;
		bool remoteChanged = (remote - syncedTimestampCloud).Duration() > Tolerance;

		if (localChanged && remoteChanged)
			return dbLastWriteTime - timeDiff > remote ? SyncAction.Upload : SyncAction.Download;
		if (localChanged)
			return SyncAction.Upload;
		if (remoteChanged)
			return SyncAction.Download;
		return SyncAction.None;
	}

	/// <summary>
	/// This device's clock minus network time, from the NTP server of Settings.NtpServer. Zero when
	/// there is no server set or it cannot be asked.
	/// </summary>
	public static async Task<TimeSpan> GetTimeDifference(CancellationToken cancelToken)
	{
		var server = Settings.NtpServer;
		if (string.IsNullOrWhiteSpace(server))
			return TimeSpan.Zero;
		try
		{
			var offset = await NtpClient.GetClockOffset(server, NtpTimeout, cancelToken).ConfigureAwait(false);
			// The offset is network time minus local time.
			return -offset;
		}
		catch (Exception ex)
		{
			Tools.LogDebug($"NTP ({server}) failed: {ex.Message}");
			return TimeSpan.Zero;
		}
	}

	/// <summary>
	/// Remembers the account the provider signed in with, shown in the settings under "reset login".
	/// </summary>
	public static void TrySetCloudUser(SyncFeedbackHost feedbackHost, string user)
	{
		if (string.IsNullOrWhiteSpace(user) || feedbackHost.CancelToken.IsCancellationRequested)
			return;
		Settings.CloudUser = user;
	}

	/// <summary>
	/// Whether the current sync mode has stored credentials that can be forgotten.
	/// </summary>
	public static bool CanClearCachedAuthToken() => Settings.SyncMode switch
	{
		SyncMode.Disabled => false,
		SyncMode.WebDAV => SecureStorage.Get("WebDAV") is not null,
		SyncMode.iCloud => SecureStorage.Get("iCloud") is not null,
		_ => Settings.CloudUser is not null,
	};

	/// <summary>
	/// Forgets the stored credentials of the current sync mode and the signed-in user; the next sync
	/// signs in again.
	/// </summary>
	public static void ClearCachedAuthToken()
	{
		switch (Settings.SyncMode)
		{
			case SyncMode.WebDAV:
				SecureStorage.Remove("WebDAV");
				break;
			case SyncMode.OneDrive:
				SecureStorage.Remove(OneDriveHelper.UserName);
				break;
			case SyncMode.GoogleDrive:
				SecureStorage.Remove(GoogleDriveHelper.UserName);
				break;
			case SyncMode.Dropbox:
				SecureStorage.Remove(DropboxHelper.UserName);
				break;
			case SyncMode.iCloud:
				SecureStorage.Remove("iCloud");
				break;
		}
		Settings.CloudUser = null;
	}

	/// <summary>
	/// An error the user can act on. <paramref name="showUpdateButton"/> offers the app's store page
	/// (the remote database needs a newer app).
	/// </summary>
	public static void ShowSyncErrorPopup(SyncFeedbackHost feedbackHost, string message, bool showUpdateButton)
	{
		Tools.LogDebug("Sync error: " + message);
		if (feedbackHost.FromBackground) return;
		Tools.RunOnUiThread(() => Tools.ShowDialog(Tools.GetString(Resource.String.ok), null, message, Tools.GetString(Resource.String.sync_errorTitle),
			secondaryActionText: showUpdateButton ? Tools.GetString(Resource.String.sync_updateApp) : null,
			secondaryAction: showUpdateButton ? () => Tools.GoToAppUpdates() : null));
	}

	public static void ShowInsufficientSpaceDialog(SyncFeedbackHost feedbackHost)
	{
		Tools.LogDebug("Sync: insufficient space");
		if (feedbackHost.FromBackground) return;
		Tools.RunOnUiThread(() => Tools.ShowDialog(Tools.GetString(Resource.String.ok), null,
			Tools.GetString(Resource.String.sync_insufficientSpaceBody), Tools.GetString(Resource.String.sync_insufficientSpaceTitle)));
	}

	/// <summary>
	/// The server could not be reached. Said only when the user asked for the sync: an automatic
	/// sync simply tries again later.
	/// </summary>
	public static void ShowInternetConnectionDialog(SyncFeedbackHost feedbackHost, Exception ex)
	{
		Tools.LogDebug("Sync: no connection: " + ex.Message);
		if (feedbackHost.FromBackground || !feedbackHost.Forced) return;
		Tools.RunOnUiThread(() => Tools.ShowDialog(Tools.GetString(Resource.String.ok), null,
			Tools.GetString(Resource.String.sync_noInternetBody) + "\n\n" + ex.Message, Tools.GetString(Resource.String.sync_noInternetTitle)));
	}

	/// <summary>
	/// An unexpected error: shows <paramref name="text"/> (or the exception's message) and offers to
	/// mail a report with the details.
	/// </summary>
	public static void SendMailDialog(SyncFeedbackHost feedbackHost, Exception ex, string text = null)
	{
		Tools.LogException(ex, new Dictionary<string, object> { ["syncMode"] = Settings.SyncMode.ToString() });
		if (feedbackHost.FromBackground) return;

		var message = text ?? ex.Message;
		Tools.RunOnUiThread(() => Tools.ShowDialog(Tools.GetString(Resource.String.ok), null, message, Tools.GetString(Resource.String.sync_errorTitle),
			secondaryActionText: Tools.GetString(Resource.String.sync_sendReport),
			secondaryAction: () => Tools.SendMail($"{AppInfo.Name} {AppInfo.VersionString}: {Tools.GetString(Resource.String.sync_errorTitle)}", GetReport(message, ex))));
	}

	static string GetReport(string message, Exception ex)
	{
		var report = new StringBuilder();
		report.AppendLine(Tools.GetString(Resource.String.sync_errorMailBody));
		report.AppendLine();
		report.AppendLine();
		report.AppendLine("----");
		report.AppendLine($"App: {AppInfo.Name} {AppInfo.VersionString}");
		report.AppendLine($"Sync mode: {Settings.SyncMode}");
		report.AppendLine(message);
		report.AppendLine(ex.ToString());
		return report.ToString();
	}
}
