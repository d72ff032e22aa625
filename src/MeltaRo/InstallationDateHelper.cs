namespace MeltaRo;

using Android.App;
using Android.Content;

/// <summary>
/// Helper class for storing and retrieving the app installation date.
/// </summary>
internal static class InstallationDateHelper
{
	/// <summary>
	/// The key used to store the installation date in shared preferences.
	/// </summary>
	public const string Key = "installationDate";
}
