// Stand-in of the Android platform: java.lang types (Class, Boolean, String, ICharSequence, exceptions) and java.lang.reflect.Method.
using System.Reflection;

namespace Java.Lang
{
	/// <summary>A Java class: wraps the .NET type that stands for it.</summary>
	public sealed class Class : Object
	{
		Class(Type type) => Type = type;

		/// <summary>The .NET type behind this class.</summary>
		internal Type Type { get; }

		/// <summary>The class name: here the full name of the .NET type.</summary>
		public string Name => Type.FullName;

		public static Class FromType(Type type) => new(type);

		/// <summary>Finds the stand-in type of a Java class name in the namespace its package maps to (com.google.android.material.slider.X -> Google.Android.Material.Slider.X).</summary>
		public static Class ForName(string className)
		{
			int dot = className.LastIndexOf('.');
			var package = className[..dot].Split('.').Where(p => p != "com").Select(p => char.ToUpperInvariant(p[0]) + p[1..]);
			var type = typeof(Class).Assembly.GetType(string.Join('.', package) + "." + className[(dot + 1)..]);
			return type == null ? throw new ClassNotFoundException(className) : new Class(type);
		}

		public Reflect.Method[] GetDeclaredMethods() =>
			Type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly)
				.Where(m => !m.IsSpecialName)
				.Select(m => new Reflect.Method(m)).ToArray();

		public override string ToString() => "class " + Type.FullName;
	}

	public sealed class Boolean : Object
	{
		readonly bool value;
		public Boolean(bool value) => this.value = value;
		public bool BooleanValue() => value;
		public override string ToString() => value ? "true" : "false";
	}

	/// <summary>java.lang.CharSequence: text, possibly with spans.</summary>
	public interface ICharSequence : IEnumerable<char>
	{
		int Length();
	}

	public sealed class String : Object, ICharSequence
	{
		readonly string value;
		public String(string value) => this.value = value ?? "";
		public int Length() => value.Length;
		public IEnumerator<char> GetEnumerator() => value.GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => value.GetEnumerator();
		public override string ToString() => value;
	}

	/// <summary>java.lang.Exception: a .NET exception.</summary>
	public class Exception(string message) : System.Exception(message) { }

	public class IllegalArgumentException(string message) : Exception(message) { }

	public class ClassNotFoundException(string message) : Exception(message) { }
}

namespace Java.Lang.Reflect
{
	public sealed class Method : Object
	{
		readonly MethodInfo method;
		internal Method(MethodInfo method) => this.method = method;

		/// <summary>The Java-style name: first letter lower case (AddOnChangeListener -> addOnChangeListener).</summary>
		public string Name => char.ToLowerInvariant(method.Name[0]) + method.Name[1..];

		public Object Invoke(Object obj, params Object[] args) => method.Invoke(obj, args) as Object;
	}
}
