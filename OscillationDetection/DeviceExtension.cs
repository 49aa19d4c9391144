using Gemstone.Timeseries;
using PowerCalculations;

namespace OscillationDetection;

/// <summary>
/// A current phasor with its voltages and frequencies, plus what the detection keeps per step:
/// the latest values, their quality, the computed P and Q, and the count of NaN steps.
/// </summary>
public class DeviceExtension : VIFSet
{
    public MeasurementKey[] ActivePower { get; set; } = [];

    public MeasurementKey[] ReactivePower { get; set; } = [];

    /// <summary>
    /// Base voltage (kV, line to line) of the current's measurement.
    /// </summary>
    public int BaseKV { get; set; }

    public double Latitude { get; set; }

    public double Longitude { get; set; }

    public string Phase { get; set; } = "+";

    public DataQualityFlag CurrentDataQualityFlag { get; set; }

    /// <summary>
    /// One flag per voltage, aligned with VoltageMagnitude.
    /// </summary>
    public DataQualityFlag[] VoltageDataQualityFlag { get; set; } = [];

    public string[] VoltagePhasorLabel { get; set; } = [];

    /// <summary>
    /// Value1 = P (MW), Value2 = Q (MVAr).
    /// </summary>
    public PairedData PQ { get; set; } = new();

    /// <summary>
    /// The last P and Q that were not NaN.
    /// </summary>
    public PairedData PreviousPQ { get; set; } = new();

    /// <summary>
    /// Value1 = angle (degrees), Value2 = magnitude.
    /// </summary>
    public PairedData Current { get; set; } = new();

    /// <summary>
    /// One per voltage, aligned with VoltageMagnitude; Value1 = angle (degrees), Value2 = magnitude.
    /// </summary>
    public PairedData[] Voltages { get; set; } = [];

    /// <summary>
    /// Consecutive steps whose P or Q was NaN.
    /// </summary>
    public (int P, int Q) NaNCount;

    /// <summary>
    /// Sets the current, every voltage and P and Q to NaN for a new step.
    /// </summary>
    public void ClearValues()
    {
        if (Voltages.Length != VoltageMagnitude.Length)
            Voltages = VoltageMagnitude.Select(_ => new PairedData()).ToArray();

        Current.Value1 = Current.Value2 = double.NaN;
        PQ.Value1 = PQ.Value2 = double.NaN;

        foreach (PairedData voltage in Voltages)
            voltage.Value1 = voltage.Value2 = double.NaN;
    }
}
