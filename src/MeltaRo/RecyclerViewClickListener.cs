#nullable enable
namespace MeltaRo;

using AndroidX.RecyclerView.Widget;

/// <summary>
/// Generic interface that can be implemented to react to RecyclerView clicks.
/// </summary>
public interface RecyclerViewClickListener
{
	/// <summary>
	/// Called by RecyclerView when an item has been clicked.
	/// </summary>
	/// <param name="viewHolder">The ViewHolder that contains the position that was clicked.</param>
	/// <param name="position">The position of the view that was clicked.</param>
	void OnItemClick(RecyclerView.ViewHolder viewHolder, int position);
}

/// <summary>
/// Generic interface that can be implemented to react to RecyclerView clicks.
/// </summary>
public interface RecyclerViewClickListener2 : RecyclerViewClickListener
{
	/// <summary>
	/// Called by RecyclerView when an item has been clicked and long pressed.
	/// </summary>
	/// <param name="viewHolder">The ViewHolder that contains the position that was long pressed.</param>
	/// <param name="position">The position of the view that was long pressed.</param>
	void OnLongItemClick(RecyclerView.ViewHolder viewHolder, int position);
}
