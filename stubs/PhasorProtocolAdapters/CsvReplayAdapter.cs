// Stand-in for the PMU device connections of the outside library (PhasorProtocolAdapters): an input
// adapter that replays measurements from a CSV file named in its connection string (FileName=...), as
// fast as the host takes them. The first line names the signals: "Timestamp" and then one column per
// signal (point tag, signal ID or SOURCE:ID key); every other line holds a UTC timestamp (ISO 8601) and
// the values, an empty cell being no measurement; a cell holding a GUID raises an alarm (Value 1) of the
// event of that ID, whose details are those of its EventDetails row.

using System.ComponentModel;
using System.Globalization;
using System.Text;
using Gemstone;
using Gemstone.Diagnostics;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;

namespace PhasorProtocolAdapters;

/// <summary>
/// Replays measurements from a CSV file in place of PMU connections.
/// </summary>
[Description("CSV Replay: replays measurements from a CSV file in place of PMU connections.")]
public class CsvReplayAdapter : InputAdapterBase
{
    private Thread? m_replay;
    private volatile bool m_stopping;
    private long m_rows;

    /// <summary>Gets or sets the CSV file to replay.</summary>
    [ConnectionStringParameter]
    [Description("The CSV file to replay.")]
    [DefaultValue("")]
    public string FileName { get; set; } = "";

    public override string Status
    {
        get
        {
            StringBuilder status = new(base.Status);
            status.AppendLine($"           File name: {FileName}");
            status.AppendLine($"       Rows replayed: {Interlocked.Read(ref m_rows):N0}");
            return status.ToString();
        }
    }

    public override void Initialize()
    {
        base.Initialize();

        if (!File.Exists(FileName))
            throw new FileNotFoundException($"CSV file \"{FileName}\" does not exist.", FileName);
    }

    protected override void AttemptConnection()
    {
        m_stopping = false;
        m_replay = new Thread(Replay) { IsBackground = true, Name = Name };
        m_replay.Start();
    }

    protected override void AttemptDisconnection()
    {
        m_stopping = true;

        if (m_replay is not null && m_replay != Thread.CurrentThread)
            m_replay.Join();
    }

    private void Replay()
    {
        try
        {
            using StreamReader reader = new(FileName);
            MeasurementKey[] keys = (reader.ReadLine() ?? "").Split(',').Skip(1).Select(column => ParseInputMeasurementKeys(DataSource, false, column).Single()).ToArray();
            string? line;

            while (!m_stopping && (line = reader.ReadLine()) is not null)
            {
                string[] fields = line.Split(',');

                if (fields[0].Trim().Length == 0)
                    continue;

                Ticks timestamp = DateTime.Parse(fields[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                List<IMeasurement> measurements = [];

                for (int i = 1; i < fields.Length && i <= keys.Length; i++)
                {
                    if (Guid.TryParse(fields[i], out Guid alarmID))
                        measurements.Add(new AlarmMeasurement { Metadata = keys[i - 1].Metadata, AlarmID = alarmID, Value = 1.0D, Timestamp = timestamp });
                    else if (fields[i].Trim().Length > 0)
                        measurements.Add(new Measurement { Metadata = keys[i - 1].Metadata, Value = double.Parse(fields[i], CultureInfo.InvariantCulture), Timestamp = timestamp });
                }

                OnNewMeasurements(measurements);
                Interlocked.Increment(ref m_rows);
            }

            OnStatusMessage(MessageLevel.Info, $"Replay of \"{FileName}\" {(m_stopping ? "stopped" : "finished")} after {Interlocked.Read(ref m_rows):N0} rows.");
        }
        catch (Exception ex)
        {
            OnProcessException(MessageLevel.Error, ex);
        }
    }
}
