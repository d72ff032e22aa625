// Text device: web pages the app opens in the browser, and where its requests to the cloud hosts go.
using Android.Content;

namespace AndroidDevice;

public sealed partial class Device
{
	/// <summary>The cloud stand-in that requests to the cloud hosts go to (--cloud URL), null for none.</summary>
	public string CloudUrl { get; set; }

	static readonly string[] CloudHosts = ["googleapis.com", "accounts.google.com", "graph.microsoft.com", "login.microsoftonline.com",
		"dropbox.com", "dropboxapi.com", "apple-cloudkit.com", "icloud-content.com"];

	/// <summary>The address a request to <paramref name="uri"/> goes to: URL/host/path on the cloud stand-in for a cloud host, else itself.</summary>
	public System.Uri Route(System.Uri uri) =>
		CloudUrl != null && CloudHosts.Any(h => uri.Host == h || uri.Host.EndsWith("." + h))
			? new System.Uri(CloudUrl.TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery)
			: uri;

	/// <summary>
	/// Shows the page; a page on a routed cloud host is fetched (redirects not followed), and a
	/// redirect to a scheme an app activity claims is delivered to it as ACTION_VIEW.
	/// </summary>
	internal void Browse(string url)
	{
		Emit("browser: " + url);
		var target = Route(new System.Uri(url));
		if (target.OriginalString == url)
			return;
		BeginRequest();
		Task.Run(async () => {
			try {
				using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
				using var response = await client.GetAsync(target);
				if (!response.Headers.TryGetValues("Location", out var location))
					return;
				var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(location.First())).AddCategory(Intent.CategoryBrowsable);
				if (Activities.Resolve(intent) != null)
					Main.Post(() => Activities.Start(intent.AddFlags(ActivityFlags.NewTask), null, -1, null));
			}
			catch (Exception e) {
				Emit("browser: " + e.Message);
			}
			finally {
				EndRequest();
			}
		});
	}
}
