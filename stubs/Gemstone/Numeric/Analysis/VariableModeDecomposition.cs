// Stand-in for the outside library's variational mode decomposition
// (Gemstone.Numeric.Analysis.VariableModeDecomposition.vmd): the ADMM iteration of Dragomiretskiy and Zosso
// on the mirrored signal's one-sided spectrum; the FFTs are handed on to MathNet.Numerics. As MATLAB's vmd,
// the modes come in decreasing order of centre frequency, so the slowest (the steady state) is the last.

using System.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace Gemstone.Numeric.Analysis;

/// <summary>
/// Variational mode decomposition.
/// </summary>
public static class VariableModeDecomposition
{
    private const double Tolerance = 1e-7;
    private const double LagrangeUpdateRate = 0.01;

    /// <summary>
    /// Decomposes <paramref name="signal"/> into <paramref name="modes"/> band-limited modes, iterating at most
    /// <paramref name="maxIterations"/> times with the bandwidth penalty <paramref name="penaltyFactor"/>.
    /// </summary>
    /// <returns>One row per sample, one column per mode, in decreasing order of centre frequency; the rows sum to the signal.</returns>
    public static Matrix<double> vmd(IEnumerable<double> signal, int maxIterations, int modes, double penaltyFactor)
    {
        double[] x = signal.ToArray();
        int length = x.Length, half = length / 2, total = 2 * length;

        if (length < 2 || modes < 1)
            throw new ArgumentException("Need at least two samples and one mode.");

        // Mirror both halves onto the ends, against edge effects.
        Complex[] spectrum = new Complex[total];

        for (int i = 0; i < half; i++)
            spectrum[i] = x[half - 1 - i];

        for (int i = 0; i < length; i++)
            spectrum[half + i] = x[i];

        for (int i = 0; i < length - half; i++)
            spectrum[half + length + i] = x[length - 1 - i];

        Fourier.Forward(spectrum, FourierOptions.Matlab);
        Complex[] shifted = Shift(spectrum, total / 2);

        // Frequencies of the shifted bins (cycles per sample), and the one-sided spectrum.
        double[] frequency = Enumerable.Range(0, total).Select(i => (double)i / total - 0.5D).ToArray();
        int positive = total / 2;

        for (int i = 0; i < positive; i++)
            shifted[i] = Complex.Zero;

        Complex[][] u = Enumerable.Range(0, modes).Select(_ => new Complex[total]).ToArray();
        double[] omega = Enumerable.Range(0, modes).Select(k => 0.5D / modes * k).ToArray();
        Complex[] lambda = new Complex[total];
        Complex[] sum = new Complex[total];
        double energy = shifted.Sum(value => value.Magnitude * value.Magnitude) + double.Epsilon;

        for (int iteration = 0; iteration < maxIterations; iteration++)
        {
            double change = 0.0D;

            for (int k = 0; k < modes; k++)
            {
                Complex[] previous = u[k];
                Complex[] next = new Complex[total];
                double weighted = 0.0D, power = 0.0D;

                for (int i = 0; i < total; i++)
                {
                    // The other modes: the running sum less this mode's last estimate.
                    Complex others = sum[i] - previous[i];
                    double offset = frequency[i] - omega[k];
                    next[i] = (shifted[i] - others - lambda[i] / 2) / (1 + penaltyFactor * offset * offset);
                    sum[i] = others + next[i];
                    change += (next[i] - previous[i]).Magnitude * (next[i] - previous[i]).Magnitude;

                    if (i >= positive)
                    {
                        double magnitude = next[i].Magnitude * next[i].Magnitude;
                        weighted += frequency[i] * magnitude;
                        power += magnitude;
                    }
                }

                u[k] = next;

                if (power > 0)
                    omega[k] = weighted / power;
            }

            for (int i = 0; i < total; i++)
                lambda[i] += LagrangeUpdateRate * (sum[i] - shifted[i]);

            if (change / energy < Tolerance)
                break;
        }

        // Each mode's full spectrum from its positive half (Hermitian), back to time, middle part only.
        double[][] signals = new double[modes][];

        for (int k = 0; k < modes; k++)
        {
            Complex[] full = new Complex[total];

            for (int i = positive; i < total; i++)
            {
                full[i] = u[k][i];
                full[total - i] = Complex.Conjugate(u[k][i]);
            }

            full[0] = Complex.Conjugate(full[total - 1]);
            Complex[] time = Shift(full, total - total / 2);
            Fourier.Inverse(time, FourierOptions.Matlab);
            signals[k] = time.Skip(half).Take(length).Select(value => value.Real).ToArray();
        }

        int[] order = Enumerable.Range(0, modes).OrderByDescending(k => omega[k]).ToArray();
        return new Matrix<double>(Enumerable.Range(0, length).Select(i => order.Select(k => signals[k][i]).ToArray()).ToArray());
    }

    // Circular shift right by `by` bins (fftshift for `by` = n/2; its inverse for n − n/2).
    private static Complex[] Shift(Complex[] values, int by) =>
        Enumerable.Range(0, values.Length).Select(i => values[((i - by) % values.Length + values.Length) % values.Length]).ToArray();
}
