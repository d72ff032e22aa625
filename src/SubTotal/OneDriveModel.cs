using System.Text.Json.Serialization;

namespace SubTotal;

/// <summary>
/// Answer of the Microsoft identity platform's token endpoint. The id token carries the account's
/// claims (preferred_username, tid); expires_on is the absolute UTC expiry the helper computes.
/// </summary>
sealed class GraphAuthResult : OAuthResponse
{
	public string? id_token { get; set; }
	public DateTime expires_on { get; set; }
}

/// <summary>A file in the app folder; only its file-system dates are read.</summary>
sealed class DriveItem
{
	public FileSystemInfo? fileSystemInfo { get; set; }
}

/// <summary>The dates the client sets on a file, kept by the service instead of its own.</summary>
sealed class FileSystemInfo
{
	public DateTimeOffset? lastModifiedDateTime { get; set; }
}

/// <summary>Body of createUploadSession: the properties the uploaded file gets.</summary>
sealed class DriveItemCreateUploadSessionRequestBody
{
	public DriveItemUploadableProperties? item { get; set; }
}

sealed class DriveItemUploadableProperties
{
	public FileSystemInfo? fileSystemInfo { get; set; }
}

/// <summary>The URL the file's byte ranges are PUT to.</summary>
sealed class UploadSession
{
	public string? uploadUrl { get; set; }
}

/// <summary>A Graph error body ({"error": {...}}), thrown as it is.</summary>
sealed class OneDriveException : Exception
{
	public OneDriveError? error { get; set; }

	public override string Message => $"{error?.code}: {error?.message}";
}

sealed class OneDriveError
{
	public string? code { get; set; }
	public string? message { get; set; }
	public OneDriveInnerError? innerError { get; set; }
}
