// Stand-in of the Android platform: Android.Content.Res (resources read from the copied Resources/ folder, configuration, assets).
using System.Text.RegularExpressions;
using AndroidDevice;

namespace Android.Content.Res
{
	public class Configuration : Java.Lang.Object
	{
		public Configuration() { }
		public Configuration(Configuration o) { Locale = o?.Locale; }

		public Java.Util.Locale Locale { get; set; }
		public void SetLocale(Java.Util.Locale locale) => Locale = locale;
	}

	public class Resources : Java.Lang.Object
	{
		internal Resources(Configuration configuration) { Configuration = configuration; }

		public Configuration Configuration { get; }

		public Android.Util.DisplayMetrics DisplayMetrics => new() { Density = Device.Current.Density };

		// "de" for a German configuration, null for the default values.
		internal string Locale => Configuration.Locale?.Culture.Name;
		static ResourceTable Table => Device.Current.Resources;

		public string GetString(int id) => Table.GetString(id, Locale);

		public string GetString(int id, params Java.Lang.Object[] formatArgs) => JavaFormat(GetString(id), formatArgs);

		public string[] GetStringArray(int id) => Table.GetArray(id, Locale);

		/// <summary>
		/// defPackage is ignored, and names like package:type/name are not split up as Android
		/// does.
		/// </summary>
		public int GetIdentifier(string name, string defType, string defPackage) => Table.GetId(defType, name);

		public Android.Graphics.Color GetColor(int id, Theme theme)
		{
			var r = Table.Lookup(id) ?? throw new NotFoundException("Color resource ID #0x" + id.ToString("x"));
			var value = Table.GetValue("color", r.Name, Locale) as string ?? throw new NotFoundException("Color resource " + r.Name);
			while (value.StartsWith("@color/"))
				value = Table.GetValue("color", value.Substring(7), Locale) as string ?? "#000000";
			return Android.Graphics.Color.ParseColor(value);
		}

		public Android.Graphics.Drawables.Drawable GetDrawable(int id, Theme theme) =>
			Table.Lookup(id) is { Type: "drawable" or "mipmap" } ? new ResourceDrawable(id) : throw new NotFoundException("Drawable resource ID #0x" + id.ToString("x"));

		/// <summary>Java's %s / %1$s / %d placeholders filled in order.</summary>
		internal static string JavaFormat(string format, object[] args)
		{
			int next = 0;
			// Width, precision and %n are not handled here. %f prints the plain value (1.5, not
			// Java's 1.500000), and a missing argument leaves its placeholder in place instead of
			// throwing as Java does.
			return Regex.Replace(format, @"%(?:(\d+)\$)?([sdf%])", m => {
				if (m.Groups[2].Value == "%")
					return "%";
				var index = m.Groups[1].Success ? int.Parse(m.Groups[1].Value) - 1 : next++;
				return index < args.Length ? args[index]?.ToString() : m.Value;
			});
		}

		public class NotFoundException(string message) : Exception(message) { }

		public class Theme : Java.Lang.Object
		{
			internal int Id;
		}
	}

	public class ColorStateList : Java.Lang.Object
	{
		ColorStateList(int color) { DefaultColor = color; }
		public int DefaultColor { get; }
		public static ColorStateList ValueOf(Android.Graphics.Color color) => new(color);
	}

	public sealed class AssetManager : Java.Lang.Object
	{
		internal AssetManager() { }

		/// <summary>An asset copied to the Assets folder next to the app.</summary>
		public Stream Open(string fileName) => File.OpenRead(Path.Combine(Device.Current.BinDir, "Assets", fileName));
	}

	public class AssetFileDescriptor : Java.Lang.Object
	{
		internal AssetFileDescriptor(string path) { FileDescriptor = new Java.IO.FileDescriptor(path); }
		public Java.IO.FileDescriptor FileDescriptor { get; }
		public void Close() { }
	}
}

namespace AndroidDevice
{
	// A drawable or mipmap resource: its files are blank placeholders, so it only has a size.
	internal sealed class ResourceDrawable(int id) : Android.Graphics.Drawables.Drawable
	{
		public int Id { get; } = id;
		public override int IntrinsicWidth => (int)(24 * Device.Current.Density);
		public override int IntrinsicHeight => (int)(24 * Device.Current.Density);
	}
}
