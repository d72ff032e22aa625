// Stand-in of the Android platform: graphics types (Bitmap, BitmapFactory, Canvas, Paint, Rect, Typeface); drawing does nothing.
namespace Android.Graphics
{
	/// <summary>A bitmap: its size and the encoded image it came from (no pixels are decoded yet).</summary>
	public class Bitmap : Java.Lang.Object
	{
		internal Bitmap(int width, int height, byte[] encoded)
		{
			Width = width;
			Height = height;
			Encoded = encoded;
		}

		public int Width { get; }
		public int Height { get; }
		internal byte[] Encoded { get; }

		public static Bitmap CreateBitmap(int width, int height, Config config) => new(width, height, null);

		public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) => new(dstWidth, dstHeight, src.Encoded);

		/// <summary>Writes the image it was decoded from.</summary>
		public async Task<bool> CompressAsync(CompressFormat format, int quality, Stream stream)
		{
			if (Encoded == null)
				return false;
			await stream.WriteAsync(Encoded);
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

	public static class BitmapFactory
	{
		public sealed class Options : Java.Lang.Object
		{
			public bool InJustDecodeBounds { get; set; }
			public int InSampleSize { get; set; }
			public int OutWidth { get; set; }
			public int OutHeight { get; set; }
		}

		public static Bitmap DecodeByteArray(byte[] data, int offset, int length) => new(0, 0, data[offset..(offset + length)]);

		/// <summary>Reads the file behind the descriptor; with InJustDecodeBounds it answers null.</summary>
		public static async Task<Bitmap> DecodeFileDescriptorAsync(Java.IO.FileDescriptor fd, Rect outPadding, Options opts)
		{
			var bytes = await File.ReadAllBytesAsync(fd.Path);
			return opts?.InJustDecodeBounds == true ? null : new Bitmap(0, 0, bytes);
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
