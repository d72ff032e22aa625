using System.Text.Json.Serialization;

namespace SubTotal;

/// <summary>
/// Detailed Microsoft OneDrive error.
/// </summary>
internal sealed class OneDriveInnerError
{
	/// <summary>
	/// Gets or sets the code of the detailed error.
	/// </summary>
	[JsonPropertyName("code")]
	public string? code { get; set; }

	/// <summary>
	/// Gets or sets the message of the detailed error.
	/// </summary>
	[JsonPropertyName("message")]
	public string? message { get; set; }
}
