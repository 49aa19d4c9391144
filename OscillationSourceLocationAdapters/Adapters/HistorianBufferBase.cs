using System;
using System.Collections.Generic;
using System.Linq;
using Gemstone;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;

namespace openHistorian.Adapters;

/// <summary>
/// A rolling buffer of the frames an action adapter publishes, so that a computation can look back over a
/// span of past data once the frames have reached its end.
/// </summary>
public class HistorianBufferBase
{
    private readonly ActionAdapterBase m_parent;
    private readonly LinkedList<FrameLike> m_frames = new();
    private readonly object m_lock = new();
    private Ticks m_lastIncomingTimestamp = Ticks.MinValue;

    public HistorianBufferBase(ActionAdapterBase parent) => m_parent = parent;

    /// <summary>
    /// Gets or sets how far back the buffer reaches (seconds): the oldest frames are dropped once they are
    /// older than this behind the newest. Ten minutes cover the default look-back of the computation
    /// (160 s before the alarm) plus the detection delay and the study window after it.
    /// </summary>
    public double BufferTime { get; set; } = 600.0D;

    /// <summary>Gets the timestamp of the newest buffered frame; <see cref="Ticks.MinValue"/> before the first.</summary>
    public Ticks LastIncomingTimestamp
    {
        get
        {
            lock (m_lock)
                return m_lastIncomingTimestamp;
        }
    }

    /// <summary>Empties the buffer, for the parent's new settings.</summary>
    public void Initialize()
    {
        lock (m_lock)
        {
            m_frames.Clear();
            m_lastIncomingTimestamp = Ticks.MinValue;
        }
    }

    /// <summary>Keeps the values of <paramref name="frame"/> and drops the frames older than <see cref="BufferTime"/>.</summary>
    public void PublishFrame(IFrame frame)
    {
        FrameLike snapshot = new()
        {
            Timestamp = frame.Timestamp,
            Measurements = frame.Measurements.Values.GroupBy(measurement => measurement.Key.ID).ToDictionary(group => group.Key, group => group.Last().Value)
        };

        lock (m_lock)
        {
            // Frames come in time order; one not newer than the last is dropped.
            if (snapshot.Timestamp <= m_lastIncomingTimestamp)
                return;

            m_frames.AddLast(snapshot);
            m_lastIncomingTimestamp = snapshot.Timestamp;

            Ticks oldest = snapshot.Timestamp - Ticks.FromSeconds(BufferTime);

            while (m_frames.First!.Value.Timestamp < oldest)
                m_frames.RemoveFirst();
        }
    }

    /// <summary>Gets the buffered frames from <paramref name="start"/> to <paramref name="end"/>, both included, oldest first.</summary>
    public IEnumerable<FrameLike> GetData(Ticks start, Ticks end)
    {
        lock (m_lock)
        {
            FrameLike[] frames = m_frames.Where(frame => frame.Timestamp >= start && frame.Timestamp <= end).ToArray();

            if (frames.Length == 0)
                throw new InvalidOperationException($"{m_parent.Name}: no buffered data from {start} to {end}; the buffer holds {(m_frames.Count == 0 ? "nothing" : $"{m_frames.First!.Value.Timestamp} to {m_lastIncomingTimestamp}")}.");

            return frames;
        }
    }
}
