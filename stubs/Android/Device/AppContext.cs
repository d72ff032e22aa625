// Text device: the app's base context (resources, data folders, system services) and content URIs that stand for real files.
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;

namespace AndroidDevice;

internal sealed class AppContext : Context
{
	readonly Device device;
	readonly Resources resources;
	static PackageManager packageManager;
	static ContentResolver contentResolver;
	static AssetManager assets;

	public AppContext(Device device, Configuration configuration)
	{
		this.device = device;
		resources = new Resources(configuration ?? new Configuration());
	}

	public override Resources Resources => resources;
	public override Resources.Theme Theme => new();
	public override string PackageName => device.Resources.PackageName;
	public override PackageManager PackageManager => packageManager ??= new PackageManager();
	public override Java.IO.File FilesDir => Folder("files");
	public override Java.IO.File CacheDir => Folder("cache");
	public override ContentResolver ContentResolver => contentResolver ??= new ContentResolver();
	public override AssetManager Assets => assets ??= new AssetManager();
	public override Context ApplicationContext => device.App ?? (Context)this;

	Java.IO.File Folder(string name)
	{
		var path = Path.Combine(device.DataDir, name);
		Directory.CreateDirectory(path);
		return new Java.IO.File(path);
	}

	public override void StartActivity(Intent intent) => device.Activities.Start(intent, null, -1, null);

	public override Java.Lang.Object GetSystemService(string name)
	{
		lock (device.Services) {
			if (!device.Services.TryGetValue(name, out var service))
				device.Services[name] = service = name switch {
					PowerService => new Android.OS.PowerManager(),
					JobSchedulerService => new Android.App.Job.JobScheduler(),
					_ => null,
				};
			return service;
		}
	}

	public override Context CreateConfigurationContext(Configuration overrideConfiguration) => new AppContext(device, overrideConfiguration);

	/// <summary>
	/// The mode is ignored in this stub, unlike Android, which throws a SecurityException for the
	/// world-readable and world-writeable modes on recent versions.
	/// </summary>
	public override ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => device.Preferences(name);

	/// <summary>
	/// This stub ignores the theme, unlike Android, which applies the style to the context's theme.
	/// </summary>
	public override void SetTheme(int resid) { }
}

/// <summary>Content URIs handed out by file providers and the device's file picker, each standing for a real file.</summary>
internal static class ContentFiles
{
	static readonly Dictionary<string, string> paths = new();

	public static Android.Net.Uri Register(string authority, string path)
	{
		var full = Path.GetFullPath(path);
		var uri = "content://" + authority + "/" + string.Join('/', full.TrimStart('/').Split('/').Select(Uri.EscapeDataString));
		lock (paths)
			paths[uri] = full;
		return Android.Net.Uri.Parse(uri);
	}

	/// <summary>The real file a content or file URI stands for, null if none.</summary>
	public static string PathOf(Android.Net.Uri uri)
	{
		if (uri == null)
			return null;
		var s = uri.ToString();
		lock (paths)
			if (paths.TryGetValue(s, out var path))
				return path;
		return uri.Scheme == "file" ? uri.Path : null;
	}

	static readonly Dictionary<string, string> mimeTypes = new(StringComparer.OrdinalIgnoreCase) {
		[".pdf"] = "application/pdf", [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg",
		[".gif"] = "image/gif", [".webp"] = "image/webp", [".ttf"] = "font/ttf", [".otf"] = "font/otf",
		[".txt"] = "text/plain", [".json"] = "application/json", [".zip"] = "application/zip", [".xml"] = "text/xml",
		[".csv"] = "text/csv", [".html"] = "text/html",
	};

	public static string MimeOf(string path) => mimeTypes.TryGetValue(Path.GetExtension(path ?? ""), out var m) ? m : null;
}
