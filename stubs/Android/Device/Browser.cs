// Text device: web pages the app opens in the browser.
namespace AndroidDevice;

public sealed partial class Device
{
	/// <summary>The cloud stand-in that requests to the cloud hosts go to (--cloud URL), null for none.</summary>
	public string CloudUrl { get; set; }

	internal void Browse(string url) => Emit("browser: " + url);
}
