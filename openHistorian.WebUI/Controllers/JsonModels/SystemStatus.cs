using ServiceInterface;

namespace openHistorian.WebUI.Controllers.JsonModels;

/// <summary>
/// System Status Message.
/// </summary>
public class SystemStatus
{
    /// <summary>
    /// Message output from the service.
    /// </summary>
    public string status { get; set; } = null!;

    /// <summary>
    /// Defines the level of operation that occured for the specified status.
    /// </summary>
    public ServiceStatus type { get; set; }

    /// <summary>
    /// Description of the entry.
    /// </summary>
    public string description { get; set; } = null!;
}
