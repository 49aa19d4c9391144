namespace OscillationSourceLocationAdapters;

/// <summary>
/// Grade of the data (PMU quality, study interval, tripping) that a computation rests on.
/// </summary>
public enum DataStatus
{
    Success,
    SuspectData,
    BadData
}

/// <summary>
/// Method of the dissipating energy computation: by cross power spectral density, by the time-domain
/// dissipating energy flow, or both.
/// </summary>
public enum DEMethod
{
    Both,
    CPSD,
    CDEF
}

/// <summary>
/// Method that removes the trend of the data before the analysis.
/// </summary>
public enum TrendMethod
{
    SubtractAverage,
    SteadyStateRemoval,
    HighPassFilter
}

/// <summary>
/// Type of the oscillation source, from the ratio of its active to reactive dissipating energy.
/// </summary>
public enum SourceType
{
    MWControl,
    VControl,
    LikelyVControl
}
