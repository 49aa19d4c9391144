// Stand-in for the outside library's measurement types (Gemstone.Timeseries.IMeasurement, Measurement,
// MeasurementMetadata, MeasurementDictionary): one timestamped value of a signal.

namespace Gemstone.Timeseries;

/// <summary>
/// One timestamped value of a signal.
/// </summary>
public interface IMeasurement
{
    /// <summary>Gets the signal ID of the measurement (empty without metadata).</summary>
    Guid ID { get; }

    /// <summary>Gets the key of the measurement's signal (<see cref="MeasurementKey.Undefined"/> without metadata).</summary>
    MeasurementKey Key { get; }

    /// <summary>Gets or sets what is known of the measurement's signal.</summary>
    MeasurementMetadata Metadata { get; set; }

    /// <summary>Gets or sets the raw value.</summary>
    double Value { get; set; }

    /// <summary>Gets the value with the signal's multiplier and adder applied.</summary>
    double AdjustedValue { get; }

    /// <summary>Gets or sets the time of the value.</summary>
    Ticks Timestamp { get; set; }
}

/// <summary>
/// What is known of a signal: its key, tag and linear adjustment.
/// </summary>
public class MeasurementMetadata(MeasurementKey key, string? tagName = null, double adder = 0.0D, double multiplier = 1.0D)
{
    public MeasurementKey Key { get; } = key;

    public string? TagName { get; } = tagName;

    public double Adder { get; } = adder;

    public double Multiplier { get; } = multiplier;
}

/// <summary>
/// A timestamped value of a signal.
/// </summary>
public class Measurement : IMeasurement
{
    public Guid ID => Key.SignalID;

    public MeasurementKey Key => Metadata?.Key ?? MeasurementKey.Undefined;

    public MeasurementMetadata Metadata { get; set; } = null!;

    public double Value { get; set; }

    public double AdjustedValue => Metadata is null ? Value : Value * Metadata.Multiplier + Metadata.Adder;

    public Ticks Timestamp { get; set; }

    public override string ToString() => $"{Key} = {Value} at {Timestamp}";
}

/// <summary>
/// Measurements by their keys.
/// </summary>
public class MeasurementDictionary : Dictionary<MeasurementKey, IMeasurement>
{
}
