/*
 * Reports the cluster as this node sees it: every peer in FailoverModule's table plus an entry for
 * this node, each with the seconds since its last check-in.
 */
using Microsoft.AspNetCore.Mvc;

using openHistorian.Utility;

namespace openHistorian.WebUI.Controllers;

public class FailoverNodeResponse : FailoverModule.PeerEntry
{
    public double TimeSinceLastCheckIn { get; set; }
}

[Route("api/[controller]")]
[ApiController]
public class FailoverNodeController : ControllerBase
{
    private const int CheckInTimeoutSeconds = 10;

    [HttpGet]
    [Route(nameof(GetAllNodes))]
    public IActionResult GetAllNodes()
    {
        // Elapsed time is measured against the current UTC clock; a peer that checked in 4.5
        // seconds ago reports 4.5.
        var peers = FailoverModule.PeerTable.Values.Select(p => new FailoverNodeResponse
        {
            Name = p.Name,
            Priority = p.Priority,
            URL = p.URL,
            LastCheckIn = p.LastCheckIn,
            LastActive = p.LastActive,
            State = p.State,
            TimeSinceLastCheckIn = (DateTime.UtcNow - p.LastCheckIn).TotalSeconds
        }).ToList();

        // This node comes last, with check-in time now, zero elapsed and no URL.
        peers.Add(new FailoverNodeResponse
        {
            Name = FailoverModule.SystemName,
            Priority = FailoverModule.SystemPriority,
            LastCheckIn = DateTime.UtcNow,
            LastActive = DateTime.UtcNow,
            TimeSinceLastCheckIn = 0,
            State = FailoverModule.CurrentState
        });

        return Ok(peers);
    }
}
