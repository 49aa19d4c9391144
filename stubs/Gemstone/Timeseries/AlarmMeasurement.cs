// Stand-in for the outside library's alarm measurement (Gemstone.Timeseries.AlarmMeasurement): a
// measurement that opens (Value 1) or closes (Value 0) the event AlarmID; its details travel as JSON with
// the [EventType] name of their type, which the host writes into EventDetails.

using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Gemstone.Data.Model;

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

    /// <summary>Gets the event's details; default when none were set.</summary>
    public T? GetAlarmDetails<T>() => AlarmDetails is null ? default : JsonSerializer.Deserialize<T>(AlarmDetails, s_options);
}
