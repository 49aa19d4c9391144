// Stand-in for the outside library's calculated-measurement base
// (Gemstone.Timeseries.Adapters.CalculatedMeasurementBase): an action adapter whose frames yield new
// measurements; the concentration is that of ActionAdapterBase.

namespace Gemstone.Timeseries.Adapters;

/// <summary>
/// The base of adapters that calculate measurements from frames of input measurements.
/// </summary>
public abstract partial class CalculatedMeasurementBase : ActionAdapterBase
{
}
