using System;
using AndroidX.Core.Util;
using Google.Android.Material.DatePicker;

namespace MeltaRo
{
	/// <summary>
	/// This invokes the method in the callback parameter when the positive button of the DatePicker is clicked. Functionally equivalent to the "new EventHandler((sender, e) => { });" constructor on a Button.Click event, with two arguments instead of one.
	/// </summary>
	/// <remarks>You should create and show the Dialog after constructing this class.</remarks>
	internal sealed class DatePickerResultListener : Java.Lang.Object, IMaterialPickerOnPositiveButtonClickListener
	{
		private Action<DateTime, DateTime> callback;
		public DatePickerResultListener(Action<DateTime, DateTime> callback) => this.callback = callback;
		public void OnPositiveButtonClick(Java.Lang.Object p0)
		{
			// A Pair arrives only from a range picker; any other value is unboxed straight to a
			// millisecond count.
			if (p0 is Pair datesPair)
			{
				// The object returned is a pair of dates with inclusive start and end day.
				callback(Tools.FromAndroidMillis((long)datesPair.First), Tools.FromAndroidMillis((long)datesPair.Second));
			}
			else
			{
				// The object returned is the single selected date or the start date if multi selection is enabled.
				callback(Tools.FromAndroidMillis((long)p0), default);
			}
		}
	}
}
