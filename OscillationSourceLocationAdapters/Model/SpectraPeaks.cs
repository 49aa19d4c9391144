/*
 * Parallel arrays of spectrum peak energies and frequencies.
 */
namespace OscillationSourceLocationAdapters.Model;

public class SpectraPeaks
{
	public double[] Energy_pu { get; set; }
	public double[] Frequency_Hz { get; set; }
}
