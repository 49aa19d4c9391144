using OscillationDetection.ComLib;

namespace OscillationDetection;

/// <summary>
/// Watches one signal (the P or the Q of one current phasor) in one sub-band. Each sample is
/// detrended by a moving average of about one period of the band's lowest frequency; the envelope
/// of the detrended values gives the oscillation amplitude at the parent's detection time, which
/// lags the newest sample so that the envelope there is settled. The detector votes once the
/// amplitude has stayed at or above its threshold for the parent's duration threshold, and keeps
/// the vote until <see cref="Reset"/>.
/// </summary>
public class Detector
{
    private readonly OscillationSubBandDetector m_parent;
    private readonly UTimeSeriesBuffer<DataForDetection> m_average;
    private readonly UEnvelopeBuffer<TimeStampedValue> m_envelope;
    private DateTime m_exceedStartTime = DateTime.MaxValue;

    public Detector(string key, OscillationSubBandDetector parent, double osciMagThreshold)
    {
        DetectorKey = key;
        m_parent = parent;
        OsciMagThreshold = osciMagThreshold;
        Buffer = new UTimeSeriesBuffer<DataForDetection>(parent.FramesPerSecond, parent.BufferLen);
        // A band starting at 0 Hz has no period to average over; the 2 s floor of the envelope
        // resolution is used instead.
        double averageWindow = parent.FreqBandLow > 0 ? 1.1 / parent.FreqBandLow : parent.EnvelopeResolution;
        m_average = new UTimeSeriesBuffer<DataForDetection>(parent.FramesPerSecond, averageWindow, DataForDetection.GetValueGen);
        m_envelope = new UEnvelopeBuffer<TimeStampedValue>(parent.FramesPerSecond, parent.BufferLen, parent.EnvelopeResolution, x => x.Value);
    }

    public string DetectorKey { get; }

    public DeviceExtension MeasurementMetadata { get; set; }

    public OscillationDataType OscillationDataType { get; set; }

    /// <summary>
    /// Amplitude threshold (MW or MVAr) of this signal.
    /// </summary>
    public double OsciMagThreshold { get; }

    /// <summary>
    /// Peak amplitude of the last FFT analysis, written by <see cref="FFTAnalysis"/>.
    /// </summary>
    public double OsciMagnitude { get; set; }

    /// <summary>
    /// The raw samples, newest last.
    /// </summary>
    public UTimeSeriesBuffer<DataForDetection> Buffer { get; }

    public IEnumerable<TimeStampedValue> EnvelopLow => m_envelope.LowerEnvelopeLine;

    public IEnumerable<TimeStampedValue> EnvelopUp => m_envelope.UpperEnvelopeLine;

    /// <summary>
    /// Whether the amplitude at the detection time is at or above the threshold. Once voted, the
    /// threshold is scaled by the parent's stop ratio, so a slightly weaker oscillation still counts.
    /// </summary>
    public bool ExceedForcedTh { get; private set; }

    public bool IsForcedOsciVoted { get; private set; }

    /// <summary>
    /// Start of the exceedance that led to the vote; <see cref="DateTime.MaxValue"/> when not voted.
    /// </summary>
    public DateTime ForcedOsciVoteTime { get; private set; } = DateTime.MaxValue;

    public void Detect(DateTime timeStamp, double value)
    {
        DataForDetection item = new(timeStamp, value);

        if (!m_average.Push(item) || !Buffer.Push(item))
            return;

        item.DetrendedValue = value - m_average.AverageValue;
        m_envelope.Push(new TimeStampedValue(timeStamp, item.DetrendedValue));

        DateTime detectTime = m_parent.CurrentDetectTime;
        double amplitude = m_envelope.GetEnvelopeHeight(detectTime) / 2.0;
        double threshold = IsForcedOsciVoted ? OsciMagThreshold * m_parent.OsciStopThresholdRatio : OsciMagThreshold;
        ExceedForcedTh = amplitude >= threshold;

        if (!ExceedForcedTh)
        {
            m_exceedStartTime = DateTime.MaxValue;
            return;
        }

        if (m_exceedStartTime == DateTime.MaxValue)
            m_exceedStartTime = detectTime;

        if (!IsForcedOsciVoted && (detectTime - m_exceedStartTime).TotalSeconds >= m_parent.DurationThresholdInSecond)
        {
            IsForcedOsciVoted = true;
            ForcedOsciVoteTime = m_exceedStartTime;
        }
    }

    /// <summary>
    /// Clears the vote; the data stay.
    /// </summary>
    public void Reset()
    {
        IsForcedOsciVoted = false;
        ForcedOsciVoteTime = DateTime.MaxValue;
        ExceedForcedTh = false;
        m_exceedStartTime = DateTime.MaxValue;
        OsciMagnitude = 0;
    }

    /// <summary>
    /// Clears the vote and all data, as after a long gap.
    /// </summary>
    public void ResetAndClear()
    {
        Reset();
        Buffer.Clear();
        m_average.Clear();
        m_envelope.Clear();
    }

    /// <summary>
    /// Drops the samples and envelope points at or before <paramref name="time"/>.
    /// </summary>
    public void RemoveOldData(DateTime time)
    {
        Buffer.RemoveOldData(time);
        m_envelope.RemoveOldData(time);
    }

    /// <summary>
    /// Recomputes the detrended values of the buffer with a centred moving average, for the report.
    /// </summary>
    public void ReDetrendValue()
    {
        DataForDetection[] items = Buffer.ToArray();
        int window = Math.Max((int)(m_average.BuffLenInSecond * m_parent.FramesPerSecond), 2);
        List<double> detrended = FFT.RemoveAvg(items.Select(item => item.Value).ToList(), window);

        for (int i = 0; i < items.Length; i++)
            items[i].DetrendedValue = detrended[i];
    }

    public int GetMemoryObjCount_buf() => Buffer.GetMemoryObjCount() + m_average.GetMemoryObjCount();

    public int GetMemoryObjCount_env() => m_envelope.GetMemoryObjCount();
}
