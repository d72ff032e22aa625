// Stand-in of the Android platform: AndroidX core helpers (insets, colour arithmetic, pair, BundleCompat with android.os.IBinder), ViewPager2, CoordinatorLayout, the lifecycle namespace, plus android.graphics.Insets.
using Android.Content;
using Android.Views;

namespace Android.Graphics
{
	public sealed class Insets : Java.Lang.Object
	{
		internal Insets(int left, int top, int right, int bottom) => (Left, Top, Right, Bottom) = (left, top, right, bottom);
		public int Left { get; }
		public int Top { get; }
		public int Right { get; }
		public int Bottom { get; }
	}
}

namespace AndroidX.Core.Graphics
{
	public sealed class Insets : Java.Lang.Object
	{
		internal Insets(int left, int top, int right, int bottom) => (Left, Top, Right, Bottom) = (left, top, right, bottom);
		public int Left { get; }
		public int Top { get; }
		public int Right { get; }
		public int Bottom { get; }
	}

	public static class ColorUtils
	{
		/// <summary>Mixes each ARGB channel: ratio 0 gives color1, 1 gives color2.</summary>
		public static int BlendARGB(int color1, int color2, float ratio)
		{
			int Mix(int shift) => (int)Math.Round(((color1 >> shift) & 0xFF) * (1 - ratio) + ((color2 >> shift) & 0xFF) * ratio) & 0xFF;
			return Mix(24) << 24 | Mix(16) << 16 | Mix(8) << 8 | Mix(0);
		}

		public static int SetAlphaComponent(int color, int alpha) => (color & 0x00FFFFFF) | (alpha << 24);
	}
}

namespace AndroidX.Core.Util
{
	public class Pair(Java.Lang.Object first, Java.Lang.Object second) : Java.Lang.Object
	{
		public Java.Lang.Object First { get; } = first;
		public Java.Lang.Object Second { get; } = second;
	}
}

namespace Android.OS
{
	// Only as the parameter type of BundleCompat.PutBinder.
	public interface IBinder
	{
	}
}

namespace AndroidX.Core.OS
{
	public static class BundleCompat
	{
		public static void PutBinder(Android.OS.Bundle bundle, string key, Android.OS.IBinder binder) => bundle.Map[key] = binder;
	}
}

namespace AndroidX.ViewPager2.Widget
{
	public class ViewPager2(Context context) : ViewGroup(context)
	{
		public abstract class OnPageChangeCallback : Java.Lang.Object
		{
			public virtual void OnPageSelected(int position) { }
			public virtual void OnPageScrollStateChanged(int state) { }
		}
	}
}

namespace AndroidX.CoordinatorLayout.Widget
{
	public class CoordinatorLayout(Context context) : ViewGroup(context)
	{
	}
}

namespace AndroidX.Lifecycle
{
	// The app imports this namespace and uses nothing from it.
	static class ImportedNamespace { }
}
