/*
 * Callbacks reporting an item moved between positions and a completed drag.
 */
namespace MeltaRo;

interface IItemTouchHelperAdapter
{
	void OnItemMove(int fromPosition, int toPosition);
	void OnDragComplete();
}
