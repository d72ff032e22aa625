// Stand-in of the Android platform: android.database, android.provider and android.location, which the app imports (a cursor and its openable columns for content queries; nothing from android.location).
namespace Android.Database
{
	/// <summary>The rows a content query answers.</summary>
	public interface ICursor : IDisposable
	{
		bool MoveToFirst();
		int GetColumnIndex(string columnName);
		string GetString(int columnIndex);
		long GetLong(int columnIndex);
	}
}

namespace Android.Provider
{
	/// <summary>Columns every openable content URI answers.</summary>
	public static class OpenableColumns
	{
		public const string DisplayName = "_display_name";
		public const string Size = "_size";
	}
}

namespace Android.Locations
{
	// The app imports this namespace and uses nothing from it.
	static class ImportedNamespace { }
}
