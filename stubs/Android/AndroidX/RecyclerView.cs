// Stand-in of the Android platform: AndroidX.RecyclerView; every adapter change binds all positions so each row is a real view tree.
using Android.Content;
using Android.Graphics;
using Android.Views;
using AndroidDevice;

namespace AndroidX.RecyclerView.Widget
{
	public class RecyclerView : ViewGroup
	{
		Adapter adapter;
		LayoutManager layoutManager;
		readonly List<ItemDecoration> decorations = new();
		// The bound holders, by position; null marks a position waiting for its holder.
		readonly List<ViewHolder> holders = new();
		bool rebindPosted;

		public RecyclerView(Context context) : base(context) { }

		public bool HasFixedSize { get; set; }
		internal ItemTouchHelper TouchHelper { get; set; }
		internal IReadOnlyList<ViewHolder> Holders => holders;

		public void SetAdapter(Adapter newAdapter)
		{
			adapter?.Detach(this);
			foreach (var h in holders.Where(h => h != null))
				RemoveView(h.ItemView);
			holders.Clear();
			adapter = newAdapter;
			if (adapter != null) {
				adapter.Attach(this);
				ScheduleRebind();
			}
		}

		public Adapter GetAdapter() => adapter;
		/// <summary>
		/// Rows are bound whether or not a layout manager is set. AndroidX lays out and shows
		/// nothing until one is attached.
		/// </summary>
		public void SetLayoutManager(LayoutManager layout) => layoutManager = layout;
		public LayoutManager GetLayoutManager() => layoutManager;
		public void AddItemDecoration(ItemDecoration decor) => decorations.Add(decor);
		public void RemoveItemDecoration(ItemDecoration decor) => decorations.Remove(decor);
		/// <summary>
		/// Both scroll calls do nothing, since every position is already bound as a view. AndroidX
		/// scrolls and binds only the rows that come into view.
		/// </summary>
		public void SmoothScrollToPosition(int position) { }
		public void ScrollToPosition(int position) { }

		public ViewHolder FindViewHolderForAdapterPosition(int position) => position >= 0 && position < holders.Count ? holders[position] : null;
		public ViewHolder GetChildViewHolder(View child) => holders.FirstOrDefault(h => h?.ItemView == child);
		public int GetChildAdapterPosition(View child) => GetChildViewHolder(child)?.BindingAdapterPosition ?? NoPosition;

		public const int NoPosition = -1;

		internal void ScheduleRebind()
		{
			if (rebindPosted)
				return;
			rebindPosted = true;
			Device.Current.Main.Post(Rebind);
		}

		// Position changes keep each row's holder, as the real list does.
		internal void Inserted(int start, int count)
		{
			if (start >= 0 && start <= holders.Count)
				holders.InsertRange(start, Enumerable.Repeat<ViewHolder>(null, count));
			ScheduleRebind();
		}

		internal void Removed(int start, int count)
		{
			for (int i = 0; i < count && start >= 0 && start < holders.Count; i++) {
				if (holders[start] is ViewHolder h) {
					RemoveView(h.ItemView);
					h.Position = NoPosition;
				}
				holders.RemoveAt(start);
			}
			ScheduleRebind();
		}

		internal void Moved(int from, int to)
		{
			if (from >= 0 && from < holders.Count && to >= 0 && to < holders.Count) {
				var h = holders[from];
				holders.RemoveAt(from);
				holders.Insert(to, h);
				for (int i = 0; i < holders.Count; i++)
					if (holders[i] != null)
						holders[i].Position = i;
			}
			ScheduleRebind();
		}

		/// <summary>Binds every position of the adapter now.</summary>
		internal void Rebind()
		{
			rebindPosted = false;
			var old = holders.ToList();
			foreach (var h in old.Where(h => h != null))
				RemoveView(h.ItemView);
			holders.Clear();
			if (adapter == null)
				return;
			var count = adapter.ItemCount;
			var spare = old.Skip(count).Where(h => h != null).ToList();
			for (int i = 0; i < count; i++) {
				var type = adapter.GetItemViewType(i);
				var holder = i < old.Count && old[i]?.ItemViewType == type ? old[i] : null;
				if (holder == null && i < old.Count && old[i] != null)
					spare.Add(old[i]);
				holder ??= spare.FirstOrDefault(h => h.ItemViewType == type);
				spare.Remove(holder);
				if (holder == null) {
					holder = adapter.OnCreateViewHolder(this, type);
					holder.ItemViewType = type;
				}
				holder.Position = i;
				holders.Add(holder);
				if (holder.ItemView.Parent is ViewGroup p)
					p.RemoveView(holder.ItemView);
				AddView(holder.ItemView);
				adapter.OnBindViewHolder(holder, i);
			}
			foreach (var h in spare)
				h.Position = NoPosition;
		}

		public abstract class Adapter : Java.Lang.Object
		{
			readonly List<RecyclerView> views = new();

			public abstract int ItemCount { get; }
			public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);
			public abstract void OnBindViewHolder(ViewHolder holder, int position);
			public virtual int GetItemViewType(int position) => 0;
			public virtual long GetItemId(int position) => NoPosition;
			public virtual void OnAttachedToRecyclerView(RecyclerView recyclerView) { }
			public virtual void OnDetachedFromRecyclerView(RecyclerView recyclerView) { }

			internal void Attach(RecyclerView rv)
			{
				views.Add(rv);
				OnAttachedToRecyclerView(rv);
			}

			internal void Detach(RecyclerView rv)
			{
				views.Remove(rv);
				OnDetachedFromRecyclerView(rv);
			}

			void Each(Action<RecyclerView> change)
			{
				foreach (var rv in views.ToList())
					change(rv);
			}

			public void NotifyDataSetChanged() => Each(rv => rv.ScheduleRebind());
			/// <summary>
			/// The position and payload are ignored, and the whole list is rebound. AndroidX
			/// rebinds just that item and passes the payload to onBindViewHolder.
			/// </summary>
			public void NotifyItemChanged(int position) => Each(rv => rv.ScheduleRebind());
			public void NotifyItemChanged(int position, Java.Lang.Object payload) => Each(rv => rv.ScheduleRebind());
			public void NotifyItemRangeChanged(int positionStart, int itemCount) => Each(rv => rv.ScheduleRebind());
			public void NotifyItemInserted(int position) => Each(rv => rv.Inserted(position, 1));
			public void NotifyItemRangeInserted(int positionStart, int itemCount) => Each(rv => rv.Inserted(positionStart, itemCount));
			public void NotifyItemRemoved(int position) => Each(rv => rv.Removed(position, 1));
			public void NotifyItemRangeRemoved(int positionStart, int itemCount) => Each(rv => rv.Removed(positionStart, itemCount));
			public void NotifyItemMoved(int fromPosition, int toPosition) => Each(rv => rv.Moved(fromPosition, toPosition));
		}

		public abstract class ViewHolder : Java.Lang.Object
		{
			public ViewHolder(View itemView)
			{
				ItemView = itemView ?? throw new ArgumentNullException(nameof(itemView), "itemView may not be null");
			}

			internal int Position = NoPosition;

			public View ItemView { get; }
			public int ItemViewType { get; internal set; }
			/// <summary>
			/// All four position getters read the one field here. AndroidX's layout and adapter
			/// positions can differ while updates are still pending.
			/// </summary>
			public int BindingAdapterPosition => Position;
			public int AbsoluteAdapterPosition => Position;
			public int AdapterPosition => Position;
			public int LayoutPosition => Position;
		}

		public abstract class LayoutManager : Java.Lang.Object { }

		public class State : Java.Lang.Object
		{
			internal State() { }
		}

		public abstract class ItemDecoration : Java.Lang.Object
		{
			public virtual void OnDraw(Canvas c, RecyclerView parent, State state) { }
			public virtual void OnDrawOver(Canvas c, RecyclerView parent, State state) { }
			public virtual void GetItemOffsets(Rect outRect, View view, RecyclerView parent, State state) { }
		}
	}

	public class LinearLayoutManager : RecyclerView.LayoutManager
	{
		public const int Horizontal = 0;
		public const int Vertical = 1;

		public LinearLayoutManager(Context context) : this(context, Vertical, false) { }
		/// <summary>
		/// reverseLayout is ignored, unlike AndroidX, where it reverses the item order.
		/// </summary>
		public LinearLayoutManager(Context context, int orientation, bool reverseLayout) { Orientation = orientation; }

		public int Orientation { get; set; }
	}

	public class DividerItemDecoration : RecyclerView.ItemDecoration
	{
		public const int Horizontal = 0;
		public const int Vertical = 1;

		/// <summary>
		/// Orientation is ignored and no divider is ever drawn, unlike AndroidX, which draws
		/// dividers between items.
		/// </summary>
		public DividerItemDecoration(Context context, int orientation) { }
	}

	public class ItemTouchHelper : RecyclerView.ItemDecoration
	{
		public const int Up = 1, Down = 2, Left = 4, Right = 8, Start = 16, End = 32;
		public const int ActionStateIdle = 0, ActionStateSwipe = 1, ActionStateDrag = 2;

		public ItemTouchHelper(Callback callback) { TouchCallback = callback; }

		internal Callback TouchCallback { get; }

		public void AttachToRecyclerView(RecyclerView recyclerView)
		{
			// Passing null leaves any earlier attachment in place. AndroidX detaches the helper
			// from its previous RecyclerView.
			if (recyclerView != null)
				recyclerView.TouchHelper = this;
		}

		// The device's drag command moves rows; starting a drag needs nothing more here.
		public void StartDrag(RecyclerView.ViewHolder viewHolder) { }

		public abstract class Callback : Java.Lang.Object
		{
			public abstract int GetMovementFlags(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder);
			public abstract bool OnMove(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target);
			public abstract void OnSwiped(RecyclerView.ViewHolder viewHolder, int direction);
			public virtual bool IsLongPressDragEnabled => true;
			public virtual bool IsItemViewSwipeEnabled => true;
			public virtual void OnSelectedChanged(RecyclerView.ViewHolder viewHolder, int actionState) { }
			public virtual void ClearView(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder) { }

			public static int MakeFlag(int actionState, int directions) => directions << (actionState * 8);

			public static int MakeMovementFlags(int dragFlags, int swipeFlags) =>
				MakeFlag(ActionStateIdle, swipeFlags | dragFlags) | MakeFlag(ActionStateSwipe, swipeFlags) | MakeFlag(ActionStateDrag, dragFlags);
		}

		public abstract class SimpleCallback : Callback
		{
			readonly int dragDirs, swipeDirs;

			public SimpleCallback(int dragDirs, int swipeDirs)
			{
				this.dragDirs = dragDirs;
				this.swipeDirs = swipeDirs;
			}

			public virtual int GetDragDirs(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder) => dragDirs;
			public virtual int GetSwipeDirs(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder) => swipeDirs;

			public override int GetMovementFlags(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder) =>
				MakeMovementFlags(GetDragDirs(recyclerView, viewHolder), GetSwipeDirs(recyclerView, viewHolder));
		}
	}
}
