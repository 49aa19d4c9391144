// Stand-in for the outside library's digital filtering (Gemstone.Numeric.Analysis.DigitalFilter.FiltFilt):
// zero-phase forward and backward IIR filtering as MATLAB's filtfilt does it (reflected ends, initial
// states of a step); the linear solve of the initial states is handed on to MathNet.Numerics.

using MathNet.Numerics.LinearAlgebra.Double;

namespace Gemstone.Numeric.Analysis;

/// <summary>
/// Filters of sampled signals.
/// </summary>
public static class DigitalFilter
{
    /// <summary>
    /// Filters <paramref name="x"/> with the IIR filter <paramref name="b"/>/<paramref name="a"/> forward, then
    /// backward, so that the result has no phase shift. Both ends are extended by 3·order reflected samples and the
    /// filter starts in the steady state of a step of the first sample.
    /// </summary>
    public static double[] FiltFilt(double[] b, double[] a, double[] x)
    {
        if (a.Length == 0 || a[0] == 0.0D)
            throw new ArgumentException("The first denominator coefficient must not be zero.", nameof(a));

        int order = Math.Max(a.Length, b.Length);
        double[] bn = new double[order], an = new double[order];

        for (int i = 0; i < order; i++)
        {
            bn[i] = i < b.Length ? b[i] / a[0] : 0.0D;
            an[i] = i < a.Length ? a[i] / a[0] : 0.0D;
        }

        int edge = 3 * (order - 1);

        if (x.Length <= edge)
            throw new ArgumentException($"The signal must be longer than {edge} samples.", nameof(x));

        double[] zi = InitialStates(bn, an);
        double[] padded = new double[x.Length + 2 * edge];

        for (int i = 0; i < edge; i++)
        {
            padded[i] = 2.0D * x[0] - x[edge - i];
            padded[edge + x.Length + i] = 2.0D * x[^1] - x[x.Length - 2 - i];
        }

        Array.Copy(x, 0, padded, edge, x.Length);

        double[] y = Filter(bn, an, padded, zi.Select(z => z * padded[0]).ToArray());
        Array.Reverse(y);
        y = Filter(bn, an, y, zi.Select(z => z * y[0]).ToArray());
        Array.Reverse(y);

        return y.Skip(edge).Take(x.Length).ToArray();
    }

    // Direct form II transposed, starting from the states z.
    private static double[] Filter(double[] b, double[] a, double[] x, double[] z)
    {
        double[] y = new double[x.Length];
        int n = b.Length - 1;

        for (int k = 0; k < x.Length; k++)
        {
            y[k] = b[0] * x[k] + (n > 0 ? z[0] : 0.0D);

            for (int i = 0; i < n; i++)
                z[i] = b[i + 1] * x[k] - a[i + 1] * y[k] + (i + 1 < n ? z[i + 1] : 0.0D);
        }

        return y;
    }

    // The states that a unit step leaves the filter in: (I − A)·zi = b[1..] − a[1..]·b[0].
    private static double[] InitialStates(double[] b, double[] a)
    {
        int n = b.Length - 1;

        if (n == 0)
            return [];

        DenseMatrix system = DenseMatrix.CreateIdentity(n);
        DenseVector rhs = new(n);

        for (int i = 0; i < n; i++)
        {
            system[i, 0] += a[i + 1];

            if (i + 1 < n)
                system[i, i + 1] -= 1.0D;

            rhs[i] = b[i + 1] - a[i + 1] * b[0];
        }

        return system.Solve(rhs).ToArray();
    }
}
