// Stand-in for the outside library's Butterworth band-pass filter (Gemstone.Numeric.Analysis.ButterworthFilter):
// the lowest order that meets the pass and stop bands (as MATLAB's buttord), designed from the analog
// prototype by the band-pass transform and the prewarped bilinear transform into second-order sections,
// applied with zero phase.

using System.Numerics;

namespace Gemstone.Numeric.Analysis;

/// <summary>
/// A Butterworth band-pass filter in second-order sections.
/// </summary>
public class ButterworthFilter
{
    private readonly List<(double[] b, double[] a)> m_sections = [];

    /// <summary>
    /// Designs the filter that passes <paramref name="passLow"/>–<paramref name="passHigh"/> Hz with at most
    /// <paramref name="passRipple"/> dB loss and stops below <paramref name="stopLow"/> and above
    /// <paramref name="stopHigh"/> Hz by at least <paramref name="stopAttenuation"/> dB, at
    /// <paramref name="sampleRate"/> samples per second.
    /// </summary>
    public ButterworthFilter(double stopLow, double passLow, double passHigh, double stopHigh, double stopAttenuation, double passRipple, double sampleRate)
    {
        if (!(0 < stopLow && stopLow < passLow && passLow < passHigh && passHigh < stopHigh && stopHigh < sampleRate / 2))
            throw new ArgumentException("Band edges must rise from the lower stop band to the upper stop band below half the sample rate.");

        double Warp(double frequency) => 2.0D * sampleRate * Math.Tan(Math.PI * frequency / sampleRate);

        double wp1 = Warp(passLow), wp2 = Warp(passHigh), ws1 = Warp(stopLow), ws2 = Warp(stopHigh);

        // Order of the low-pass prototype from the stop-band edge nearest to the pass band (buttord).
        double wa = Math.Min(Math.Abs((ws1 * ws1 - wp1 * wp2) / (ws1 * (wp1 - wp2))), Math.Abs((ws2 * ws2 - wp1 * wp2) / (ws2 * (wp1 - wp2))));
        double stop = Math.Pow(10, 0.1 * stopAttenuation) - 1, pass = Math.Pow(10, 0.1 * passRipple) - 1;
        int order = Math.Max(1, (int)Math.Ceiling(Math.Log10(stop / pass) / (2 * Math.Log10(wa))));
        Order = 2 * order;

        // 3-dB edges meeting the stop band exactly, around the pass band's geometric centre.
        double w0 = wa / Math.Pow(stop, 1.0D / (2 * order)), width = wp2 - wp1;
        double root = Math.Sqrt(w0 * w0 / 4 * width * width + wp1 * wp2);
        double low = root - w0 * width / 2, high = root + w0 * width / 2;
        double centre = Math.Sqrt(low * high), bandwidth = high - low;

        // Prototype poles on the left unit half-circle, each giving two band-pass poles, then z = (2fs + s) / (2fs − s).
        List<Complex> poles = [];

        for (int k = 0; k < order; k++)
        {
            Complex p = Complex.Exp(Complex.ImaginaryOne * Math.PI * (2 * k + order + 1) / (2 * order));
            Complex d = Complex.Sqrt(p * p * bandwidth * bandwidth - 4 * centre * centre);

            foreach (Complex s in new[] { (p * bandwidth + d) / 2, (p * bandwidth - d) / 2 })
                poles.Add((2 * sampleRate + s) / (2 * sampleRate - s));
        }

        // Each section: a conjugate pair of poles (or two real poles), zeros at z = 1 and z = −1.
        List<Complex> upper = poles.Where(p => p.Imaginary > 1e-12).ToList();
        List<double> real = poles.Where(p => Math.Abs(p.Imaginary) <= 1e-12).Select(p => p.Real).ToList();

        foreach (Complex p in upper)
            m_sections.Add(([1, 0, -1], [1, -2 * p.Real, p.Real * p.Real + p.Imaginary * p.Imaginary]));

        for (int i = 0; i + 1 < real.Count; i += 2)
            m_sections.Add(([1, 0, -1], [1, -(real[i] + real[i + 1]), real[i] * real[i + 1]]));

        // Unit gain at the centre frequency, shared evenly by the sections.
        Complex z = Complex.Exp(Complex.ImaginaryOne * 2 * Math.Atan(centre / (2 * sampleRate)));
        double gain = m_sections.Aggregate(1.0D, (product, section) => product * (Evaluate(section.b, z) / Evaluate(section.a, z)).Magnitude);
        double scale = Math.Pow(1.0D / gain, 1.0D / m_sections.Count);

        for (int i = 0; i < m_sections.Count; i++)
            m_sections[i] = (m_sections[i].b.Select(value => value * scale).ToArray(), m_sections[i].a);
    }

    /// <summary>Gets the order of the band-pass filter (twice that of its low-pass prototype).</summary>
    public int Order { get; }

    /// <summary>Filters <paramref name="x"/> forward and backward through every section, so with no phase shift.</summary>
    public double[] FiltFilt(double[] x) =>
        m_sections.Aggregate(x, (signal, section) => DigitalFilter.FiltFilt(section.b, section.a, signal));

    // b[0] + b[1]·z⁻¹ + b[2]·z⁻²
    private static Complex Evaluate(double[] coefficients, Complex z) =>
        coefficients.Select((c, i) => c * Complex.Pow(z, -i)).Aggregate(Complex.Zero, (sum, term) => sum + term);
}
