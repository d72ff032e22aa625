// Stand-in of the Android platform: android.util Log (to the trace listeners) and DisplayMetrics.
namespace Android.Util
{
	public static class Log
	{
		public static int Debug(string tag, string msg)
		{
			System.Diagnostics.Trace.WriteLine($"D/{tag}: {msg}");
			return 0;
		}
	}

	public class DisplayMetrics : Java.Lang.Object
	{
		public float Density { get; set; } = 1f;
	}
}
