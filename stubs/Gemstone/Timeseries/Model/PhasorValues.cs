// Stand-in for the outside library's model of the PhasorValues view (Gemstone.Timeseries.Model.PhasorValues):
// one phasor with the signal IDs of its magnitude and angle measurements and its device's location.

namespace Gemstone.Timeseries.Model;

/// <summary>
/// A row of the PhasorValues view.
/// </summary>
public partial class PhasorValues
{
    /// <summary>Gets or sets the ID of the phasor.</summary>
    public int ID { get; set; }

    /// <summary>Gets or sets the signal ID that stands for the phasor: that of its magnitude measurement.</summary>
    public Guid SignalID { get; set; }

    /// <summary>Gets or sets the acronym of the phasor's device.</summary>
    public string Device { get; set; } = "";

    public string Label { get; set; } = "";

    public Guid? MagnitudeSignalID { get; set; }

    public Guid? AngleSignalID { get; set; }

    public double? Longitude { get; set; }

    public double? Latitude { get; set; }
}
