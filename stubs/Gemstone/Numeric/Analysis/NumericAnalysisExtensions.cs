// Stand-in for the outside library's numeric helpers (Gemstone.Numeric.Analysis.NumericAnalysisExtensions.NaNAwareMedian).

namespace Gemstone.Numeric.Analysis;

/// <summary>
/// Statistics over sequences that may hold NaN.
/// </summary>
public static class NumericAnalysisExtensions
{
    /// <summary>
    /// Median of <paramref name="source"/>, leaving out NaN values when <paramref name="ignoreNaN"/>
    /// (otherwise any NaN gives NaN); NaN when no value is left.
    /// </summary>
    public static double NaNAwareMedian(this IEnumerable<double> source, bool ignoreNaN = true)
    {
        double[] values = source.ToArray();

        if (!ignoreNaN && values.Any(double.IsNaN))
            return double.NaN;

        values = values.Where(value => !double.IsNaN(value)).Order().ToArray();

        if (values.Length == 0)
            return double.NaN;

        int middle = values.Length / 2;
        return values.Length % 2 == 1 ? values[middle] : (values[middle - 1] + values[middle]) / 2.0;
    }
}
