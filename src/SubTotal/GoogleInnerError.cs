using System.Text.Json.Serialization;

namespace SubTotal;

/// <summary>
/// Represents a Google Drive API inner error response.
/// </summary>
internal sealed class GoogleInnerError
{
	/// <summary>
	/// Gets or sets the error code.
	/// </summary>
	[JsonPropertyName("code")]
	public int code { get; set; }

	/// <summary>
	/// Gets or sets the message.
	/// </summary>
	[JsonPropertyName("message")]
	public string? message { get; set; }

	/// <summary>
	/// Gets or sets a list of errors that occurred.
	/// </summary>
	[JsonPropertyName("errors")]
	public IList<SingleError>? errors { get; set; }
}
