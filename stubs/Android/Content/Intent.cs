// Stand-in of the Android platform: Android.Content intents.
using Android.Content.PM;
using Android.OS;
using AndroidDevice;

namespace Android.Content
{
	[Flags]
	public enum ActivityFlags
	{
		GrantReadUriPermission = 0x1,
		GrantWriteUriPermission = 0x2,
		NoHistory = 0x40000000,
		SingleTop = 0x20000000,
		NewTask = 0x10000000,
		ClearTop = 0x4000000,
		ClearTask = 0x8000,
	}

	public class Intent : Java.Lang.Object, IParcelable
	{
		public const string ActionMain = "android.intent.action.MAIN";
		public const string ActionView = "android.intent.action.VIEW";
		public const string ActionSend = "android.intent.action.SEND";
		public const string ActionSendto = "android.intent.action.SENDTO";
		public const string ActionChooser = "android.intent.action.CHOOSER";
		public const string ActionGetContent = "android.intent.action.GET_CONTENT";
		public const string ActionOpenDocument = "android.intent.action.OPEN_DOCUMENT";
		public const string ActionCreateDocument = "android.intent.action.CREATE_DOCUMENT";
		public const string CategoryDefault = "android.intent.category.DEFAULT";
		public const string CategoryLauncher = "android.intent.category.LAUNCHER";
		public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
		public const string CategoryOpenable = "android.intent.category.OPENABLE";
		public const string ExtraTitle = "android.intent.extra.TITLE";
		public const string ExtraStream = "android.intent.extra.STREAM";
		public const string ExtraSubject = "android.intent.extra.SUBJECT";
		public const string ExtraText = "android.intent.extra.TEXT";
		public const string ExtraEmail = "android.intent.extra.EMAIL";
		public const string ExtraIntent = "android.intent.extra.INTENT";

		Bundle extras;
		readonly List<string> categories = new();

		public Intent() { }
		public Intent(string action) { Action = action; }
		public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
		public Intent(Context packageContext, Type type) { Component = new ComponentName(packageContext, type); }
		public Intent(Intent o)
		{
			Action = o.Action; Data = o.Data; Type = o.Type; Flags = o.Flags; Package = o.Package; Component = o.Component;
			categories.AddRange(o.categories);
			if (o.extras != null)
				extras = new Bundle(o.extras);
		}

		public string Action { get; set; }
		public Android.Net.Uri Data { get; set; }
		public string Type { get; set; }
		public ActivityFlags Flags { get; set; }
		public string Package { get; set; }
		public ComponentName Component { get; set; }
		public ICollection<string> Categories => categories;
		public Bundle Extras => extras;

		Bundle Ensure() => extras ??= new Bundle();

		public Intent SetAction(string action) { Action = action; return this; }
		public Intent SetData(Android.Net.Uri data) { Data = data; Type = null; return this; }
		public Intent SetType(string type) { Type = type; Data = null; return this; }
		public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
		public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
		public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
		/// <summary>
		/// Duplicates are kept in this stub's list, while Android stores categories as a set, so
		/// adding one twice lists it only once.
		/// </summary>
		public Intent AddCategory(string category) { categories.Add(category); return this; }
		public Intent SetPackage(string packageName) { Package = packageName; return this; }
		public Intent SetComponent(ComponentName component) { Component = component; return this; }

		public Intent PutExtra(string name, string value) { Ensure().PutString(name, value); return this; }
		public Intent PutExtra(string name, int value) { Ensure().PutInt(name, value); return this; }
		public Intent PutExtra(string name, long value) { Ensure().PutLong(name, value); return this; }
		public Intent PutExtra(string name, bool value) { Ensure().PutBoolean(name, value); return this; }
		public Intent PutExtra(string name, string[] value) { Ensure().PutStringArray(name, value); return this; }
		public Intent PutExtra(string name, Java.Lang.Object value) { Ensure().Map[name] = value; return this; }
		public Intent PutExtras(Bundle extras) { Ensure().PutAll(extras); return this; }

		public bool HasExtra(string name) => extras?.ContainsKey(name) == true;
		public string GetStringExtra(string name) => extras?.Map.TryGetValue(name, out var v) == true ? v as string : null;
		public int GetIntExtra(string name, int defaultValue) => extras?.Map.TryGetValue(name, out var v) == true && v is int i ? i : defaultValue;
		public long GetLongExtra(string name, long defaultValue) => extras?.Map.TryGetValue(name, out var v) == true && v is long l ? l : defaultValue;
		public bool GetBooleanExtra(string name, bool defaultValue) => extras?.Map.TryGetValue(name, out var v) == true && v is bool b ? b : defaultValue;
		public string[] GetStringArrayExtra(string name) => extras?.GetStringArray(name);
		public Java.Lang.Object GetParcelableExtra(string name) => extras?.GetParcelable(name);
		/// <summary>
		/// The class argument is ignored here, while Android returns null when the stored value is
		/// not of that class.
		/// </summary>
		public Java.Lang.Object GetParcelableExtra(string name, Java.Lang.Class clazz) => extras?.GetParcelable(name);
		public System.Collections.IList GetParcelableArrayListExtra(string name) => extras?.Map.TryGetValue(name, out var v) == true ? v as System.Collections.IList : null;
		public System.Collections.IList GetParcelableArrayListExtra(string name, Java.Lang.Class clazz) => GetParcelableArrayListExtra(name);

		public ComponentName ResolveActivity(PackageManager pm)
		{
			var type = Device.Current.Activities.Resolve(this);
			return type == null ? null : new ComponentName(pm.PackageName, type.FullName) { Type = type };
		}

		/// <summary>
		/// The flags are ignored here, while Android passes them on to the package manager's
		/// resolve.
		/// </summary>
		public ActivityInfo ResolveActivityInfo(PackageManager pm, PackageInfoFlags flags)
		{
			var type = Device.Current.Activities.Resolve(this);
			return type == null ? null : new ActivityInfo(type);
		}

		public static Intent CreateChooser(Intent target, string title) =>
			new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);

		/// <summary>
		/// Every field is printed even when null, while Android's Intent.toString leaves out the
		/// fields that are not set and writes the component as package/class.
		/// </summary>
		public override string ToString() => $"Intent {{ act={Action} dat={Data} typ={Type} cmp={Component?.ClassName} }}";
	}
}
