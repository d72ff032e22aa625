// Plain stand-in for Microsoft.AppCenter: start, analytics events and crash reports are recorded in memory; nothing is sent.
namespace Microsoft.AppCenter
{
	public static class AppCenter
	{
		internal static readonly List<Type> StartedServices = [];

		/// <summary>
		/// The app secret is ignored and nothing is started; each service type is only listed,
		/// once.
		/// </summary>
		public static void Start(string appSecret, params Type[] services)
		{
			lock (StartedServices)
				StartedServices.AddRange(services.Except(StartedServices).ToList());
		}
	}
}

namespace Microsoft.AppCenter.Analytics
{
	public static class Analytics
	{
		internal static readonly List<(string Name, IDictionary<string, string> Properties)> Events = [];

		public static void TrackEvent(string name, IDictionary<string, string> properties = null)
		{
			lock (Events)
				Events.Add((name, properties));
		}
	}
}

namespace Microsoft.AppCenter.Crashes
{
	public static class Crashes
	{
		internal static readonly List<(Exception Exception, IDictionary<string, string> Properties)> Errors = [];

		public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
		{
			lock (Errors)
				Errors.Add((exception, properties));
		}
	}
}
