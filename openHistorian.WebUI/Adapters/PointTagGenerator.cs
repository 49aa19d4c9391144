using Gemstone.Configuration;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Numeric.EE;
using Gemstone.Timeseries.Model;
using openHistorian.Model;

namespace openHistorian.Adapters;

/// <summary>
/// Builds the point tag that the system gives a measurement.
/// </summary>
public static class PointTagGenerator
{
    /// <summary>
    /// Gets the system-generated point tag of a measurement from its current metadata:
    /// <c>{VendorAcronym}_{DeviceAcronym}:{SignalTypeSuffix}{Index}</c>, e.g. <c>SEL_PMU1:PA1</c>. The vendor part is
    /// left out for a device without a vendor and the index for a signal without one; a measurement of no device
    /// gets its signal reference.
    /// </summary>
    /// <remarks>
    /// A <see cref="MeasurementDetail"/> is taken as it is; for a plain <see cref="Measurement"/> the detail is read
    /// from the database by its signal ID.
    /// </remarks>
    public static string GeneratePointTag(this Measurement measurement)
    {
        MeasurementDetail? detail = measurement as MeasurementDetail ?? LoadDetail(measurement.SignalID);

        if (detail is null || string.IsNullOrEmpty(detail.DeviceAcronym))
            return measurement.SignalReference;

        int index = detail.PhasorSourceIndex ?? new SignalReference(detail.SignalReference).Index;
        string vendor = string.IsNullOrEmpty(detail.VendorAcronym) ? "" : $"{detail.VendorAcronym}_";

        return $"{vendor}{detail.DeviceAcronym}:{detail.SignalTypeSuffix}{(index > 0 ? index : "")}".ToUpperInvariant();
    }

    private static MeasurementDetail? LoadDetail(Guid signalID)
    {
        using AdoDataConnection connection = new(Settings.Default);
        return new TableOperations<MeasurementDetail>(connection).QueryRecordWhere("SignalID = {0}", signalID);
    }
}
