/*
 * Keeps the local database in step with one file in the OneDrive app folder through Microsoft
 * Graph, and writes a dated backup copy next to it on each upload. Sync gets a token, which may be
 * stored, refreshed or newly obtained through browser sign-in. It then builds a status that
 * compares local and remote timestamps, and uploads, downloads or does nothing. Sync calls itself
 * again to merge the other way or to retry after token or permission errors. Every Graph call made
 * with a token goes through SendRequest, and the token JSON is kept in SecureStorage under
 * UserName.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using MeltaRo;

namespace SubTotal;

static class OneDriveHelper
{
	public const string UserName = "OneDrive";
	/// <summary>
	/// Not const because the accessDenied handler in Sync widens it; the wider scope then stays for
	/// the rest of the process.
	/// </summary>
	static string Scopes = "Files.ReadWrite.AppFolder";
	public const string ClientId = "00000000-0000-0000-0000-000000000000";
	const string base_url = "https://graph.microsoft.com/v1.0/me/drive/special/approot";
	/// <summary>
	/// The database version is part of the name, so databases of different versions sync to
	/// separate remote files.
	/// </summary>
	static string FileName => $"data_v{App.DbVersion}.st";
	/// <summary>
	/// Named by day, so uploads on the same day overwrite that day's backup, while earlier days
	/// keep their own copies.
	/// </summary>
	static string BackupFileName => $"backup_{DateTime.Today:yyyy-MM-dd}_v{App.DbVersion}.st";
	const string Folder = "";
	const string RedirectUri = "msal00000000-0000-0000-0000-000000000000://auth";


	/// <summary>
	/// Returns true when an upload, download or no-op finished, and false when a handled error
	/// occurred or no token is available in background mode. The merge and syncStatus arguments are
	/// passed only by its own recursive calls, so the status is not fetched twice.
	/// </summary>
	public static async Task<bool> Sync(SyncFeedbackHost feedbackHost, SyncAction syncAction = SyncAction.None,
		bool merge = false, OneDriveSyncStatus? syncStatus = null, bool isRetry = false)
	{
		GraphAuthResult? credentials = null;

		try
		{
			var cancelToken = feedbackHost.CancelToken;
			// With isRetry set, GetAccessToken refreshes the stored token even if it has not
			// expired yet.
			credentials = await GetAccessToken(isRetry, null, cancelToken);
			if (credentials == null)
			{
				// Background runs cannot show the browser sign-in, so they stop here.
				if (feedbackHost.FromBackground) return false;
				var authUrl = "https://login.microsoftonline.com/common/oauth2/v2.0/authorize"
					+ $"?client_id={ClientId}"
					+ $"&scope={Uri.EscapeDataString(Scopes + " openid profile offline_access")}"
					+ "&prompt=select_account"
					+ $"&response_type=code&redirect_uri={Uri.EscapeDataString(RedirectUri)}";

				var authResult = await UnifiedAuth.AuthenticateAsync(authUrl, RedirectUri, cancelToken);
				// The redirect carries either a code to exchange for tokens or an error;
				// access_denied and consent_required are handled as a user cancel, which disables
				// syncing in the catch below.
				if (authResult.Get("code") is { } newCode)
				{
					credentials = await GetAccessToken(false, newCode, cancelToken);
				}
				else
				{
					// Handle errors
					var error = authResult.Get("error");
					if (error == null) throw new Exception($"Missing code in URL: {authUrl}");
					if (error is "access_denied" or "consent_required") throw new SyncUserCancelException();
					throw new Exception(authResult.Get("error_description") ?? error);
				}
			}
			// The account name is read from the id_token only while no cloud user is recorded.
			if (Settings.CloudUser == null
				&& GetValueFromIdToken(credentials, "preferred_username") is { } accountName)
			{
				SyncManager.TrySetCloudUser(feedbackHost, accountName);
			}

			var accessToken = credentials!.access_token!;
			var status = syncStatus ?? await GetSyncStatus(accessToken, cancelToken);

			if (syncAction == SyncAction.Upload
				|| status.SyncAction == SyncAction.Upload && syncAction != SyncAction.Download)
			{
				// The remote file moved away from the last synced cloud time, so its changes are
				// downloaded and merged first; that download path later calls back here with merge
				// set, which skips this check and prevents a loop.
				if (!merge && status.RemoteFile != null &&
					(status.RemoteFile.fileSystemInfo!.lastModifiedDateTime!.Value - Settings.SyncedTimestampCloud_OneDrive).Duration() > SyncManager.Tolerance)
				{
					// sync changed in the meantime -> merge remote changes
					return await Sync(feedbackHost, SyncAction.Download, true, status);
				}

				var data = DatabaseHelper.GetCompressedDatabaseData();
				// The main file gets the adjusted local write time as its modified time so the
				// next status check can compare the two; passing fileInfo also sends it through an
				// upload session. The backup is uploaded at the same time with the same bytes.
				await Task.WhenAll(
					UploadFile(accessToken, FileName, data, cancelToken, new FileSystemInfo
					{
						lastModifiedDateTime = status.AdjustedDbLastWriteTime,
					}),
					UploadFile(accessToken, BackupFileName, data, cancelToken)
				);

				feedbackHost.UploadFinished(merge, status, "syncedDatabaseTimestamp", "syncedDatabaseTimestampCloudOneDrive");
			}
			else if (syncAction == SyncAction.Download || status.SyncAction == SyncAction.Download)
			{
				// A merge is also needed when the local database changed since the last sync, for
				// example a write time more than Tolerance away from SyncedTimestamp_OneDrive.
				merge = merge || (status.DbLastWriteTime - Settings.SyncedTimestamp_OneDrive).Duration() > SyncManager.Tolerance;
				using var response = await SendRequest(HttpMethod.Get, $"{base_url}:/{Folder}{FileName}:/content", accessToken, cancelToken);
				using var stream = await response.Content.ReadAsStreamAsync();
				// True means the merged result must be pushed back, so an upload follows with
				// merge set and the fresh local write time.
				if (await DatabaseHelper.ApplyNewDatabase(stream, merge))
				{
					status.DbLastWriteTime = File.GetLastWriteTimeUtc(App.DatabasePath);
					return await Sync(feedbackHost, SyncAction.Upload, true, status);
				}
				else
				{
					// Both sides now match, so both timestamps are recorded as the new baseline
					// for GetSyncAction.
					Settings.SyncedTimestamp_OneDrive = File.GetLastWriteTimeUtc(App.DatabasePath);
					Settings.SyncedTimestampCloud_OneDrive = status.RemoteFile!.fileSystemInfo!.lastModifiedDateTime!.Value;
					feedbackHost.DownloadFinished();
				}
			}
			else
			{
				feedbackHost.NoActionFinished();
			}
			return true;
		}
		catch (Exception ex)
		{
			// A rejected token is retried once with a forced refresh; the isRetry flag stops
			// repeated recursion.
			if (!isRetry && ex is OneDriveException { error.code: "InvalidAuthenticationToken" })
			{
				// Check if last access token was valid, (if yes) then it's just an expiry, so try again
				return await Sync(feedbackHost, syncAction, merge, syncStatus, true);
			}
			else if (ex is OneDriveException { error.code: "accessDenied" } && Scopes != "Files.ReadWrite.All"
				&& GetValueFromIdToken(credentials, "tid") is { } tid && tid != "9188040d-6c67-4c5b-b112-36a304b66dad")
			{
				// App-only folder permission was removed
				SecureStorage.Remove(UserName);
				// The stored token is dropped so the next pass signs in again and asks for the
				// wider scope.
				Scopes = "Files.ReadWrite.All";
				return await Sync(feedbackHost);
			}
			else if (ex is OneDriveException { error.code: "quotaLimitReached" })
			{
				// No free space left
				SyncManager.ShowInsufficientSpaceDialog(feedbackHost);
			}
			else if (ex is SyncUserCancelException)
			{
				Settings.SyncMode = SyncMode.Disabled;
			}
			else if (ex is SQLite.SQLiteException ex2 && ex2.Result == SQLite.SQLite3.Result.SchemaChngd)
			{
				SyncManager.ShowSyncErrorPopup(feedbackHost, ex.Message, true);
			}
			else if (ex.IsSyncInternetProblem())
			{
				SyncManager.ShowInternetConnectionDialog(feedbackHost, ex);
			}
			else if (!feedbackHost.ManualCancel)
			{
				SyncManager.SendMailDialog(feedbackHost, ex);
			}
			// All handled errors end here; the user gets a dialog instead of the exception.
			return false;
		}
	}

	/// <summary>
	/// Decodes the JWT payload, the second dot-separated part, from base64url, and returns the
	/// claim as text. Any failure, such as a null token, a bad format or a missing key, gives null.
	/// </summary>
	static string? GetValueFromIdToken(GraphAuthResult credentials, string key)
	{
		try
		{
			var payload = credentials.id_token!.Split('.')[1];
			payload = payload.Replace('-', '+').Replace('_', '/');
			// Pads to a multiple of four: a length of 10 gives 30 % 4 = 2 padding characters, for
			// 12 in total.
			payload = payload.PadRight(payload.Length + payload.Length * 3 % 4, '=');
			var json = Convert.FromBase64String(payload);
			var data = JsonSerializer.Deserialize<Dictionary<string, object>>(json, OneDriveJsonContext.Default.DictionaryStringObject)!;
			return data[key].ToString();
		}
		catch
		{
			return null;
		}
	}

	static async Task UploadFile(string accessToken, string filePath, byte[] data, CancellationToken cancelToken,
		FileSystemInfo? fileInfo = null)
	{
		// A single PUT is used only for data under 4 MiB without metadata. Larger data, or a file
		// needing fileSystemInfo, goes through an upload session.
		if (fileInfo == null && data.Length < 4 * 1024 * 1024)
		{
			(await SendRequest(HttpMethod.Put, $"{base_url}:/{Folder}{filePath}:/content?select=id", accessToken, cancelToken,
				() => new ByteArrayContent(data))
				.ConfigureAwait(false)).Dispose();
		}
		else
		{
			var requestBody = new DriveItemCreateUploadSessionRequestBody
			{
				item = new DriveItemUploadableProperties
				{
					fileSystemInfo = fileInfo
				}
			};
			using (var response = await SendRequest(HttpMethod.Post, $"{base_url}:/{Folder}{filePath}:/createUploadSession", accessToken, cancelToken,
				() => JsonContent.Create(requestBody, OneDriveJsonContext.Default.DriveItemCreateUploadSessionRequestBody)).ConfigureAwait(false))
			{
				var session = await response.Content.ReadFromJsonAsync(OneDriveJsonContext.Default.UploadSession, cancelToken)
					.ConfigureAwait(false);
				// 16 × 320 KiB = 5,242,880 bytes per chunk; a 12 MiB upload goes up in chunks of 5
				// MiB, 5 MiB and 2 MiB.
				var bufferSize = 320 * 1024 * 16;
				int length;
				for (int offset = 0; offset < data.Length; offset += length)
				{
					// The last chunk is shortened to the remaining bytes, and Content-Range gives
					// inclusive byte positions, such as 0-5242879 out of the total length. No
					// bearer header is sent to the session URL.
					length = Math.Min(bufferSize, data.Length - offset);
					(await SendRequest(HttpMethod.Put, session!.uploadUrl!, null, cancelToken, () => new ByteArrayContent(data, offset, length)
					{
						Headers =
						{
							ContentRange = new(offset, offset + length - 1, data.Length),
							ContentLength = length
						}
					}).ConfigureAwait(false)).Dispose();
				}
			}
		}
	}

	/// <summary>
	/// Content comes from a factory because each attempt needs a new request and the disposed
	/// request takes its content with it. On success the caller owns the response. Other failures
	/// throw a parsed OneDriveException, or an HttpRequestException when the body is not JSON.
	/// </summary>
	static async Task<HttpResponseMessage> SendRequest(HttpMethod method, string url, string? accessToken,
		CancellationToken cancelToken, Func<HttpContent>? contentFunc = null, int attempt = 1)
	{
		var requestMessage = new HttpRequestMessage(method, url)
		{
			Content = contentFunc?.Invoke()
		};
		try
		{
			if (accessToken != null)
				requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
			var response = await Tools.HttpClient.SendAsync(requestMessage, cancelToken).ConfigureAwait(false);
			if (!response.IsSuccessStatusCode)
			{
				if (attempt < 3 && response.StatusCode is System.Net.HttpStatusCode.ServiceUnavailable
					or System.Net.HttpStatusCode.GatewayTimeout or System.Net.HttpStatusCode.TooManyRequests)
				{
					response.Dispose();
					// Waits 2 s before the second attempt and 8 s before the third; after that the
					// error is thrown.
					await Task.Delay(2000 * attempt * attempt, cancelToken).ConfigureAwait(false);
					return await SendRequest(method, url, accessToken, cancelToken, contentFunc, attempt + 1).ConfigureAwait(false);
				}

				try
				{
					throw await response.Content.ReadFromJsonAsync(OneDriveJsonContext.Default.OneDriveException, cancelToken)
						.ConfigureAwait(false);
				}
				catch (JsonException)
				{
					response.EnsureSuccessStatusCode();
				}
				finally
				{
					response.Dispose();
				}
			}
			return response;
		}
		finally
		{
			// Only the request is disposed here; a returned response is the caller's to dispose.
			requestMessage.Dispose();
		}
	}

	static async Task<OneDriveSyncStatus> GetSyncStatus(string accessToken, CancellationToken cancelToken)
	{
		// Both lookups run at the same time, so reading .Result after WhenAll does not block.
		var GetRemoteFileTask = GetRemoteFile(accessToken, cancelToken);
		var GetTimeDiffTask = SyncManager.GetTimeDifference(cancelToken);
		await Task.WhenAll(GetRemoteFileTask, GetTimeDiffTask).ConfigureAwait(false);
		var remoteFileInfo = GetRemoteFileTask.Result;
		var timeDiff = GetTimeDiffTask.Result;
		var dbLastWriteTimeUtc = File.GetLastWriteTimeUtc(App.DatabasePath);

		// A missing remote file passes a null cloud time into GetSyncAction.
		var syncAction = SyncManager.GetSyncAction(timeDiff, dbLastWriteTimeUtc, remoteFileInfo?.fileSystemInfo?.lastModifiedDateTime,
			Settings.SyncedTimestamp_OneDrive, Settings.SyncedTimestampCloud_OneDrive);

		return new OneDriveSyncStatus
		{
			RemoteFile = remoteFileInfo,
			DbLastWriteTime = dbLastWriteTimeUtc,
			SyncAction = syncAction,
			TimeDiff = timeDiff,
		};
	}

	static async Task<DriveItem?> GetRemoteFile(string token, CancellationToken cancelToken)
	{
		try
		{
			using var response = await SendRequest(HttpMethod.Get, $"{base_url}:/{Folder}{FileName}:?select=fileSystemInfo", token, cancelToken)
				.ConfigureAwait(false);
			return await response.Content.ReadFromJsonAsync(OneDriveJsonContext.Default.DriveItem, cancelToken)
				.ConfigureAwait(false);
		}
		catch (OneDriveException ex) when (ex.error.code == "itemNotFound")
		{
			// try to create app folder if not exists
			try
			{
				await SendRequest(HttpMethod.Get, base_url, token, cancelToken).ConfigureAwait(false);
			}
			catch { }
			// Null means there is no remote file yet; GetSyncStatus passes this on to
			// GetSyncAction.
			return null;
		}
	}

	/// <summary>
	/// Without an exchange token, it returns the stored token while it still has more than 6
	/// minutes left, otherwise it refreshes it. With a code, it redeems the code. An invalid_grant
	/// reply gives null, which makes Sync sign in again; other errors throw.
	/// </summary>
	static async Task<GraphAuthResult?> GetAccessToken(bool isRefresh, string? exchangeToken, CancellationToken cancelToken)
	{
		GraphAuthResult? authResult = null;

		if (exchangeToken == null)
		{
			var json = SecureStorage.Get(UserName);
			if (json != null) authResult = JsonSerializer.Deserialize<GraphAuthResult>(json, OneDriveJsonContext.Default.GraphAuthResult)!;
			if (authResult == null || !isRefresh && authResult.expires_on > DateTime.UtcNow.AddMinutes(6))
				return authResult;
			isRefresh = true;
			exchangeToken = authResult.refresh_token;
			// A stored token with no refresh token cannot be renewed, so the caller must sign in.
			if (exchangeToken == null) return null;
		}

		var url = "https://login.microsoftonline.com/common/oauth2/v2.0/token";
		var parameters = new Dictionary<string, string>
		{
			["grant_type"] = isRefresh ? "refresh_token" : "authorization_code",
			[isRefresh ? "refresh_token" : "code"] = exchangeToken,
			["client_id"] = ClientId,
			["redirect_uri"] = RedirectUri
		};
		var response = await Tools.HttpClient.PostAsync(url, new FormUrlEncodedContent(parameters), cancelToken).ConfigureAwait(false);
		try
		{
			authResult = await response.Content.ReadFromJsonAsync(OneDriveJsonContext.Default.GraphAuthResult, cancelToken).ConfigureAwait(false);
			if (authResult!.access_token == null)
				return authResult.error == "invalid_grant" ? null : throw new Exception(authResult.error + ": " + authResult.error_description);
			// The expiry is stored as an absolute UTC time, so later checks do not depend on when
			// the token was received.
			authResult.expires_on = DateTime.UtcNow.AddSeconds(authResult.expires_in);
			SecureStorage.Set(UserName, JsonSerializer.Serialize(authResult, OneDriveJsonContext.Default.GraphAuthResult));
			return authResult;
		}
		finally
		{
			response.Dispose();
		}
	}
}

/// <summary>
/// Adds the remote file's metadata to the shared status, so the upload and download paths can read
/// its modified time.
/// </summary>
sealed class OneDriveSyncStatus : SyncStatus
{
	public DriveItem? RemoteFile { get; set; }
}
