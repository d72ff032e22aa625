// Stand-in of the Android platform: Android.Content contexts, component names and content access.
using Android.Content.PM;
using Android.Content.Res;
using AndroidDevice;

namespace Android.Content
{
	public enum FileCreationMode { Private = 0, Append = 32768 }

	public abstract class Context : Java.Lang.Object
	{
		public const string PowerService = "power";
		public const string JobSchedulerService = "jobscheduler";
		public const string InputMethodService = "input_method";
		public const string ClipboardService = "clipboard";
		public const string ConnectivityService = "connectivity";

		public abstract Resources Resources { get; }
		public abstract Resources.Theme Theme { get; }
		public abstract string PackageName { get; }
		public abstract PackageManager PackageManager { get; }
		public abstract Java.IO.File FilesDir { get; }
		public abstract Java.IO.File CacheDir { get; }
		public abstract ContentResolver ContentResolver { get; }
		public abstract AssetManager Assets { get; }
		public abstract Context ApplicationContext { get; }
		/// <summary>
		/// Returns a fresh, empty ApplicationInfo on every read, while Android returns the
		/// package's filled-in info.
		/// </summary>
		public ApplicationInfo ApplicationInfo => new();
		public abstract void StartActivity(Intent intent);
		public abstract Java.Lang.Object GetSystemService(string name);
		public abstract Context CreateConfigurationContext(Configuration overrideConfiguration);
		public abstract ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode);
		public abstract void SetTheme(int resid);

		public string GetString(int resId) => Resources.GetString(resId);
		public string GetString(int resId, params Java.Lang.Object[] formatArgs) => Resources.GetString(resId, formatArgs);
	}

	public class ContextWrapper : Context
	{
		Context baseContext;

		public ContextWrapper(Context @base) { baseContext = @base; }

		public Context BaseContext => baseContext;

		/// <summary>
		/// Replaces any earlier base context, unlike Android, which throws IllegalStateException
		/// when one is already set.
		/// </summary>
		protected virtual void AttachBaseContext(Context @base) => baseContext = @base;

		internal void Attach(Context @base) => AttachBaseContext(@base);

		public override Resources Resources => baseContext.Resources;
		public override Resources.Theme Theme => baseContext.Theme;
		public override string PackageName => baseContext.PackageName;
		public override PackageManager PackageManager => baseContext.PackageManager;
		public override Java.IO.File FilesDir => baseContext.FilesDir;
		public override Java.IO.File CacheDir => baseContext.CacheDir;
		public override ContentResolver ContentResolver => baseContext.ContentResolver;
		public override AssetManager Assets => baseContext.Assets;
		public override Context ApplicationContext => baseContext.ApplicationContext;
		/// <summary>
		/// Starts the activity with no caller and never checks for ActivityFlags.NewTask, unlike
		/// Android, where a context that is not an activity must set that flag or the call throws.
		/// </summary>
		public override void StartActivity(Intent intent) => Device.Current.Activities.Start(intent, null, -1, null);
		public override Java.Lang.Object GetSystemService(string name) => baseContext.GetSystemService(name);
		public override Context CreateConfigurationContext(Configuration overrideConfiguration) => baseContext.CreateConfigurationContext(overrideConfiguration);
		public override ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => baseContext.GetSharedPreferences(name, mode);
		public override void SetTheme(int resid) => baseContext.SetTheme(resid);
	}

	public class ComponentName : Java.Lang.Object
	{
		public ComponentName(string pkg, string cls) { PackageName = pkg; ClassName = cls; }
		public ComponentName(Context context, Java.Lang.Class cls) : this(context.PackageName, cls.Type.FullName) { Type = cls.Type; }
		public ComponentName(Context context, Type type) : this(context.PackageName, type.FullName) { Type = type; }

		public string PackageName { get; }
		public string ClassName { get; }
		internal Type Type { get; set; }
	}

	public class ActivityNotFoundException : Exception
	{
		public ActivityNotFoundException() { }
		public ActivityNotFoundException(string message) : base(message) { }
	}

	public class ContentResolver : Java.Lang.Object
	{
		internal ContentResolver() { }

		public string GetType(Android.Net.Uri uri) => ContentFiles.MimeOf(ContentFiles.PathOf(uri) ?? uri.ToString());

		public Stream OpenInputStream(Android.Net.Uri uri) =>
			File.OpenRead(ContentFiles.PathOf(uri) ?? throw new FileNotFoundException("No content provider: " + uri));

		public Stream OpenOutputStream(Android.Net.Uri uri) => OpenOutputStream(uri, "w");

		public Stream OpenOutputStream(Android.Net.Uri uri, string mode)
		{
			var path = ContentFiles.PathOf(uri) ?? throw new FileNotFoundException("No content provider: " + uri);
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
			return new FileStream(path, mode.Contains('a') ? FileMode.Append : FileMode.Create, FileAccess.Write);
		}

		public AssetFileDescriptor OpenAssetFileDescriptor(Android.Net.Uri uri, string mode)
		{
			var path = ContentFiles.PathOf(uri) ?? throw new FileNotFoundException("No content provider: " + uri);
			if (!File.Exists(path))
				throw new FileNotFoundException(path);
			return new AssetFileDescriptor(path);
		}
	}
}
