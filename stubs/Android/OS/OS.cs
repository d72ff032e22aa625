// Stand-in of the Android platform: Android.OS (bundles, the main looper and handlers, build info, power manager).
using AndroidDevice;

namespace Android.OS
{
	public interface IParcelable { }

	public class Bundle : Java.Lang.Object, IParcelable
	{
		internal readonly Dictionary<string, object> Map = new();

		public Bundle() { }
		public Bundle(int capacity) { }
		public Bundle(Bundle b) { if (b != null) PutAll(b); }

		public int Size() => Map.Count;
		public bool IsEmpty => Map.Count == 0;
		public ICollection<string> KeySet() => Map.Keys.ToList();
		public bool ContainsKey(string key) => Map.ContainsKey(key);
		public void Remove(string key) => Map.Remove(key);
		public void Clear() => Map.Clear();
		public void PutAll(Bundle b) { foreach (var kv in b.Map) Map[kv.Key] = kv.Value; }
		public Java.Lang.Object Get(string key) => Map.TryGetValue(key, out var v) ? v as Java.Lang.Object ?? Wrap(v) : null;

		static Java.Lang.Object Wrap(object v) => v switch {
			string s => s, int i => i, long l => l, bool b => b, float f => f, double d => d, _ => null
		};

		public void PutInt(string key, int value) => Map[key] = value;
		public void PutLong(string key, long value) => Map[key] = value;
		public void PutBoolean(string key, bool value) => Map[key] = value;
		public void PutFloat(string key, float value) => Map[key] = value;
		public void PutDouble(string key, double value) => Map[key] = value;
		public void PutString(string key, string value) => Map[key] = value;
		public void PutStringArray(string key, string[] value) => Map[key] = value;
		public void PutParcelable(string key, IParcelable value) => Map[key] = value;
		public void PutBundle(string key, Bundle value) => Map[key] = value;

		T Read<T>(string key, T fallback) => Map.TryGetValue(key, out var v) && v is T t ? t : fallback;
		public int GetInt(string key) => Read(key, 0);
		public int GetInt(string key, int defaultValue) => Read(key, defaultValue);
		public long GetLong(string key) => Read(key, 0L);
		public long GetLong(string key, long defaultValue) => Read(key, defaultValue);
		public bool GetBoolean(string key) => Read(key, false);
		public bool GetBoolean(string key, bool defaultValue) => Read(key, defaultValue);
		public float GetFloat(string key) => Read(key, 0f);
		public double GetDouble(string key) => Read(key, 0d);
		public string GetString(string key) => Read<string>(key, null);
		public string GetString(string key, string defaultValue) => Read(key, defaultValue);
		public string[] GetStringArray(string key) => Read<string[]>(key, null);
		public Java.Lang.Object GetParcelable(string key) => Read<object>(key, null) as Java.Lang.Object;
		public Bundle GetBundle(string key) => Read<Bundle>(key, null);
	}

	public sealed class Looper : Java.Lang.Object
	{
		static readonly Looper main = new();
		Looper() { }
		public static Looper MainLooper => main;
		public static Looper MyLooper() => Device.Current?.Main.IsCurrent == true ? main : null;
		public bool IsCurrentThread => Device.Current?.Main.IsCurrent == true;
	}

	public class Handler : Java.Lang.Object
	{
		public Handler() : this(Looper.MainLooper) { }
		public Handler(Looper looper) { Looper = looper; }
		public Looper Looper { get; }

		/// <summary>
		/// Posts always go to the device's main queue, whatever looper the handler was built with.
		/// </summary>
		public bool Post(Action action)
		{
			Device.Current.Main.Post(action, 0, this);
			return true;
		}

		public bool PostDelayed(Action action, long delayMillis)
		{
			Device.Current.Main.Post(action, delayMillis, this);
			return true;
		}

		/// <summary>
		/// The token is ignored and everything this handler posted is removed, while Android
		/// removes everything only for a null token and otherwise just the callbacks and messages
		/// whose object is that token.
		/// </summary>
		public void RemoveCallbacksAndMessages(Java.Lang.Object token) => Device.Current.Main.Remove(this);
	}

	public enum BuildVersionCodes
	{
		Lollipop = 21, LollipopMr1 = 22, M = 23, N = 24, NMr1 = 25, O = 26, OMr1 = 27, P = 28, Q = 29, R = 30,
		S = 31, SV2 = 32, Tiramisu = 33, UpsideDownCake = 34, VanillaIceCream = 35,
	}

	public static class Build
	{
		public static string Manufacturer => "Text";
		public static string Brand => "text";
		public static string Model => "Text device";
		public static string Device => "textdevice";
		public static string Product => "textdevice";

		public static class VERSION
		{
			// The platform the older-API branches of the code were written for.
			public static BuildVersionCodes SdkInt => BuildVersionCodes.Q;
			public static string Release => "10";
		}
	}

	public sealed class PowerManager : Java.Lang.Object
	{
		internal PowerManager() { }
		/// <summary>
		/// Always false, whatever the package, where Android answers from the device's battery
		/// optimisation settings.
		/// </summary>
		public bool IsIgnoringBatteryOptimizations(string packageName) => false;
	}
}
