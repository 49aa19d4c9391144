using OscillationDetection.ComLib;

namespace OscillationDetection;

/// <summary>
/// The detection's log, with one configuration per kind of message.
/// </summary>
public static class ComFunc
{
    private static readonly ULog s_log = new("");

    /// <summary>
    /// Start and end of each forced oscillation.
    /// </summary>
    public static readonly ULogTypeCfg LogCfgForcedOscillationNew = new("ForcedOscillation", "ForcedOscillation/", true, false, ExpireType.Monthly);

    /// <summary>
    /// The steps of the analysis behind each event.
    /// </summary>
    public static readonly ULogTypeCfg LogCfgForcedOscillationNewDetails = new("ForcedOscillationDetails", "ForcedOscillationDetails/", true, false, ExpireType.Monthly);

    /// <summary>
    /// The alarms sent to the host.
    /// </summary>
    public static readonly ULogTypeCfg LogCfgNotification = new("Notification", "Notification/", true, false, ExpireType.Monthly);

    public static void WriteLog(string msg, ULogTypeCfg cfg = null) => s_log.WriteLog(msg, cfg);

    public static void WriteException(Exception ex, string msg, ULogTypeCfg cfg = null) => s_log.WriteException(ex, msg, cfg);
}
