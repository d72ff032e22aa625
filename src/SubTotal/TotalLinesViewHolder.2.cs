using AndroidX.RecyclerView.Widget;
using Android.Widget;
using Android.Views;
using Android.Content;

namespace SubTotal
{

    sealed partial class TotalLinesViewHolder : RecyclerView.ViewHolder
    {
    }

}
