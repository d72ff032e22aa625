// Stand-in of the Android platform: android.text types (spannable text, input types, text-change event data), android.text.style spans, android.text.method singletons and android.text.format.DateFormat.
using System.Text;

namespace Android.Text
{
	[Flags]
	public enum InputTypes
	{
		ClassText = 0x1,
		TextVariationUri = 0x10,
		TextVariationEmailAddress = 0x20,
	}

	[Flags]
	public enum SpanTypes
	{
		ExclusiveExclusive = 0x21,
	}

	/// <summary>Text with spans; spans change nothing on the text screen.</summary>
	public class SpannableStringBuilder : Java.Lang.Object, Java.Lang.ICharSequence
	{
		readonly StringBuilder text;

		public SpannableStringBuilder(string text) => this.text = new StringBuilder(text);

		public int Length() => text.Length;

		public SpannableStringBuilder Append(string text)
		{
			this.text.Append(text);
			return this;
		}

		public void SetSpan(Java.Lang.Object what, int start, int end, SpanTypes flags) { }

		public IEnumerator<char> GetEnumerator() => text.ToString().GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
		public override string ToString() => text.ToString();
	}

	/// <summary>Data of a TextView's TextChanged event.</summary>
	public class TextChangedEventArgs(IEnumerable<char> text, int start, int before, int after) : EventArgs
	{
		public IEnumerable<char> Text { get; } = text;
		public int Start { get; } = start;
		public int BeforeCount { get; } = before;
		public int AfterCount { get; } = after;
	}
}

namespace Android.Text.Style
{
	public class URLSpan : Java.Lang.Object
	{
		public URLSpan(string url) { }
	}
}

namespace Android.Text.Method
{
	public interface IMovementMethod
	{
	}

	public interface ITransformationMethod
	{
	}

	public class LinkMovementMethod : Java.Lang.Object, IMovementMethod
	{
		LinkMovementMethod() { }
		public static IMovementMethod Instance { get; } = new LinkMovementMethod();
	}

	public class PasswordTransformationMethod : Java.Lang.Object, ITransformationMethod
	{
		PasswordTransformationMethod() { }
		public static PasswordTransformationMethod Instance { get; } = new();
	}
}

namespace Android.Text.Format
{
	public static class DateFormat
	{
		/// <summary>The device's clock setting: here, whether the current culture's short time has no AM/PM.</summary>
		public static bool Is24HourFormat(Android.Content.Context context) =>
			!System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern.Contains('t');
	}
}
