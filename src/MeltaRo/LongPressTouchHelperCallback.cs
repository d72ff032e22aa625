namespace MeltaRo;

using AndroidX.AppCompat.Widget;
using static AndroidX.RecyclerView.Widget.ItemTouchHelper;

/// <summary>
/// A <see cref="Callback"/> that allows for drag and drop functionality.
/// </summary>
/// <param name="dragDirs">A set of directions in which the view can be dragged.</param>
internal class LongPressTouchHelperCallback(int dragDirs) : SimpleItemTouchHelperCallback(dragDirs)
{
	/// <summary>
	/// The last popup shown is kept here. Long-press drag is turned off below, so dragging has to
	/// be started some other way.
	/// </summary>
	private PopupMenu lastPopup;

	/// <summary>
	/// Specifies whether ItemTouchHelper should start a drag and drop operation if an item is long pressed.
	/// </summary>
	public override bool IsLongPressDragEnabled => false;
}
