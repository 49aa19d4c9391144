using System.Collections.Generic;
using Gemstone;

namespace openHistorian.Adapters;

/// <summary>
/// The values of one buffered frame, by the numeric ID of their measurement keys.
/// </summary>
public class FrameLike
{
    public Ticks Timestamp { get; init; }

    public IDictionary<ulong, double> Measurements { get; init; } = new Dictionary<ulong, double>();
}
