/*
 * Keeps the local SQLite database in step with one file in an app folder on Google Drive, plus a
 * dated backup copy. Sync first gets an access token, either from secure storage, by refreshing
 * it, or through an interactive OAuth consent flow. It then builds a GoogleDriveSyncStatus that
 * picks upload, download or no action. Uploads write the compressed database to the main file and
 * the backup in parallel. Downloads apply the remote bytes and may recurse into an upload after a
 * merge. Every Drive call goes through SendRequest, whose failures Sync's catch block maps to
 * dialogs, a single retry, or disabling sync.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using SQLite;
using MeltaRo;

namespace SubTotal
{
	internal static class GoogleDriveHelper
	{
		/// <summary>
		/// Both names embed App.DbVersion, so databases of different versions use separate remote
		/// files. The backup name also carries today's yyyy-MM-dd date and is recomputed on each
		/// access, so each day gets one backup file that later uploads that day overwrite.
		/// </summary>
		static string FileName = $"data_v{App.DbVersion}.st";
		static string BackupFileName => $"backup_{DateTime.Today:yyyy-MM-dd}_v{App.DbVersion}.st";

		/// <summary>
		/// Used both in the consent URL and in the code exchange in GetAccessToken.
		/// </summary>
		public static string RedirectUri = "com.googleusercontent.apps.YOUR_CLIENT_ID:/oauth2redirect";

		/// <summary>
		/// SecureStorage key under which the serialized token response is saved.
		/// </summary>
		public const string UserName = "GoogleDrive";
		/// <summary>
		/// Custom Drive file property that holds the local database's adjusted write time;
		/// GetSyncStatus reads it back as the remote modification time.
		/// </summary>
		private const string ModifiedDateCustomProperty = "myModifiedDate";
		private const string ModifiedDateTimeFormat = "o";
		private const string UrlRoot = "https://www.googleapis.com/drive/v3";
		public const string ClientId = "YOUR_CLIENT_ID";
		public const string ClientSecret = null;

		/// <summary>
		/// syncAction forces a direction, merge marks a conflict merge in progress and skips the
		/// conflict checks, syncStatus lets recursive calls reuse an already built status, and
		/// retry forces a token refresh and blocks a second 401 retry. Returns true only when a
		/// sync branch completed.
		/// </summary>
		public async static Task<bool> Sync(SyncFeedbackHost feedbackHost, SyncAction syncAction = SyncAction.None, bool merge = false, GoogleDriveSyncStatus syncStatus = null, bool retry = false)
		{
			CancellationToken cancelToken = feedbackHost.CancelToken;

			try
			{
				// With retry true, the stored token is refreshed even if it has not expired yet.
				var accessToken = await GetAccessToken(retry, null, cancelToken);
				if (accessToken == null)
				{
					// A background sync cannot show the consent page, so it stops here.
					if (feedbackHost.FromBackground) return false;

					// access_type=offline with prompt=consent asks for a refresh token, which
					// GetAccessToken needs to renew access later without the user.
					var getExchangeUrl = $"https://accounts.google.com/o/oauth2/v2/auth" +
						$"?access_type=offline" +
						$"&prompt=consent" +
						$"&response_type=code" +
						$"&client_id={ClientId}.apps.googleusercontent.com" +
						$"&redirect_uri={WebUtility.UrlEncode(RedirectUri)}" +
						$"&scope={WebUtility.UrlEncode("https://www.googleapis.com/auth/drive.file")}";

					var authResult = await UnifiedAuth.AuthenticateAsync(getExchangeUrl, RedirectUri, cancelToken);

					// The redirect carries either a code or an error. access_denied becomes
					// SyncUserCancelException, which the catch block turns into disabling sync.
					string exchangeToken = authResult.Get("code");
					if (exchangeToken != null)
					{
						accessToken = await GetAccessToken(false, exchangeToken, cancelToken);
					}
					else
					{
						var error = authResult.Get("error");
						if (error == null)
							throw new Exception("Missing code in URL: " + getExchangeUrl);
						if (error == "access_denied")
							throw new SyncUserCancelException();
						else
							throw new Exception(authResult.Get("error_description") ?? error);
					}
				}

				// The account email is fetched only while no cloud user is stored.
				if (Settings.CloudUser == null)
				{
					var response = await SendRequest<GoogleAbout>(HttpMethod.Get, "https://www.googleapis.com/drive/v3/about?fields=user", accessToken,
						GoogleJsonContext.Default.GoogleAbout, cancelToken);
					SyncManager.TrySetCloudUser(feedbackHost, response.user.emailAddress);
				}

				GoogleDriveSyncStatus localSyncStatus = syncStatus ?? await GetSyncStatus(accessToken, cancelToken);

				// An explicit Download always wins. Otherwise an explicit Upload or a status of
				// Upload takes this branch.
				if (syncAction != SyncAction.Download && (syncAction == SyncAction.Upload || localSyncStatus.SyncAction == SyncAction.Upload))
				{
					// RemoteModified is set whenever RemoteFile is non-null. If it differs from
					// the cloud time saved at the last sync by more than Tolerance, another device
					// wrote the file. So the sync restarts as a merging download instead of
					// overwriting that file.
					if (!merge && localSyncStatus.RemoteFile != null && (localSyncStatus.RemoteModified.Value - Settings.SyncedTimestampCloud_GoogleDrive).Duration() > SyncManager.Tolerance)
					{
						// Remote file appears to be modified since our last download or upload. Is there a conflict that we need to merge?
						return await Sync(feedbackHost, SyncAction.Download, true, localSyncStatus, false);
					}

					var dbData = DatabaseHelper.GetCompressedDatabaseData();
					// Round-trip format, so that TryParseExact in GetSyncStatus can read the value
					// back unchanged.
					string safeDateString = localSyncStatus.AdjustedDbLastWriteTime.ToString(ModifiedDateTimeFormat, CultureInfo.InvariantCulture);

					// Both uploads run concurrently from the same bytes. The main file always
					// carries the date property. The backup has none, so an existing backup is
					// replaced as plain media. Responses are disposed once both finish.
					Array.ForEach(await Task.WhenAll(
						UpdateFile(accessToken,
							localSyncStatus.RemoteFile, new Dictionary<string, string>{ { ModifiedDateCustomProperty, safeDateString } }, dbData, FileName, localSyncStatus.FolderId, cancelToken),
						UpdateFile(accessToken, localSyncStatus.RemoteBackupFile, null, dbData, BackupFileName, localSyncStatus.FolderId, cancelToken)), x => x.Dispose());

					feedbackHost.UploadFinished(merge, localSyncStatus, "syncedDatabaseTimestampGoogleDrive", "syncedDatabaseTimestampCloudGoogleDrive");
				}
				else if (syncAction == SyncAction.Download || localSyncStatus.SyncAction == SyncAction.Download)
				{
					// Local changes made since the last sync would be lost by a plain download, so
					// the downloaded file is merged with them instead.
					if (!merge && (localSyncStatus.DbLastWriteTime - Settings.SyncedTimestamp_GoogleDrive).Duration() > SyncManager.Tolerance)
					{
						// We have unsaved modifications. Want to merge them with new file.
						merge = true;
					}

					// alt=media returns the file's content rather than its metadata.
					var dl = $"https://www.googleapis.com/drive/v3/files/{localSyncStatus.RemoteFile.id}?alt=media";

					using HttpResponseMessage downloadResponse = await SendRequest(HttpMethod.Get, dl, accessToken, cancelToken);
					using var stream = await downloadResponse.Content.ReadAsStreamAsync();

					// A true result means the local database now differs from the remote file. The
					// write time is refreshed and an upload follows with merge true, which skips
					// the conflict check so the upload cannot bounce back into a download.
					if (await DatabaseHelper.ApplyNewDatabase(stream, merge))
					{
						localSyncStatus.DbLastWriteTime = File.GetLastWriteTimeUtc(App.DatabasePath);
						return await Sync(feedbackHost, SyncAction.Upload, true, localSyncStatus);
					}

					// These two values become the baselines that the next GetSyncAction call
					// compares against.
					Settings.SyncedTimestamp_GoogleDrive = File.GetLastWriteTimeUtc(App.DatabasePath);
					Settings.SyncedTimestampCloud_GoogleDrive = localSyncStatus.RemoteModified.Value;
					feedbackHost.DownloadFinished();
				}
				else
				{
					feedbackHost.NoActionFinished();
				}

				return true;
			}
			catch (Exception e)
			{
				// A full Drive quota is recognized by the reason code inside Google's error list.
				if (e is GoogleException googleException && googleException.error?.errors?.Any(x => x.reason == "storageQuotaExceeded") == true)
				{
					SyncManager.ShowInsufficientSpaceDialog(feedbackHost);
					return false;
				}

				// Only one retry happens. retry true forces a token refresh, and a second 401
				// falls through to the dialogs below.
				if (!retry && e is GoogleException { error: { code: 401 } })
				{
					// If we get a 401 with an access token that is still valid, it means that valid tokens got removed from the server. In that case, we want to repeat the
					// authentication process right away.
					return await Sync(feedbackHost, syncAction, merge, syncStatus, true);
				}

				if (e is SyncUserCancelException)
				{
					Settings.SyncMode = SyncMode.Disabled;
					return false;
				}

				// SQLite schema-changed errors get a sync error popup rather than the mail dialog.
				if (e is SQLiteException { Result: SQLite3.Result.SchemaChngd })
				{
					// Google Drive returns a byte array that is not a valid database. Potentially this is caused by the data being multipart, so it actually has a timestamp in the
					// middle of the actual database bytes that needs to be removed somehow...
					SyncManager.ShowSyncErrorPopup(feedbackHost, e.Message, true);
					return false;
				}

				if (Tools.IsSyncInternetProblem(e))
				{
					SyncManager.ShowInternetConnectionDialog(feedbackHost, e);
					return false;
				}

				// After a manual cancel the error is dropped silently. Any other error offers the
				// mail dialog.
				if (!feedbackHost.ManualCancel)
					SyncManager.SendMailDialog(feedbackHost, e);
				return false;
			}
		}

		/// <summary>
		/// With no exchangeToken, the stored token is returned while still fresh. Otherwise it is
		/// refreshed with the stored refresh token, or storage is cleared and null returned so Sync
		/// runs consent. With an exchangeToken, the authorization code is traded for tokens. Each
		/// success is saved to SecureStorage.
		/// </summary>
		private async static Task<string> GetAccessToken(bool isRefresh, string? exchangeToken, CancellationToken cancelToken)
		{
			if (exchangeToken == null)
			{
				// If no token is specified, just use the one from storage
				var storedAuthResult = SecureStorage.Get(UserName);
				if (storedAuthResult == null)
					return null;

				var googleOAuthResponse = JsonSerializer.Deserialize<GoogleOAuthResponse>(storedAuthResult, GoogleJsonContext.Default.GoogleOAuthResponse);
				// The six-minute margin renews a token that would expire soon, not only an expired
				// one.
				if (!isRefresh && googleOAuthResponse.expires_at > DateTime.UtcNow.AddMinutes(6))
					return googleOAuthResponse.access_token;
				if (googleOAuthResponse.refresh_token == null)
				{
					SecureStorage.Remove(UserName);
					return null;
				}

				isRefresh = true;
				exchangeToken = googleOAuthResponse.refresh_token;
			}

			// The form fields depend on the grant type, and redirect_uri is added only for a code
			// exchange.
			var data = new Dictionary<string, string>
			{
				   { "grant_type", isRefresh ? "refresh_token" : "authorization_code" },
				   { isRefresh ? "refresh_token" : "code", exchangeToken },
				   { "client_id", ClientId },
				   { "client_secret", ClientSecret }
			};
			if (!isRefresh)
				data["redirect_uri"] = RedirectUri;

			using (HttpResponseMessage response = await Tools.HttpClient.PostAsync("https://oauth2.googleapis.com/token", new FormUrlEncodedContent(data), cancelToken).ConfigureAwait(false))
			{
				var googleOAuthResponse = await response.Content.ReadFromJsonAsync(GoogleJsonContext.Default.GoogleOAuthResponse, cancelToken).ConfigureAwait(false);
				if (googleOAuthResponse.access_token == null)
				{
					// invalid_grant returns null, meaning the stored grant no longer works and
					// consent must be redone.
					if (googleOAuthResponse.error == "invalid_grant")
					{
						// If access is denied, it means that the authentication needs to be redone
						return null;
					}
					throw new Exception(googleOAuthResponse.error + ": " + googleOAuthResponse.error_description);
				}
				if (isRefresh)
				{
					// The refresh token used for the request is kept in the saved response, so
					// later refreshes can reuse it.
					googleOAuthResponse.refresh_token = exchangeToken;
				}

				// expires_in is relative, so it becomes an absolute time. For example, expires_in
				// 3600 gives one hour from now, and the stored token is reused for about 54
				// minutes before the six-minute margin triggers a refresh.
				googleOAuthResponse.expires_at = DateTime.UtcNow.AddSeconds(googleOAuthResponse.expires_in);
				SecureStorage.Set(UserName, JsonSerializer.Serialize(googleOAuthResponse, GoogleJsonContext.Default.GoogleOAuthResponse));
				return googleOAuthResponse.access_token;
			}
		}

		/// <summary>
		/// A new file is POSTed as multipart with name, properties and parent folder. An existing
		/// file with props is PATCHed as multipart with only the properties. An existing file
		/// without props gets a media PATCH of the content alone.
		/// </summary>
		static Task<HttpResponseMessage> UpdateFile(string accessToken, GFile? file, Dictionary<string, string>? props, byte[] data, string fileName, string parentId, CancellationToken cancelToken)
		{
			HttpContent content = new ByteArrayContent(data);
			string uploadType = props != null || file == null ? "multipart" : "media";
			if (uploadType == "multipart")
			{
				var metaContent = JsonContent.Create(file == null ? new GFile { name = fileName, properties = props, parents = new[] { parentId } } : new GFile { properties = props }, GoogleJsonContext.Default.GFile);
				metaContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"metadata\"" };
				content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"file\"" };
				content = new MultipartFormDataContent { metaContent, content };
			}

			var method = file == null ? HttpMethod.Post : new HttpMethod("PATCH");
			var url = $"https://www.googleapis.com/upload/drive/v3/files/{file?.id}?uploadType={uploadType}&fields=";

			return SendRequest(method, url, accessToken, cancelToken, content);
		}

		static Task<GoogleFileList?> GetRelevantFiles(string accessToken, string folderId, CancellationToken cancelToken)
		{
			// Matches only the main and backup names, outside the trash, inside the app folder.
			var encodedQuery = WebUtility.UrlEncode($"(name='{FileName}' or name='{BackupFileName}') and trashed=false and '{folderId}' in parents");

			var url = "https://www.googleapis.com/drive/v3/files?fields=files(id,name,properties)" +
				"&q=" + encodedQuery;
			return SendRequest<GoogleFileList>(HttpMethod.Get, url, accessToken, GoogleJsonContext.Default.GoogleFileList, cancelToken);
		}

		private async static Task<string> GetAppFolderId(string accessToken, CancellationToken cancelToken)
		{
			// Looks for the app folder in Drive root and creates it if missing. If several match,
			// the first is used.
			var encodedQuery = WebUtility.UrlEncode("name='SubTotal' and mimeType='application/vnd.google-apps.folder' and trashed=false and 'root' in parents");

			var url = "https://www.googleapis.com/drive/v3/files?fields=files(id)" +
				"&q=" + encodedQuery;
			var response = await SendRequest<GoogleFileList>(HttpMethod.Get, url, accessToken, GoogleJsonContext.Default.GoogleFileList, cancelToken).ConfigureAwait(false);
			var folder = response.files.FirstOrDefault();
			if (folder == null)
			{
				var newFolder = new GFile
				{
					name = "SubTotal",
					mimeType = "application/vnd.google-apps.folder",
					parents = new List<string>(1) { "root" }
				};
				folder = await SendRequest(HttpMethod.Post, "https://www.googleapis.com/drive/v3/files", accessToken, GoogleJsonContext.Default.GFile, cancelToken, JsonContent.Create(newFolder, GoogleJsonContext.Default.GFile)).ConfigureAwait(false);
			}
			return folder.id;
		}

		/// <summary>
		/// The response is disposed once its JSON body has been deserialized.
		/// </summary>
		private async static Task<T> SendRequest<T>(HttpMethod method, string url, string accessToken, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> typeInfo, CancellationToken cancelToken, HttpContent? content = null)
		{
			using var response = await SendRequest(method, url, accessToken, cancelToken, content).ConfigureAwait(false);
			return await response.Content.ReadFromJsonAsync(typeInfo).ConfigureAwait(false);
		}

		/// <summary>
		/// A success response is handed to the caller, who must dispose it. On failure the body is
		/// read, and a GoogleException is thrown, or a generic exception with the status code if
		/// the body is not JSON.
		/// </summary>
		private async static Task<HttpResponseMessage> SendRequest(HttpMethod method, string url, string accessToken, CancellationToken cancelToken, HttpContent? content = null)
		{
			using HttpRequestMessage requestMessage = new HttpRequestMessage(method, url)
			{
				Content = content
			};
			requestMessage.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
			var response = await Tools.HttpClient.SendAsync(requestMessage, cancelToken).ConfigureAwait(false);
			if (response.IsSuccessStatusCode)
				return response;

			var responseStr = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
			response.Dispose();
			try
			{
				// The thrown GoogleException is not a JsonException, so it passes through the
				// catch below.
				throw JsonSerializer.Deserialize<GoogleException>(responseStr, GoogleJsonContext.Default.GoogleException);
			}
			catch (JsonException)
			{
				throw new Exception(response.StatusCode.ToString() + ": " + responseStr);
			}
		}

		private async static Task<GoogleDriveSyncStatus> GetSyncStatus(string accessToken, CancellationToken cancelToken)
		{
			// The folder id must be known before the file query. The file listing and the
			// clock-difference check then run in parallel.
			string folderId = await GetAppFolderId(accessToken, cancelToken).ConfigureAwait(false);

			Task<GoogleFileList?> GetRelevantFilesTask = GetRelevantFiles(accessToken, folderId, cancelToken);
			Task<TimeSpan> GetTimeDiffTask = SyncManager.GetTimeDifference(cancelToken);

			await Task.WhenAll(GetRelevantFilesTask, GetTimeDiffTask).ConfigureAwait(false);

			GFile remoteDbFile = GetRelevantFilesTask.Result.files.Find(x => x.name == FileName);
			GFile remoteBackupFile = GetRelevantFilesTask.Result.files.Find(x => x.name == BackupFileName);
			var timeDiff = GetTimeDiffTask.Result;

			var fileLastWriteTimeUtc = File.GetLastWriteTimeUtc(App.DatabasePath);
			DateTimeOffset? modifiedDate = null;
			if (remoteDbFile != null)
			{
				// Reads the date property that every upload writes on the main file.
				var prop = remoteDbFile.properties.First(x => x.Key == ModifiedDateCustomProperty);
				DateTimeOffset.TryParseExact(prop.Value, ModifiedDateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset x);
				modifiedDate = x;
			}
			// GetSyncAction weighs both current timestamps against the last synced pair, using the
			// measured clock difference.
			var syncAction = SyncManager.GetSyncAction(timeDiff, fileLastWriteTimeUtc, modifiedDate, Settings.SyncedTimestamp_GoogleDrive, Settings.SyncedTimestampCloud_GoogleDrive);
			return new GoogleDriveSyncStatus
			{
				FolderId = folderId,
				RemoteFile = remoteDbFile,
				RemoteModified = modifiedDate,
				RemoteBackupFile = remoteBackupFile,
				DbLastWriteTime = fileLastWriteTimeUtc,
				SyncAction = syncAction,
				TimeDiff = timeDiff
			};
		}
	}
}
