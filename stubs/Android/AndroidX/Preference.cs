// Stand-in of the Android platform: AndroidX.Preference (preferences built from xml/preferences.xml, kept in the default shared preferences).
using System.Xml.Linq;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using AndroidDevice;
using static AndroidDevice.ResourceTable;

namespace AndroidX.Preference
{
	public static class PreferenceManager
	{
		public static string GetDefaultSharedPreferencesName(Context context) => context.PackageName + "_preferences";

		public static ISharedPreferences GetDefaultSharedPreferences(Context context) =>
			context.GetSharedPreferences(GetDefaultSharedPreferencesName(context), FileCreationMode.Private);
	}

	public class Preference : Java.Lang.Object
	{
		public Preference(Context context) { Context = context; }

		public Context Context { get; }
		public string Key { get; set; }
		public string Title { get; set; }
		public virtual string Summary { get; set; }
		public bool Enabled { get; set; } = true;
		public bool Visible { get; set; } = true;
		public bool Persistent { get; set; } = true;
		internal string DefaultValue { get; set; }
		internal PreferenceFragmentCompat Fragment { get; set; }

		public event EventHandler<PreferenceClickEventArgs> PreferenceClick;
		public event EventHandler<PreferenceChangeEventArgs> PreferenceChange;

		protected ISharedPreferences SharedPreferences => PreferenceManager.GetDefaultSharedPreferences(Context);

		/// <summary>Asks the change listener; true lets the new value be kept.</summary>
		public bool CallChangeListener(Java.Lang.Object newValue)
		{
			if (PreferenceChange == null)
				return true;
			var e = new PreferenceChangeEventArgs(true, this, newValue);
			PreferenceChange(this, e);
			return e.Handled;
		}

		// Values read from and written to the shared preferences.
		internal virtual void Load() { }

		/// <summary>The device tapping the preference.</summary>
		internal void PerformClick()
		{
			// A disabled preference throws here. AndroidX's performClick just returns without
			// doing anything.
			if (!Enabled)
				throw new InvalidOperationException("preference " + Key + " is disabled");
			if (PreferenceClick != null) {
				var e = new PreferenceClickEventArgs(true, this);
				PreferenceClick(this, e);
				if (e.Handled)
					return;
			}
			OnClick();
		}

		protected virtual void OnClick() { }

		public class PreferenceClickEventArgs(bool handled, Preference preference) : EventArgs
		{
			public bool Handled { get; set; } = handled;
			public Preference Preference { get; } = preference;
		}

		public class PreferenceChangeEventArgs(bool handled, Preference preference, Java.Lang.Object newValue) : EventArgs
		{
			public bool Handled { get; set; } = handled;
			public Preference Preference { get; } = preference;
			public Java.Lang.Object NewValue { get; } = newValue;
		}
	}

	public class PreferenceGroup : Preference
	{
		readonly List<Preference> children = new();

		public PreferenceGroup(Context context) : base(context) { }

		public int PreferenceCount => children.Count;
		public Preference GetPreference(int index) => children[index];
		internal IReadOnlyList<Preference> Children => children;

		public bool AddPreference(Preference preference)
		{
			children.Add(preference);
			return true;
		}

		public Preference FindPreference(string key)
		{
			// Only children are searched. AndroidX's PreferenceGroup.findPreference first returns
			// the group itself when its own key matches.
			foreach (var c in children) {
				if (c.Key == key)
					return c;
				if (c is PreferenceGroup g && g.FindPreference(key) is Preference found)
					return found;
			}
			return null;
		}
	}

	public class PreferenceScreen : PreferenceGroup
	{
		public PreferenceScreen(Context context) : base(context) { }
	}

	public class PreferenceCategory : PreferenceGroup
	{
		public PreferenceCategory(Context context) : base(context) { }
	}

	public abstract class DialogPreference : Preference
	{
		protected DialogPreference(Context context) : base(context) { }

		protected override void OnClick() => Fragment?.OnDisplayPreferenceDialog(this);
	}

	public class ListPreference : DialogPreference
	{
		string[] entries = [], entryValues = [];
		string value;

		public ListPreference(Context context) : base(context) { }

		public string[] GetEntries() => entries;
		public string[] GetEntryValues() => entryValues;
		public void SetEntries(string[] entries) => this.entries = entries ?? [];
		public void SetEntryValues(string[] entryValues) => this.entryValues = entryValues ?? [];
		public int FindIndexOfValue(string value) => Array.IndexOf(entryValues, value);

		public string Value
		{
			get => value;
			set
			{
				this.value = value;
				if (Persistent && Key != null)
					SharedPreferences.Edit().PutString(Key, value).Apply();
			}
		}

		public string Entry => FindIndexOfValue(value) is var i and >= 0 && i < entries.Length ? entries[i] : null;

		public void SetValueIndex(int index) => Value = entryValues[index];

		internal override void Load() => value = Persistent && Key != null ? SharedPreferences.GetString(Key, DefaultValue) : DefaultValue;

		public override string Summary
		{
			get => base.Summary is string s && s.Contains("%s") ? s.Replace("%s", Entry) : base.Summary;
			set => base.Summary = value;
		}
	}

	public abstract class TwoStatePreference : Preference
	{
		bool isChecked;

		protected TwoStatePreference(Context context) : base(context) { }

		public bool Checked
		{
			get => isChecked;
			set
			{
				isChecked = value;
				if (Persistent && Key != null)
					SharedPreferences.Edit().PutBoolean(Key, value).Apply();
			}
		}

		internal override void Load() => isChecked = Persistent && Key != null ? SharedPreferences.GetBoolean(Key, DefaultValue == "true") : DefaultValue == "true";

		protected override void OnClick()
		{
			if (CallChangeListener(!Checked))
				Checked = !Checked;
		}
	}

	public class SwitchPreferenceCompat : TwoStatePreference
	{
		public SwitchPreferenceCompat(Context context) : base(context) { }
	}

	public class CheckBoxPreference : TwoStatePreference
	{
		public CheckBoxPreference(Context context) : base(context) { }
	}

	public abstract class PreferenceFragmentCompat : AndroidX.Fragment.App.Fragment
	{
		public PreferenceScreen PreferenceScreen { get; set; }

		public abstract void OnCreatePreferences(Bundle savedInstanceState, string rootKey);

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			// The root key is always null here. AndroidX passes the root key taken from the
			// fragment's arguments.
			OnCreatePreferences(savedInstanceState, null);
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) =>
			new PreferenceListView(inflater.Context, this);

		public Preference FindPreference(string key) => PreferenceScreen?.FindPreference(key);

		public void AddPreferencesFromResource(int preferencesResId)
		{
			var context = RequireContext();
			var root = Device.Current.Resources.GetXml(preferencesResId).Root;
			PreferenceScreen ??= new PreferenceScreen(context) { Fragment = this };
			foreach (var e in root.Elements())
				PreferenceScreen.AddPreference(Build(e, context));
		}

		Preference Build(XElement e, Context context)
		{
			string Attr(string name) => (string)e.Attribute(AndroidNs + name) ?? (string)e.Attribute(AppNs + name);
			var table = Device.Current.Resources;
			var name = e.Name.LocalName;
			if (name.StartsWith("androidx.preference."))
				name = name.Substring(20);
			var type = typeof(Preference).Assembly.GetType("AndroidX.Preference." + name)
				?? (name.Contains('.') ? Inflater.FindAppType(name) : null)
				?? (e.HasElements ? typeof(PreferenceCategory) : typeof(Preference));
			var p = (Preference)Activator.CreateInstance(type, context);
			p.Fragment = this;
			p.Key = Attr("key");
			p.Title = table.ResolveText(Attr("title"), null);
			p.Summary = table.ResolveText(Attr("summary"), null);
			p.Enabled = Attr("enabled") != "false";
			p.Visible = Attr("isPreferenceVisible") != "false";
			p.Persistent = Attr("persistent") != "false";
			p.DefaultValue = table.ResolveText(Attr("defaultValue"), null);
			if (p is ListPreference list) {
				if (Attr("entries") is string entries)
					list.SetEntries(table.GetArray(table.ResolveReference(entries), null));
				if (Attr("entryValues") is string values)
					list.SetEntryValues(table.GetArray(table.ResolveReference(values), null));
				// The simple summary provider is imitated by a "%s" summary. With no matching
				// entry, the summary becomes empty rather than AndroidX's not-set text.
				if (Attr("useSimpleSummaryProvider") == "true")
					list.Summary = "%s";
			}
			p.Load();
			if (p is PreferenceGroup group)
				foreach (var child in e.Elements())
					group.AddPreference(Build(child, context));
			return p;
		}

		/// <summary>A list preference shows its entries to choose from.</summary>
		public virtual void OnDisplayPreferenceDialog(Preference preference)
		{
			// Preferences other than ListPreference are silently ignored here. AndroidX also shows
			// dialogs for EditTextPreference and MultiSelectListPreference, and throws for an
			// unknown type.
			if (preference is not ListPreference list)
				return;
			new AndroidX.AppCompat.App.AlertDialog.Builder(RequireContext())
				.SetTitle(list.Title)
				.SetItems(list.GetEntries(), (s, e) => {
					var value = list.GetEntryValues()[e.Which];
					if (list.CallChangeListener(value))
						list.Value = value;
				})
				.SetNegativeButton(Device.Current.Resources.ResolveText("@android:string/cancel", null), (EventHandler<DialogClickEventArgs>)null)
				.Show();
		}
	}

	public abstract class PreferenceDialogFragmentCompat : AndroidX.Fragment.App.DialogFragment
	{
		protected PreferenceDialogFragmentCompat() { }
		protected PreferenceDialogFragmentCompat(nint javaReference, JniHandleOwnership transfer) { }

		public abstract void OnDialogClosed(bool positiveResult);
	}
}

namespace AndroidDevice
{
	// The view a preference fragment shows: the device prints its preferences.
	internal sealed class PreferenceListView(Android.Content.Context context, AndroidX.Preference.PreferenceFragmentCompat fragment) : Android.Widget.FrameLayout(context)
	{
		public AndroidX.Preference.PreferenceFragmentCompat Fragment { get; } = fragment;
	}
}
