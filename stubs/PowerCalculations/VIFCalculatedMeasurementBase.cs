// Stand-in for the outside library's VIF base of power calculations (PowerCalculations.VIFCalculatedMeasurementBase,
// VIFSet): the input measurements grouped into one set per current phasor with the voltage phasors and
// frequencies of the same device, by the signal types of ActiveMeasurements and the phasors of PhasorValues.

using System.Data;
using Gemstone.Diagnostics;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using SignalType = Gemstone.Numeric.EE.SignalType;

namespace PowerCalculations;

/// <summary>
/// A current phasor with the voltage phasors and frequencies of its device.
/// </summary>
public class VIFSet
{
    public MeasurementKey CurrentMagnitude { get; set; } = MeasurementKey.Undefined;

    public MeasurementKey CurrentAngle { get; set; } = MeasurementKey.Undefined;

    /// <summary>Gets or sets the voltage magnitudes, aligned with <see cref="VoltageAngle"/>.</summary>
    public MeasurementKey[] VoltageMagnitude { get; set; } = [];

    public MeasurementKey[] VoltageAngle { get; set; } = [];

    public MeasurementKey[] Frequencies { get; set; } = [];

    /// <summary>Gets or sets the label of the current phasor.</summary>
    public string CurrentLabel { get; set; } = "";

    /// <summary>Gets or sets the acronym of the device.</summary>
    public string DeviceLabel { get; set; } = "";
}

/// <summary>
/// A calculated measurement over sets of current, voltage and frequency.
/// </summary>
public abstract class VIFCalculatedMeasurementBase : CalculatedMeasurementBase
{
    /// <summary>Gets the sets built from the input measurements by <see cref="Initialize"/>.</summary>
    protected VIFSet[] VIFSets { get; private set; } = [];

    /// <summary>
    /// Initializes the adapter, then builds <see cref="VIFSets"/> from the input measurements: a phasor of
    /// PhasorValues whose magnitude and angle are both inputs is a current (IPHM) or voltage (VPHM); each
    /// current gets the voltages and the FREQ inputs of its device. The inputs become the sets' measurements.
    /// </summary>
    public override void Initialize()
    {
        base.Initialize();

        MeasurementKey[] keys = InputMeasurementKeys ?? [];
        SignalType[] types = InputMeasurementKeyTypes ?? [];
        Dictionary<Guid, (MeasurementKey Key, SignalType Type)> inputs = keys.Zip(types).DistinctBy(input => input.First.SignalID).ToDictionary(input => input.First.SignalID);
        List<(string Device, string Label, MeasurementKey Magnitude, MeasurementKey Angle, bool IsCurrent)> phasors = [];

        foreach (DataRow row in DataSource?.Tables["PhasorValues"]?.Rows.Cast<DataRow>() ?? [])
        {
            if (Guid.TryParse(row["MagnitudeSignalID"].ToString(), out Guid magnitudeID) && inputs.TryGetValue(magnitudeID, out var magnitude) &&
                Guid.TryParse(row["AngleSignalID"].ToString(), out Guid angleID) && inputs.TryGetValue(angleID, out var angle) &&
                magnitude.Type is SignalType.IPHM or SignalType.VPHM)
            {
                phasors.Add((row["Device"].ToString() ?? "", row["Label"].ToString() ?? "", magnitude.Key, angle.Key, magnitude.Type == SignalType.IPHM));
            }
        }

        VIFSets = phasors.Where(phasor => phasor.IsCurrent).Select(current =>
        {
            var voltages = phasors.Where(phasor => !phasor.IsCurrent && phasor.Device == current.Device).ToArray();

            return new VIFSet
            {
                CurrentMagnitude = current.Magnitude,
                CurrentAngle = current.Angle,
                VoltageMagnitude = voltages.Select(voltage => voltage.Magnitude).ToArray(),
                VoltageAngle = voltages.Select(voltage => voltage.Angle).ToArray(),
                Frequencies = inputs.Values.Where(input => input.Type == SignalType.FREQ && DeviceOf(input.Key) == current.Device).Select(input => input.Key).ToArray(),
                CurrentLabel = current.Label,
                DeviceLabel = current.Device
            };
        }).ToArray();

        InputMeasurementKeys = VIFSets.SelectMany(set => set.VoltageMagnitude.Concat(set.VoltageAngle).Concat(set.Frequencies).Append(set.CurrentMagnitude).Append(set.CurrentAngle)).Distinct().ToArray();
        OnStatusMessage(MessageLevel.Info, $"{VIFSets.Length} current phasors with {VIFSets.Sum(set => set.VoltageMagnitude.Length)} voltage phasors from {keys.Length} input measurements.");
    }

    private string DeviceOf(MeasurementKey key) => DataSource?.Tables["ActiveMeasurements"]?.Select($"SignalID = '{key.SignalID}'").FirstOrDefault()?["Device"].ToString() ?? "";
}
