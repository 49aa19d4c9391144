/*
 * Serves the endpoints failover nodes call on each other: register, check status, announce an
 * active node and request a recheck. The controller allows anonymous access, so each action
 * instead requires the shared cluster secret in the request body. Missing required fields return
 * 400 before the secret is compared, and a wrong secret returns 401. Only then is the work handed
 * to FailoverModule.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using openHistorian.Utility;

namespace openHistorian.WebUI.Controllers;

[ApiController]
[Route("api/[controller]")]
[AllowAnonymous]
public class FailoverController : ControllerBase
{
    /// <summary>
    /// Both values are SHA-256 hashed first, so FixedTimeEquals always compares two 32-byte arrays
    /// and the comparison time doesn't depend on the secrets' lengths or where they differ.
    /// </summary>
    private static bool SecretMatches(string provided)
    {
        string expected = FailoverModule.ClusterSecret ?? string.Empty;
        byte[] providedHash = SHA256.HashData(Encoding.UTF8.GetBytes(provided ?? string.Empty));
        byte[] expectedHash = SHA256.HashData(Encoding.UTF8.GetBytes(expected));
        return CryptographicOperations.FixedTimeEquals(providedHash, expectedHash);
    }

    // POST /api/Failover/Register
    [HttpPost("Register")]
    public ActionResult<FailoverModule.RegisterResponse> Register(
        [FromBody] FailoverModule.RegisterRequest request)
    {
        if (string.IsNullOrEmpty(request.Name))
            return BadRequest("Node name is required.");

        if (string.IsNullOrEmpty(request.ClusterSecret))
            return BadRequest("Cluster secret is required.");

        if (!SecretMatches(request.ClusterSecret))
            return Unauthorized("Invalid cluster secret.");

        // The caller's name and priority go to FailoverModule, whose response becomes the 200
        // body.
        FailoverModule.RegisterResponse response =
            FailoverModule.HandleIncomingRegister(request.Name, request.Priority);
        return Ok(response);
    }

    // POST /api/Failover/Check
    [HttpPost("Check")]
    public ActionResult<FailoverModule.CheckResponse> Check(
        [FromBody] FailoverModule.CheckRequest request)
    {
        // Check identifies no node; only the secret is required.
        if (string.IsNullOrEmpty(request.ClusterSecret))
            return BadRequest("Cluster secret is required.");

        if (!SecretMatches(request.ClusterSecret))
            return Unauthorized("Invalid cluster secret.");

        FailoverModule.CheckResponse response =
            FailoverModule.HandleIncomingCheck();
        return Ok(response);
    }

    // POST /api/Failover/Active
    [HttpPost("Active")]
    public ActionResult<FailoverModule.ActiveResponse> Active(
        [FromBody] FailoverModule.ActiveRequest request)
    {
        if (string.IsNullOrEmpty(request.Name))
            return BadRequest("Node name is required.");

        if (string.IsNullOrEmpty(request.ClusterSecret))
            return BadRequest("Cluster secret is required.");

        if (!SecretMatches(request.ClusterSecret))
            return Unauthorized("Invalid cluster secret.");

        // Like Register, the announcing node is identified by name and priority.
        FailoverModule.ActiveResponse response =
            FailoverModule.HandleIncomingActive(request.Name, request.Priority);
        return Ok(response);
    }

    // POST /api/Failover/ReCheck
    [HttpPost("ReCheck")]
    public IActionResult ReCheck(
        [FromBody] FailoverModule.CheckRequest request)
    {
        if (string.IsNullOrEmpty(request.ClusterSecret))
            return BadRequest("Cluster secret is required.");

        if (!SecretMatches(request.ClusterSecret))
            return Unauthorized("Invalid cluster secret.");

        // ReCheck reuses the CheckRequest shape and answers with an empty 200 once the recheck has
        // been triggered.
        FailoverModule.TriggerReCheck();
        return Ok();
    }
}
