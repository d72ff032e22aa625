// Stand-in of the Android platform: the Color struct (a real 32-bit ARGB value) with parsing and HSV conversion.
using System.Globalization;

namespace Android.Graphics
{
	public readonly struct Color
	{
		readonly int argb;

		public Color(int argb) => this.argb = argb;
		public Color(byte r, byte g, byte b, byte a) => argb = a << 24 | r << 16 | g << 8 | b;

		public byte A => (byte)(argb >> 24);
		public byte R => (byte)(argb >> 16);
		public byte G => (byte)(argb >> 8);
		public byte B => (byte)argb;

		public static implicit operator int(Color color) => color.argb;

		public static Color Black => new(unchecked((int)0xFF000000));
		public static Color White => new(unchecked((int)0xFFFFFFFF));
		public static Color Red => new(unchecked((int)0xFFFF0000));
		public static Color Green => new(unchecked((int)0xFF00FF00));
		public static Color Blue => new(unchecked((int)0xFF0000FF));
		public static Color Yellow => new(unchecked((int)0xFFFFFF00));
		public static Color Cyan => new(unchecked((int)0xFF00FFFF));
		public static Color Magenta => new(unchecked((int)0xFFFF00FF));
		public static Color Transparent => new(0);

		public static Color Argb(int alpha, int red, int green, int blue) => new((byte)red, (byte)green, (byte)blue, (byte)alpha);

		/// <summary>#RRGGBB or #AARRGGBB, as Android reads them; anything else throws.</summary>
		public static Color ParseColor(string colorString)
		{
			// Named colours such as "red" or "gray", which android.graphics.Color.parseColor
			// accepts, throw here; only the two hex forms are read.
			if (colorString is ['#', .. var hex] && hex.Length is 6 or 8
				&& uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value))
				return new(unchecked((int)(hex.Length == 6 ? value | 0xFF000000 : value)));
			throw new Java.Lang.IllegalArgumentException("Unknown color");
		}

		/// <summary>Hue 0..360, saturation and value 0..1, as android.graphics.Color.colorToHSV.</summary>
		public static void ColorToHSV(Color color, float[] hsv)
		{
			float r = color.R / 255f, g = color.G / 255f, b = color.B / 255f;
			float max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), delta = max - min;
			float h = 0;
			if (delta > 0) {
				if (max == r) h = (g - b) / delta;
				else if (max == g) h = 2 + (b - r) / delta;
				else h = 4 + (r - g) / delta;
				h *= 60;
				if (h < 0) h += 360;
			}
			hsv[0] = h;
			hsv[1] = max == 0 ? 0 : delta / max;
			hsv[2] = max;
		}

		/// <summary>Opaque colour from hue 0..360, saturation and value 0..1.</summary>
		public static Color HSVToColor(float[] hsv)
		{
			float h = Math.Clamp(hsv[0], 0, 360) % 360 / 60, s = Math.Clamp(hsv[1], 0, 1), v = Math.Clamp(hsv[2], 0, 1);
			int sector = (int)h;
			float f = h - sector, p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
			var (r, g, b) = sector switch {
				0 => (v, t, p),
				1 => (q, v, p),
				2 => (p, v, t),
				3 => (p, q, v),
				4 => (t, p, v),
				_ => (v, p, q),
			};
			return new((byte)Math.Round(r * 255), (byte)Math.Round(g * 255), (byte)Math.Round(b * 255), 255);
		}

		public override string ToString() => $"#{(uint)argb:X8}";
	}
}
