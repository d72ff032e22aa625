#nullable enable
using AndroidX.RecyclerView.Widget;

namespace MeltaRo;

/// <summary>
/// An <see cref="ItemTouchHelper.Callback"/> that lets rows be dragged to a new place, handing each
/// step to an <see cref="IItemTouchHelperAdapter"/>. Swiping is off.
/// </summary>
internal class SimpleItemTouchHelperCallback : ItemTouchHelper.Callback
{
	private readonly int dragDirs;
	private readonly IItemTouchHelperAdapter? adapter;

	/// <summary>
	/// Rows are dragged up and down, started by a long press.
	/// </summary>
	public SimpleItemTouchHelperCallback(IItemTouchHelperAdapter adapter) : this(ItemTouchHelper.Up | ItemTouchHelper.Down, adapter)
	{
	}

	/// <param name="dragDirs">A set of directions in which the view can be dragged.</param>
	/// <param name="adapter">Without one, moves only go as far as the subclass takes them.</param>
	public SimpleItemTouchHelperCallback(int dragDirs, IItemTouchHelperAdapter? adapter = null)
	{
		this.dragDirs = dragDirs;
		this.adapter = adapter;
	}

	public override bool IsLongPressDragEnabled => true;

	public override bool IsItemViewSwipeEnabled => false;

	public override int GetMovementFlags(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder) => MakeMovementFlags(dragDirs, 0);

	public override bool OnMove(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target)
	{
		adapter?.OnItemMove(viewHolder.BindingAdapterPosition, target.BindingAdapterPosition);
		return true;
	}

	public override void OnSwiped(RecyclerView.ViewHolder viewHolder, int direction)
	{
	}

	/// <summary>
	/// Called once the dragged row is let go, so the adapter can store the final order.
	/// </summary>
	public override void ClearView(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder)
	{
		base.ClearView(recyclerView, viewHolder);
		adapter?.OnDragComplete();
	}
}
