// Stand-in of the Android platform: Android.Content.PM (package manager, package and activity info, permissions).
using AndroidDevice;

namespace Android.Content.PM
{
	public enum Permission { Denied = -1, Granted = 0 }

	[Flags]
	public enum ConfigChanges
	{
		Mcc = 0x1, Mnc = 0x2, Locale = 0x4, Touchscreen = 0x8, Keyboard = 0x10, KeyboardHidden = 0x20,
		Navigation = 0x40, Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400,
		SmallestScreenSize = 0x800, Density = 0x1000, LayoutDirection = 0x2000, FontScale = 0x40000000,
	}

	public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }

	[Flags]
	public enum PackageInfoFlags { Activities = 0x1, MetaData = 0x80, MatchDefaultOnly = 0x10000 }

	public class PackageInfo : Java.Lang.Object
	{
		public string PackageName { get; internal set; }
		public string VersionName { get; internal set; }
		public int VersionCode { get; internal set; }
		public long LongVersionCode => VersionCode;
		public long FirstInstallTime { get; internal set; }
		public long LastUpdateTime { get; internal set; }
	}

	public class ActivityInfo : Java.Lang.Object
	{
		internal ActivityInfo(Type type)
		{
			Name = type.FullName;
			Exported = (Attribute.GetCustomAttribute(type, typeof(Android.App.ActivityAttribute)) as Android.App.ActivityAttribute)?.Exported ?? false;
		}

		public string Name { get; }
		public bool Exported { get; }
	}

	public class ApplicationInfo : Java.Lang.Object
	{
		internal ApplicationInfo() { }

		/// <summary>The label from the manifest, else the [Application] attribute's.</summary>
		public string LoadLabel(PackageManager pm)
		{
			var device = Device.Current;
			// Can give null, unlike Android, which falls back to the package name when no label is
			// set.
			return device.Resources.Label ?? device.App?.GetType().GetCustomAttributes(typeof(Android.App.ApplicationAttribute), false)
				.Cast<Android.App.ApplicationAttribute>().Select(a => a.Label).FirstOrDefault(l => l != null);
		}
	}

	public class InstallSourceInfo : Java.Lang.Object
	{
		public string InstallingPackageName => null;
	}

	public class PackageManager : Java.Lang.Object
	{
		internal PackageManager() { }

		internal string PackageName => Device.Current.Resources.PackageName;

		public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags) => GetPackageInfo(packageName, (int)flags);

		public PackageInfo GetPackageInfo(string packageName, int flags)
		{
			// Only the app's own package is known here, while Android answers for any installed
			// package. The flags, which Android uses to fill in activities or metadata, are
			// ignored.
			if (packageName != PackageName)
				throw new NameNotFoundException(packageName);
			var r = Device.Current.Resources;
			var installed = Device.Current.InstallTime.ToUnixTimeMilliseconds();
			return new PackageInfo { PackageName = r.PackageName, VersionName = r.VersionName, VersionCode = r.VersionCode, FirstInstallTime = installed, LastUpdateTime = installed };
		}

		// The device installs the app itself, from no store.
		public string GetInstallerPackageName(string packageName) => null;

		public InstallSourceInfo GetInstallSourceInfo(string packageName) => new();

		public class NameNotFoundException(string name) : Exception(name) { }
	}
}
