using MeltaRo;

namespace SubTotal
{
    /// <summary>
    /// Adds no members, so all behaviour comes from NoFilterArrayAdapter unchanged.
    /// </summary>
    internal sealed class CurrenciesAdapter : NoFilterArrayAdapter
    {
    }
}
