using System.Globalization;
using System.Text;
using Gemstone.Data;

namespace Tests.SourceLocation;

/// <summary>
/// A configuration database made from the program's schema with one PMU per line (a 230 kV bus voltage, the
/// line's current and the bus frequency), and a CSV of their measurements in which an oscillation starts at
/// one time on every line: the source line's power swings in phase with its bus frequency (energy flows
/// out of it), the other lines' swings are smaller and lag further, so less energy flows through them.
/// </summary>
public sealed class LineData : ConfigDatabase
{
    public const double VoltagePerPhase = 230000.0 / 1.7320508075688772;

    public LineData(int lines) : base("defcomputation")
    {
        using AdoDataConnection connection = new(ConnectionString);

        for (int i = 1; i <= lines; i++)
        {
            connection.ExecuteNonQuery("INSERT INTO Device(Acronym, Name, Longitude, Latitude) VALUES({0}, {1}, {2}, {3})", $"PMU{i}", $"SUB{i}", -80.0 - i, 30.0 + i);
            object deviceID = connection.ExecuteScalar("SELECT ID FROM Device WHERE Acronym = {0}", $"PMU{i}")!;
            connection.ExecuteNonQuery("INSERT INTO Phasor(DeviceID, Label, SourceIndex, BaseKV) VALUES({0}, 'BUS', 1, 230)", deviceID);
            connection.ExecuteNonQuery("INSERT INTO Phasor(DeviceID, Label, SourceIndex, BaseKV) VALUES({0}, {1}, 2, 230)", deviceID, $"LINE{i}");

            foreach ((string suffix, string signalType, int? index) in new (string, string, int?)[] { ("VM", "VPHM", 1), ("VA", "VPHA", 1), ("IM", "IPHM", 2), ("IA", "IPHA", 2), ("F", "FREQ", null) })
                AddMeasurement(connection, deviceID, $"PMU{i}:{suffix}", signalType, index);
        }

        AddMeasurement(connection, null, "OSC-ALARM", "ALRM", null);
        AddMeasurement(connection, null, "DEF-ALARM", "ALRM", null);
    }

    /// <summary>
    /// Writes the CSV of the lines at <paramref name="fps"/> frames per second for <paramref name="seconds"/> from
    /// 2024-01-01 00:00:00 UTC. From <paramref name="start"/> s on, line k's power swings by <paramref name="swings"/>[k]
    /// MW at <paramref name="frequency"/> Hz, lagging its bus frequency's swing (±0.02 Hz) by <paramref name="lags"/>[k]
    /// degrees, and its reactive power by <paramref name="reactiveRatio"/> times as much, 90° off; each bus swings 20°
    /// behind the one before. <paramref name="change"/> may alter a line's values (line, time, values VM, VA, IM, IA, F;
    /// NaN leaves the cell empty).
    /// </summary>
    public string WriteCsv(int fps, int seconds, double start, double frequency, double[] swings, double[] lags, double reactiveRatio, Action<int, double, double[]>? change = null)
    {
        string path = Path.Combine(Folder, "lines.csv");
        int lines = swings.Length;
        double[] angles = Enumerable.Range(0, lines).Select(i => 5.0 * i).ToArray();
        Random random = new(1);
        StringBuilder csv = new("Timestamp");

        for (int i = 1; i <= lines; i++)
            csv.Append($",PMU{i}:VM,PMU{i}:VA,PMU{i}:IM,PMU{i}:IA,PMU{i}:F");

        csv.AppendLine();

        for (int frame = 0; frame < fps * seconds; frame++)
        {
            double time = frame / (double)fps;
            csv.Append(new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddTicks(frame * TimeSpan.TicksPerSecond / fps).ToString("O", CultureInfo.InvariantCulture));

            for (int k = 0; k < lines; k++)
            {
                double on = time >= start ? 1.0 : 0.0;
                double phase = 2 * Math.PI * frequency * (time - start) - k * 20.0 * Math.PI / 180;
                double deviation = on * 0.02 * Math.Cos(phase) + 0.0005 * Noise(random);
                double p = (100.0 - 10.0 * k + on * swings[k] * Math.Cos(phase - lags[k] * Math.PI / 180) + 0.1 * Noise(random)) * 1e6;
                double q = (20.0 + on * reactiveRatio * swings[k] * Math.Sin(phase) + 0.1 * Noise(random)) * 1e6;
                double voltage = VoltagePerPhase * (1 + 0.0005 * Noise(random));
                angles[k] = Wrap(angles[k] + 360.0 * deviation / fps);

                // S = 3·V·conj(I): the current lags the voltage by the power angle.
                double[] values = [voltage, angles[k], Math.Sqrt(p * p + q * q) / (3 * voltage), Wrap(angles[k] - Math.Atan2(q, p) * 180 / Math.PI), 60.0 + deviation];
                change?.Invoke(k + 1, time, values);

                foreach ((double value, string format) in values.Zip(["F2", "F4", "F3", "F4", "F5"]))
                    csv.Append(',').Append(double.IsNaN(value) ? "" : value.ToString(format, CultureInfo.InvariantCulture));
            }

            csv.AppendLine();
        }

        File.WriteAllText(path, csv.ToString());
        return path;
    }

    private static double Noise(Random random) => random.NextDouble() + random.NextDouble() + random.NextDouble() - 1.5;

    private static double Wrap(double degrees) => degrees - 360.0 * Math.Ceiling((degrees - 180.0) / 360.0);
}
