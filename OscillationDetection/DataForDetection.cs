using OscillationDetection.ComLib;

namespace OscillationDetection;

/// <summary>
/// One sample of a detector's signal with the values derived from it.
/// </summary>
public class DataForDetection : TimeStamped
{
    public DataForDetection(DateTime timeStamp, double value)
    {
        TimeStamp = timeStamp;
        Value = value;
    }

    public double Value { get; }

    /// <summary>
    /// Value less the moving average around it.
    /// </summary>
    public double DetrendedValue { get; set; }

    /// <summary>
    /// Sliding single-bin DFT amplitude, written by <see cref="FFTAnalysis.DFTGetMagDevRatio"/>.
    /// </summary>
    public double DFTMag { get; set; }

    /// <summary>
    /// The value with its DC part removed, as the DFT saw it.
    /// </summary>
    public double FilteredV { get; set; }

    public static readonly GetValue<TimeStamped> GetValueGen = item => ((DataForDetection)item).Value;

    public static readonly GetValue<TimeStamped> GetDetrendGen = item => ((DataForDetection)item).DetrendedValue;

    public static readonly GetValue<TimeStamped> GetDFTMagGen = item => ((DataForDetection)item).DFTMag;
}
