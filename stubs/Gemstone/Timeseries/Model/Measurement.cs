// Stand-in for the outside library's measurement data model (Gemstone.Timeseries.Model.Measurement): a row of the
// Measurement table.

using Gemstone.Data.Model;

namespace Gemstone.Timeseries.Model;

/// <summary>
/// A measurement (signal) of the configuration.
/// </summary>
public class Measurement
{
    [PrimaryKey(true)]
    public int PointID { get; set; }

    public Guid SignalID { get; set; }

    public int? HistorianID { get; set; }

    public int? DeviceID { get; set; }

    public string? PointTag { get; set; }

    public string? AlternateTag { get; set; }

    public string? AlternateTag2 { get; set; }

    public string? AlternateTag3 { get; set; }

    public int SignalTypeID { get; set; }

    public int? PhasorSourceIndex { get; set; }

    public string SignalReference { get; set; } = "";

    public string? Description { get; set; }

    public bool Internal { get; set; } = true;

    public bool Subscribed { get; set; }

    public bool Manual { get; set; }

    public bool Enabled { get; set; }
}
