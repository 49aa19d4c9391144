using Gemstone.Data.Model;

namespace openHistorian.Model;

/// <summary>
/// An output stream (concentrator) that sends on the data of its devices.
/// </summary>
public class OutputStream
{
    [PrimaryKey(true)]
    public int ID { get; set; }

    public string Acronym { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>Gets or sets the settings, e.g. <c>dataFormat</c>, <c>coordinateFormat</c>, <c>PhasorProtocol</c>.</summary>
    public string ConnectionString { get; set; } = "";

    public bool Enabled { get; set; }
}
