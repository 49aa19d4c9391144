// Stand-in for the outside library's Euclidean arithmetic (Gemstone.Numeric.Analysis.Euclidean.Wrap).

namespace Gemstone.Numeric.Analysis;

/// <summary>
/// Euclidean (always non-negative) remainders.
/// </summary>
public static class Euclidean
{
    /// <summary>
    /// Wraps <paramref name="value"/> into [<paramref name="start"/>, <paramref name="start"/> + <paramref name="range"/>),
    /// e.g. Wrap(340, -180, 360) = -20.
    /// </summary>
    public static double Wrap(double value, double start, double range)
    {
        double remainder = (value - start) % range;
        return start + (remainder < 0 ? remainder + range : remainder);
    }
}
