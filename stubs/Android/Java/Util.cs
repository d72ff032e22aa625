// Stand-in of the Android platform: java.util types (Locale, Calendar, Date, IMap) backed by .NET cultures and time.
using System.Globalization;

namespace Java.Util
{
	/// <summary>A locale: wraps the .NET culture of the same name.</summary>
	public sealed class Locale : Java.Lang.Object
	{
		public Locale(string language) => Culture = CultureInfo.GetCultureInfo(language);
		Locale(CultureInfo culture) => Culture = culture;

		/// <summary>The .NET culture behind this locale.</summary>
		public CultureInfo Culture { get; }

		/// <summary>The device's locale: the current .NET culture.</summary>
		public static Locale Default => new(CultureInfo.CurrentCulture);

		public override string ToString() => Culture.Name.Replace('-', '_');
	}

	public sealed class Calendar : Java.Lang.Object
	{
		readonly Locale locale;
		Calendar(Locale locale) => this.locale = locale;

		public static Calendar GetInstance(Locale locale) => new(locale);

		/// <summary>1 = Sunday ... 7 = Saturday, from the locale's culture.</summary>
		public int FirstDayOfWeek => (int)locale.Culture.DateTimeFormat.FirstDayOfWeek + 1;
	}

	/// <summary>A moment in time: milliseconds since 1970-01-01 UTC.</summary>
	public sealed class Date : Java.Lang.Object
	{
		public Date(long milliseconds) => Time = milliseconds;

		public long Time { get; }

		/// <summary>The moment in the device's time zone.</summary>
		internal DateTime ToLocalDateTime() => DateTimeOffset.FromUnixTimeMilliseconds(Time).LocalDateTime;
	}

	public interface IMap
	{
		System.Collections.ICollection KeySet();
		Java.Lang.Object Get(Java.Lang.Object key);
	}
}
