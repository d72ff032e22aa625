// Stand-in of the Android platform: Android.Widget adapters, filters and the views that show adapter items.
using Android.Content;
using Android.Views;
using AndroidDevice;

namespace Android.Widget
{
	public interface IListAdapter
	{
		int Count { get; }
		Java.Lang.Object GetItem(int position);
		long GetItemId(int position);
		View GetView(int position, View convertView, ViewGroup parent);
	}

	public interface ISpinnerAdapter : IListAdapter { }

	public interface IFilterable
	{
		Filter Filter { get; }
	}

	public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
	{
		public abstract int Count { get; }
		public abstract Java.Lang.Object GetItem(int position);
		public abstract long GetItemId(int position);
		public abstract View GetView(int position, View convertView, ViewGroup parent);

		internal event Action Changed;

		public void NotifyDataSetChanged() => Changed?.Invoke();
	}

	public abstract class BaseAdapter<T> : BaseAdapter
	{
		public abstract T this[int position] { get; }
	}

	public abstract class Filter : Java.Lang.Object
	{
		protected abstract FilterResults PerformFiltering(Java.Lang.ICharSequence constraint);
		protected abstract void PublishResults(Java.Lang.ICharSequence constraint, FilterResults results);

		/// <summary>
		/// Filters and publishes at once on the calling thread; Android's filter runs
		/// PerformFiltering on a worker thread and publishes the results later on the main thread.
		/// </summary>
		public void InvokeFilter(string constraint)
		{
			var c = new Java.Lang.String(constraint);
			PublishResults(c, PerformFiltering(c));
		}

		public class FilterResults : Java.Lang.Object
		{
			public Java.Lang.Object Values { get; set; }
			public int Count { get; set; }
		}
	}

	/// <summary>An adapter over Java objects; ArrayAdapter&lt;T&gt; keeps .NET values.</summary>
	public class ArrayAdapter : BaseAdapter, IFilterable
	{
		readonly Context context;
		readonly int resource, textViewResourceId;

		public ArrayAdapter(Context context, int resource) : this(context, resource, 0) { }
		public ArrayAdapter(Context context, int resource, int textViewResourceId)
		{
			this.context = context;
			this.resource = resource;
			this.textViewResourceId = textViewResourceId;
		}

		public Context Context => context;

		// Items kept as .NET objects, shown through ToString as Android does.
		internal List<object> Values { get; } = new();

		// Material dropdowns show their items in MaterialTextViews.
		internal Func<Context, TextView> ItemViewFactory;

		public override int Count => Values.Count;
		public override Java.Lang.Object GetItem(int position) => Values[position] as Java.Lang.Object ?? Values[position]?.ToString();
		public override long GetItemId(int position) => position;

		/// <summary>
		/// No filter here; Android's ArrayAdapter provides one that keeps the items whose text
		/// matches the typed prefix.
		/// </summary>
		public virtual Filter Filter => null;

		public void Clear()
		{
			Values.Clear();
			NotifyDataSetChanged();
		}

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			TextView text = null;
			View view = null;
			if (resource != 0 && Device.Current.Resources.Lookup(resource)?.Type == "layout") {
				view = LayoutInflater.From(context).Inflate(resource, parent, false);
				// When the layout is not itself a TextView and no text view id is given, the text
				// is left unset here; Android's ArrayAdapter throws instead. The convertView
				// passed in is never reused.
				text = textViewResourceId != 0 ? view.FindViewById<TextView>(textViewResourceId) : view as TextView;
			}
			if (view == null)
				view = text = ItemViewFactory?.Invoke(context) ?? new TextView(context);
			if (text != null)
				text.Text = Values[position]?.ToString();
			return view;
		}
	}

	public class ArrayAdapter<T> : ArrayAdapter
	{
		public ArrayAdapter(Context context, int textViewResourceId) : base(context, textViewResourceId) { }
		public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects) : base(context, textViewResourceId) => AddRange(objects);
		public ArrayAdapter(Context context, int textViewResourceId, T[] objects) : base(context, textViewResourceId) => AddRange(objects);
		public ArrayAdapter(Context context, int resource, int textViewResourceId, IList<T> objects) : base(context, resource, textViewResourceId) => AddRange(objects);

		void AddRange(IEnumerable<T> objects)
		{
			foreach (var o in objects)
				Values.Add(o);
		}

		public new T GetItem(int position) => (T)Values[position];

		public int GetPosition(T item) => Values.IndexOf(item);

		public void Add(T item)
		{
			Values.Add(item);
			NotifyDataSetChanged();
		}

		public void AddAll(ICollection<T> collection)
		{
			AddRange(collection);
			NotifyDataSetChanged();
		}

		public void Insert(T item, int index)
		{
			Values.Insert(index, item);
			NotifyDataSetChanged();
		}

		public void Remove(T item)
		{
			Values.Remove(item);
			NotifyDataSetChanged();
		}
	}

	public abstract class AdapterView : ViewGroup
	{
		protected AdapterView(Context context) : base(context) { }

		public event EventHandler<ItemClickEventArgs> ItemClick;
		public event EventHandler<ItemSelectedEventArgs> ItemSelected;

		internal abstract IListAdapter ListAdapter { get; }

		internal bool PerformItemClick(View view, int position, long id)
		{
			ItemClick?.Invoke(this, new ItemClickEventArgs(this, view, position, id));
			return ItemClick != null;
		}

		internal void RaiseItemSelected(View view, int position) =>
			ItemSelected?.Invoke(this, new ItemSelectedEventArgs(this, view, position, position));

		public class ItemClickEventArgs(AdapterView parent, View view, int position, long id) : EventArgs
		{
			public AdapterView Parent { get; } = parent;
			public View View { get; } = view;
			public int Position { get; } = position;
			public long Id { get; } = id;
		}

		public class ItemSelectedEventArgs(AdapterView parent, View view, int position, long id) : EventArgs
		{
			public AdapterView Parent { get; } = parent;
			public View View { get; } = view;
			public int Position { get; } = position;
			public long Id { get; } = id;
		}
	}

	public class Spinner : AdapterView
	{
		public Spinner(Context context) : base(context) { }

		public ISpinnerAdapter Adapter { get; set; }
		internal override IListAdapter ListAdapter => Adapter;
		public int SelectedItemPosition { get; private set; } = -1;

		/// <summary>
		/// Raises ItemSelected at once on every call, even for the same position, with the position
		/// as id; Android reports a selection only when it changes, after layout, with the
		/// adapter's item id.
		/// </summary>
		public void SetSelection(int position)
		{
			SelectedItemPosition = position;
			RaiseItemSelected(null, position);
		}
	}

	public class AutoCompleteTextView : EditText
	{
		public AutoCompleteTextView(Context context) : base(context) { }

		public IListAdapter Adapter { get; set; }

		public event EventHandler<AdapterView.ItemClickEventArgs> ItemClick;

		/// <summary>Choosing entry N of the dropdown: the text becomes the entry, then ItemClick.</summary>
		internal void PerformPick(int position)
		{
			var adapter = Adapter ?? throw new InvalidOperationException("no adapter");
			if (position < 0 || position >= adapter.Count)
				throw new ArgumentOutOfRangeException(nameof(position), "the dropdown has " + adapter.Count + " entries");
			var view = adapter.GetView(position, null, null);
			Text = (view as TextView)?.Text ?? adapter.GetItem(position)?.ToString();
			ItemClick?.Invoke(this, new AdapterView.ItemClickEventArgs(null, view, position, adapter.GetItemId(position)));
		}
	}
}
