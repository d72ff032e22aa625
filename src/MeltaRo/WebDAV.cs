namespace MeltaRo;

/// <summary>
/// The WebDAV credentials used last (URL, user name, password), kept while the app runs so the
/// credentials dialog (WebDAVDialog) opens with them filled in, e.g. after a wrong password.
/// UnifiedAuth.SetLastWebDAVCredentials sets them.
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
