using Android.BillingClient.Api;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Core.Content;
using Google.Android.Material.BottomSheet;
using Google.Android.Material.Button;
using Google.Android.Material.Card;
using MeltaRo;

namespace SubTotal;

/// <summary>
/// Dialog for upgrading to Pro version via Google Play Billing with enhanced UI.
/// </summary>
internal sealed class ProVersionDialog(IList<ProductDetails> productDetailsList) :
BottomSheetDialogFragment
{
	/// <summary>
	/// The Google <see cref="ProductDetails"/> used to purchase the Pro version of the app.
	/// </summary>
	private ProductDetails? productDetails;

	/// <summary>
	/// The <see cref="MaterialButton"/> used to purchase the Pro version of the app.
	/// </summary>
	private MaterialButton? buyButton;
}
