// Stand-in for the adapter that reads SCADA points from a PI historian server (PIAdapters.PIBufferAdapter):
// no PI server is reachable here, so the archive is a CSV file named in the connection string
// (FileName=...). Its first line names the columns: "Timestamp", then one column per PI tag; every other
// line holds a UTC timestamp (ISO 8601) and the tags' values at that time, an empty cell being no value.
// The adapter the host loads becomes Default, through which other adapters read the archive.

using System.ComponentModel;
using System.Globalization;
using System.Text;
using Gemstone.Timeseries.Adapters;

namespace PIAdapters;

/// <summary>
/// Reads archived values of PI tags.
/// </summary>
[Description("PI Buffer: reads archived values of PI tags (here from a CSV file).")]
public class PIBufferAdapter : FacileActionAdapterBase
{
    /// <summary>Gets or sets the adapter that the host loaded last; null when none is loaded.</summary>
    public static PIBufferAdapter? Default { get; set; }

    /// <summary>Gets or sets the CSV file that holds the archive.</summary>
    [ConnectionStringParameter]
    [Description("The CSV file that holds the archived values of the PI tags.")]
    [DefaultValue("")]
    public string FileName { get; set; } = "";

    public override string Status
    {
        get
        {
            StringBuilder status = new(base.Status);
            status.AppendLine($"           File name: {FileName}");
            return status.ToString();
        }
    }

    public override void Initialize()
    {
        base.Initialize();

        if (!File.Exists(FileName))
            throw new FileNotFoundException($"PI archive file \"{FileName}\" does not exist.", FileName);

        Default = this;
    }

    /// <summary>
    /// Reads the values of <paramref name="tagNames"/> from <paramref name="start"/> to <paramref name="end"/>:
    /// the archived values when <paramref name="intervalSeconds"/> is 0, else values interpolated every
    /// <paramref name="intervalSeconds"/> seconds from <paramref name="start"/> (only within the span the tag
    /// has values for). A tag the archive does not hold is left out of the result.
    /// </summary>
    public Dictionary<string, List<(DateTime time, double value)>> ReadBuffer(DateTime start, DateTime end, string[] tagNames, int intervalSeconds)
    {
        Dictionary<string, List<(DateTime time, double value)>> archive = ReadArchive(tagNames);
        Dictionary<string, List<(DateTime time, double value)>> result = [];

        foreach ((string tag, List<(DateTime time, double value)> values) in archive)
        {
            if (intervalSeconds <= 0)
            {
                result[tag] = values.Where(point => point.time >= start && point.time <= end).ToList();
                continue;
            }

            List<(DateTime time, double value)> interpolated = [];

            for (DateTime time = start; time <= end; time = time.AddSeconds(intervalSeconds))
            {
                int next = values.FindIndex(point => point.time >= time);

                if (next < 0 || next == 0 && values[0].time > time)
                    continue;

                (DateTime time, double value) after = values[next], before = values[Math.Max(next - 1, 0)];
                double span = (after.time - before.time).TotalSeconds;
                interpolated.Add((time, after.time == time || span == 0.0D ? after.value : before.value + (after.value - before.value) * (time - before.time).TotalSeconds / span));
            }

            result[tag] = interpolated;
        }

        return result;
    }

    protected override void Dispose(bool disposing)
    {
        if (Default == this)
            Default = null;

        base.Dispose(disposing);
    }

    // The values of the requested tags that the file has a column for, in time order.
    private Dictionary<string, List<(DateTime time, double value)>> ReadArchive(string[] tagNames)
    {
        using StreamReader reader = new(FileName);
        string[] columns = (reader.ReadLine() ?? "").Split(',').Select(column => column.Trim()).ToArray();
        Dictionary<string, List<(DateTime time, double value)>> archive = [];
        string? line;

        foreach (string tag in tagNames.Where(tag => Array.IndexOf(columns, tag, 1) > 0))
            archive[tag] = [];

        while ((line = reader.ReadLine()) is not null)
        {
            string[] fields = line.Split(',');

            if (fields[0].Trim().Length == 0)
                continue;

            DateTime time = DateTime.Parse(fields[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

            foreach ((string tag, List<(DateTime time, double value)> values) in archive)
            {
                int column = Array.IndexOf(columns, tag, 1);

                if (column < fields.Length && fields[column].Trim().Length > 0)
                    values.Add((time, double.Parse(fields[column], CultureInfo.InvariantCulture)));
            }
        }

        foreach (List<(DateTime time, double value)> values in archive.Values)
            values.Sort((left, right) => left.time.CompareTo(right.time));

        return archive;
    }
}
