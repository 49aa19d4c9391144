using Gemstone.Configuration;
using Microsoft.AspNetCore.Mvc;

namespace openHistorian.WebUI.Controllers;

/// <summary>
/// Reads, saves and deletes the export profiles of the calling user, kept in the user's folder under the setting
/// <c>System:ExportProfilePath</c>.
/// </summary>
[Route("api/[controller]")]
[ApiController]
public class ExportProfileController : ControllerBase
{
    /// <summary>Gets the profiles of the user.</summary>
    [HttpGet, Route("")]
    public async Task<IActionResult> Get(CancellationToken cancellationToken) =>
        Ok(await ExportProfileFileStore.ReadProfilesAsync(UserDirectory, cancellationToken));

    /// <summary>Saves a profile, replacing the one of the same ID; a profile without ID gets a new one.</summary>
    [HttpPost, Route("")]
    public async Task<IActionResult> Save([FromBody] ExportProfile profile, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(profile.ID))
            profile.ID = Guid.NewGuid().ToString();

        return Ok(await ExportProfileFileStore.MutateAsync<ExportProfile, ExportProfile>(UserDirectory, cancellationToken, profiles =>
        {
            profiles.RemoveAll(item => item.ID == profile.ID);
            profiles.Add(profile);
            return profile;
        }));
    }

    /// <summary>Deletes the profile of <paramref name="id"/>; 404 when there is none.</summary>
    [HttpDelete, Route("{id}")]
    public async Task<IActionResult> Delete(string id, CancellationToken cancellationToken) =>
        await ExportProfileFileStore.MutateAsync<ExportProfile, int>(UserDirectory, cancellationToken, profiles => profiles.RemoveAll(item => item.ID == id)) > 0 ? Ok() : NotFound();

    // Without sign-in every caller is the one user "Default".
    private string UserDirectory
    {
        get
        {
            string root = Settings.Default["System"].ExportProfilePath;
            string user = User.Identity?.Name is { Length: > 0 } name ? name : "Default";
            return Path.Combine(root, string.Join("_", user.Split(Path.GetInvalidFileNameChars())));
        }
    }
}
