using System;
using Android.Views;
using AndroidX.RecyclerView.Widget;

namespace SubTotal;

sealed class TotalLinesViewHolder : RecyclerView.ViewHolder
{
	private Android.Widget.TextView title;
	private Android.Widget.TextView value;

	public TotalLinesViewHolder (View itemView, Action<View, int> onClick) : base (itemView)
	{
		// BindingAdapterPosition is read at click time, not bound here, so the callback gets the
		// row's current position; it can be NO_POSITION (-1) while the adapter is updating.
		itemView.Click += (sender, e) => onClick (itemView, BindingAdapterPosition);
		title = itemView.FindViewById<Android.Widget.TextView> (Resource.Id.textViewTitle);
		value = itemView.FindViewById<Android.Widget.TextView> (Resource.Id.textViewValue);
	}

	public void UpdateValues (InvoiceTotalLine totalLine)
	{
		title.Text = totalLine.Title;
		value.Text = totalLine.Value_Formatted;
		// Both views are always set, so a recycled grand total row doesn't keep bold text when rebound
		// to a normal line.
		value.Typeface = title.Typeface = totalLine.Type == InvoiceTotalLineType.GrandTotal ? Android.Graphics.Typeface.DefaultBold : Android.Graphics.Typeface.Default;
	}
}
