namespace OscillationDetection;

/// <summary>
/// Quality of one phasor (a current or a voltage of a <see cref="DeviceExtension"/>) at the latest
/// step, with the state its checks need across steps.
/// </summary>
public class DataQualityFlag
{
    private readonly DeviceExtension m_set;
    private double m_lastAngle = double.NaN;
    private double m_lastMagnitude = double.NaN;
    private int m_unchangedCount;

    public DataQualityFlag(DeviceExtension set)
    {
        m_set = set;
    }

    public static int FramesPerSecond { get; set; } = 30;

    public static double NominalFrequency { get; set; } = 60.0;

    /// <summary>
    /// False when the latest value is present but bad. A missing value (NaN) is valid here: it
    /// reaches P and Q as NaN, which the detection counts as missing data.
    /// </summary>
    public bool IsValid { get; private set; } = true;

    /// <summary>
    /// Why the latest value is bad; empty when valid.
    /// </summary>
    public string Reason { get; private set; } = "";

    /// <summary>
    /// Checks the latest value of the phasor (Value1 = angle in degrees, Value2 = magnitude).
    /// </summary>
    public void Check(PairedData phasor, double medianFrequency, bool isVoltage)
    {
        double angle = phasor.Value1, magnitude = phasor.Value2;
        Reason = "";

        if (double.IsNaN(angle) || double.IsNaN(magnitude))
        {
            m_lastAngle = m_lastMagnitude = double.NaN;
            m_unchangedCount = 0;
            IsValid = true;
            return;
        }

        if (double.IsInfinity(angle) || double.IsInfinity(magnitude) || magnitude < 0 || Math.Abs(angle) > 360.0)
            Reason = $"value out of range (angle {angle}, magnitude {magnitude})";
        else if (isVoltage && m_set.BaseKV > 0 && Math.Abs(magnitude / (m_set.BaseKV * 1000.0 / Math.Sqrt(3.0)) - 1.0) > 0.5)
            Reason = $"voltage {magnitude} V is not within 50% of its base {m_set.BaseKV} kV";

        // Off nominal frequency a phasor's angle turns by 360 * (f - f0) / fps degrees each frame,
        // so a value that stays exactly the same for a second while it should turn is stuck.
        double expectedStep = 360.0 * (medianFrequency - NominalFrequency) / FramesPerSecond;
        m_unchangedCount = angle == m_lastAngle && magnitude == m_lastMagnitude && Math.Abs(expectedStep) > 1e-3 ? m_unchangedCount + 1 : 0;
        m_lastAngle = angle;
        m_lastMagnitude = magnitude;

        if (Reason.Length == 0 && m_unchangedCount >= FramesPerSecond)
            Reason = $"value has not changed for {m_unchangedCount} frames at {medianFrequency} Hz";

        IsValid = Reason.Length == 0;
    }
}
