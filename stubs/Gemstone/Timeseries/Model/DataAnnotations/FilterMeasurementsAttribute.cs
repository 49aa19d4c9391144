// Stand-in for the outside library's measurement picker filter
// (Gemstone.Timeseries.Model.DataAnnotations.FilterMeasurementsAttribute).

namespace Gemstone.Timeseries.Model.DataAnnotations;

/// <summary>
/// Limits the measurements that the user interface offers for a setting to the given signal types.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class FilterMeasurementsAttribute : Attribute
{
    public FilterMeasurementsAttribute(params Gemstone.Numeric.EE.SignalType[] signalTypes)
    {
    }
}
