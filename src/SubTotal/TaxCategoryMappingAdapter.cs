namespace SubTotal;

using Android.Content;
using Android.Widget;
using AndroidX.CardView.Widget;
using AndroidX.Core.Content;
using AndroidX.RecyclerView.Widget;
using AndroidX.ConstraintLayout.Widget;
using Google.Android.Material.TextField;
using s2industries.ZUGFeRD;
using MeltaRo;
using static SubTotal.eInvoiceHelper;
using static AndroidX.RecyclerView.Widget.RecyclerView;

/// <summary>
/// Implements a tax category mapping list for electronic invoice generation.
/// When no <see cref="Tax"/> objects exist to be mapped to electronic invoice tax types, this adapter will only return one instance, that being an informational message that tax categories are only mapped to <see cref="Tax"/> objects, and that is is important to review that the data is correct, as factors can affect the automatic mapping of tax information to electronic invoice data.
/// </summary>
internal sealed class TaxCategoryMappingAdapter(Context context, eInvoiceHelper eInvoiceHelper, TextInputEditText editText, Action taxCategoryMappingNeedsReview) : Adapter
{
	/// <summary>
	/// The instance of <see cref="eInvoiceHelper"/> containing the mapping and populated with data
	/// </summary>
	private readonly eInvoiceHelper eInvoiceHelper = eInvoiceHelper;

	/// <summary>
	/// The <see cref="TextInputEditText"/> where the selected <see cref="eInvoiceHelper.TaxCategory"/> code and related data will be inserted
	/// </summary>
	private readonly TextInputEditText editText = editText;

	/// <summary>
	/// Gets the total number of items in the data set held by the adapter.
	/// If no <see cref="eInvoiceHelper.TaxMappings"/> are found, the return value will be 1.
	/// </summary>
	public override int ItemCount => eInvoiceHelper.TaxMappings.Count > 0 ? eInvoiceHelper.TaxMappings.Count : eInvoiceHelper.Invoice.TaxCount + 1;
}
