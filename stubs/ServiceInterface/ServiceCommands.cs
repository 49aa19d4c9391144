// Stand-in for the outside library's service contract (ServiceInterface): the commands of the running service and
// the log messages it raises for the web interface.

using Gemstone;
using Gemstone.Diagnostics;

namespace ServiceInterface;

/// <summary>
/// Commands of the running service.
/// </summary>
public interface IServiceCommands
{
    /// <summary>Raised for each message the service logs.</summary>
    event EventHandler<EventArgs<UILogMessage>> StatusMessage;

    /// <summary>Has the service reload its configuration from the database.</summary>
    void ReloadConfig();
}

/// <summary>
/// A log message of the service, as sent to the web interface.
/// </summary>
public class UILogMessage
{
    public string Source { get; set; } = "";

    public string Message { get; set; } = "";

    public DateTime TimeStamp { get; set; }

    public MessageLevel Level { get; set; }
}

/// <summary>Kinds of service status.</summary>
public enum ServiceStatus
{
    Normal,
    Warning,
    Error
}
