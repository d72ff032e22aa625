using Android.Content;
using MeltaRo;

namespace SubTotal
{
    /// <summary>
    /// Empty subclass, so changes to NoFilterArrayAdapter alter this adapter directly.
    /// </summary>
    internal sealed class CompaniesAdapter : NoFilterArrayAdapter
    {
        /// <summary>
        /// The stored profiles, then one entry that adds a new profile.
        /// </summary>
        public CompaniesAdapter(Context context) : base(context, App.MyCompanies.Select(x => x.Name).Append(Tools.GetString("AddCompany")).ToList())
        {
        }
    }
}
