using System.Text.Json.Serialization;

namespace SubTotal;

/// <summary>
/// Represents an Apple iCloud API error response.
/// See https://developer.apple.com/documentation/cloudkitwebservicesreference/clouderordictionary.
/// </summary>
internal sealed class ICloudError : ICloudSyncError
{
	/// <summary>
	/// Gets or sets details about the error.
	/// </summary>
	[JsonPropertyName("reason")]
	public string? reason { get; set; }

	/// <summary>
	/// Gets or sets the HTTP status code returned in the response.
	/// </summary>
	[JsonPropertyName("serverErrorCode")]
	public string? serverErrorCode { get; set; }

	/// <summary>
	/// Gets or sets a URL returned in the case of an <see cref="ICloudSyncError"/>.
	/// </summary>
	[JsonPropertyName("redirectURL")]
	public string? redirectURL { get; set; }

	/// <inheritdoc />
	public string Message => reason!;
}
