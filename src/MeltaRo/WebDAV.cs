using Android.App;
using Android.Content;

namespace MeltaRo;

/// <summary>
/// Class to manage WebDAV credentials and settings, including storing recently used cloud services and related credentials.
/// </summary>
public static class WebDAV
{
	/// <summary>
	/// The last used WebDAV URL for server connections.
	/// </summary>
	public static string? LastWebDAVUrl;

	/// <summary>
	/// The last used WebDAV username for server connections.
	/// </summary>
	public static string? LastWebDAVUserName;

	/// <summary>
	/// The last used WebDAV password for server connections.
	/// </summary>
	public static string? LastWebDAVPassword;
}
