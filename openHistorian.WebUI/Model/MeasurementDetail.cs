using Gemstone.Timeseries.Model;

namespace openHistorian.Model;

/// <summary>
/// A measurement with its device, vendor and signal type (view MeasurementDetail). Written through the
/// Measurement table, which takes only the <see cref="Measurement"/> columns.
/// </summary>
public class MeasurementDetail : Measurement
{
    public string? DeviceAcronym { get; set; }

    public int? VendorID { get; set; }

    public string? VendorAcronym { get; set; }

    public string SignalAcronym { get; set; } = "";

    /// <summary>Gets or sets the point-tag suffix of the signal type, e.g. <c>PA</c>, <c>PM</c>, <c>DV</c>.</summary>
    public string SignalTypeSuffix { get; set; } = "";
}
