// Stand-in of the Android platform: java.net SocketException.
namespace Java.Net
{
	public class SocketException : Java.Lang.Exception
	{
		public SocketException(string message) : base(message) { }
	}
}
