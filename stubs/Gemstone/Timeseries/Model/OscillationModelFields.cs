// Stand-in for more fields of the outside library's models (Gemstone.Timeseries.Model.ActiveMeasurement,
// PhasorValues, Device) that the oscillation adapters read.

namespace Gemstone.Timeseries.Model;

public partial class ActiveMeasurement
{
    /// <summary>Gets or sets the base voltage (kV, line to line) of the measurement's phasor; 0 when none.</summary>
    public int BaseKV { get; set; }

    /// <summary>Gets or sets the phase of the measurement's phasor ('+' positive sequence, 'A', 'B', 'C').</summary>
    public char? Phase { get; set; }
}

public partial class PhasorValues
{
    public string? AlternateLabel { get; set; }
}

public partial class Device
{
    public string? AlternateAcronym { get; set; }
}
