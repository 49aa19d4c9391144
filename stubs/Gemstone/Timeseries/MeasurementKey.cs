// Stand-in for the outside library's measurement key (Gemstone.Timeseries.MeasurementKey): the identity of
// a signal, "SOURCE:ID" plus its signal ID. Keys are cached by signal ID; the cache is filled from the
// ActiveMeasurements table of each adapter's DataSource.

using System.Collections.Concurrent;
using System.Data;
using System.Globalization;

namespace Gemstone.Timeseries;

/// <summary>
/// The identity of a signal. Two keys are equal when their signal IDs are.
/// </summary>
public sealed partial class MeasurementKey : IEquatable<MeasurementKey>
{
    private static readonly ConcurrentDictionary<Guid, MeasurementKey> s_keys = new();

    /// <summary>The key of no signal.</summary>
    public static readonly MeasurementKey Undefined = new(Guid.Empty, "__", 0);

    private MeasurementKey(Guid signalID, string source, ulong id)
    {
        SignalID = signalID;
        Source = source;
        ID = id;
        Metadata = new MeasurementMetadata(this);
    }

    /// <summary>Gets the signal ID.</summary>
    public Guid SignalID { get; }

    /// <summary>Gets the source (archive) name of the key.</summary>
    public string Source { get; }

    /// <summary>Gets the numeric ID of the signal within its source.</summary>
    public ulong ID { get; }

    /// <summary>Gets what is known of the signal.</summary>
    public MeasurementMetadata Metadata { get; private set; }

    /// <summary>Gets the cached key of <paramref name="signalID"/>, or <see cref="Undefined"/>.</summary>
    public static MeasurementKey LookUpBySignalID(Guid signalID) => s_keys.TryGetValue(signalID, out MeasurementKey? key) ? key : Undefined;

    /// <summary>Gets the cached key "<paramref name="source"/>:<paramref name="id"/>", or <see cref="Undefined"/>.</summary>
    public static MeasurementKey LookUpBySource(string source, ulong id) =>
        s_keys.Values.FirstOrDefault(key => key.ID == id && string.Equals(key.Source, source, StringComparison.OrdinalIgnoreCase)) ?? Undefined;

    /// <summary>
    /// Caches the key of <paramref name="signalID"/> with its "SOURCE:ID" text (<paramref name="key"/>) and
    /// metadata; an existing key of that signal keeps its instance and gets the new metadata.
    /// </summary>
    public static MeasurementKey CreateOrUpdate(Guid signalID, string key, string? tagName = null, double adder = 0.0D, double multiplier = 1.0D)
    {
        if (signalID == Guid.Empty)
            return Undefined;

        string[] parts = key.Split(':');
        string source = parts.Length == 2 ? parts[0].Trim() : "";
        ulong id = parts.Length == 2 && ulong.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong value) ? value : 0;

        MeasurementKey measurementKey = s_keys.GetOrAdd(signalID, _ => new MeasurementKey(signalID, source, id));

        if (measurementKey.Source != source || measurementKey.ID != id)
            measurementKey = s_keys[signalID] = new MeasurementKey(signalID, source, id);

        measurementKey.Metadata = new MeasurementMetadata(measurementKey, tagName, adder, multiplier);
        return measurementKey;
    }

    /// <summary>
    /// Caches the key of every row of an ActiveMeasurements table (columns ID "SOURCE:ID", SignalID and,
    /// when present, PointTag, Adder, Multiplier).
    /// </summary>
    public static void EstablishCache(DataTable activeMeasurements)
    {
        foreach (DataRow row in activeMeasurements.Rows)
            CreateOrUpdate(row);
    }

    /// <summary>Caches the key of a row of an ActiveMeasurements table; <see cref="Undefined"/> for a row without a signal ID.</summary>
    public static MeasurementKey CreateOrUpdate(DataRow activeMeasurement)
    {
        DataColumnCollection columns = activeMeasurement.Table.Columns;
        object Column(string name) => columns.Contains(name) ? activeMeasurement[name] : DBNull.Value;

        return !Guid.TryParse(Column("SignalID").ToString(), out Guid signalID) ? Undefined : CreateOrUpdate(signalID, Column("ID").ToString() ?? "",
            Column("PointTag") as string,
            Column("Adder") is DBNull ? 0.0D : Convert.ToDouble(Column("Adder"), CultureInfo.InvariantCulture),
            Column("Multiplier") is DBNull ? 1.0D : Convert.ToDouble(Column("Multiplier"), CultureInfo.InvariantCulture));
    }

    public bool Equals(MeasurementKey? other) => other is not null && SignalID == other.SignalID;

    public override bool Equals(object? obj) => Equals(obj as MeasurementKey);

    public override int GetHashCode() => SignalID.GetHashCode();

    public static bool operator ==(MeasurementKey? left, MeasurementKey? right) => left?.Equals(right) ?? right is null;

    public static bool operator !=(MeasurementKey? left, MeasurementKey? right) => !(left == right);

    /// <summary>Gets the key as "SOURCE:ID".</summary>
    public override string ToString() => $"{Source}:{ID}";
}
