// Stand-in for the outside library's system-wide settings (Gemstone.Timeseries.Model.GlobalSettings):
// the nominal frequency comes from the setting System:NominalFrequency (60 Hz when absent).

using Gemstone.Configuration;
using Microsoft.CSharp.RuntimeBinder;

namespace Gemstone.Timeseries.Model;

/// <summary>
/// Settings that apply to the whole system.
/// </summary>
public class GlobalSettings
{
    /// <summary>Gets the settings as the program's settings give them now.</summary>
    public static GlobalSettings Default => new() { NominalFrequency = ReadNominalFrequency() };

    /// <summary>Nominal frequency of the power system, in Hz.</summary>
    public double NominalFrequency { get; set; }

    private static double ReadNominalFrequency()
    {
        try
        {
            return (double)Settings.Default["System"].NominalFrequency;
        }
        catch (RuntimeBinderException)
        {
            return 60.0;
        }
    }
}
