/*
 * Offers the one-time in-app product "pro_version" and completes its purchase. OnCreate wires the
 * toolbar and the buy button, builds the licensing hint with a link and the benefits list, then
 * loads the product details, whose price becomes the button text. A click buys when details are
 * loaded and otherwise retries loading. Success arrives through the static AppBought event, which
 * is handled only between OnStart and OnStop. It sets the pro flag, shows a toast and leaves the
 * screen.
 */
using Android.App;
using Android.BillingClient.Api;
using Android.Views;
using Android.Text.Method;
using Android.Text.Style;
using Android.Text;
using Android.Widget;
using Android.OS;
using AndroidX.AppCompat.App;
using Google.Android.Material.Button;
using Google.Android.Material.AppBar;
using System.Threading.Tasks;
using System;
using MeltaRo;

namespace SubTotal
{
	/// <summary>
	/// These configuration changes don't recreate the activity, so productDetails and a pending
	/// async load survive rotation.
	/// </summary>
	[Activity(ConfigurationChanges = Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.Keyboard | Android.Content.PM.ConfigChanges.Orientation)]
	internal sealed class IapActivity : AppCompatActivity
	{
		public const string DurableSku = "pro_version";
		private ProductDetails productDetails;
		private MaterialButton buy_pro_version_btn;

		protected override async void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			SetContentView(Resource.Layout.activity_iap);
			FindViewById<MaterialToolbar>(Resource.Id.topAppBar).NavigationClick += (s, e) =>
			{
				OnBackPressedDispatcher.OnBackPressed();
			};
			buy_pro_version_btn = FindViewById<MaterialButton>(Resource.Id.buy_pro_version_btn);
			buy_pro_version_btn.Click += async (s, e) =>
			{
				if (productDetails != null)
				{
					// Disabling the button blocks a second purchase flow until PurchaseIap's task
					// completes.
					buy_pro_version_btn.Enabled = false;
					await GoogleBillingHelper.Instance.PurchaseIap(this, productDetails);
					buy_pro_version_btn.Enabled = true;
				}
				else
				{
					// Null details mean loading returned nothing, so a click retries the load
					// instead of buying.
					await LoadIapInfo();
				}
			};
			TextView howToGetPaidVersionLinkObserveForLicensingLabel = FindViewById<TextView>(Resource.Id.howToGetPaidVersionLinkObserveForLicensingLabel);
			// Without LinkMovementMethod the URLSpan below would show but not respond to taps.
			howToGetPaidVersionLinkObserveForLicensingLabel.MovementMethod = LinkMovementMethod.Instance;
			SpannableStringBuilder howToGetPaidVersionLinkObserveForLicensingLabelBuilder = new SpannableStringBuilder(Tools.GetPlatformLicenseHint() + " ");
			// This length marks where the appended text starts, so the link spans only that text.
			// A 20-character hint plus the space gives 21, and the span runs from 21 to the end.
			int PreludeLength = howToGetPaidVersionLinkObserveForLicensingLabelBuilder.Length();
			howToGetPaidVersionLinkObserveForLicensingLabelBuilder.Append(Tools.GetString(Resource.String.LearnMoreAbout));
			howToGetPaidVersionLinkObserveForLicensingLabelBuilder.SetSpan(new URLSpan("https://vendor.example/faq?app=subtotal"), PreludeLength, howToGetPaidVersionLinkObserveForLicensingLabelBuilder.Length(), SpanTypes.ExclusiveExclusive);
			howToGetPaidVersionLinkObserveForLicensingLabel.TextFormatted = howToGetPaidVersionLinkObserveForLicensingLabelBuilder;
			FindViewById<TextView>(Resource.Id.howAmIGoingToBenefitTextLabel).Text = "• " + Tools.GetString(Resource.String.potentialEasierLogging) + System.Environment.NewLine +
				"• " + Tools.GetString(Resource.String.potentialDetailedLogging) + System.Environment.NewLine +
				"• " + Tools.GetString(Resource.String.potentialReduceSubscriptionProblems) + System.Environment.NewLine +
				"• " + Tools.GetString(Resource.String.potentialShareBetweenDevices) + System.Environment.NewLine +
				"• " + Tools.GetString(Resource.String.potentialSupportThisApp) + "*";
			await LoadIapInfo();
		}

		protected override void OnStart()
		{
			base.OnStart();
			// The event is static, so it is removed in OnStop so it doesn't keep calling this
			// activity after it stops.
			GoogleBillingHelper.AppBought += GoogleBillingHelper_AppBought;
		}

		protected override void OnStop()
		{
			base.OnStop();
			GoogleBillingHelper.AppBought -= GoogleBillingHelper_AppBought;
		}

		private async Task LoadIapInfo()
		{
			buy_pro_version_btn.Enabled = false;
			productDetails = await GoogleBillingHelper.Instance.LoadIaps(DurableSku, BillingClient.SkuType.Inapp);
			// If details are missing or have no one-time offer, the button keeps its existing
			// label.
			var formattedPrice = productDetails?.GetOneTimePurchaseOfferDetails()?.FormattedPrice;
			if (formattedPrice != null)
			{
				buy_pro_version_btn.Text = formattedPrice;
			}
			// The button is re-enabled even after a failed load so a click can retry.
			buy_pro_version_btn.Enabled = true;
		}

		/// <summary>
		/// Method executed when the <see cref="GoogleBillingHelper.AppBought"/> event is raised.
		/// </summary>
		private void GoogleBillingHelper_AppBought(object sender, EventArgs e) => OnAppPurchased();

		private void OnAppPurchased()
		{
			Settings.IsProVersion = true;
			Tools.ShowToast("🎉 " + Tools.GetString(Resource.String.IapPurchased), ToastLength.Short);
			// The pro flag is saved first, then the screen closes as if back were pressed.
			OnBackPressedDispatcher.OnBackPressed();
		}
	}
}
