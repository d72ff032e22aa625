// Stand-in of the Android platform: android.webkit.MimeTypeMap with Android's MIME types for the extensions the app handles.
namespace Android.Webkit
{
	public class MimeTypeMap : Java.Lang.Object
	{
		static readonly Dictionary<string, string> types = new(StringComparer.OrdinalIgnoreCase) {
			["pdf"] = "application/pdf",
			["png"] = "image/png",
			["jpg"] = "image/jpeg",
			["jpeg"] = "image/jpeg",
			["ttf"] = "font/ttf",
			["gz"] = "application/gzip",
		};

		MimeTypeMap() { }

		public static MimeTypeMap Singleton { get; } = new();

		/// <summary>The MIME type of an extension without its dot, or null when Android knows none (as for "st").</summary>
		public string GetMimeTypeFromExtension(string extension) =>
			extension != null && types.TryGetValue(extension, out var type) ? type : null;
	}
}
