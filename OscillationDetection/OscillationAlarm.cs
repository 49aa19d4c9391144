/*
 * Holds the details of a detected oscillation event and renders them as a plain-text report.
 * OscillationAlarm carries signal identifiers, labels, frequency, magnitude, alarm time and an
 * array of DataPoint samples. The WriteToFile extension reads only the time, labels, current tag,
 * frequency and magnitude, and can pass the time through a caller-supplied converter first.
 */
using System;
using System.Web;
using Gemstone.Data.Model;
using Gemstone.Timeseries.Adapters;

namespace OscillationDetection;


[EventType("oscillation")]
[UIResourceAttribute("AdaptersUI", ".EventDetails.OscillationEvent.main.js")]
[UIResourceAttribute("AdaptersUI", ".EventDetails.OscillationEvent.chunk.js")]
public class OscillationAlarm : IEventType
{

    public Guid SignalTag { get; set; }

    public string Name { get; set; }

    public Guid VoltageSignalID {get; set;}
    public double Frequency { get; set; }

    public double Magnitude { get; set; }

    public DateTime AlarmTime { get; set; }

    public string DeviceLabel { get; set; }
    public string PhasorLabel { get; set; }

    public string CurrentTag { get; set; }

    public string[] Tags { get; set; }

    public double[][] LatLong { get; set; }

    public DataPoint[] Data { get; set; }
}
public static class OscillationAlarmExtension
{
    public static string WriteToFile(this OscillationAlarm details, Func<DateTime, DateTime> reportTimeConverter = null)
    {
        var msg = new System.Text.StringBuilder();
        // A null converter leaves AlarmTime as stored, so the report shows the alarm's own time.
        var time = reportTimeConverter is null ? details.AlarmTime : reportTimeConverter(details.AlarmTime);

        msg.AppendFormat("Alarm time: {0}", time);
        msg.AppendLine();
        // The device and phasor labels are joined by a double underscore, as in "Bus1__Va".
        msg.AppendFormat("Alarm location: {0}__{1}", details.DeviceLabel, details.PhasorLabel);
        msg.AppendLine();
        msg.AppendFormat("Alarm phasor: {0}", details.CurrentTag);
        msg.AppendLine();
        // G3 keeps three significant digits, so 0.84721 prints as 0.847.
        msg.AppendFormat("Alarm frequency: {0:G3} Hz", details.Frequency);
        msg.AppendLine();
        msg.AppendFormat("Alarm Magnitude: {0:G3}", details.Magnitude);
        msg.AppendLine();

        return msg.ToString();
    }
}

public class DataPoint
{
    public double Value { get; set; }
    public double DeTrendValue { get; set; }
    public double DeTrendMin { get; set; }
    public double DeTrendMax { get; set; }
    public double DftMag { get; set; }
}
