using System.Text.Json.Serialization;

namespace SubTotal;

/// <summary>
/// Represents a Dropbox API error relating to RateLimit errors.
/// See https://www.dropbox.com/developers/documentation/http/overview#rate-limiting for details.
/// </summary>
internal sealed class DropboxRateLimitError
{
	/// <summary>
	/// Gets or sets the duration in seconds Dropbox would like you to wait before trying or retrying the request that caused this error response.
	/// Note: Earlier yours to strictly adhere to this limit and not do so repeatedly can result in greater restrictions.
	/// Refer to the foregoing article for details on what happens if you ignore this property and attempt the request sooner again.
	/// </summary>
	[JsonPropertyName("retry_after")]
	public int retry_after { get; set; }
}
