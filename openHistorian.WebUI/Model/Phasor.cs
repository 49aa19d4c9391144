using Gemstone.Data.Model;

namespace openHistorian.Model;

/// <summary>
/// A phasor of a device (row of the Phasor table).
/// </summary>
public class Phasor
{
    [PrimaryKey(true)]
    public int ID { get; set; }

    public int DeviceID { get; set; }

    public string? Label { get; set; }

    /// <summary>Gets or sets the type: <c>V</c> voltage or <c>I</c> current.</summary>
    public char Type { get; set; }

    /// <summary>Gets or sets the phase: <c>A</c>, <c>B</c>, <c>C</c>, <c>+</c>, <c>-</c> or <c>0</c>.</summary>
    public char Phase { get; set; }

    public int SourceIndex { get; set; }
}
