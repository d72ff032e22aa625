using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Xml.Linq;
using MeltaRo;
using SQLite;

namespace SubTotal;

/// <summary>
/// Syncs the local database with a single remote file on a WebDAV server, writing a dated backup
/// copy on every upload.
/// </summary>
static class WebDAVHelper
{
	const string ModifiedDateCustomProperty = "clientModifiedDate";
	const string ModifiedDateTimeFormat = "o";
	/// <summary>
	/// Evaluated on each access, so there is one backup file per calendar day and later uploads on
	/// the same day overwrite it.
	/// </summary>
	static string BackupFileName => $"SubTotal/backup_{DateTime.Today:yyyy-MM-dd}_v1.st";
	static string FileName = "SubTotal/data_v1.st";

	/// <summary>
	/// Recursive: an upload that detects remote changes calls itself to download and merge, and a
	/// successful apply calls itself to upload. The passed syncStatus avoids querying the server
	/// again.
	/// </summary>
	public static async Task<bool> Sync(SyncFeedbackHost feedbackHost, SyncAction syncAction = SyncAction.None, bool merge = false, WebDavSyncStatus syncStatus = null)
	{
		var cancelToken = feedbackHost.CancelToken;
		WebDavCredentials cred = null;
		bool newCredentials = false;
		try
		{
			var credJson = SecureStorage.Get("WebDAV");
			if (credJson is not null)
			{
				cred = JsonSerializer.Deserialize(credJson, WebDavJsonContext.Default.WebDavCredentials);
			}
			else
			{
				// Get credentials, in case the user hasn't entered them yet, or skip this and return false, if this is a background sync (we don't want to popup a dialog without user interaction)
				if (feedbackHost.FromBackground)
					return false;

				newCredentials = true;
				cred = await UnifiedAuth.GetWebDAVCredentials(cancelToken);

				// If the user cancels the dialog or doesn't enter a server URL, cancel syncing and set sync mode to disabled
				if (cred is null || string.IsNullOrWhiteSpace(cred.URL))
				{
					Settings.SyncMode = SyncMode.Disabled;
					return false;
				}

				SecureStorage.Set("WebDAV", JsonSerializer.Serialize(cred, WebDavJsonContext.Default.WebDavCredentials));
			}

			SyncManager.TrySetCloudUser(feedbackHost, cred.Username);
			UnifiedAuth.SetLastWebDAVCredentials(cred);

			// Create URL with https prefix and '/' suffix
			var url = cred.URL.Trim();
			// Any URL already starting with "http" keeps its scheme, so both http and https pass
			// through unchanged.
			if (!url.StartsWith("http"))
				url = "https://" + url;

			// The trailing slash makes the relative file paths resolve below the given folder
			// rather than replacing its last segment.
			if (!url.EndsWith('/'))
				url += "/";

			var handler = new SocketsHttpHandler
			{
				AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
				Credentials = new NetworkCredential(cred.Username, cred.Password),
			};

			// The client owns the handler, and disposing the WebDavClient releases both.
			HttpClient httpCli = new(handler, true) { BaseAddress = new(url) };
			using WebDavClient client = new(httpCli);

			// Get WebDAV info with first sync
			var syncStat = syncStatus ?? await GetSyncStatus(client, cancelToken);
			if (syncAction is not SyncAction.Download && (syncAction is SyncAction.Upload || syncStat.SyncAction is SyncAction.Upload))
			{
				// If the local database is newer than the synced timestamp, check if the remote database has been modified too
				// If the remote database has been modified since the last sync, switch to merge mode and first download, then upload the merged database
				if (!merge && syncStat.RemoteFile is not null && syncStat.RemoteModified is { } remoteModified && (remoteModified - Settings.SyncedTimestampCloud_WebDav).Duration() > SyncManager.Tolerance)
				{
					// The forced Download action skips the upload branch on re-entry.
					return await Sync(feedbackHost, SyncAction.Download, true, syncStat);
				}
				else if (syncStat.RemoteFile is null)
				{
					// Create sub-directory if necessary
					await client.Mkcol("SubTotal", new MkColParameters { CancellationToken = cancelToken });
				}

				byte[] dbData = DatabaseHelper.GetCompressedDatabaseData();

				// Two separate streams are needed because both PUT requests run at the same time
				// and each reads its stream to the end.
				using var mem1 = new MemoryStream(dbData);
				using var mem2 = new MemoryStream(dbData);

				var putFileParams = new PutFileParameters { CancellationToken = cancelToken };

				var responses = await Task.WhenAll(
					client.PutFile(FileName, mem1, putFileParams),
					client.PutFile(BackupFileName, mem2, putFileParams)
				);
				responses.ToList().ForEach(CheckResponse);

				// Set file property with sync timestamp
				var dateString = syncStat.AdjustedDbLastWriteTime.ToString(ModifiedDateTimeFormat, CultureInfo.InvariantCulture);
				var proppatchResponse = await client.Proppatch(FileName, new ProppatchParameters
				{
					CancellationToken = cancelToken,
					PropertiesToSet = new Dictionary<XName, string>
					{
						[XName.Get(ModifiedDateCustomProperty, "ST:")] = dateString
					},
				});
				CheckResponse(proppatchResponse);

				// If setting the custom property worked, we don't need to get the file modified date from the server
				if (!proppatchResponse.PropertyStatuses.Any(x => x.IsSuccessful))
				{
					// Set local file date based on remote file date
					var file = await GetRemoteFile(client, cancelToken);
					if (file?.LastModifiedDate is not null)
					{
						var lastWriteTime = file.LastModifiedDate.Value + syncStat.TimeDiff;
						File.SetLastWriteTimeUtc(App.DatabasePath, lastWriteTime);
						syncStat.DbLastWriteTime = lastWriteTime;
					}
				}

				feedbackHost.UploadFinished(merge, syncStat, "syncedDatabaseTimestampWebDav", "syncedDatabaseTimestampCloudWebDav");
			}
			else if (syncAction is SyncAction.Download || syncStat.SyncAction is SyncAction.Download)
			{
				// Merge if the local database has been modified since the last sync
				merge = merge || (Settings.SyncedTimestamp_WebDav - (DateTimeOffset)syncStat.DbLastWriteTime).Duration() > SyncManager.Tolerance;

				// Download remote database and overwrite local one
				using var response = await client.GetRawFile(FileName, new GetFileParameters { CancellationToken = cancelToken });
				CheckResponse(response);

				using var memoryStream = new MemoryStream();
				// The response is buffered fully so ApplyNewDatabase gets a seekable stream
				// independent of the connection.
				await response.Stream.CopyToAsync(memoryStream, cancelToken);

				// True means the local data changed, so the merged result has to be uploaded; the
				// synced timestamps are then set by the upload path.
				if (await DatabaseHelper.ApplyNewDatabase(memoryStream, merge))
				{
					// Update last write time of the local database
					syncStat.DbLastWriteTime = File.GetLastWriteTimeUtc(App.DatabasePath);

					// Check for upload after download or merge
					return await Sync(feedbackHost, SyncAction.Upload, true, syncStat);
				}

				Settings.SyncedTimestamp_WebDav = File.GetLastWriteTimeUtc(App.DatabasePath);
				// The download branch is reached only when a remote file exists, so RemoteModified
				// holds a value here.
				Settings.SyncedTimestampCloud_WebDav = syncStat.RemoteModified.Value;

				feedbackHost.DownloadFinished();
			}
			else
			{
				feedbackHost.NoActionFinished();
			}

			return true;
		}
		catch (Exception ex)
		{
			if (ex is SyncWebDavException)
			{
				// The HResult holds the HTTP status code passed to SyncWebDavException in
				// CheckResponse.
				var text = $"The server returned error \"{ex.HResult}: {(HttpStatusCode)ex.HResult}\". Please make sure you entered the correct URL & login credentials and the specified server supports WebDAV.";
				SyncManager.SendMailDialog(feedbackHost, ex, text);
			}
			else if (ex is UriFormatException)
			{
				// cred is set before any URI is built, so it is not null here.
				SyncManager.ShowSyncErrorPopup(feedbackHost, $"You have entered an invalid URL ({cred.URL}). Please try again.", false);
			}
			else if (ex is SQLiteException { Result: SQLite3.Result.SchemaChngd })
			{
				SyncManager.ShowSyncErrorPopup(feedbackHost, ex.Message, true);
			}
			else if (!feedbackHost.ManualCancel)
			{
				SyncManager.SendMailDialog(feedbackHost, ex);
			}

			// Clear cached token when newly entered credentials have been used
			if (newCredentials)
				SyncManager.ClearCachedAuthToken();

			return false;
		}
	}

	static void CheckResponse(WebDavResponse response)
	{
		if (!response.IsSuccessful)
			throw new SyncWebDavException(response.ToString(), response.StatusCode);
	}

	static async Task<WebDavSyncStatus> GetSyncStatus(WebDavClient client, CancellationToken cancelToken)
	{
		// Get remote file and time difference between NTP and system time concurrently
		var remoteFileTask = GetRemoteFile(client, cancelToken);
		var timeDiffTask = SyncManager.GetTimeDifference(cancelToken);

		// Both tasks have completed, so reading Result does not block.
		await Task.WhenAll(remoteFileTask, timeDiffTask).ConfigureAwait(false);

		var remoteFile = remoteFileTask.Result;
		var timeDiff = timeDiffTask.Result;

		// Get database file last write time
		var dbLastWriteTime = File.GetLastWriteTimeUtc(App.DatabasePath);

		// Get remote modified date
		var remoteModifiedProp = remoteFile?.Properties?.FirstOrDefault(x => x.Name.LocalName == ModifiedDateCustomProperty && x.Name.NamespaceName == "ST:");
		DateTimeOffset? remoteModified;
		if (remoteModifiedProp is not null && DateTimeOffset.TryParseExact(remoteModifiedProp.Value, ModifiedDateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var tmpModified))
		{
			// To get the last timestamp, we get it via the custom property
			remoteModified = tmpModified;
		}
		else
		{
			// Without the custom property (or with one that does not parse), we use the last
			// modified date property from the remote file
			remoteModified = remoteFile?.LastModifiedDate;
		}

		// Get necessary sync action
		var syncAction = SyncManager.GetSyncAction(timeDiff, dbLastWriteTime, remoteModified,
			Settings.SyncedTimestamp_WebDav, Settings.SyncedTimestampCloud_WebDav);

		return new()
		{
			RemoteFile = remoteFile,
			DbLastWriteTime = dbLastWriteTime,
			RemoteModified = remoteModified,
			SyncAction = syncAction,
			TimeDiff = timeDiff,
		};
	}

	static async Task<WebDavResource> GetRemoteFile(WebDavClient client, CancellationToken cancelToken)
	{
		var response = await client.Propfind(FileName, new()
		{
			CancellationToken = cancelToken,
			RequestType = PropfindRequestType.NamedProperties,
			CustomProperties = new[] { XName.Get(ModifiedDateCustomProperty, "ST:"), XName.Get("getlastmodified", "DAV:"), XName.Get("getcontentlength", "DAV:") }
		}).ConfigureAwait(false);

		// In case the remote file doesn't exist, WebDAV.Propfind() sometimes returns 405 instead of 404, so we need to check for that too
		if (response.StatusCode is not 404 and not 405)
			CheckResponse(response);

		return response.Resources?.FirstOrDefault();
	}
}
