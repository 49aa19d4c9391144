using Gemstone.Data.Model;

namespace openHistorian.Model;

/// <summary>
/// A digital value of a device of an output stream.
/// </summary>
public class OutputStreamDeviceDigital
{
    [PrimaryKey(true)]
    public int ID { get; set; }

    public int OutputStreamDeviceID { get; set; }

    public Guid OutputMeasurementID { get; set; }

    /// <summary>Gets or sets the label: 16 labels separated by <c>|</c> for IEEE C37.118-2011, else 256 characters.</summary>
    public string Label { get; set; } = "";

    public int LoadOrder { get; set; }
}
