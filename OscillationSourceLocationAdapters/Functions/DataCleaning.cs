using System;
using System.Collections.Generic;
using System.Linq;

namespace OscillationSourceLocationAdapters.Functions;

/// <summary>
/// Cleaning of sampled signals: spikes, gaps and periods.
/// </summary>
public static class DataCleaning
{
    /// <summary>Samples on either side of a sample that its spike test looks at.</summary>
    public const int OutlierHalfWindow = 15;

    /// <summary>Scaled median absolute deviations from the local median beyond which a sample is a spike.</summary>
    public const double OutlierThreshold = 4.0D;

    /// <summary>
    /// Replaces spikes by NaN: a sample further than <see cref="OutlierThreshold"/> scaled median absolute
    /// deviations from the median of the <see cref="OutlierHalfWindow"/> samples on either side of it (a Hampel
    /// filter, so that steps and oscillations stay). NaN samples are left out of the medians.
    /// </summary>
    public static IEnumerable<double> RemoveOutliers(IEnumerable<double> data)
    {
        double[] values = data.ToArray();
        double[] result = (double[])values.Clone();

        for (int i = 0; i < values.Length; i++)
        {
            if (double.IsNaN(values[i]))
                continue;

            double[] window = values[Math.Max(0, i - OutlierHalfWindow)..Math.Min(values.Length, i + OutlierHalfWindow + 1)].Where(value => !double.IsNaN(value)).ToArray();
            double median = Median(window);
            double deviation = 1.4826D * Median(window.Select(value => Math.Abs(value - median)).ToArray());

            if (deviation > 0 && Math.Abs(values[i] - median) > OutlierThreshold * deviation)
                result[i] = double.NaN;
        }

        return result;
    }

    /// <summary>
    /// Fills each run of NaN by a straight line between the valid samples around it; a run at either end takes
    /// the nearest valid sample. Without any valid sample the data stay NaN.
    /// </summary>
    public static IEnumerable<double> InterpolateNaN(IEnumerable<double> data)
    {
        double[] values = data.ToArray();
        int previous = -1;

        for (int i = 0; i <= values.Length; i++)
        {
            if (i < values.Length && double.IsNaN(values[i]))
                continue;

            // Samples previous+1 .. i-1 are NaN, between the valid samples previous and i (if any).
            for (int j = previous + 1; j < i; j++)
            {
                if (previous < 0 && i == values.Length)
                    break;

                values[j] = previous < 0 ? values[i] : i == values.Length ? values[previous] : values[previous] + (values[i] - values[previous]) * (j - previous) / (i - previous);
            }

            previous = i;
        }

        return values;
    }

    /// <summary>Gets the samples from <paramref name="tStart"/> to <paramref name="tEnd"/> seconds, both included, at <paramref name="fs"/> samples per second.</summary>
    public static IEnumerable<double> CutPeriod(double tStart, double tEnd, double[] data, double fs)
    {
        int first = Math.Max(0, (int)Math.Round(tStart * fs));
        int last = Math.Min(data.Length - 1, (int)Math.Round(tEnd * fs));

        return data.Skip(first).Take(last - first + 1);
    }

    private static double Median(double[] values)
    {
        if (values.Length == 0)
            return double.NaN;

        double[] sorted = values.OrderBy(value => value).ToArray();
        int middle = sorted.Length / 2;

        return sorted.Length % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2.0D;
    }
}
