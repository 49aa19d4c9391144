namespace OscillationDetection;

/// <summary>
/// The spectrum peaks of several units that fall on one frequency.
/// </summary>
public class ModeInformation
{
    private readonly List<string> m_spectrumKeys = [];

    public ModeInformation(double frequency, double magnitude, string comment, string spectrumKey)
    {
        Frequency = frequency;
        Comment = comment;
        AddMagnitude(magnitude, spectrumKey);
    }

    public double Frequency { get; }

    public string Comment { get; set; }

    /// <summary>
    /// Sum of the peaks added.
    /// </summary>
    public double TotalMagnitude { get; private set; }

    /// <summary>
    /// Largest peak added.
    /// </summary>
    public double MaxMagnitude { get; private set; }

    /// <summary>
    /// Number of peaks added.
    /// </summary>
    public int Count => m_spectrumKeys.Count;

    public void AddMagnitude(double magnitude, string spectrumKey)
    {
        m_spectrumKeys.Add(spectrumKey);
        TotalMagnitude += magnitude;
        MaxMagnitude = Math.Max(MaxMagnitude, magnitude);
    }
}
