// Stand-in for the outside library's alarm measurement (Gemstone.Timeseries.AlarmMeasurement): a
// measurement that opens (Value 1) or closes (Value 0) the event AlarmID; its details travel as JSON with
// the [EventType] name of their type, which the host writes into EventDetails (and from which an alarm
// raised without details reads them).

using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Gemstone.Configuration;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Timeseries.Model;
using Microsoft.Data.Sqlite;

namespace Gemstone.Timeseries;

/// <summary>
/// A measurement that opens or closes an event.
/// </summary>
public class AlarmMeasurement : Measurement
{
    private static readonly JsonSerializerOptions s_options = new() { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };

    /// <summary>Gets or sets the ID of the event; the open and the close of one event share it.</summary>
    public Guid AlarmID { get; set; }

    /// <summary>Gets or sets when the event began or ended, if not at <see cref="Measurement.Timestamp"/>.</summary>
    public Ticks AlarmTimestamp { get; set; }

    /// <summary>Gets the event's details as JSON, null when none were set.</summary>
    public string? AlarmDetails { get; private set; }

    /// <summary>Gets the event type of the details: the <see cref="EventTypeAttribute"/> name of their type.</summary>
    public string? AlarmType { get; private set; }

    /// <summary>Sets the event's details; null details clear them but keep the type.</summary>
    public void SetAlarmDetails<T>(T details)
    {
        AlarmType = typeof(T).GetCustomAttribute<EventTypeAttribute>()?.Name ?? typeof(T).Name;
        AlarmDetails = details is null ? null : JsonSerializer.Serialize(details, s_options);
    }

    /// <summary>
    /// Gets the event's details; when none were set, those of its row in the EventDetails table of the configured
    /// database; default when there are none.
    /// </summary>
    public T? GetAlarmDetails<T>() => (AlarmDetails ?? StoredDetails()) is { Length: > 0 } details ? JsonSerializer.Deserialize<T>(details, s_options) : default;

    private string? StoredDetails()
    {
        try
        {
            using AdoDataConnection connection = new(Settings.Instance);
            return new TableOperations<EventDetails>(connection).QueryRecordWhere("EventGuid = {0}", AlarmID)?.Details;
        }
        catch (SqliteException)
        {
            return null;
        }
    }
}
