// Stand-in of the Android platform: AndroidX.Core helpers (context compat, file provider, window insets, share builder).
using Android.Content;
using Android.Content.PM;
using AndroidDevice;
using AView = Android.Views.View;

namespace AndroidX.Core.Content
{
	public static class ContextCompat
	{
		// The device grants every permission the app asks for.
		public static Permission CheckSelfPermission(Context context, string permission) => Permission.Granted;

		public static int GetColor(Context context, int id) => context.Resources.GetColor(id, context.Theme);

		public static Android.Graphics.Drawables.Drawable GetDrawable(Context context, int id) => context.Resources.GetDrawable(id, context.Theme);
	}

	public class FileProvider : Java.Lang.Object
	{
		/// <summary>A content URI for a file of the app, which other apps may be granted.</summary>
		public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file) =>
			ContentFiles.Register(authority, file.AbsolutePath);
	}
}

namespace AndroidX.Core.View
{
	public interface IOnApplyWindowInsetsListener
	{
		WindowInsetsCompat OnApplyWindowInsets(AView v, WindowInsetsCompat insets);
	}

	/// <summary>The device's screen has no system bars, cutouts or keyboard taking space: all insets are zero.</summary>
	public sealed class WindowInsetsCompat : Java.Lang.Object
	{
		internal WindowInsetsCompat() { }

		public static WindowInsetsCompat Consumed { get; } = new();

		public AndroidX.Core.Graphics.Insets GetInsets(int typeMask) => new(0, 0, 0, 0);

		public bool IsVisible(int typeMask) => false;

		public static class Type
		{
			public static int StatusBars() => 1;
			public static int NavigationBars() => 2;
			public static int Ime() => 8;
			public static int SystemBars() => 7;
			public static int DisplayCutout() => 128;
		}
	}

	public static class ViewCompat
	{
		/// <summary>The listener hears the (zero) insets once, as after the first layout.</summary>
		public static void SetOnApplyWindowInsetsListener(AView v, IOnApplyWindowInsetsListener listener)
		{
			if (listener != null)
				Device.Current.Main.Post(() => listener.OnApplyWindowInsets(v, new WindowInsetsCompat()));
		}
	}
}

namespace AndroidX.Core.App
{
	public static class ShareCompat
	{
		public class IntentBuilder : Java.Lang.Object
		{
			readonly Context context;
			readonly Intent intent = new(Intent.ActionSend);
			string chooserTitle;

			public IntentBuilder(Context context) { this.context = context; }

			public Intent Intent => intent;

			public IntentBuilder SetSubject(string subject) { intent.PutExtra(Intent.ExtraSubject, subject); return this; }
			public IntentBuilder SetText(string text) { intent.PutExtra(Intent.ExtraText, text); return this; }
			public IntentBuilder SetType(string mimeType) { intent.SetType(mimeType); return this; }
			public IntentBuilder SetChooserTitle(string title) { chooserTitle = title; return this; }

			public IntentBuilder SetStream(Android.Net.Uri streamUri)
			{
				intent.PutExtra(Intent.ExtraStream, streamUri);
				intent.AddFlags(ActivityFlags.GrantReadUriPermission);
				return this;
			}

			public Intent CreateChooserIntent() => Intent.CreateChooser(intent, chooserTitle);

			public void StartChooser() => context.StartActivity(CreateChooserIntent());
		}
	}
}
