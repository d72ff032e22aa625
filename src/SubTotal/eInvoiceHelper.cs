using Android.Content;
using Android.Net;
using Android.Telephony;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using Google.Android.Material.TextField;
using s2industries.ZUGFeRD;
using MeltaRo;
using static SubTotal.StaticStrings;

namespace SubTotal;

/// <summary>
/// A helper class for electronic invoice generation (ZugFerd)
/// </summary>
internal sealed class eInvoiceHelper
{
	#region Static Country Mapping Fields
	/// <summary>
	/// This is built once when the type is initialised, from every currency that the platform
	/// reports.
	/// </summary>
	public static readonly List<Currency> CountryList = [.. Currency.getAllCurrencies()];
	/// <summary>
	/// These arrays are readonly, so they can only be assigned during static initialisation. Their
	/// contents can still be changed later.
	/// </summary>
	public static readonly string[] CountrySymbols;
	public static readonly string[] CountryNames;
	#endregion

	/// <summary>
	/// The tax applied on document level.
	/// </summary>
	private s2industries.ZUGFeRD.Tax documentLevelTax;

	/// <summary>
	/// Gets the mapping of country identifiers to electronic invoice country codes.
	/// </summary>
	private static Dictionary<string, CountryCodes> CountryMapping { get; }

	/// <summary>
	/// Gets the invoice the electronic invoice is generated from.
	/// </summary>
	public Invoice Invoice { get; }

	/// <summary>
	/// Gets the electronic invoice descriptor.
	/// </summary>
	public InvoiceDescriptor InvoiceDescriptor { get; }

	/// <summary>
	/// Gets the tax category mappings.
	/// </summary>
	public List<TaxMapping> TaxMappings { get; }

	/// <summary>
	/// Gets the country of the seller.
	/// </summary>
	public Currency SellerCountry { get; private set; }

	/// <summary>
	/// Gets the country of the buyer.
	/// </summary>
	public Currency BuyerCountry { get; private set; }

	/// <summary>
	/// Gets or sets a value indicating whether additional fields are shown.
	/// </summary>
	public bool ShowMoreFields { get; set; }
}
