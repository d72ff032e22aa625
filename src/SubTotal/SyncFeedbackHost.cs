using MeltaRo;

namespace SubTotal;

/// <summary>
/// One sync run as the providers see it: whether it may ask the user anything, its cancellation,
/// and the calls that end it (store the synced timestamps, reload the data that changed, tell the
/// user when they asked for the sync).
/// </summary>
sealed class SyncFeedbackHost
{
	readonly CancellationTokenSource cancelSource = new();

	/// <param name="fromBackground">No user is there to answer: no sign-in or credentials dialog, no error dialogs.</param>
	/// <param name="forced">The user started the sync (settings); the result is shown as a toast.</param>
	public SyncFeedbackHost(bool fromBackground, bool forced)
	{
		FromBackground = fromBackground;
		Forced = forced;
	}

	public bool FromBackground { get; }

	public bool Forced { get; }

	public CancellationToken CancelToken => cancelSource.Token;

	/// <summary>
	/// The user cancelled the sync: its failure is not reported as an error.
	/// </summary>
	public bool ManualCancel { get; private set; }

	public void Cancel()
	{
		ManualCancel = true;
		cancelSource.Cancel();
	}

	/// <summary>
	/// The local database was uploaded. Stores its write time (this device's clock) and the
	/// modification time given to the remote file (network time) under the provider's setting keys,
	/// the pair its next GetSyncAction compares with. With merge the local database had been
	/// replaced by the downloaded (merged) one first, so the app reloads its data.
	/// </summary>
	public void UploadFinished(bool merge, SyncStatus status, string syncedTimestampKey, string syncedCloudTimestampKey)
	{
		SettingsHelper.SetSetting(syncedTimestampKey, new DateTimeOffset(status.DbLastWriteTime));
		SettingsHelper.SetSetting(syncedCloudTimestampKey, new DateTimeOffset(status.AdjustedDbLastWriteTime));
		if (merge)
			ReloadData();
		Finished(merge ? Resource.String.sync_merged : Resource.String.sync_uploaded);
	}

	/// <summary>
	/// The remote database replaced the local one (the provider stored the synced timestamps):
	/// the app reloads its data.
	/// </summary>
	public void DownloadFinished()
	{
		ReloadData();
		Finished(Resource.String.sync_downloaded);
	}

	public void NoActionFinished()
	{
		Finished(Resource.String.sync_upToDate);
	}

	void Finished(int messageId)
	{
		if (Forced && !FromBackground)
			Tools.RunOnUiThread(() => Tools.ShowToast(messageId));
	}

	/// <summary>
	/// The database file changed under the loaded data; App.Restart reloads it and shows the main
	/// screen again (or does so when the app next comes to the foreground).
	/// </summary>
	static void ReloadData() => Tools.RunOnUiThread(App.Restart);
}
