namespace OscillationDetection;

/// <summary>
/// A unit's spectrum with its peak.
/// </summary>
public class SpectrumAndMaxMag
{
    public SpectrumAndMaxMag((IEnumerable<(double Freq, double Mag)> Spectrum, string Comment) series, double maxMag, double maxFreq, double phase)
    {
        Series = series;
        MaxMag = maxMag;
        MaxFreq = maxFreq;
        Phase = phase;
    }

    /// <summary>
    /// The spectrum and its plot label.
    /// </summary>
    public (IEnumerable<(double Freq, double Mag)> Spectrum, string Comment) Series { get; }

    public double MaxMag { get; }

    public double MaxFreq { get; }

    /// <summary>
    /// Phase (radians) of the peak.
    /// </summary>
    public double Phase { get; }

    /// <summary>
    /// Energy of the peak over the mean energy of all bins.
    /// </summary>
    public double EnergyConcentrateIndex { get; set; }

    public string SpectrumKey { get; set; }
}
