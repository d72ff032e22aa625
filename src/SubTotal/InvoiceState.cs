/*
 * Lists the five states an invoice can be in, draft through due.
 */
namespace SubTotal;

enum InvoiceState
{
	Draft,
	Sent,
	Uncollectible,
	Paid,
	Due
}
