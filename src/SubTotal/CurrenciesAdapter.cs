using Android.Content;
using MeltaRo;

namespace SubTotal
{
    /// <summary>
    /// Adds no members, so all behaviour comes from NoFilterArrayAdapter unchanged.
    /// </summary>
    internal sealed class CurrenciesAdapter : NoFilterArrayAdapter
    {
        /// <summary>
        /// All currencies in the order of Currency.All, so a position indexes that list.
        /// </summary>
        public CurrenciesAdapter(Context context) : base(context, Currency.All.Select(x => x.Name + " (" + x.Symbol + ")").ToList())
        {
        }
    }
}
