using Android.Content;
using Android.Widget;
using static Android.Widget.ArrayAdapter;
using Android.Views;
using Android.Text.Style;
using Java.Lang;

namespace MeltaRo
{
    partial class NoFilterArrayAdapter : ArrayAdapter<string>
    {
        partial class KNoFilter : Android.Widget.Filter
        {
            /// <summary>
            /// Publishes nothing, so filter results never replace the adapter's items or trigger a
            /// refresh.
            /// </summary>
            protected override void PublishResults(ICharSequence arg0, FilterResults arg1)
            {
            }
        }
    }
}
