using Gemstone.Data.Model;
using Gemstone.PhasorProtocols;

namespace openHistorian.Model;

/// <summary>
/// A device of an output stream.
/// </summary>
public class OutputStreamDevice
{
    [PrimaryKey(true)]
    public int ID { get; set; }

    /// <summary>Gets or sets the ID of the output stream.</summary>
    public int AdapterID { get; set; }

    public int IDCode { get; set; }

    public string Acronym { get; set; } = "";

    public string Name { get; set; } = "";

    public DataFormat PhasorDataFormat { get; set; } = DataFormat.FloatingPoint;

    public DataFormat FrequencyDataFormat { get; set; } = DataFormat.FloatingPoint;

    public DataFormat AnalogDataFormat { get; set; } = DataFormat.FloatingPoint;

    public CoordinateFormat CoordinateFormat { get; set; } = CoordinateFormat.Polar;

    public int LoadOrder { get; set; }

    public bool Enabled { get; set; }
}
