using System;
using System.Collections.Generic;
using System.Linq;
using Matrix = Gemstone.Numeric.Matrix<double>;

namespace OscillationSourceLocationAdapters.Functions;

/// <summary>
/// Grades and cleans the PMU data of lines: voltage and current phasors (magnitude, angle in degrees) and
/// frequency (Hz). Missing samples are NaN.
/// </summary>
public class PMUCleaning
{
    // Frequencies outside this range (Hz) are not those of a power system: invalid samples.
    private const double MinimumFrequency = 40.0D, MaximumFrequency = 70.0D;

    // Grades: worse than a bad limit gives BadData, worse than a suspect limit SuspectData.
    private const double BadInvalidRatio = 0.2D, SuspectInvalidRatio = 0.02D;
    private const double BadGapSeconds = 2.0D, SuspectGapSeconds = 0.5D;
    private const double BadStuckSeconds = 2.0D;
    private const double SuspectOutlierRatio = 0.01D;

    private readonly Action<string> m_statusMessage;

    /// <summary>
    /// Creates the cleaning, reporting by <paramref name="statusMessage"/>. <paramref name="outputMatrix"/> would take
    /// the data for inspection; nothing is written to it.
    /// </summary>
    public PMUCleaning(Action<string> statusMessage, Action<Matrix, string> outputMatrix) => m_statusMessage = statusMessage;

    /// <summary>
    /// Grades the data of one line: BadData when a signal has no valid sample, more than 20 % invalid samples,
    /// a gap longer than 2 s, or a phasor frozen (magnitude and angle repeating) for 2 s or more; SuspectData when
    /// more than 2 % are invalid, a gap is longer than 0.5 s or more than 1 % are spikes; else Success. Invalid
    /// samples are NaN, and frequencies outside 40–70 Hz. With <paramref name="clean"/> the signals are also
    /// cleaned (see the matrix form).
    /// </summary>
    public DataStatus PMUDataCleaning(ref double[] vMag, ref double[] vAng, ref double[] iMag, ref double[] iAng, ref double[] freq, int fps, bool clean)
    {
        DataStatus status = Grade(vMag, vAng, iMag, iAng, freq, fps, out string reason);

        if (status != DataStatus.Success)
            m_statusMessage($"PMU data graded {status}: {reason}.");

        if (clean)
        {
            vMag = CleanMagnitude(vMag);
            iMag = CleanMagnitude(iMag);
            vAng = CleanAngle(vAng);
            iAng = CleanAngle(iAng);
            freq = CleanMagnitude(ValidFrequencies(freq));
        }

        return status;
    }

    /// <summary>
    /// Grades each line (a column of each matrix, rows are samples) as the array form does and, with
    /// <paramref name="clean"/>, cleans every column in place: spikes and invalid samples are replaced by
    /// interpolation (angles on their unwrapped values, wrapped again to ±180°), so that no NaN remains; a column
    /// without any valid sample becomes 0. Returns the worst grade of the lines.
    /// </summary>
    public DataStatus PMUDataCleaning(ref Matrix vMag, ref Matrix vAng, ref Matrix iMag, ref Matrix iAng, ref Matrix freq, int fps, bool clean)
    {
        DataStatus worst = DataStatus.Success;

        for (int line = 0; line < vMag.NColumns; line++)
        {
            DataStatus status = Grade(vMag.GetColumn(line), vAng.GetColumn(line), iMag.GetColumn(line), iAng.GetColumn(line), freq.GetColumn(line), fps, out string reason);

            if (status != DataStatus.Success)
                m_statusMessage($"PMU data of line {line + 1} graded {status}: {reason}.");

            worst = (DataStatus)Math.Max((int)worst, (int)status);
        }

        if (!clean)
            return worst;

        vMag = vMag.TransformByColumn((column, _) => Filled(CleanMagnitude(column)));
        iMag = iMag.TransformByColumn((column, _) => Filled(CleanMagnitude(column)));
        vAng = vAng.TransformByColumn((column, _) => Filled(CleanAngle(column)));
        iAng = iAng.TransformByColumn((column, _) => Filled(CleanAngle(column)));
        freq = freq.TransformByColumn((column, _) => Filled(CleanMagnitude(ValidFrequencies(column))));

        return worst;
    }

    private static DataStatus Grade(double[] vMag, double[] vAng, double[] iMag, double[] iAng, double[] freq, int fps, out string reason)
    {
        (string name, double[] values)[] signals = [("voltage magnitude", vMag), ("voltage angle", vAng), ("current magnitude", iMag), ("current angle", iAng), ("frequency", ValidFrequencies(freq))];
        DataStatus status = DataStatus.Success;
        List<string> reasons = [];

        void Downgrade(DataStatus grade, string why)
        {
            status = (DataStatus)Math.Max((int)status, (int)grade);
            reasons.Add(why);
        }

        foreach ((string name, double[] values) in signals)
        {
            int invalid = values.Count(double.IsNaN);
            double ratio = values.Length == 0 ? 1.0D : invalid / (double)values.Length;
            double gap = LongestRun(values, (_, value) => double.IsNaN(value)) / (double)fps;

            if (invalid == values.Length)
                Downgrade(DataStatus.BadData, $"no valid {name}");
            else if (ratio > BadInvalidRatio || gap > BadGapSeconds)
                Downgrade(DataStatus.BadData, $"{ratio:P0} of {name} invalid, longest gap {gap:0.##} s");
            else if (ratio > SuspectInvalidRatio || gap > SuspectGapSeconds)
                Downgrade(DataStatus.SuspectData, $"{ratio:P0} of {name} invalid, longest gap {gap:0.##} s");
            else if (RemoveSpikes(values).Count(double.IsNaN) - invalid > SuspectOutlierRatio * values.Length)
                Downgrade(DataStatus.SuspectData, $"spikes in {name}");
        }

        foreach ((string name, double[] magnitude, double[] angle) in new[] { ("voltage", vMag, vAng), ("current", iMag, iAng) })
        {
            // A phasor repeating magnitude and angle sample after sample is frozen.
            double stuck = (LongestRun(magnitude, (i, value) => i > 0 && !double.IsNaN(value) && value == magnitude[i - 1] && angle[i] == angle[i - 1]) + 1) / (double)fps;

            if (stuck >= BadStuckSeconds)
                Downgrade(DataStatus.BadData, $"{name} phasor stuck for {stuck:0.##} s");
        }

        reason = string.Join("; ", reasons);
        return status;
    }

    private static int LongestRun(double[] values, Func<int, double, bool> inRun)
    {
        int longest = 0, run = 0;

        for (int i = 0; i < values.Length; i++)
        {
            run = inRun(i, values[i]) ? run + 1 : 0;
            longest = Math.Max(longest, run);
        }

        return longest;
    }

    private static double[] ValidFrequencies(double[] freq) =>
        freq.Select(value => value is >= MinimumFrequency and <= MaximumFrequency ? value : double.NaN).ToArray();

    private static double[] RemoveSpikes(double[] values) => DataCleaning.RemoveOutliers(values).ToArray();

    private static double[] CleanMagnitude(double[] values) => DataCleaning.InterpolateNaN(RemoveSpikes(values)).ToArray();

    private static double[] CleanAngle(double[] degrees)
    {
        // Unwrap over the valid samples, clean, then wrap back into (-180, 180].
        double[] unwrapped = (double[])degrees.Clone();
        double correction = 0.0D, previous = double.NaN;

        for (int i = 0; i < unwrapped.Length; i++)
        {
            if (double.IsNaN(degrees[i]))
                continue;

            if (!double.IsNaN(previous))
                correction -= 360.0D * Math.Round((degrees[i] - previous) / 360.0D);

            previous = degrees[i];
            unwrapped[i] = degrees[i] + correction;
        }

        return CleanMagnitude(unwrapped).Select(value => double.IsNaN(value) ? value : value - 360.0D * Math.Ceiling((value - 180.0D) / 360.0D)).ToArray();
    }

    private static double[] Filled(double[] values) => values.Select(value => double.IsNaN(value) ? 0.0D : value).ToArray();
}
