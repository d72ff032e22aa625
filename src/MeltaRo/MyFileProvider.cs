/*
 * Exposes app files to other apps through content URIs. Raw bytes are first written to a temp
 * file; a path is then mapped to a URI under this provider's authority, following the paths listed
 * in the file_paths resource.
 */
using Android.App;
using Android.Content;
using Android.Net;
using Uri = Android.Net.Uri;
using File = Java.IO.File;

using AndroidX.Core.Content;

using Java.IO;

namespace MeltaRo
{
	[ContentProvider(new[] { "${applicationId}.fileProvider" },
		Exported = false,
		GrantUriPermissions = true), // "true" is required
	MetaData("android.support.FILE_PROVIDER_PATHS",
		Resource = "@xml/file_paths")]
	internal sealed class MyFileProvider : FileProvider
	{
		public static Uri GetUriForData(byte[] data, string fileName)
		{
			return GetUriForPath(Tools.CreateTempFile(fileName, data));
		}

		public static Uri GetUriForPath(string path)
		{
			// The authority built here must match the "${applicationId}.fileProvider" declared on
			// the class, or FileProvider cannot resolve the URI.
			return FileProvider.GetUriForFile(Application.Context, Application.Context.PackageName + ".fileProvider", new File(path));
		}
	}
}
