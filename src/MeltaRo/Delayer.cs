using System.Timers;

namespace MeltaRo;

/// <summary>
/// Provides methods to supply an <see cref="Action"/>.
/// </summary>
internal sealed partial class Delayer : System.Timers.Timer
{
}
