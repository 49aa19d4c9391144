// Stand-in for the outside library's frame (Gemstone.Timeseries.IFrame, Frame): the measurements of one
// time slot.

namespace Gemstone.Timeseries;

/// <summary>
/// The measurements of one time slot.
/// </summary>
public interface IFrame
{
    /// <summary>Gets the time of the slot.</summary>
    Ticks Timestamp { get; }

    /// <summary>Gets the measurements sorted into the slot, by key.</summary>
    MeasurementDictionary Measurements { get; }
}

/// <summary>
/// The measurements of one time slot.
/// </summary>
public class Frame(Ticks timestamp) : IFrame
{
    public Ticks Timestamp { get; } = timestamp;

    public MeasurementDictionary Measurements { get; } = new();
}
