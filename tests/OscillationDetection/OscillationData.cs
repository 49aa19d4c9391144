using System.Data;
using System.Globalization;
using System.Text;
using Gemstone;
using Gemstone.Data;
using Gemstone.Diagnostics;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using Measurement = Gemstone.Timeseries.Measurement;

namespace Tests.Oscillation;

// The detection logs through one static log, so its tests run one at a time.
[CollectionDefinition("Oscillation", DisableParallelization = true)]
public class OscillationCollection;

/// <summary>
/// A configuration database made from the program's schema with PMUs (bus voltage, line current and
/// frequency each) and two alarm measurements, and the measurements of those PMUs: 230 kV, the current
/// 10° behind the voltage (≈196 MW, 35 MVAr at 500 A), P oscillating as each test asks.
/// </summary>
public sealed class OscillationData : ConfigDatabase
{
    public const int Fps = 30;
    public static readonly DateTime Start = new(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private const double Voltage = 230000.0 / 1.7320508075688772, VoltageAngle = 20.0, CurrentAngle = 10.0, Current = 500.0;
    private readonly Random m_noise = new(7);

    public OscillationData(int devices) : base("oscillation")
    {
        Devices = devices;
        using AdoDataConnection connection = new(ConnectionString);

        for (int i = 1; i <= devices; i++)
        {
            connection.ExecuteNonQuery("INSERT INTO Device(Acronym, Name, Longitude, Latitude) VALUES({0}, {1}, {2}, {3})", $"PMU{i}", $"Substation {i}", -80.0 - i, 30.0 + i);
            object deviceID = connection.ExecuteScalar("SELECT ID FROM Device WHERE Acronym = {0}", $"PMU{i}")!;
            connection.ExecuteNonQuery("INSERT INTO Phasor(DeviceID, Label, AlternateLabel, SourceIndex, BaseKV) VALUES({0}, 'BUS V', NULL, 1, 230), ({0}, 'LINE I', {1}, 2, 230)", deviceID, $"Line {i}");

            foreach ((string suffix, string signalType, int? index) in new (string, string, int?)[] { ("VM", "VPHM", 1), ("VA", "VPHA", 1), ("IM", "IPHM", 2), ("IA", "IPHA", 2), ("F", "FREQ", null) })
                AddMeasurement(connection, deviceID, $"PMU{i}:{suffix}", signalType, index);
        }

        AddMeasurement(connection, null, "OSC!ALARM", "ALRM", null);
        AddMeasurement(connection, null, "OSC!ALARM2", "ALRM", null);
    }

    public int Devices { get; }

    /// <summary>The signal types the detector takes.</summary>
    public const string Inputs = "inputMeasurementKeys={FILTER ActiveMeasurements WHERE SignalType IN ('IPHM', 'IPHA', 'VPHM', 'VPHA', 'FREQ')}; framesPerSecond=30; ";

    /// <summary>The configuration tables as the session hands them to adapters.</summary>
    public DataSet LoadDataSource()
    {
        using AdapterSession session = new(ConnectionString);
        session.Start();
        return session.DataSource;
    }

    /// <summary>
    /// Creates and initializes a detector over all PMUs as the session does, logging its status messages into <paramref name="messages"/>
    /// and its published alarms into <paramref name="alarms"/>.
    /// </summary>
    public T CreateDetector<T>(DataSet source, string settings, List<string>? messages = null, List<AlarmMeasurement>? alarms = null) where T : AdapterBase, new()
    {
        T detector = new() { Name = "OSC", ConnectionString = Inputs + settings, DataSource = source };
        detector.StatusMessage += (_, level, message) => messages?.Add($"{level}: {message}");
        detector.NewMeasurements += (_, measurements) => alarms?.AddRange(measurements.OfType<AlarmMeasurement>());
        detector.Initialize();
        return detector;
    }

    /// <summary>The point tags of the CSV columns and of the values of <see cref="Rows"/>.</summary>
    public string[] Columns => Enumerable.Range(1, Devices).SelectMany(i => new[] { "VM", "VA", "IM", "IA", "F" }.Select(suffix => $"PMU{i}:{suffix}")).ToArray();

    /// <summary>
    /// The values of each frame of <paramref name="seconds"/> seconds; <paramref name="oscillation"/> gives the P
    /// oscillation (MW) of a PMU (1-based) at a time (s); frames where <paramref name="missing"/> holds are left out.
    /// </summary>
    public IEnumerable<(DateTime Time, double[] Values)> Rows(double seconds, Func<int, double, double> oscillation, Func<double, bool>? missing = null)
    {
        for (int frame = 0; frame < seconds * Fps; frame++)
        {
            double time = frame / (double)Fps;

            if (missing?.Invoke(time) ?? false)
                continue;

            yield return (Start.AddTicks(frame * TimeSpan.TicksPerSecond / Fps), Enumerable.Range(1, Devices).SelectMany(i =>
            {
                double current = Current + oscillation(i, time) * 1e6 / (3.0 * Voltage * Math.Cos((CurrentAngle - VoltageAngle) * Math.PI / 180.0)) + (m_noise.NextDouble() - 0.5) * 0.6;
                return new[] { Voltage, VoltageAngle, current, CurrentAngle, 60.0 };
            }).ToArray());
        }
    }

    /// <summary>The measurements of <see cref="Rows"/>, keyed by the signals of <paramref name="source"/>.</summary>
    public IEnumerable<IMeasurement[]> Frames(DataSet source, double seconds, Func<int, double, double> oscillation, Func<double, bool>? missing = null)
    {
        MeasurementKey[] keys = Columns.Select(column => AdapterBase.ParseInputMeasurementKeys(source, false, column).Single()).ToArray();

        foreach ((DateTime time, double[] values) in Rows(seconds, oscillation, missing))
            yield return values.Select((value, i) => (IMeasurement)new Measurement { Metadata = keys[i].Metadata, Timestamp = time, Value = value }).ToArray();
    }

    /// <summary>Writes <see cref="Rows"/> as the replay CSV.</summary>
    public string WriteCsv(double seconds, Func<int, double, double> oscillation)
    {
        string path = Path.Combine(Folder, "pmus.csv");
        StringBuilder csv = new($"Timestamp,{string.Join(",", Columns)}{Environment.NewLine}");

        foreach ((DateTime time, double[] values) in Rows(seconds, oscillation))
            csv.AppendLine($"{time.ToString("O", CultureInfo.InvariantCulture)},{string.Join(",", values.Select(value => value.ToString("R", CultureInfo.InvariantCulture)))}");

        File.WriteAllText(path, csv.ToString());
        return path;
    }

    /// <summary>A sinusoid of <paramref name="amplitude"/> MW at <paramref name="frequency"/> Hz from <paramref name="from"/> to <paramref name="to"/> seconds.</summary>
    public static double Sine(double time, double amplitude, double frequency, double from, double to) =>
        time >= from && time < to ? amplitude * Math.Sin(2.0 * Math.PI * frequency * (time - from)) : 0.0;
}
