// Stand-in for the outside library's device model (Gemstone.Timeseries.Model.Device): a PMU.

using Gemstone.Data.Model;

namespace Gemstone.Timeseries.Model;

/// <summary>
/// A row of the Device table.
/// </summary>
public partial class Device
{
    [PrimaryKey(true)]
    public int ID { get; set; }

    public string Acronym { get; set; } = "";

    public string? Name { get; set; }

    public double? Longitude { get; set; }

    public double? Latitude { get; set; }

    public bool Enabled { get; set; }
}
