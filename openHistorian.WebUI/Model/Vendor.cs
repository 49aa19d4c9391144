using Gemstone.Data.Model;

namespace openHistorian.Model;

/// <summary>
/// A device vendor; its acronym is part of the point tags of its devices' measurements.
/// </summary>
public class Vendor
{
    [PrimaryKey(true)]
    public int ID { get; set; }

    public string Acronym { get; set; } = "";

    public string Name { get; set; } = "";

    public string? URL { get; set; }
}
