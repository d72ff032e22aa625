/*
 * Kinds of invoice total lines; grand total is explicitly zero, others follow.
 */
namespace SubTotal;

enum InvoiceTotalLineType
{
	GrandTotal = 0,
	Subtotal,
	Tax,
	InvalidTax,
	Discount,
	LineItemSum,
}
