using System.Text.Json.Serialization;

namespace SubTotal;

/// <summary>
/// Represents a Google Drive API error response.
/// See https://developers.google.com/drive/api/v3/handle-errors.
/// </summary>
internal sealed class GoogleError : ICloudSyncError
{
	/// <summary>
	/// Gets or sets the complete error information.
	/// </summary>
	[JsonPropertyName("error")]
	public GoogleInnerError? error { get; set; }


	/// <inheritdoc/>
	public string Message => error!.message ?? error.errors![0].message!;
}
