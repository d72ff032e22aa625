/*
 * Contract for reacting to a back press, given the raising callback.
 */
namespace MeltaRo;

interface IHandleOnBackPressed
{
	void HandleOnBackPressed(MyOnBackPressedCallback sender);
}
