// Stand-in for the outside library's alarm helpers (Gemstone.Timeseries.AlarmMeasurementExtension.GetType):
// the event type name under which the details of a type are stored in EventDetails.Type.

using System.Reflection;
using Gemstone.Data.Model;

namespace Gemstone.Timeseries;

/// <summary>
/// Helpers for alarm measurements and their event details.
/// </summary>
public static class AlarmMeasurementExtension
{
    /// <summary>Gets the event type of <typeparamref name="T"/>: its <see cref="EventTypeAttribute"/> name, as <see cref="AlarmMeasurement.SetAlarmDetails{T}"/> records it.</summary>
    public static string GetType<T>() where T : IEventType => typeof(T).GetCustomAttribute<EventTypeAttribute>()?.Name ?? typeof(T).Name;
}
