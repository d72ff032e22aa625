using System.Text.Json.Serialization;

namespace SubTotal;

/// <summary>
/// Represents a response of an OAuth 2.0 token request.
/// </summary>
internal class OAuthResponse
{
	/// <summary>
	/// Gets or sets the obtained OAuth 2.0 access token.
	/// </summary>
	[JsonPropertyName("access_token")]
	public string? access_token { get; set; }

	/// <summary>
	/// Gets or sets the obtained OAuth 2.0 refresh token.
	/// </summary>
	[JsonPropertyName("refresh_token")]
	public string? refresh_token { get; set; }

	/// <summary>
	/// Gets or sets the number of seconds the access token is valid for.
	/// </summary>
	[JsonPropertyName("expires_in")]
	public long expires_in { get; set; }

	/// <summary>
	/// Gets or sets an error code if something went wrong.
	/// </summary>
	[JsonPropertyName("error")]
	public string? error { get; set; }

	/// <summary>
	/// Gets or sets an error message/description if something went wrong.
	/// </summary>
	[JsonPropertyName("error_description")]
	public string? error_description { get; set; }
}

/// <summary>
/// Represents an exception that occurred during an OAuth 2.0 flow.
/// </summary>
internal sealed class OAuthException : Exception
{
	/// <summary>
	/// Gets or sets the OAuth 2.0 response containing the error information.
	/// </summary>
	public OAuthResponse? Response { get; set; }
}
