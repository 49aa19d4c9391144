using Gemstone.Data.Model;

namespace openHistorian.Model;

/// <summary>
/// An analog value of a device of an output stream.
/// </summary>
public class OutputStreamDeviceAnalog
{
    [PrimaryKey(true)]
    public int ID { get; set; }

    public int OutputStreamDeviceID { get; set; }

    public Guid OutputMeasurementID { get; set; }

    public string Label { get; set; } = "";

    /// <summary>Gets or sets the analog type: 0 single point-on-wave, 1 RMS, 2 peak.</summary>
    public int Type { get; set; }

    public int LoadOrder { get; set; }
}
