using System;
using Gemstone.Data.Model;

namespace openHistorian.WebUI.Controllers.JsonModels;

/// <summary>
/// Failover Node
/// </summary>
public class FailoverNodeView
{
    /// <summary>
    /// The name of the system.
    /// </summary>
    [PrimaryKey(true)]
    public string SystemName { get; set; } = null!;

    /// <summary>
    /// Priority of the node.
    /// </summary>
    public int Priority { get; set; }

    /// <summary>
    /// DateTime of the last entry in the unified system log.
    /// </summary>
    public DateTime LastLog { get; set; }
}
