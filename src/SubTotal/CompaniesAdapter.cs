using MeltaRo;

namespace SubTotal
{
    /// <summary>
    /// Empty subclass, so changes to NoFilterArrayAdapter alter this adapter directly.
    /// </summary>
    internal sealed class CompaniesAdapter : NoFilterArrayAdapter
    {
    }
}
