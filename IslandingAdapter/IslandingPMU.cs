/*
 * Keeps rolling windows of one device's frequency and voltage-angle readings and judges from them
 * whether the device has separated from a reference. AddMeasurements is called once per frame and
 * appends exactly one entry to each window, using NaN placeholders when no reading qualifies.
 * ComputeIsland compares the newest frequency with a reference series, and this device's angle
 * history with each other device's. It flags islanding only when a threshold has been exceeded
 * without a break for longer than the configured time. AngleDifference and Unwrap supply the angle
 * differences that the angle check uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gemstone;
using Gemstone.Numeric.Analysis;
using Gemstone.Timeseries;

namespace IslandingAdapter;

public class IslandingPMU
{
    /// <summary>
    /// Once a window receives more than this many NaN values in a row it is emptied, so it must
    /// refill completely before Frequency or ComputeIsland will use it again.
    /// </summary>
    private const int MaxNanCount = 30;
    private readonly List<IMeasurement> m_frequencies;
    private readonly List<IMeasurement> m_phases;

    /// <summary>
    /// Number of frames spanning deltaTAngle; ComputeIsland compares each angle difference with the
    /// one this many frames older.
    /// </summary>
    private int m_offset;

    private int m_island;

    /// <summary>
    /// Both sizes are recomputed in the constructor, so these defaults are always replaced.
    /// </summary>
    private int m_freqQueueSize = 500;

    private int m_phaseQueueSize = 500;

    public int OutputMeasurementIndex { get; set; } = -1;

    public int AlarmMeasurementIndex { get; set; } = -1;

    public double MaxVoltage { get; set; } = double.MaxValue;

    public double MaxFrequency { get; set; } = double.MaxValue;

    public double[] LastAngleDifferences { get; set; } = [];

    public IslandingPMU(double framesPerSecond, double deltaTAngle, double freqThresholdTime, double phaseThresholdTime)
    {
        m_frequencies = [];
        m_phases = [];

        DeltaPhaseThresholdTime = phaseThresholdTime;
        DeltaFrequencyThresholdTime = freqThresholdTime;

        // Example: at 30 frames per second with deltaTAngle 0.5, freqThresholdTime 2 and
        // phaseThresholdTime 2, the offset is 15, the frequency window is 60 + 10 = 70 and the
        // phase window is 60 + 15 + 10 = 85, so the lagged angle comparison can still cover the
        // full threshold time.
        m_offset = (int)Math.Ceiling(framesPerSecond * deltaTAngle);
        m_freqQueueSize = (int)Math.Ceiling(framesPerSecond * DeltaFrequencyThresholdTime) + 10;
        m_phaseQueueSize = (int)Math.Ceiling(framesPerSecond * DeltaPhaseThresholdTime) + m_offset + 10;
    }

    public string Name => Measurements.DeviceLabel;

    /// <summary>
    /// Yields nothing until the window is exactly full, so a partly refilled window after a NaN
    /// clear gives an empty sequence.
    /// </summary>
    public IEnumerable<double> Frequency =>
        m_frequencies.Count != m_freqQueueSize
            ? new List<double>()
            : m_frequencies.Select(f => f.AdjustedValue);

    public IslandingDetection.VFSet Measurements { get; set; }

    public int ConsecutiveNaNCountFrequency { get; private set; }

    public int ConsecutiveNaNCountPhase { get; private set; }

    public double DeltaFrequencyThreshold { get; set; }

    public double DeltaFrequencyThresholdTime { get; }

    public double DeltaPhaseThreshold { get; set; }

    public double DeltaPhaseThresholdTime { get; }

    public double MinVoltage { get; set; }

    public double MinFrequency { get; set; }

    public int LastIsland { get; set; }

    public int Island
    {
        get => m_island;
        // LastIsland takes the old value on every assignment, even when the new value is the same.
        set
        {
            LastIsland = m_island;
            m_island = value;
        }
    }
    
    public bool IsValidResult { get; set; }

    public double LastDeltaFrequency { get; set; }

    public bool IsFrequencyIslanding { get; set; }

    public bool IsAngleIslanding { get; set; }

    private void AddFrequency(IMeasurement frequency)
    {
        // Trims from the front so the list never holds more than m_freqQueueSize after the add,
        // keeping it ordered oldest first.
        while (m_frequencies.Count >= m_freqQueueSize)
            m_frequencies.RemoveAt(0);

        m_frequencies.Add(frequency);

        if (double.IsNaN(frequency.AdjustedValue))
            ConsecutiveNaNCountFrequency++;
        else
            ConsecutiveNaNCountFrequency = 0;

        // The counter is not reset here, so every further NaN clears the list again until a real
        // value arrives.
        if (ConsecutiveNaNCountFrequency > MaxNanCount)
            m_frequencies.Clear();
    }

    /// <summary>
    /// Same bounded window and NaN handling as AddFrequency, applied to the phase list with its own
    /// counter.
    /// </summary>
    private void AddPhase(IMeasurement phase)
    {
        while (m_phases.Count >= m_phaseQueueSize)
            m_phases.RemoveAt(0);

        m_phases.Add(phase);

        if (double.IsNaN(phase.AdjustedValue))
            ConsecutiveNaNCountPhase++;
        else
            ConsecutiveNaNCountPhase = 0;

        if (ConsecutiveNaNCountPhase > MaxNanCount)
            m_phases.Clear();
    }

    public void AddMeasurements(MeasurementDictionary measurements, DateTime timestamp)
    {
        // We want the first voltage angle if multiple voltage phasors are specified
        bool foundAngle = false;

        // VoltageAngle is indexed in step with VoltageMagnitude, so the two arrays must be
        // parallel and VoltageAngle at least as long.
        for (int i = 0; i < Measurements.VoltageMagnitude.Length; i++)
        {
            if (!measurements.ContainsKey(Measurements.VoltageMagnitude[i]) || !measurements.ContainsKey(Measurements.VoltageAngle[i]))
                continue;

            double vm = measurements[Measurements.VoltageMagnitude[i]].AdjustedValue;
            double va = measurements[Measurements.VoltageAngle[i]].AdjustedValue;

            // Only a phasor with both values present and its magnitude inside the inclusive
            // MinVoltage to MaxVoltage range supplies the angle; the first such phasor wins.
            if (!double.IsNaN(vm) && !double.IsNaN(va) && vm >= MinVoltage && vm <= MaxVoltage)
            {
                foundAngle = true;
                AddPhase(measurements[Measurements.VoltageAngle[i]]);
                break;
            }
        }

        // Without a usable angle the frequency also gets NaN, even if a valid frequency was sent,
        // so both windows stay aligned frame for frame.
        if (!foundAngle)
        {
            AddPhase(new Measurement
            {
                Value = double.NaN,
                Timestamp = timestamp
            });
            AddFrequency(new Measurement
            {
                Value = double.NaN,
                Timestamp = timestamp
            });
            return;
        }

        bool foundFrequency = false;

        for (int i = 0; i < Measurements.Frequencies.Length; i++)
        {
            if (!measurements.ContainsKey(Measurements.Frequencies[i]))
                continue;

            double f = measurements[Measurements.Frequencies[i]].AdjustedValue;

            if (!double.IsNaN(f) && f >= MinFrequency && f <= MaxFrequency)
            {
                foundFrequency = true;
                AddFrequency(measurements[Measurements.Frequencies[i]]);
                break;
            }
        }

        if (!foundFrequency)
            AddFrequency(new Measurement
            {
                Value = double.NaN,
                Timestamp = timestamp
            });
    }

    /// <summary>
    /// Returns true only when the frequency window is full, the reference is non-empty and the
    /// phase window is full; false tells the caller to leave this device out. The out values are
    /// always set, and freqIslanding may already be true when the phase check returns false.
    /// </summary>
    public bool ComputeIsland(double[] freqRefference, IEnumerable<IslandingPMU> islandingPMUs, double[] lastAngleDifferences, out double lastDeltaFrequency, out bool freqIslanding, out bool angleIslanding)
    {
        double deltaF = m_frequencies.Count >= m_freqQueueSize && freqRefference.Length != 0
            ? Math.Abs(m_frequencies.Last().AdjustedValue - freqRefference.Last())
            : double.NaN;

        lastDeltaFrequency = deltaF;

        if (double.IsNaN(deltaF))
        {
            angleIslanding = false;
            freqIslanding = false;
            return false;
        }

        bool freqMeasurementsRequireAlert = deltaF >= DeltaFrequencyThreshold;
        // Zip pairs the window and the reference by position from the oldest end and drops any
        // extra elements. Walking newest to oldest past NaN frames, the run of deviations at or
        // above the threshold ends at the first smaller one. The result is the timestamp of the
        // oldest frame in that run, or the default when the newest real frame does not exceed.
        // Example: threshold 0.1 with deviations 0.2, 0.15, 0.05 newest first gives the time of
        // the 0.15 frame.
        Ticks freqLockTime = m_frequencies
            .Zip(freqRefference, (m, r) => new
            {
                m.Timestamp,
                m.AdjustedValue,
                Reference = r
            })
            .Reverse()
            .Where(m => !double.IsNaN(m.AdjustedValue))
            .TakeWhile(m => Math.Abs(m.AdjustedValue - m.Reference) >= DeltaFrequencyThreshold)
            .Select(m => m.Timestamp)
            .LastOrDefault();

        // Example: with a threshold time of 2 seconds, a run that began 2.5 seconds before the
        // newest frame sets freqIslanding; one of exactly 2 seconds does not.
        if (!freqMeasurementsRequireAlert || freqLockTime == default)
            freqIslanding = false;
        else
            freqIslanding = m_frequencies.Last().Timestamp - freqLockTime > Ticks.FromSeconds(DeltaFrequencyThresholdTime);

        angleIslanding = false;

        if (m_phases.Count < m_phaseQueueSize)
            return false; // Since we haven't collected enough phase angle data, return false so that the PMU is not included in the island calculation

        // If angle measurements required alert, look back deltaPhaseThresholdTime seconds
        // DeltaPhaseThresholdTime * (number of measurement per second)

        int index = -1;

        // The index counts every device, this one included, so lastAngleDifferences lines up with
        // the enumeration order; the slot for this device is never written.
        foreach (IslandingPMU pmu in islandingPMUs)
        {
            index++;
            if (pmu == this)
                continue;

            // Compute the difference in angles between each PMU. No need to unwrap twice, I will wrap the difference
            List<IMeasurement> difference = Unwrap(pmu.AngleDifference(m_phases)).ToList();

            // Need to reverse now that they are sorted oldest to newest
            difference.Reverse();

            // Latest angle difference
            double currentAngleDifference = difference.Count > 0 ? difference[0].AdjustedValue : double.NaN;

            // Angle difference from deltaT seconds ago (accounting for frames/second)
            double prevAngleDifference = m_offset < difference.Count ? difference[m_offset].AdjustedValue : double.NaN;

            if (double.IsNaN(prevAngleDifference) || double.IsNaN(currentAngleDifference))
                continue;

            double deltaAngleDifference = Math.Abs(currentAngleDifference - prevAngleDifference);
            if (lastAngleDifferences != null && index < lastAngleDifferences.Length)
                lastAngleDifferences[index] = deltaAngleDifference;

            bool angleMeasurementsRequireAlert = deltaAngleDifference >= DeltaPhaseThreshold;

            // Because difference is newest first, Skip pairs each entry with the one m_offset
            // frames older. NaN pairs are dropped before TakeWhile, so gaps do not end the run.
            // The last timestamp taken is the oldest frame whose lagged change still met
            // DeltaPhaseThreshold.
            Ticks angleLockTime = difference
                .Skip(m_offset)
                .Zip(difference, (o, c) => new
                {
                    Current = c.AdjustedValue,
                    Prev = o.AdjustedValue,
                    c.Timestamp
                })
                .Where(m => !double.IsNaN(m.Current) && !double.IsNaN(m.Prev))
                .TakeWhile(m => Math.Abs(m.Current - m.Prev) >= DeltaPhaseThreshold)
                .Select(m => m.Timestamp)
                .LastOrDefault();

            if (!angleMeasurementsRequireAlert || angleLockTime == default)
                angleIslanding = false;
            else
                angleIslanding = m_phases.Last().Timestamp - angleLockTime > Ticks.FromSeconds(DeltaPhaseThresholdTime);

            // The first device that trips the check ends the loop, so later entries of
            // lastAngleDifferences keep their earlier values for this call.
            if (angleIslanding)
                break;
        }

        return true;
    }

    /// <summary>
    /// Each difference is wrapped into the range from -180 up to 180. For example, 170 minus -170
    /// gives 340, which wraps to -20. The windows are paired from their newest readings, so a
    /// shorter window lines up with the same frames of the longer one; the result is oldest first.
    /// </summary>
    public IEnumerable<IMeasurement> AngleDifference(IEnumerable<IMeasurement> angle) =>
        Enumerable.Reverse(m_phases).Zip(angle.Reverse(), (a, b) => new Measurement
        {
            Value = Euclidean.Wrap(a.AdjustedValue - b.AdjustedValue, -180, 360),
            Timestamp = a.Timestamp
        }).Reverse();

    /// <summary>
    /// Unwrap angle measurements
    /// </summary>
    /// <param name="angleMeasurements">List of raw (wrapped) angles</param>
    /// <returns>List of unwrapped angles</returns>
    private static IEnumerable<IMeasurement> Unwrap(IEnumerable<IMeasurement> angleMeasurements)
    {
        // previous is the last unwrapped value that was not NaN, and offset is the running
        // multiple of 360 added to every later value.
        IMeasurement previous = null;
        double offset = 0;

        foreach (IMeasurement wrappedMeasurement in angleMeasurements)
        {
            Measurement unwrappedMeasurement = new()
            {
                Value = wrappedMeasurement.AdjustedValue,
                Timestamp = wrappedMeasurement.Timestamp
            };

            // The first value and NaN values pass through unchanged, and a NaN never becomes
            // previous, so unwrapping resumes against the last real value after a gap.
            if (previous != null && !double.IsNaN(previous.AdjustedValue) && !double.IsNaN(wrappedMeasurement.AdjustedValue))
            {
                // Whichever shift of none, +360 or -360 lands closest to the previous value is
                // applied, and ties keep the offset. Example: previous 175, next -178, offset 0
                // gives distances 353, 7 and 713, so the offset becomes 360 and the output is 182.
                double diffCurrentPrevious = Math.Abs(wrappedMeasurement.AdjustedValue + offset - previous.AdjustedValue);
                double diffCurrentPreviousUp = Math.Abs(wrappedMeasurement.AdjustedValue + offset - previous.AdjustedValue + 360);
                double diffCurrentPreviousDown = Math.Abs(wrappedMeasurement.AdjustedValue + offset - previous.AdjustedValue - 360);

                if (diffCurrentPreviousUp < diffCurrentPrevious && diffCurrentPreviousUp < diffCurrentPreviousDown)
                    offset += 360;
                else if (diffCurrentPreviousDown < diffCurrentPrevious && diffCurrentPreviousDown < diffCurrentPreviousUp)
                    offset -= 360;

                unwrappedMeasurement.Value = wrappedMeasurement.AdjustedValue + offset;
            }

            yield return unwrappedMeasurement;

            if (!double.IsNaN(unwrappedMeasurement.AdjustedValue))
                previous = unwrappedMeasurement;
        }
    }
}
