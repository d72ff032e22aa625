/*
 * Receives the browser redirect that ends a web sign-in and passes its intent to
 * AuthorizationManagementActivity.OnCallback. It then finishes at once, without showing any UI of
 * its own.
 */
using Android.App;
using Android.Content;
using Android.OS;

namespace SubTotal;

/// <summary>
/// NoHistory keeps this pass-through activity off the back stack. Exported is required so the
/// browser can launch it.
/// </summary>
[Activity(NoHistory = true, LaunchMode = Android.Content.PM.LaunchMode.SingleTop, Exported = true)]
//https://learn.microsoft.com/en-us/samples/azure-samples/ms-identity-ciam-native-dotnet-android/ciam-dotnet-native-android/
//MSAL auth intents require scheme in the format msal{client_id}://auth
[IntentFilter(new[] {"android.intent.action.VIEW"},Categories = new[]{"android.intent.category.DEFAULT", "android.intent.category.BROWSABLE"},
DataScheme = "msal00000000-0000-0000-0000-000000000000",
DataHost = "auth")]
//authentication intents for other providers do not require this format
[IntentFilter(new[] {"android.intent.action.VIEW"},Categories = new[]{"android.intent.category.DEFAULT", "android.intent.category.BROWSABLE"},
DataScheme = "db-YOUR_DROPBOX_APP_KEY")]
[IntentFilter(new[] { "android.intent.action.VIEW" }, Categories = new[] { "android.intent.category.DEFAULT", "android.intent.category.BROWSABLE" },
DataScheme = "com.googleusercontent.apps.YOUR_CLIENT_ID")]
[IntentFilter(new[] { "android.intent.action.VIEW" }, Categories = new[] { "android.intent.category.DEFAULT", "android.intent.category.BROWSABLE" },
DataScheme = "cloudkit-icloud.example.container")]
internal sealed class WebAuthenticationCallbackActivity : Activity
{
	protected override void OnCreate(Bundle? savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			// The incoming intent carries the redirect data that the authorization flow waits for.
			MeltaRo.AuthorizationManagementActivity.OnCallback(Intent);
		// Finishing straight away returns control to the screen that started the sign-in.
		Finish();
		}

}
