// Stand-in of the Android platform: Xamarin.Android.Net.AndroidMessageHandler, the platform's HTTP handler (a plain HttpClientHandler the device watches; it sends the cloud hosts to the device's cloud stand-in).
using AndroidDevice;

namespace Xamarin.Android.Net
{
	public class AndroidMessageHandler : HttpClientHandler
	{
		protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			// The device waits for requests in flight before it shows the screen.
			var device = Device.Current;
			device?.BeginRequest();
			if (device != null)
				request.RequestUri = device.Route(request.RequestUri);
			try {
				return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
			}
			finally {
				device?.EndRequest();
			}
		}
	}
}
