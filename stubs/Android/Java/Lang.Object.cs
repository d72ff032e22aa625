// Stand-in of the Android platform: the root of the Java-bound types and the JNI handle types.
namespace Java.Lang
{
	public class Object : IDisposable
	{
		// A value boxed by the implicit conversions (string, numbers, bool), as Java boxes them.
		internal object Boxed;

		public Object() { }
		public Object(nint handle, Android.Runtime.JniHandleOwnership transfer) { }
		/// <summary>
		/// Always zero here, while a real Java.Lang.Object carries the JNI reference of its Java
		/// peer; the constructor taking a handle ignores it.
		/// </summary>
		public nint Handle => 0;
		public virtual void Dispose() { }

		public override string ToString() => Boxed?.ToString() ?? base.ToString();
		public override bool Equals(object obj) => Boxed != null && obj is Object o ? Equals(Boxed, o.Boxed) : base.Equals(obj);
		public override int GetHashCode() => Boxed?.GetHashCode() ?? base.GetHashCode();

		static Object Box(object value) => value == null ? null : new Object { Boxed = value };

		/// <summary>
		/// Boxing gives a plain Object holding the value, not a Java.Lang.String, Java.Lang.Integer
		/// and so on as in Xamarin.Android.
		/// </summary>
		public static implicit operator Object(string value) => Box(value);
		public static implicit operator Object(int value) => Box(value);
		public static implicit operator Object(long value) => Box(value);
		public static implicit operator Object(bool value) => Box(value);
		public static implicit operator Object(float value) => Box(value);
		public static implicit operator Object(double value) => Box(value);

		public static explicit operator string(Object value) => value?.Boxed as string ?? value?.ToString();
		public static explicit operator int(Object value) => Convert.ToInt32(value.Boxed);
		public static explicit operator long(Object value) => Convert.ToInt64(value.Boxed);
		public static explicit operator bool(Object value) => Convert.ToBoolean(value.Boxed);
		public static explicit operator float(Object value) => Convert.ToSingle(value.Boxed);
		public static explicit operator double(Object value) => Convert.ToDouble(value.Boxed);
	}
}

namespace Android.Runtime
{
	public enum JniHandleOwnership { DoNotTransfer, TransferLocalRef, TransferGlobalRef }

	[AttributeUsage(AttributeTargets.All)]
	public sealed class RegisterAttribute(string name) : Attribute
	{
		public string Name { get; } = name;
	}

	// A Java map seen from .NET.
	public class JavaDictionary : Java.Lang.Object, System.Collections.IDictionary
	{
		readonly System.Collections.Hashtable items = new();
		public object this[object key] { get => items[key]; set => items[key] = value; }
		public System.Collections.ICollection Keys => items.Keys;
		public System.Collections.ICollection Values => items.Values;
		public bool IsReadOnly => false;
		public bool IsFixedSize => false;
		public int Count => items.Count;
		public bool IsSynchronized => false;
		public object SyncRoot => items.SyncRoot;
		public void Add(object key, object value) => items.Add(key, value);
		public void Clear() => items.Clear();
		public bool Contains(object key) => items.Contains(key);
		public void CopyTo(Array array, int index) => items.CopyTo(array, index);
		public System.Collections.IDictionaryEnumerator GetEnumerator() => items.GetEnumerator();
		public void Remove(object key) => items.Remove(key);
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
	}
}
