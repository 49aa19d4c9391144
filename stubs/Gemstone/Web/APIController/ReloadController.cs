// Stand-in for the outside library's reloading model controller (Gemstone.Web.APIController.ReloadController<T>):
// a ModelController<T> that asks the service to reload its configuration after each change.

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using ServiceInterface;

namespace Gemstone.Web.APIController;

/// <summary>
/// Edits the records of model <typeparamref name="T"/> and has the service (its <see cref="IServiceCommands"/>) reload
/// its configuration after a successful change.
/// </summary>
public class ReloadController<T> : ModelController<T> where T : class, new()
{
    [HttpPost, Route("")]
    public override async Task<IActionResult> Post([FromBody] T record, CancellationToken cancellationToken) =>
        Reload(await base.Post(record, cancellationToken).ConfigureAwait(false));

    [HttpPatch, Route("")]
    public override async Task<IActionResult> Patch([FromBody] T record, CancellationToken cancellationToken) =>
        Reload(await base.Patch(record, cancellationToken).ConfigureAwait(false));

    [HttpDelete, Route("")]
    public override async Task<IActionResult> Delete([FromBody] T record, CancellationToken cancellationToken) =>
        Reload(await base.Delete(record, cancellationToken).ConfigureAwait(false));

    private IActionResult Reload(IActionResult result)
    {
        if (result is IStatusCodeActionResult { StatusCode: >= 200 and < 300 })
            HttpContext?.RequestServices.GetService<IServiceCommands>()?.ReloadConfig();

        return result;
    }
}
