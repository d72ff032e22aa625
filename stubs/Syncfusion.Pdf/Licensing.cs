// Plain stand-in for Syncfusion.Licensing: the licence key is accepted and nothing is checked.
namespace Syncfusion.Licensing
{
	public static class SyncfusionLicenseProvider
	{
		public static void RegisterLicense(string licenseKey) { }
	}
}
