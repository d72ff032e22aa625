/*
 * Syncs the local SQLite database with one CloudKit record through CloudKit's web API. Sync gets a
 * web auth token, has GetSyncStatus compare local and remote timestamps, then either uploads
 * through UploadFile and a records/modify call or downloads from the record's asset URL. Sync
 * re-enters itself to chain steps: download before upload when the remote changed, upload after a
 * merge, and retry after login. SendRequest sends every POST and turns CloudKit error bodies into
 * thrown ICloudException values, which Sync's catch maps to dialogs or settings changes.
 */
using MeltaRo;
using System;
using System.Net.Http.Json;
using System.Net.Http;
using System.Threading.Tasks;
using SubTotal;
using System.Threading;
using SQLite;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;
using System.Net;

namespace SubTotal
{
	[JsonSourceGenerationOptions(WriteIndented = false, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DictionaryKeyPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
	[JsonSerializable(typeof(ICloudResponse))]
	[JsonSerializable(typeof(ICloudAssetResponse))]
	[JsonSerializable(typeof(UploadAssetResponse))]
	[JsonSerializable(typeof(ICloudModifyRequest))]
	[JsonSerializable(typeof(ICloudFetchRequest))]
	[JsonSerializable(typeof(ICloudUploadRequest))]
	[JsonSerializable(typeof(ICloudException))]
	internal partial class ICloudJsonContext : JsonSerializerContext
	{
	}

	internal static class ICloudHelper
	{
		/// <summary>
		/// The name embeds the database version, so each version reads and writes its own record.
		/// </summary>
		static string FileName = $"data_v{App.DbVersion}.st";
		/// <summary>
		/// Computed on every access from today's date, so each day, version and build type gets its
		/// own backup record name.
		/// </summary>
		private static string BackupFileName => $"backup_{DateTime.Today:yyyy-MM-dd}_v{App.DbVersion}_{App.BuildType}.st";
		private const string CallbackUrl = "cloudkit-icloud.example.container://redirect";
		private const string RootUrl = "https://api.apple-cloudkit.com/database/1/iCloud.example.container/production/private/";
		private const string ApiToken = "YOUR_CLOUDKIT_API_TOKEN";
		private const string Environment = "production";


		/// <summary>
		/// Returns true when an upload, download or no-op finished, and false after a handled
		/// failure. A None syncAction defers to the computed status, syncStatus reuses a status
		/// from an earlier pass, and loginUrl runs interactive sign-in first.
		/// </summary>
		public static async Task<bool> Sync(SyncFeedbackHost feedbackHost, SyncAction syncAction = SyncAction.None, bool merge = false, ICloudSyncStatus syncStatus = null, string loginUrl = null)
		{
			try
			{
				CancellationToken cancelToken = feedbackHost.CancelToken;
				if (loginUrl != null)
				{
					// Interactive login can't run in a background sync, so that pass gives up.
					if (feedbackHost.FromBackground)
						return false;
					var authenticationResult = await UnifiedAuth.AuthenticateAsync(loginUrl, CallbackUrl, cancelToken);
					// Stored so later syncs reuse the token without logging in again.
					SecureStorage.Set("iCloud", authenticationResult.Get("ckWebAuthToken"));
				}
				string webAuthToken = WebUtility.UrlEncode(SecureStorage.Get("iCloud"));
				ICloudSyncStatus status = syncStatus ?? await GetSyncStatus(webAuthToken, cancelToken);

				if (syncAction == SyncAction.Upload || (syncAction == SyncAction.None && status.SyncAction == SyncAction.Upload))
				{
					// Always download again if remote has been modified in the meantime.
					if (!merge)
					{
						// A remote modification time more than the tolerance away from the last
						// recorded one means another upload happened; download and merge first,
						// and the download pass uploads again when ApplyNewDatabase returns true.
						if (status.MyModifiedDate is DateTimeOffset remoteModified && (remoteModified - Settings.SyncedTimestampCloud_iCloud).Duration() > SyncManager.Tolerance)
						{
							return await Sync(feedbackHost, SyncAction.Download, true, status);
						}
					}
					var fileData = DatabaseHelper.GetCompressedDatabaseData();
					var file = await UploadFile(fileData, webAuthToken, cancelToken);
					long epochTime = status.AdjustedDbLastWriteTime.ToUnixTimeMilliseconds();
					// The same uploaded asset goes into both the main record and the dated backup;
					// only the main record gets myModifiedDate.
					var jsonContent = JsonContent.Create(new ICloudModifyRequest()
					{
						operations = new()
						{
							new ICloudRecordOperation()
							{
								record = new()
								{
									recordName = FileName,
									recordType = "Database",
									fields = new()
									{
										["data"] = new() { value = file },
										["myModifiedDate"] = new() { value = epochTime }
									}
								},
							},
							new ICloudRecordOperation()
							{
								record = new()
								{
									recordName = BackupFileName,
									recordType = "Database",
									fields = new()
									{
										["data"] = new() { value = file }
									}
								},
							},
						}
					}, ICloudJsonContext.Default.ICloudModifyRequest);
					await SendRequest<ICloudResponse>($"{RootUrl}records/modify?ckAPIToken={ApiToken}&ckWebAuthToken={webAuthToken}", jsonContent, ICloudJsonContext.Default.ICloudResponse, cancelToken);
					feedbackHost.UploadFinished(merge, status, "syncedDatabaseTimestampiCloud", "syncedDatabaseTimestampCloudiCloud");
				}
				else if (syncAction == SyncAction.Download || (syncAction == SyncAction.None && status.SyncAction == SyncAction.Download))
				{
					// Merge is also forced when the local file's write time is more than the
					// tolerance away from the last synced local timestamp, in either direction
					// since Duration is absolute.
					merge = merge || (status.DbLastWriteTime - Settings.SyncedTimestamp_iCloud).Duration() > SyncManager.Tolerance;
					using var response = await Tools.HttpClient.SendAsync(new HttpRequestMessage(HttpMethod.Get, status.DownloadUrl), cancelToken);
					response.EnsureSuccessStatusCode();
					using var stream = await response.Content.ReadAsStreamAsync();
					// On true the merged database is uploaded; the write time is refreshed first
					// because status is handed on to that upload pass.
					if (await DatabaseHelper.ApplyNewDatabase(stream, merge))
					{
						status.DbLastWriteTime = File.GetLastWriteTimeUtc(App.DatabasePath);
						return await Sync(feedbackHost, SyncAction.Upload, true, status);
					}
					// Both sides' timestamps are stored so the next status check can compare
					// against this sync.
					Settings.SyncedTimestamp_iCloud = (DateTimeOffset)File.GetLastWriteTimeUtc(App.DatabasePath);
					Settings.SyncedTimestampCloud_iCloud = status.MyModifiedDate!.Value;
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
				// The first authentication failure retries with the server's redirect URL as
				// loginUrl and a fresh status; failing again during that login pass means web
				// access is refused, so sync is switched off.
				if (e is ICloudException se && se.serverErrorCode == "AUTHENTICATION_REQUIRED")
				{
					if (loginUrl == null)
					{
						return await Sync(feedbackHost, syncAction, merge, null, se.redirectURL);
					}
					SyncManager.ShowSyncErrorPopup(feedbackHost, "iCloud web access appears to be disabled. You cannot use the iCloud sync in SubTotal on Windows or Android if Advanced Data Protection for iCloud is enabled.", false);
					Settings.SyncMode = SyncMode.Disabled;
					return false;
				}
				if (e is ICloudException cle && cle.serverErrorCode == "QUOTA_EXCEEDED")
				{
					SyncManager.ShowInsufficientSpaceDialog(feedbackHost);
					return false;
				}
				if (e is SyncUserCancelException)
				{
					Settings.SyncMode = SyncMode.Disabled;
					return false;
				}
				if (e is SQLiteException sqliteException && sqliteException.Result == SQLite3.Result.SchemaChngd)
				{
					SyncManager.ShowSyncErrorPopup(feedbackHost, e.Message, true);
					return false;
				}
				if (Tools.IsSyncInternetProblem(e))
				{
					SyncManager.ShowInternetConnectionDialog(feedbackHost, e);
					return false;
				}
				// After a manual cancel nothing is shown; other errors go to SendMailDialog.
				if (!feedbackHost.ManualCancel)
					SyncManager.SendMailDialog(feedbackHost, e);
				return false;
			}
		}

		/// <summary>
		/// Two steps: ask for an upload URL for the record's data field, then POST the raw bytes to
		/// it; the returned asset is what the modify request stores.
		/// </summary>
		private static async Task<ICloudAsset> UploadFile(byte[] data, string webAuthToken, CancellationToken cancelToken)
		{
			var jsonContent = JsonContent.Create(new ICloudUploadRequest()
			{
				tokens =
				[
					new ICloudAssetField()
					{
						recordName = FileName,
						recordType = "Database",
						fieldName = "data"
					}
				]
			}, ICloudJsonContext.Default.ICloudUploadRequest);
			var tokenResponse = await SendRequest<ICloudAssetResponse>($"{RootUrl}assets/upload?ckAPIToken={ApiToken}&ckWebAuthToken={webAuthToken}", jsonContent, ICloudJsonContext.Default.ICloudAssetResponse, cancelToken).ConfigureAwait(false);
			var uploadContent = new ByteArrayContent(data);
			uploadContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
			var uploadResponse = await SendRequest<UploadAssetResponse>(tokenResponse.tokens.First().url, uploadContent, ICloudJsonContext.Default.UploadAssetResponse, cancelToken).ConfigureAwait(false);
			return uploadResponse.singleFile;
		}

		/// <summary>
		/// On success, ICloudResponse bodies are also checked, since per-record failures arrive
		/// inside a successful response; the first record with a serverErrorCode is thrown as
		/// ICloudException.
		/// </summary>
		private static async Task<T> SendRequest<T>(string url, HttpContent content, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> jsonTypeInfo, CancellationToken cancelToken)
		{
			using var requestMessage = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
			using var response = await Tools.HttpClient.SendAsync(requestMessage, cancelToken).ConfigureAwait(false);
			if (response.IsSuccessStatusCode)
			{
				var result = await response.Content.ReadFromJsonAsync(jsonTypeInfo, cancelToken).ConfigureAwait(false);
				if (result is ICloudResponse ic)
				{
					var responseError = ic.records?.Find(x => x.serverErrorCode != null);
					if (responseError != null)
						throw new ICloudException() { serverErrorCode = responseError.serverErrorCode, reason = responseError.reason };
				}
				return result;
			}

			// The error body is thrown as a deserialized ICloudException, which isn't a
			// JsonException and so passes the catch; only a body that fails to parse becomes an
			// HttpRequestException with the status code.
			try
			{
				throw await response.Content.ReadFromJsonAsync(ICloudJsonContext.Default.ICloudException, cancelToken).ConfigureAwait(false);
			}
			catch (JsonException)
			{
				throw new HttpRequestException($"Response status code does not indicate success: {(int)response.StatusCode} {response.ReasonPhrase}.");
			}
		}

		/// <summary>
		/// The remote lookup and the device clock offset run in parallel, then go with the local
		/// write time and both stored sync timestamps to GetSyncAction. A missing record leaves
		/// DownloadUrl and MyModifiedDate null.
		/// </summary>
		private static async Task<ICloudSyncStatus> GetSyncStatus(string webAuthToken, CancellationToken cancelToken)
		{
			var GetRemoteFileTask = GetRemoteFile(webAuthToken, cancelToken);
			var GetTimeDiffTask = SyncManager.GetTimeDifference(cancelToken);
			await Task.WhenAll([GetRemoteFileTask, GetTimeDiffTask]).ConfigureAwait(false);
			var file = GetRemoteFileTask.Result;
			var deviceTimeDiff = GetTimeDiffTask.Result;
			DateTime dbLastWriteTime = File.GetLastWriteTimeUtc(App.DatabasePath);
			SyncAction sa = SyncManager.GetSyncAction(deviceTimeDiff, dbLastWriteTime, file?.MyModifiedDate, Settings.SyncedTimestamp_iCloud, Settings.SyncedTimestampCloud_iCloud);
			return new ICloudSyncStatus() { DownloadUrl = file?.AssetFile?.downloadURL, MyModifiedDate = file?.MyModifiedDate, DbLastWriteTime = dbLastWriteTime, SyncAction = sa, TimeDiff = deviceTimeDiff };
		}

		/// <summary>
		/// A NOT_FOUND error, thrown by SendRequest from the lookup result, becomes null so a first
		/// sync sees no remote copy.
		/// </summary>
		private static async Task<ICloudRecord> GetRemoteFile(string webAuthToken, CancellationToken cancelToken)
		{
			try
			{
				var jsonContent = JsonContent.Create(new ICloudFetchRequest
				{
					records =
					[
						new ICloudLookup
						{
							recordName = FileName
						}
					]
				}, ICloudJsonContext.Default.ICloudFetchRequest);
				var lookupResponse = await SendRequest<ICloudResponse>($"{RootUrl}records/lookup?ckAPIToken={ApiToken}&ckWebAuthToken={webAuthToken}", jsonContent, ICloudJsonContext.Default.ICloudResponse, cancelToken).ConfigureAwait(false);
				return lookupResponse.records.Single();
			}
			catch (ICloudException e) when (e.serverErrorCode == "NOT_FOUND")
			{
				return null;
			}
		}
	}
}
