// Stand-in of the Android platform: the root of the Java-bound types and the JNI handle types.
namespace Java.Lang
{
	public class Object : IDisposable
	{
		public Object() { }
		public Object(nint handle, Android.Runtime.JniHandleOwnership transfer) { }
		public nint Handle => 0;
		public virtual void Dispose() { }
	}
}

namespace Android.Runtime
{
	public enum JniHandleOwnership { DoNotTransfer, TransferLocalRef, TransferGlobalRef }

	[AttributeUsage(AttributeTargets.All)]
	public sealed class PreserveAttribute : Attribute
	{
		public bool AllMembers { get; set; }
		public bool Conditional { get; set; }
	}

	[AttributeUsage(AttributeTargets.All)]
	public sealed class RegisterAttribute(string name) : Attribute
	{
		public string Name { get; } = name;
	}
}
