/*
 * Syncs the local database file with a single file in the user's Dropbox using OAuth with PKCE,
 * storing tokens in secure storage and refreshing them when needed. Sync picks an upload or
 * download from the sync status, then calls itself again to switch direction: when the remote file
 * changed it downloads and merges, and after a merge it uploads the result. Every HTTP call goes
 * through SendRequest, which turns Dropbox error bodies into DropboxException so that Sync's catch
 * block can retry once after token errors or show a dialog.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;
using MeltaRo;
using SQLite;

namespace SubTotal;

static class DropboxHelper
{
	/// <summary>
	/// Key under which the serialized OAuth response is kept in SecureStorage.
	/// </summary>
	public const string UserName = "Dropbox2";
	public const string AppKey = "YOUR_DROPBOX_APP_KEY";

	static string Folder = "/";
	/// <summary>
	/// Static fields initialize in textual order, so Folder must stay declared above this line or
	/// the path loses its prefix.
	/// </summary>
	static string FileName = Folder + $"data_v{App.DbVersion}.st";
	/// <summary>
	/// Evaluated on each access, so there is one backup per day; later uploads on the same day
	/// overwrite it because uploads use mode "overwrite".
	/// </summary>
	private static string BackupFileName => Folder + $"backup_{DateTime.Today:yyyy-MM-dd}_v{App.DbVersion}.st";
	const string CallbackUrl = $"db-{AppKey}://dropbox_callback/";

	/// <summary>
	/// Returns false when sync could not finish, after any dialog has been shown. The recursive
	/// calls pass syncStatus and merge along, so a direction switch reuses the status already
	/// fetched.
	/// </summary>
	public static async Task<bool> Sync(SyncFeedbackHost feedbackHost, SyncAction syncAction = SyncAction.None, bool merge = false, DropboxSyncStatus syncStatus = null, bool retry = false)
	{
		try
		{
			var cancelToken = feedbackHost.CancelToken;
			var accessToken = await GetAccessToken(isRefresh: retry, null, null, cancelToken);
			if (accessToken == null)
			{
				if (feedbackHost.FromBackground)
					return false; // We must not popup a web browser to the user to authenticate

				byte[] randomData = new byte[128];
				// The PKCE code verifier is built from 128 random bytes: base64 gives 172
				// characters, 171 once '=' is trimmed, then it is cut to the 128-character maximum
				// and made URL-safe.
				RandomNumberGenerator.Create().GetBytes(randomData);
				var codeVerifier = Convert.ToBase64String(
					randomData).TrimEnd('=').Replace('+', '-').Replace('/', '_').Substring(0, 128);
				var codeChallenge = Convert.ToBase64String(
					SHA256.HashData(Encoding.UTF8.GetBytes(codeVerifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
				var authUrl = $"https://www.dropbox.com/oauth2/authorize?response_type=code&client_id={AppKey}&redirect_uri={WebUtility.UrlEncode(CallbackUrl)}&token_access_type=offline" +
							  $"&scope={WebUtility.UrlEncode("account_info.read files.content.read files.content.write")}&code_challenge_method=S256&code_challenge={codeChallenge}";
				var response = await
					UnifiedAuth.AuthenticateAsync(authUrl, CallbackUrl, cancelToken);

				// The callback carries either a single-use code or an error; the code is exchanged
				// using the same verifier whose hash was sent as the challenge.
				var code = response.Get("code");
				if (code != null)
				{
					accessToken = await GetAccessToken(isRefresh: retry, code, codeVerifier, cancelToken);
				}
				else
				{
					var error = response.Get("error");
					if (error == null)
						throw new Exception("Missing code in URL: " + authUrl);
					if (error == "access_denied") // Note: We can not retry this URL, since codes are single use only
						throw new SyncUserCancelException();
					throw new Exception(response.Get("error_description") ?? error);
				}
			}
			// The account email is fetched only while no cloud user is recorded.
			if (Settings.CloudUser == null)
			{
				using var response = await SendRequest("https://api.dropboxapi.com/2/users/get_current_account", accessToken, cancelToken, null);

				var account = await response.Content.ReadFromJsonAsync(DropboxJsonContext.Default.DropboxAccount, cancelToken);
				SyncManager.TrySetCloudUser(feedbackHost, account.email);
			}
			var status = syncStatus ?? await GetSyncStatus(accessToken, cancelToken);
			// An explicit Download wins; otherwise an explicit Upload or the computed status
			// decides.
			if (syncAction != SyncAction.Download && (syncAction == SyncAction.Upload || status.SyncAction == SyncAction.Upload))
			{
				if (!merge && status.RemoteFile != null)
				{
					// When the remote file's modified time differs from the one recorded at the
					// last sync by more than the tolerance in either direction, someone else
					// uploaded, so the remote file is downloaded and merged instead of being
					// overwritten.
					if ((status.RemoteFile.client_modified - Settings.SyncedTimestampCloud_Dropbox).Duration() > SyncManager.Tolerance)
						return await Sync(feedbackHost, SyncAction.Download, true, status, retry: false);
				}

				var data = DatabaseHelper.GetCompressedDatabaseData();

				// The main file gets the adjusted local write time as its client_modified; the
				// daily backup gets none.
				await Task.WhenAll(
					UploadFileAsync(accessToken, FileName, data, cancelToken, status.AdjustedDbLastWriteTime),
					UploadFileAsync(accessToken, BackupFileName, data, cancelToken));

				feedbackHost.UploadFinished(merge, status, "syncedDatabaseTimestampDropbox", "syncedDatabaseTimestampCloudDropbox");
			}
			else if (syncAction == SyncAction.Download || status.SyncAction == SyncAction.Download)
			{
				if ((status.DbLastWriteTime - Settings.SyncedTimestamp_Dropbox).Duration() > SyncManager.Tolerance)
					merge = true; // If we don't merge, we could overwrite the user's unsynced changes

				var args = JsonSerializer.Serialize(new DropboxArgs { path = FileName }, DropboxJsonContext.Default.DropboxArgs);

				using var response = await SendRequest(
					"https://content.dropboxapi.com/2/files/download?arg=" + WebUtility.UrlEncode(args), accessToken, cancelToken, null);
				using var stream = await response.Content.ReadAsStreamAsync();
				// A true result means the data was merged, so the local file now holds changes the
				// remote file lacks.
				if (await DatabaseHelper.ApplyNewDatabase(stream, merge))
				{
					// Refreshed so that the following upload stamps the remote file with the
					// merged database's write time.
					status.DbLastWriteTime = File.GetLastWriteTimeUtc(App.DatabasePath);
					return await Sync(feedbackHost, SyncAction.Upload, true, status); // Upload new, merged file immediately
				}

				// Both timestamps become the baseline that GetSyncAction compares against on the
				// next sync.
				Settings.SyncedTimestamp_Dropbox = File.GetLastWriteTimeUtc(App.DatabasePath);
				Settings.SyncedTimestampCloud_Dropbox = status.RemoteFile.client_modified;
				feedbackHost.DownloadFinished();
			}
			else
				feedbackHost.NoActionFinished();

			return true;
		}
		catch (Exception ex)
		{
			if (ex is DropboxException dropboxEx && dropboxEx.error_summary is { } error_summary)
			{
				// Token errors are retried exactly once: the recursive call sets retry, which also
				// forces GetAccessToken to refresh. It passes no status, so the status is fetched
				// again.
				if (!retry && (error_summary.StartsWith("invalid_access_token") || error_summary.StartsWith("expired_access_token")))
				{
					if (error_summary.StartsWith("invalid_access_token"))
					{
						// Dropping the stored tokens makes the retry go through interactive login,
						// or return false when running in the background.
						SecureStorage.Remove(UserName);
						Settings.CloudUser = null;
					}
					return await Sync(feedbackHost, syncAction, merge, retry: true);
				}
				
				if (error_summary.StartsWith("path/insufficient_space"))
				{
					SyncManager.ShowInsufficientSpaceDialog(feedbackHost);
					return false;
				}
			}

			// Only the first matching branch shows a dialog; a manual cancel ends silently.
			if (ex is SyncUserCancelException)
				Settings.SyncMode = SyncMode.Disabled;
			else if (ex is SQLiteException { Result: SQLite3.Result.SchemaChngd })
			{
				SyncManager.ShowSyncErrorPopup(feedbackHost, ex.Message, true);
			}
			else if (ex.IsSyncInternetProblem())
				SyncManager.ShowInternetConnectionDialog(feedbackHost, ex);
			else if (!feedbackHost.ManualCancel)
				SyncManager.SendMailDialog(feedbackHost, ex);
			return false;
		}
	}

	/// <summary>
	/// Ownership of the returned response passes to the caller, which must dispose it.
	/// </summary>
	private static async Task<HttpResponseMessage> SendRequest(string url, string accessToken, CancellationToken cancelToken, HttpContent content = null)
	{
		using var requestMessage = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
		requestMessage.Headers.Authorization = new("Bearer", accessToken);
		if (content == null)
		{
			// Requests without content still send an empty body, with StringContent's default
			// Content-Type replaced by an empty value.
			requestMessage.Content = new StringContent("");
			requestMessage.Content.Headers.Remove("Content-Type");
			requestMessage.Content.Headers.TryAddWithoutValidation("Content-Type", "");
		}

		var response = await Tools.HttpClient.SendAsync(requestMessage, cancelToken).ConfigureAwait(false);

		if (response.IsSuccessStatusCode)
			return response;

		var responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
		try
		{
			// Error bodies are thrown as DropboxException, whose error_summary Sync and
			// GetRemoteFile check. A body that is not JSON becomes a plain exception with the
			// status code.
			throw JsonSerializer.Deserialize(responseText, DropboxJsonContext.Default.DropboxException);
		}
		catch (JsonException)
		{
			throw new Exception(response.StatusCode + ": " + responseText);
		}
	}

	private static Task<HttpResponseMessage> UploadFileAsync(string accessToken, string fileName, byte[] data, CancellationToken cancelToken, DateTime? newRemoteModified = null)
	{
		// Second precision with a literal Z; when no time is given, client_modified stays null.
		string timestamp = newRemoteModified?.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
		var args = JsonSerializer.Serialize(new DropboxArgs { path = fileName, mode = "overwrite", client_modified = timestamp }, DropboxJsonContext.Default.DropboxArgs);
		
		var content = new ByteArrayContent(data);
		content.Headers.ContentType = new("application/octet-stream");

		return SendRequest("https://content.dropboxapi.com/2/files/upload?arg=" + WebUtility.UrlEncode(args), accessToken, cancelToken, content);
	}

	/// <summary>
	/// Returns null when interactive login is needed: no stored tokens, no refresh token, or a
	/// rejected grant.
	/// </summary>
	private static async Task<string> GetAccessToken(bool isRefresh, string exchangeToken, string codeVerifier, CancellationToken cancelToken)
	{
		if (exchangeToken == null)
		{
			var json = SecureStorage.Get(UserName);
			if (json == null)
				return null;
			var response = JsonSerializer.Deserialize(json, DropboxJsonContext.Default.DropboxOAuthResponse);

			// A refresh request skips the cached token even when it has not expired.
			if (!isRefresh)
			{
				// Use existing access token if not expired
				if (response.expires_at > DateTime.UtcNow.AddMinutes(6))
					return response.access_token;
			}

			isRefresh = true;
			exchangeToken = response.refresh_token;
			if (exchangeToken == null)
				return null; // No re-sign in possible, must log in via web
		}
		var url = "https://api.dropbox.com/oauth2/token";
		var paramDic = new Dictionary<string, string>
		{
			["grant_type"] = isRefresh ? "refresh_token" : "authorization_code",
			["client_id"] = AppKey,
			[isRefresh ? "refresh_token" : "code"] = exchangeToken
		};
		// Only the first code exchange sends a verifier; refreshes pass null.
		if (codeVerifier != null)
			paramDic["code_verifier"] = codeVerifier;

		using var response2 = await Tools.HttpClient.PostAsync(url, new FormUrlEncodedContent(paramDic), cancelToken).ConfigureAwait(false);
		var oAuthResponse = await response2.Content.ReadFromJsonAsync(DropboxJsonContext.Default.DropboxOAuthResponse, cancelToken).ConfigureAwait(false);
		if (oAuthResponse.access_token == null)
		{
			if (oAuthResponse.error == "invalid_grant")
				// The refresh_token is no longer valid
				return null;

			throw new Exception(oAuthResponse.error + ": " + oAuthResponse.error_description);
		}

		// The stored refresh token is kept so that later refreshes still work.
		if (isRefresh)
			oAuthResponse.refresh_token = exchangeToken; // Refresh doesn't return the refresh_token, so keep the original one
		// For example, expires_in of 14400 sets expiry four hours from now.
		oAuthResponse.expires_at = DateTime.UtcNow.AddSeconds(oAuthResponse.expires_in);
		SecureStorage.Set(UserName, JsonSerializer.Serialize(oAuthResponse, DropboxJsonContext.Default.DropboxOAuthResponse));
		return oAuthResponse.access_token;
	}

	private static async Task<DropboxSyncStatus> GetSyncStatus(string accessToken, CancellationToken cancelToken)
	{
		// The metadata lookup and the time-difference query run in parallel.
		var GetRemoteFileTask = GetRemoteFile(accessToken, cancelToken);
		var GetTimeDiffTask = SyncManager.GetTimeDifference(cancelToken);

		await Task.WhenAll(GetRemoteFileTask, GetTimeDiffTask).ConfigureAwait(false);
		var remoteFile = GetRemoteFileTask.Result;
		var timeDiff = GetTimeDiffTask.Result;
		DateTime dbLastWriteTime = File.GetLastWriteTimeUtc(App.DatabasePath);
		// A missing remote file passes a null modified time to the decision.
		var syncAction = SyncManager.GetSyncAction(timeDiff, dbLastWriteTime, remoteFile?.client_modified, Settings.SyncedTimestamp_Dropbox, Settings.SyncedTimestampCloud_Dropbox);
		return new DropboxSyncStatus { RemoteFile = remoteFile, DbLastWriteTime = dbLastWriteTime, SyncAction = syncAction, TimeDiff = timeDiff };
	}

	private static async Task<DropboxMetadata> GetRemoteFile(string accessToken, CancellationToken cancelToken)
	{
		try
		{
			var content = JsonContent.Create(new DropboxArgs { path = FileName }, DropboxJsonContext.Default.DropboxArgs);
			using var response = await SendRequest("https://api.dropboxapi.com/2/files/get_metadata", accessToken, cancelToken, content).ConfigureAwait(false);
			return await response.Content.ReadFromJsonAsync(DropboxJsonContext.Default.DropboxMetadata, cancelToken).ConfigureAwait(false);
		}
		catch (DropboxException ex) when (ex.error_summary.StartsWith("path/not_found"))
		{
			return null;
		}
	}
}

/// <summary>Contains data that are related to get the sync status</summary>
sealed class DropboxSyncStatus : SyncStatus
{   
	/// <summary>
	/// Metadata of the remote data file, or null when no such file exists yet.
	/// </summary>
	public DropboxMetadata RemoteFile { get; set; }
}
