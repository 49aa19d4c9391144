// Stand-in for the outside library's model of the ActiveMeasurements view
// (Gemstone.Timeseries.Model.ActiveMeasurement): one enabled measurement with its device and signal type.

namespace Gemstone.Timeseries.Model;

/// <summary>
/// A row of the ActiveMeasurements view.
/// </summary>
public partial class ActiveMeasurement
{
    /// <summary>Gets or sets the measurement key, "SOURCE:ID".</summary>
    public string ID { get; set; } = "";

    public Guid SignalID { get; set; }

    public string PointTag { get; set; } = "";

    /// <summary>Gets or sets the acronym of the measurement's device.</summary>
    public string? Device { get; set; }

    /// <summary>Gets or sets the signal type acronym (FREQ, VPHA, ...).</summary>
    public string SignalType { get; set; } = "";

    public double Adder { get; set; }

    public double Multiplier { get; set; } = 1.0D;

    public double? Longitude { get; set; }

    public double? Latitude { get; set; }
}
