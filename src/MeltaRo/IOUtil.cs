#nullable enable
using Android.App;
using AndroidX.Activity.Result;
using Uri = Android.Net.Uri;

namespace MeltaRo;

/// <summary>
/// Reads files the user picked and writes to the place a save dialog returned, both through the
/// content resolver.
/// </summary>
internal static class IOUtil
{
	/// <summary>
	/// False for a cancelled picker (no URI) and for a URI that cannot be opened.
	/// </summary>
	public static bool CanReadUri(Uri? uri)
	{
		if (uri == null) return false;
		try
		{
			using var stream = Application.Context.ContentResolver!.OpenInputStream(uri);
			return stream != null;
		}
		catch (Exception)
		{
			return false;
		}
	}

	/// <summary>
	/// The content is copied into memory, so the stream can seek and outlives the provider's.
	/// </summary>
	public static async Task<Stream> GetStream(Uri uri)
	{
		using var input = Application.Context.ContentResolver!.OpenInputStream(uri)!;
		var memory = new MemoryStream();
		await input.CopyToAsync(memory);
		memory.Position = 0;
		return memory;
	}

	public static async Task<byte[]> ReadPickedFile(this Uri uri)
	{
		using var stream = (MemoryStream)await GetStream(uri);
		return stream.ToArray();
	}

	/// <summary>
	/// Does nothing when the save dialog was cancelled. The data is only produced once a
	/// destination was chosen.
	/// </summary>
	public static void WriteToUrl(ActivityResult result, Func<byte[]> data, Action done)
	{
		var uri = result.Data?.Data;
		if (result.ResultCode != (int)Result.Ok || uri == null) return;

		using (var output = Application.Context.ContentResolver!.OpenOutputStream(uri)!)
		{
			output.Write(data());
		}
		done();
	}
}
