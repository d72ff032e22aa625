/*
 * Backs a string dropdown with a filter whose steps do nothing, so typed text leaves the list as
 * it was built.
 */
using Android.Content;
using Android.Widget;
using static Android.Widget.ArrayAdapter;
using Android.Views;
using Android.Text.Style;
using Java.Lang;

namespace MeltaRo
{
    /// <summary>
    /// A dropdown adapter that always offers all its entries, whatever is typed.
    /// </summary>
    partial class NoFilterArrayAdapter : ArrayAdapter<string>
    {
        public NoFilterArrayAdapter(Context context, List<string> items) : base(context, Android.Resource.Layout.SimpleDropDownItem1Line, items)
        {
        }

        /// <summary>
        /// One filter is created per adapter and returned on every read.
        /// </summary>
        public override Filter Filter { get; } = new KNoFilter();

        partial class KNoFilter : Android.Widget.Filter
        {
            protected override FilterResults PerformFiltering(ICharSequence constraint)
            {
                // An empty result is enough, because PublishResults ignores it and never changes
                // the adapter's items.
                return new FilterResults();
            }

            protected override void PublishResults(ICharSequence arg0, FilterResults arg1)
            {
            }
        }
    }
}
