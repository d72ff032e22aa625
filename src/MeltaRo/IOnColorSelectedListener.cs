/*
 * Receives a newly chosen color, with optional key and flag defaulting to null and false.
 */
namespace MeltaRo;

interface IOnColorSelectedListener
{
	void OnColorSelected(string newColor, string key = null, bool amoledChanged = false);
}
