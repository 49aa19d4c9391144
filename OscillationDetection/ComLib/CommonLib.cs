/*
 * Shared enums and delegates: log expiry periods, FFTW transform settings, time-series lookup
 * outcomes, and callbacks that read or compare sample values.
 */
namespace OscillationDetection.ComLib;

/// <summary>
/// Enum for log configuration type.
/// </summary>
public enum ExpireType
{
    /// <summary>
    /// Never expire
    /// </summary>
    NeverExpire = 0,
    Yearly,
    Monthly,
    Daily,
    Hourly,
    Minutely
}

internal enum FFTWDirection
{
    Forward = -1,
    Backward = 1
}

[Flags]
internal enum FFTWFlags : uint
{
    /// <summary>
    /// Measure is zero, so it is the result when no other flag is OR-ed in.
    /// </summary>
    Measure = 0U,
    DestroyInput = 1U,
    Unaligned = 2U,
    ConserveMemory = 4U,
    Exhaustive = 8U,
    PreserveInput = 16U,
    Patient = 32U,
    Estimate = 64U
}

internal enum FFTWKind : uint
{
    R2Hc,
    Hc2R,
    Dht,
    Redft00,
    Redft01,
    Redft10,
    Redft11,
    Rodft00,
    Rodft01,
    Rodft10,
    Rodft11
}

[Flags]
public enum FindValueResult
{
    /// <summary>
    /// Values are powers of two, but GetValueByTime returns a single member.
    /// </summary>
    Error = 1,
    TimeOutOfRange = 2,
    Original = 4,
    Interpolation = 8
}

public delegate double GetValue<in T>(T a);
public delegate bool IsAPriorToB<in T>(T a, T b);
