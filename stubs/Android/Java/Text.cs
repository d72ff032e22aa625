// Stand-in of the Android platform: java.text and android.icu.text date formatting, done with the patterns and names of the current .NET culture.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Java.Text
{
	public class DateFormat : Java.Lang.Object
	{
		public const int Full = 0;
		public const int Long = 1;
		public const int Medium = 2;
		public const int Short = 3;

		readonly string netPattern;
		readonly CultureInfo culture;

		private protected DateFormat(string netPattern, CultureInfo culture)
		{
			this.netPattern = netPattern;
			this.culture = culture;
		}

		/// <summary>The date format of a style in the default locale, from the culture's short and long date patterns.</summary>
		public static DateFormat GetDateInstance(int style)
		{
			var culture = CultureInfo.CurrentCulture;
			return new DateFormat(DatePattern(style, culture.DateTimeFormat), culture);
		}

		/// <summary>Formats the date in the device's time zone.</summary>
		public string Format(Java.Util.Date date) => date.ToLocalDateTime().ToString(netPattern, culture);

		internal static string DatePattern(int style, DateTimeFormatInfo info)
		{
			// .NET has no medium or weekday-free long pattern: both come from the long pattern.
			var full = info.LongDatePattern;
			var noWeekday = Regex.Replace(full, @"\s*,?\s*(?<!d)dddd(?!d)[,.]?\s*", " ").Trim();
			return style switch {
				Full => full,
				Long => noWeekday,
				Medium => noWeekday.Replace("MMMM", "MMM"),
				_ => info.ShortDatePattern,
			};
		}
	}

	public class SimpleDateFormat : DateFormat
	{
		public SimpleDateFormat(string pattern) : base(ToNetPattern(pattern), CultureInfo.CurrentCulture) { }

		/// <summary>Turns a Java date pattern into a .NET custom format ("MMMM y" -> "MMMM yyyy").</summary>
		internal static string ToNetPattern(string pattern)
		{
			var sb = new StringBuilder();
			for (int i = 0; i < pattern.Length;) {
				char c = pattern[i];
				if (c == '\'') {
					int end = pattern.IndexOf('\'', i + 1);
					if (end < 0) end = pattern.Length;
					sb.Append(end == i + 1 ? "\\'" : "'" + pattern[(i + 1)..end] + "'");
					i = end + 1;
					continue;
				}
				int n = 1;
				while (i + n < pattern.Length && pattern[i + n] == c) n++;
				i += n;
				sb.Append(c switch {
					'y' => n == 2 ? "yy" : "yyyy",
					'M' or 'L' => new string('M', Math.Min(n, 4)),
					'd' or 'H' or 'h' or 'm' or 's' => new string(c, Math.Min(n, 2)),
					'E' => n >= 4 ? "dddd" : "ddd",
					'a' => "tt",
					'S' => new string('f', Math.Min(n, 7)),
					_ when char.IsAsciiLetter(c) || "/:%\\\"".Contains(c) => "'" + new string(c, n).Replace("\\", "\\\\") + "'",
					_ => new string(c, n),
				});
			}
			return sb.ToString();
		}
	}
}

namespace Android.Icu.Text
{
	public sealed class DateFormat : Java.Text.DateFormat
	{
		DateFormat(string netPattern) : base(netPattern, CultureInfo.CurrentCulture) { }

		/// <summary>"yMMMd" is the medium date of the default locale; other skeletons are read as Java patterns.</summary>
		public static DateFormat GetInstanceForSkeleton(string skeleton) =>
			new(skeleton == "yMMMd" ? DatePattern(Medium, CultureInfo.CurrentCulture.DateTimeFormat) : Java.Text.SimpleDateFormat.ToNetPattern(skeleton));
	}
}
