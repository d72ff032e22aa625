// Stand-in of the Android platform: the platform's own resource ids (android.R) the app names.
namespace Android
{
	public static class Resource
	{
		public static class Layout
		{
			// A one-line dropdown item: adapters show it as a plain text view.
			public const int SimpleDropDownItem1Line = 0x0109000a;
		}
	}
}
