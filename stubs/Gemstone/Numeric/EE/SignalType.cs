// Stand-in for the outside library's signal kinds (Gemstone.Numeric.EE.SignalType); the acronyms are
// those of the SignalType table.

namespace Gemstone.Numeric.EE;

/// <summary>
/// Kinds of power-system signals.
/// </summary>
public enum SignalType
{
    /// <summary>Current phase magnitude.</summary>
    IPHM,
    /// <summary>Current phase angle.</summary>
    IPHA,
    /// <summary>Voltage phase magnitude.</summary>
    VPHM,
    /// <summary>Voltage phase angle.</summary>
    VPHA,
    /// <summary>Frequency.</summary>
    FREQ,
    /// <summary>Frequency delta (dF/dt).</summary>
    DFDT,
    /// <summary>Analog value.</summary>
    ALOG,
    /// <summary>Status flags.</summary>
    FLAG,
    /// <summary>Digital value.</summary>
    DIGI,
    /// <summary>Calculated value.</summary>
    CALC,
    /// <summary>Statistic.</summary>
    STAT,
    /// <summary>Alarm.</summary>
    ALRM,
    /// <summary>Quality flags.</summary>
    QUAL,
    /// <summary>Undefined.</summary>
    NONE
}
