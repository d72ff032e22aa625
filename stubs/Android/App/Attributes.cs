// Stand-in of the Android platform: the manifest attributes on application, activity, service and provider classes.
using Android.Content.PM;

namespace Android.App
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly)]
	public sealed class ApplicationAttribute : Attribute
	{
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public bool AllowBackup { get; set; }
	}

	/// <summary>
	/// Holds only some of the real attribute's properties, and no manifest is built from them; the
	/// text device reads them by reflection, as Launch does with MainLauncher.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public string Icon { get; set; }
		public string Theme { get; set; }
		public bool MainLauncher { get; set; }
		public bool Exported { get; set; }
		public bool NoHistory { get; set; }
		public LaunchMode LaunchMode { get; set; }
		public ConfigChanges ConfigurationChanges { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class IntentFilterAttribute(string[] actions) : Attribute
	{
		public string[] Actions { get; } = actions;
		public string[] Categories { get; set; }
		public string DataScheme { get; set; }
		public string DataHost { get; set; }
		public string DataPath { get; set; }
		public string DataMimeType { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ServiceAttribute : Attribute
	{
		public string Permission { get; set; }
		public bool Exported { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ContentProviderAttribute(string[] authorities) : Attribute
	{
		public string[] Authorities { get; } = authorities;
		public bool Exported { get; set; }
		public bool GrantUriPermissions { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple = true)]
	public sealed class MetaDataAttribute(string name) : Attribute
	{
		public string Name { get; } = name;
		public string Resource { get; set; }
		public string Value { get; set; }
	}
}
