namespace openHistorian.WebUI.Controllers;

/// <summary>
/// Describes a format that timestamps can be serialized in.
/// </summary>
public enum TimestampType
{
    /// <summary>
    /// Timestamps will be serialized as ticks.
    /// </summary>
    Ticks,

    /// <summary>
    /// Timestamps will be serialized as Unix milliseconds.
    /// </summary>
    UnixMilliseconds,

    /// <summary>
    /// Timestamps will be serialized as Unix seconds.
    /// </summary>
    UnixSeconds
}
