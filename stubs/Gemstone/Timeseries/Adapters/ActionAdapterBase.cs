// Stand-in for the outside library's action adapter base (Gemstone.Timeseries.Adapters.ActionAdapterBase),
// a concentrator: measurements are sorted into one frame per 1/FramesPerSecond slot, and each frame is
// handed to PublishFrame in time order once the newest measurement timestamp is LagTime seconds past it.
// Only measurement timestamps drive it, never the wall clock, so a replay gives the same frames each time.

using System.Globalization;
using System.Text;
using Gemstone.Diagnostics;

namespace Gemstone.Timeseries.Adapters;

/// <summary>
/// The base of adapters that process measurements concentrated into frames.
/// </summary>
public abstract partial class ActionAdapterBase : AdapterBase
{
    private readonly SortedDictionary<long, Frame> m_frames = [];
    private readonly object m_frameLock = new();
    private long m_newestTimestamp;
    private long m_lastPublishedTimestamp = long.MinValue;
    private long m_publishedFrames;
    private long m_discardedMeasurements;

    /// <summary>Gets or sets the frame rate: the number of slots per second (setting <c>framesPerSecond</c>).</summary>
    public virtual int FramesPerSecond { get; set; } = 30;

    /// <summary>Gets or sets how many seconds a frame waits for late measurements (setting <c>lagTime</c>).</summary>
    public double LagTime { get; set; } = 1.0D;

    public override string Status
    {
        get
        {
            StringBuilder status = new(base.Status);
            status.AppendLine($"   Frames per second: {FramesPerSecond:N0}");
            status.AppendLine($"            Lag time: {LagTime:N3} seconds");
            status.AppendLine($"    Published frames: {Interlocked.Read(ref m_publishedFrames):N0}");
            status.AppendLine($"Discarded measurements: {Interlocked.Read(ref m_discardedMeasurements):N0}");
            return status.ToString();
        }
    }

    public override void Initialize()
    {
        base.Initialize();

        if (Settings.TryGetValue("framesPerSecond", out string? setting))
            FramesPerSecond = int.Parse(setting, CultureInfo.InvariantCulture);

        if (Settings.TryGetValue("lagTime", out setting))
            LagTime = double.Parse(setting, CultureInfo.InvariantCulture);

        lock (m_frameLock)
        {
            m_frames.Clear();
            m_newestTimestamp = 0;
            m_lastPublishedTimestamp = long.MinValue;
        }
    }

    public override void ResetStatistics()
    {
        base.ResetStatistics();
        Interlocked.Exchange(ref m_publishedFrames, 0);
        Interlocked.Exchange(ref m_discardedMeasurements, 0);
    }

    /// <summary>
    /// Sorts the measurements into the frames of their slots (a measurement of an already published slot is
    /// discarded), then publishes, oldest first, every frame that is LagTime behind the newest timestamp.
    /// </summary>
    public override void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements)
    {
        lock (m_frameLock)
        {
            foreach (IMeasurement measurement in measurements)
            {
                long timestamp = RoundToFrame(measurement.Timestamp);

                if (timestamp <= m_lastPublishedTimestamp)
                {
                    Interlocked.Increment(ref m_discardedMeasurements);
                    continue;
                }

                if (!m_frames.TryGetValue(timestamp, out Frame? frame))
                    m_frames.Add(timestamp, frame = new Frame(timestamp));

                frame.Measurements[measurement.Key] = measurement;
                m_newestTimestamp = Math.Max(m_newestTimestamp, measurement.Timestamp);
            }

            long publishBy = m_newestTimestamp - Ticks.FromSeconds(LagTime);

            while (m_frames.Count > 0 && m_frames.Keys.First() <= publishBy)
            {
                Frame frame = m_frames.Values.First();
                m_frames.Remove(frame.Timestamp);
                m_lastPublishedTimestamp = frame.Timestamp;

                try
                {
                    PublishFrame(frame, (int)Math.Round(frame.Timestamp % Ticks.PerSecond * (double)FramesPerSecond / Ticks.PerSecond));
                    Interlocked.Increment(ref m_publishedFrames);
                }
                catch (Exception ex)
                {
                    OnProcessException(MessageLevel.Warning, new InvalidOperationException($"Frame {frame.Timestamp} was not published: {ex.Message}", ex));
                }
            }
        }
    }

    /// <summary>Processes one frame; <paramref name="index"/> is the frame's slot within its second.</summary>
    protected abstract void PublishFrame(IFrame frame, int index);

    // The timestamp of the slot nearest to the given one.
    private long RoundToFrame(long timestamp)
    {
        long second = timestamp - timestamp % Ticks.PerSecond;
        long slot = (long)Math.Round((timestamp - second) * (double)FramesPerSecond / Ticks.PerSecond);
        return second + slot * Ticks.PerSecond / FramesPerSecond;
    }
}
