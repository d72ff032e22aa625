// Stand-in of the Android platform: graphics types (Bitmap, BitmapFactory, Canvas, Paint, Rect, Typeface); bitmaps decode, scale and encode PNG through SkiaSharp, drawing does nothing.
using SkiaSharp;

namespace Android.Graphics
{
	/// <summary>A bitmap held as SkiaSharp pixels.</summary>
	public class Bitmap : Java.Lang.Object
	{
		internal Bitmap(SKBitmap pixels) => Pixels = pixels;

		internal SKBitmap Pixels { get; }
		public int Width => Pixels.Width;
		public int Height => Pixels.Height;

		public static Bitmap CreateBitmap(int width, int height, Config config) => new(new SKBitmap(width, height));

		public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) =>
			new(src.Pixels.Resize(new SKImageInfo(dstWidth, dstHeight), filter ? new SKSamplingOptions(SKFilterMode.Linear) : default));

		/// <summary>Encodes the pixels as PNG (lossless: the quality is ignored, as on Android).</summary>
		public async Task<bool> CompressAsync(CompressFormat format, int quality, Stream stream)
		{
			using var data = Pixels.Encode(SKEncodedImageFormat.Png, quality);
			if (data == null)
				return false;
			await stream.WriteAsync(data.ToArray());
			return true;
		}

		public sealed class Config
		{
			Config() { }
			public static readonly Config Argb8888 = new();
		}

		public sealed class CompressFormat
		{
			CompressFormat() { }
			public static readonly CompressFormat Png = new();
		}
	}

	/// <summary>Decodes PNG, JPEG and the other formats SkiaSharp reads; data that is no image gives null.</summary>
	public static class BitmapFactory
	{
		public sealed class Options : Java.Lang.Object
		{
			public bool InJustDecodeBounds { get; set; }
			public int InSampleSize { get; set; }
			public int OutWidth { get; set; }
			public int OutHeight { get; set; }
		}

		public static Bitmap DecodeByteArray(byte[] data, int offset, int length) => Decode(data.AsSpan(offset, length).ToArray(), null);

		/// <summary>Reads the file behind the descriptor; with InJustDecodeBounds it only sets the size and answers null.</summary>
		public static async Task<Bitmap> DecodeFileDescriptorAsync(Java.IO.FileDescriptor fd, Rect outPadding, Options opts) =>
			Decode(await File.ReadAllBytesAsync(fd.Path), opts);

		/// <summary>The size is divided by InSampleSize (taken down to a power of two); Out* get the result's size, or -1.</summary>
		static Bitmap Decode(byte[] data, Options opts)
		{
			using var codec = SKCodec.Create(new SKMemoryStream(data));
			var sample = 1;
			while (sample * 2 <= (opts?.InSampleSize ?? 1))
				sample *= 2;
			int width = codec == null ? -1 : codec.Info.Width / sample, height = codec == null ? -1 : codec.Info.Height / sample;
			if (opts != null)
				(opts.OutWidth, opts.OutHeight) = (width, height);
			if (codec == null || opts?.InJustDecodeBounds == true)
				return null;
			var pixels = SKBitmap.Decode(codec);
			return new Bitmap(sample == 1 ? pixels : pixels.Resize(new SKImageInfo(width, height), new SKSamplingOptions(SKFilterMode.Linear)));
		}
	}

	public class Canvas : Java.Lang.Object
	{
		public Canvas(Bitmap bitmap)
		{
			Width = bitmap.Width;
			Height = bitmap.Height;
		}

		public int Width { get; }
		public int Height { get; }

		public void DrawCircle(float cx, float cy, float radius, Paint paint) { }
	}

	[Flags]
	public enum PaintFlags { AntiAlias = 1 }

	public class Paint : Java.Lang.Object
	{
		public Paint(PaintFlags flags) { }

		public Color Color { get; set; }
		public float StrokeWidth { get; set; }

		public void SetStyle(Style style) { }

		public sealed class Style
		{
			Style() { }
			public static readonly Style Fill = new();
			public static readonly Style Stroke = new();
		}
	}

	public class Rect : Java.Lang.Object
	{
		public Rect(int left, int top, int right, int bottom)
		{
			Left = left;
			Right = right;
		}

		public int Left { get; }
		public int Right { get; }

		public int Width() => Right - Left;
	}

	public class Typeface : Java.Lang.Object
	{
		Typeface() { }

		public static Typeface Default { get; } = new();
		public static Typeface DefaultBold { get; } = new();

		/// <summary>A font file from the assets; a missing file throws.</summary>
		public static Typeface CreateFromAsset(Android.Content.Res.AssetManager mgr, string path)
		{
			mgr.Open(path).Dispose();
			return new();
		}
	}
}
