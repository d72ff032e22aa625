// Stand-in of the Android platform: Material components' colour helpers, elevation overlay, shape drawable, view utilities and slider.
using Android.App;
using Android.Content;
using Android.Views;

namespace Google.Android.Material.Color
{
	public static class DynamicColors
	{
		/// <summary>Wallpaper colours do not exist here: the activity keeps its theme.</summary>
		public static void ApplyToActivityIfAvailable(Activity activity) { }
	}

	public class ColorRoles : Java.Lang.Object
	{
		internal ColorRoles(int accentContainer) => AccentContainer = accentContainer;
		public int AccentContainer { get; }
	}

	public static class MaterialColors
	{
		/// <summary>Theme attributes are not resolved here: the default answers.</summary>
		public static int GetColor(Context context, int colorAttributeResId, int defaultValue) => defaultValue;

		/// <summary>The accent container keeps the colour's hue and saturation at a light (light theme) or dark (dark theme) tone.</summary>
		public static ColorRoles GetColorRoles(int color, bool isLightTheme)
		{
			var hsv = new float[3];
			global::Android.Graphics.Color.ColorToHSV(new global::Android.Graphics.Color(color), hsv);
			hsv[1] = Math.Min(hsv[1], isLightTheme ? 0.25f : 0.6f);
			hsv[2] = isLightTheme ? 0.95f : 0.35f;
			return new ColorRoles(global::Android.Graphics.Color.HSVToColor(hsv));
		}
	}
}

namespace Google.Android.Material.Elevation
{
	/// <summary>The light theme has no elevation overlay: colours pass unchanged.</summary>
	public class ElevationOverlayProvider : Java.Lang.Object
	{
		public ElevationOverlayProvider(Context context) { }

		public int ThemeSurfaceColor => global::Android.Graphics.Color.White;
		public int CompositeOverlay(int backgroundColor, float elevation) => backgroundColor;
	}
}

namespace Google.Android.Material.Shape
{
	public class MaterialShapeDrawable : global::Android.Graphics.Drawables.Drawable
	{
	}
}

namespace Google.Android.Material.Internal
{
	public static class ViewUtils
	{
		public static void RequestFocusAndShowKeyboard(View view) => view.RequestFocus();
		public static void HideKeyboard(View view, bool useWindowInsetsController) { }
	}
}

namespace Google.Android.Material.Slider
{
	public interface IBaseOnChangeListener
	{
	}

	public class Slider(Context context) : View(context)
	{
	}
}
