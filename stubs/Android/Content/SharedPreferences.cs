// Stand-in of the Android platform: shared preferences (kept as JSON files in the device's data folder) and dialog interfaces.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Android.Content
{
	public interface ISharedPreferences
	{
		bool Contains(string key);
		bool GetBoolean(string key, bool defValue);
		int GetInt(string key, int defValue);
		long GetLong(string key, long defValue);
		float GetFloat(string key, float defValue);
		string GetString(string key, string defValue);
		ICollection<string> GetStringSet(string key, ICollection<string> defValues);
		IDictionary<string, object> All { get; }
		ISharedPreferencesEditor Edit();
	}

	public interface ISharedPreferencesEditor
	{
		ISharedPreferencesEditor PutBoolean(string key, bool value);
		ISharedPreferencesEditor PutInt(string key, int value);
		ISharedPreferencesEditor PutLong(string key, long value);
		ISharedPreferencesEditor PutFloat(string key, float value);
		ISharedPreferencesEditor PutString(string key, string value);
		ISharedPreferencesEditor PutStringSet(string key, ICollection<string> values);
		ISharedPreferencesEditor Remove(string key);
		ISharedPreferencesEditor Clear();
		void Apply();
		bool Commit();
	}

	public interface IDialogInterface
	{
		void Dismiss();
		void Cancel();
	}

	public interface IDialogInterfaceOnClickListener
	{
		void OnClick(IDialogInterface dialog, int which);
	}

	public interface IDialogInterfaceOnDismissListener
	{
		void OnDismiss(IDialogInterface dialog);
	}

	public class DialogClickEventArgs(int which) : EventArgs
	{
		public int Which { get; } = which;
	}
}

namespace AndroidDevice
{
	using Android.Content;

	/// <summary>One preferences file: values typed as Android keeps them, saved on Apply/Commit.</summary>
	internal sealed class PreferencesFile : Java.Lang.Object, ISharedPreferences
	{
		readonly string path;
		readonly Dictionary<string, object> values = new();

		public PreferencesFile(string path)
		{
			this.path = path;
			if (!File.Exists(path))
				return;
			foreach (var (key, node) in JsonNode.Parse(File.ReadAllText(path)).AsObject()) {
				var v = node["value"];
				values[key] = (string)node["type"] switch {
					"bool" => (bool)v, "int" => (int)v, "long" => (long)v, "float" => (float)v,
					"set" => v.AsArray().Select(x => (string)x).ToHashSet(), _ => (string)v,
				};
			}
		}

		T Get<T>(string key, T defValue)
		{
			lock (values)
				return values.TryGetValue(key, out var v) ? v is T t ? t : throw new InvalidCastException(key + " is a " + v.GetType().Name) : defValue;
		}

		public bool Contains(string key) { lock (values) return values.ContainsKey(key); }
		public bool GetBoolean(string key, bool defValue) => Get(key, defValue);
		public int GetInt(string key, int defValue) => Get(key, defValue);
		public long GetLong(string key, long defValue) => Get(key, defValue);
		public float GetFloat(string key, float defValue) => Get(key, defValue);
		public string GetString(string key, string defValue) => Get(key, defValue);
		public ICollection<string> GetStringSet(string key, ICollection<string> defValues) => Get<HashSet<string>>(key, null)?.ToHashSet() ?? defValues;
		public IDictionary<string, object> All { get { lock (values) return new Dictionary<string, object>(values); } }
		public ISharedPreferencesEditor Edit() => new Editor(this);

		void Save()
		{
			lock (values) {
				var root = new JsonObject();
				foreach (var (key, v) in values)
					root[key] = new JsonObject {
						["type"] = v switch { bool => "bool", int => "int", long => "long", float => "float", HashSet<string> => "set", _ => "string" },
						["value"] = v switch {
							bool b => JsonValue.Create(b), int i => JsonValue.Create(i), long l => JsonValue.Create(l), float f => JsonValue.Create(f),
							HashSet<string> set => new JsonArray(set.Select(s => (JsonNode)s).ToArray()), _ => JsonValue.Create((string)v),
						},
					};
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
			}
		}

		sealed class Editor(PreferencesFile file) : Java.Lang.Object, ISharedPreferencesEditor
		{
			readonly List<Action<Dictionary<string, object>>> changes = new();

			ISharedPreferencesEditor Add(Action<Dictionary<string, object>> change)
			{
				changes.Add(change);
				return this;
			}

			public ISharedPreferencesEditor PutBoolean(string key, bool value) => Add(v => v[key] = value);
			public ISharedPreferencesEditor PutInt(string key, int value) => Add(v => v[key] = value);
			public ISharedPreferencesEditor PutLong(string key, long value) => Add(v => v[key] = value);
			public ISharedPreferencesEditor PutFloat(string key, float value) => Add(v => v[key] = value);
			public ISharedPreferencesEditor PutString(string key, string value) => Add(v => { if (value == null) v.Remove(key); else v[key] = value; });
			public ISharedPreferencesEditor PutStringSet(string key, ICollection<string> values) => Add(v => { if (values == null) v.Remove(key); else v[key] = values.ToHashSet(); });
			public ISharedPreferencesEditor Remove(string key) => Add(v => v.Remove(key));
			/// <summary>
			/// Unlike Android, which runs clear() before every other edit in the editor whatever
			/// the order of calls, this stub runs Clear in the order it was recorded, so a Put made
			/// before Clear is wiped.
			/// </summary>
			public ISharedPreferencesEditor Clear() => Add(v => v.Clear());

			/// <summary>
			/// Android's apply() writes to disk in the background and returns at once. Here it is
			/// the same as Commit, so the file is written before this call returns.
			/// </summary>
			public void Apply() => Commit();

			public bool Commit()
			{
				lock (file.values)
					foreach (var change in changes)
						change(file.values);
				file.Save();
				// Android's commit() returns false when the write fails. This stub always returns
				// true, and a failed write throws from Save instead.
				return true;
			}
		}
	}

	/// <summary>A preferences file by name, on whichever device is current.</summary>
	internal sealed class PreferencesFollower(string name) : Java.Lang.Object, ISharedPreferences
	{
		PreferencesFile File => Device.Current.PreferencesFile(name);
		public bool Contains(string key) => File.Contains(key);
		public bool GetBoolean(string key, bool defValue) => File.GetBoolean(key, defValue);
		public int GetInt(string key, int defValue) => File.GetInt(key, defValue);
		public long GetLong(string key, long defValue) => File.GetLong(key, defValue);
		public float GetFloat(string key, float defValue) => File.GetFloat(key, defValue);
		public string GetString(string key, string defValue) => File.GetString(key, defValue);
		public ICollection<string> GetStringSet(string key, ICollection<string> defValues) => File.GetStringSet(key, defValues);
		public IDictionary<string, object> All => File.All;
		public ISharedPreferencesEditor Edit() => File.Edit();
	}
}
