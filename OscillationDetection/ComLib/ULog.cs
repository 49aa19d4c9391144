using Gemstone.Diagnostics;

namespace OscillationDetection.ComLib;

public class ULog
{
    /// <summary>
    /// Publishes log messages under a root folder given at construction.
    /// Each message is written with a ULogTypeCfg that gives its SubFolder and TypeName (file name).
    /// </summary>
    private readonly LogPublisher m_logger;
    private readonly ULogTypeCfg m_defaultLogCfg;

    private readonly string m_rootFolder;

    public ULog(string rootFolder, ULogTypeCfg defaultLogCfg = null)
    {
        m_logger = Logger.CreatePublisher(typeof(ULog), MessageClass.Application);
        m_rootFolder = rootFolder;
        // Default config: type name "Log" in subfolder "Log\\". SubFolder is appended directly to
        // rootFolder, so rootFolder needs its own trailing separator.
        m_defaultLogCfg = defaultLogCfg ?? new ULogTypeCfg("Log", "Log\\", true, true, ExpireType.Monthly);
    }

    /// <summary>
    /// Write log with message level is Info
    /// </summary>
    /// <param name="logMsg">Log message</param>
    /// <param name="logCfg">Configuration of log file</param>
    public void WriteLog(string logMsg, ULogTypeCfg logCfg = null)
    {
        logCfg ??= m_defaultLogCfg;
        // The local time is added to the message text itself, in round-trip "O" format.
        if (logCfg.LogLocalTime) logMsg += $"{Environment.NewLine}Local Time = {DateTime.Now:O}";

        m_logger.Publish(MessageLevel.Info, MessageFlags.None, logCfg.TypeName, logMsg, m_rootFolder + logCfg.SubFolder, null);
    }

    /// <summary>
    /// Writes log of type Exception, with level is Error.
    /// </summary>
    /// <param name="ex">Exception</param>
    /// <param name="logMsg">Log message</param>
    /// <param name="logCfg">Configuration of log file</param>
    public void WriteException(Exception ex, string logMsg, ULogTypeCfg logCfg = null)
    {
        logCfg ??= m_defaultLogCfg;
        if (logCfg.LogLocalTime) logMsg += $"{Environment.NewLine}Local Time = {DateTime.Now:O}";

        // Errors are tagged PerformanceIssue and carry the exception object alongside the message.
        m_logger.Publish(MessageLevel.Error, MessageFlags.PerformanceIssue, logCfg.TypeName, logMsg, m_rootFolder + logCfg.SubFolder, ex);
    }
}
