namespace MeltaRo;

/// <summary>
/// An observable list that keeps its items in their natural order: new items are inserted at
/// their sorted place, after any equal ones.
/// </summary>
internal sealed class SortedObservableCollection<T> : ObservableRangeCollection<T> where T : IComparable<T>
{
	protected override void InsertItem(int index, T item) => base.InsertItem(SortedIndex(item), item);

	public override void AddRange(IEnumerable<T> items)
	{
		foreach (var item in items)
			Add(item);
	}

	/// <summary>
	/// Moves an item whose sort key changed to its new place.
	/// </summary>
	public void RearrangeItem(T item)
	{
		var oldIndex = IndexOf(item);
		if (oldIndex < 0) return;
		Items.RemoveAt(oldIndex);
		var newIndex = SortedIndex(item);
		Items.Insert(newIndex, item);
		if (newIndex != oldIndex)
			OnCollectionChanged(new(System.Collections.Specialized.NotifyCollectionChangedAction.Move, item, newIndex, oldIndex));
	}

	int SortedIndex(T item)
	{
		int low = 0, high = Count;
		while (low < high)
		{
			var mid = (low + high) / 2;
			if (Items[mid].CompareTo(item) <= 0) low = mid + 1;
			else high = mid;
		}
		return low;
	}
}
