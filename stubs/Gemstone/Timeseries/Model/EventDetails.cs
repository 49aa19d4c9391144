// Stand-in for the outside library's event model (Gemstone.Timeseries.Model.EventDetails): the event an
// alarm measurement opened (StartTime) and closed (EndTime), its type and JSON details.

using Gemstone.Data.Model;

namespace Gemstone.Timeseries.Model;

/// <summary>
/// A row of the EventDetails table.
/// </summary>
public partial class EventDetails
{
    [PrimaryKey(true)]
    public int ID { get; set; }

    /// <summary>Gets or sets the ID of the event: the AlarmID of its alarm measurements.</summary>
    public Guid EventGuid { get; set; }

    /// <summary>Gets or sets the event type: the [EventType] name of the details' type.</summary>
    public string Type { get; set; } = "";

    /// <summary>Gets or sets the details as JSON.</summary>
    public string Details { get; set; } = "";

    public DateTime StartTime { get; set; }

    public DateTime? EndTime { get; set; }
}
