// Stand-in of the Android platform: android.net.Uri, parsed into its RFC 3986 parts.
using System.Text.RegularExpressions;

namespace Android.Net
{
	public sealed partial class Uri : Java.Lang.Object
	{
		readonly string uriString;
		readonly Match parts;

		Uri(string uriString)
		{
			this.uriString = uriString;
			parts = UriParts().Match(uriString);
		}

		[GeneratedRegex(@"^(?:(?<scheme>[^:/?#]+):)?(?://(?<authority>[^/?#]*))?(?<path>[^?#]*)(?:\?(?<query>[^#]*))?(?:#(?<fragment>.*))?$", RegexOptions.Singleline)]
		private static partial Regex UriParts();

		public static Uri Parse(string uriString) => new(uriString);

		/// <summary>file:// plus the file's absolute path, encoded.</summary>
		public static Uri FromFile(Java.IO.File file) =>
			new("file://" + string.Join('/', file.AbsolutePath.Split('/').Select(System.Uri.EscapeDataString)));

		public string Scheme => parts.Groups["scheme"].Success ? parts.Groups["scheme"].Value : null;

		/// <summary>The decoded path.</summary>
		public string Path => parts.Groups["path"].Length > 0 ? System.Uri.UnescapeDataString(parts.Groups["path"].Value) : null;

		/// <summary>The same URI with its scheme in lower case.</summary>
		public Uri NormalizeScheme() => Scheme is { } scheme && scheme != scheme.ToLowerInvariant()
			? new(scheme.ToLowerInvariant() + uriString[scheme.Length..])
			: this;

		public override string ToString() => uriString;
	}
}
