/*
 * Ways a list can be grouped: none, by week, month, year, client, invoice status or type.
 */
namespace SubTotal;

enum ListGrouping
{
	None,
	ByWeek,
	ByMonth,
	ByYear,
	ByClient,
	ByInvoiceStatus,
	ByInvoiceType,
}
