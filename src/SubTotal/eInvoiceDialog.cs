#nullable enable
using Android.Content;
using Android.OS;
using Android.Views;
using AndroidX.Activity.Result;
using AndroidX.Activity.Result.Contract;
using Google.Android.Material.TextField;
using s2industries.ZUGFeRD;
using MeltaRo;

using static SubTotal.StaticStrings;
using static SubTotal.eInvoiceHelper;

namespace SubTotal;

using Context = Android.Content.Context;
using Fragment = AndroidX.Fragment.App.Fragment;
using DialogFragment = AndroidX.Fragment.App.DialogFragment;
using Google.Android.Material.Button;

/// <summary>
/// Dialog to allow the user to configure options in relation to generating an electronic invoice (ZugFerd/Factur-X).
/// </summary>
internal sealed class eInvoiceDialog(Context context, Invoice invoice, Action refresh) : DialogFragment
{
	/// <summary>
	/// The helper class for electronic invoice generation
	/// </summary>
	private readonly eInvoiceHelper helper = new(invoice);

	/// <summary>
	/// The invoice the electronic invoice is generated for.
	/// </summary>
	private Invoice invoice = invoice;

	/// <summary>
	/// A <see cref="ActivityResultLauncher"/> to use when writing an electronic invoice to file.
	/// </summary>
	private ActivityResultLauncher? createFileLauncher;
}
