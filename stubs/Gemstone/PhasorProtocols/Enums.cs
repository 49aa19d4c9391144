// Stand-in for the outside library's phasor protocol enumerations (Gemstone.PhasorProtocols).

namespace Gemstone.PhasorProtocols;

/// <summary>How values are encoded in a frame.</summary>
public enum DataFormat
{
    FixedInteger,
    FloatingPoint
}

/// <summary>How phasors are encoded in a frame.</summary>
public enum CoordinateFormat
{
    Rectangular,
    Polar
}

/// <summary>Phasor data protocols.</summary>
public enum PhasorProtocol
{
    IEEEC37_118V2,
    IEEEC37_118V1
}
