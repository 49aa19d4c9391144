using System.Globalization;
using System.Text;
using Gemstone.Data;

namespace Tests.Islanding;

/// <summary>
/// A configuration database made from the program's schema, with PMUs (a voltage phasor and a frequency each),
/// and a CSV of their measurements in which some PMUs drift off 60 Hz for a while.
/// </summary>
public sealed class PmuData : ConfigDatabase
{
    public PmuData(int devices) : base("islanding")
    {
        using AdoDataConnection connection = new(ConnectionString);

        for (int i = 1; i <= devices; i++)
        {
            connection.ExecuteNonQuery("INSERT INTO Device(Acronym, Longitude, Latitude) VALUES({0}, {1}, {2})", $"PMU{i}", -80.0 - i, 30.0 + i);
            object deviceID = connection.ExecuteScalar("SELECT ID FROM Device WHERE Acronym = {0}", $"PMU{i}")!;
            connection.ExecuteNonQuery("INSERT INTO Phasor(DeviceID, Label, SourceIndex) VALUES({0}, 'V1', 1)", deviceID);

            foreach ((string suffix, string signalType, int? index) in new (string, string, int?)[] { ("VM", "VPHM", 1), ("VA", "VPHA", 1), ("F", "FREQ", null) })
                AddMeasurement(connection, deviceID, $"PMU{i}:{suffix}", signalType, index);
        }

        AddMeasurement(connection, null, "ISLAND!ALARM", "ALRM", null);
        AddMeasurement(connection, null, "ISLAND!ALARM2", "ALRM", null);
    }

    /// <summary>
    /// Writes the CSV of <paramref name="devices"/> PMUs at <paramref name="fps"/> frames per second from
    /// 2024-01-01 00:00:00 UTC; the <paramref name="drifting"/> PMUs run at 60.1 Hz from
    /// <paramref name="driftStart"/> to <paramref name="driftEnd"/> seconds, so their angles turn against the others.
    /// </summary>
    public string WriteCsv(int devices, int[] drifting, int fps, int seconds, double driftStart, double driftEnd)
    {
        string path = Path.Combine(Folder, "pmus.csv");
        double[] angles = Enumerable.Range(0, devices).Select(i => 10.0 * i).ToArray();
        StringBuilder csv = new("Timestamp");

        for (int i = 1; i <= devices; i++)
            csv.Append($",PMU{i}:VM,PMU{i}:VA,PMU{i}:F");

        csv.AppendLine();

        for (int frame = 0; frame < fps * seconds; frame++)
        {
            double time = frame / (double)fps;
            csv.Append(new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddTicks(frame * TimeSpan.TicksPerSecond / fps).ToString("O", CultureInfo.InvariantCulture));

            for (int i = 0; i < devices; i++)
            {
                double frequency = drifting.Contains(i + 1) && time >= driftStart && time < driftEnd ? 60.1 : 60.0;
                angles[i] = ((angles[i] + 360.0 * (frequency - 60.0) / fps + 180.0) % 360.0 + 360.0) % 360.0 - 180.0;
                csv.Append(FormattableString.Invariant($",230000,{angles[i]:F4},{frequency:F4}"));
            }

            csv.AppendLine();
        }

        File.WriteAllText(path, csv.ToString());
        return path;
    }
}
