// Stand-in for the outside library's facile action adapter base
// (Gemstone.Timeseries.Adapters.FacileActionAdapterBase): an action adapter that takes the measurements
// routed to it as they come, without concentrating them into frames.

namespace Gemstone.Timeseries.Adapters;

/// <summary>
/// The base of action adapters that process each measurement as it arrives.
/// </summary>
public abstract class FacileActionAdapterBase : AdapterBase
{
    /// <summary>Gets or sets the frame rate the adapter expects of its data.</summary>
    public virtual int FramesPerSecond { get; set; }
}
