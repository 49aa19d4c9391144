// Stand-in for the outside library's filter adapter base (Gemstone.Timeseries.Adapters.FilterAdapterBase):
// an adapter that is handed the measurements routed to it for processing.

namespace Gemstone.Timeseries.Adapters;

/// <summary>
/// The base of adapters that process measurements as they are routed.
/// </summary>
public abstract class FilterAdapterBase : AdapterBase
{
    /// <summary>Hands the measurements to <see cref="ProcessMeasurements"/>.</summary>
    public override void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements) => ProcessMeasurements(measurements);

    /// <summary>Processes measurements routed to the adapter.</summary>
    protected abstract void ProcessMeasurements(IEnumerable<IMeasurement> measurements);
}
