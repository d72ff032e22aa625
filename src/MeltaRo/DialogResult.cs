/*
 * Enumerates three dialog outcomes: primary choice, secondary choice, or cancellation.
 */
namespace MeltaRo;

enum DialogResult
{
	Primary,
	Secondary,
	Canceled,
}
