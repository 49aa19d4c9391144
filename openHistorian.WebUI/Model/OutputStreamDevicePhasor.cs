using Gemstone.Data.Model;

namespace openHistorian.Model;

/// <summary>
/// A phasor of a device of an output stream.
/// </summary>
public class OutputStreamDevicePhasor
{
    [PrimaryKey(true)]
    public int ID { get; set; }

    public int OutputStreamDeviceID { get; set; }

    public string Label { get; set; } = "";

    public char Type { get; set; } = 'V';

    public char Phase { get; set; } = '+';

    public Guid AngleSignalID { get; set; }

    public Guid MagnitudeSignalID { get; set; }

    public int LoadOrder { get; set; }
}
