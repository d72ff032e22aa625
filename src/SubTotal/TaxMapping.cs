using s2industries.ZUGFeRD;

namespace SubTotal;

/// <summary>
/// Represents a map between <see cref="Invoice"/> <see cref="Tax"/> and ZugFerd <see cref="TaxCategoryCodes"/>.
/// </summary>
internal sealed class TaxMapping
{
	/// <summary>
	/// Gets or sets the <see cref="TaxCategoryCodes"/> associated with the <see cref="InvoiceTax"/>
	/// </summary>
	public TaxCategoryCodes TaxCode { get; set; }
}
