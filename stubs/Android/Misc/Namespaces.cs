// Stand-in of the Android platform: android.database, android.provider and android.location, which the app imports without using anything from them.
namespace Android.Database
{
	static class ImportedNamespace { }
}

namespace Android.Provider
{
	static class ImportedNamespace { }
}

namespace Android.Locations
{
	static class ImportedNamespace { }
}
