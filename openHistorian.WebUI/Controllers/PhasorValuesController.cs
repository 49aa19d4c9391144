/*
 * Serves PhasorValues records read-only at api/PhasorValues through inherited
 * ReadOnlyModelController endpoints.
 */
using Gemstone.Timeseries.Model;
using Gemstone.Web.APIController;
using Microsoft.AspNetCore.Mvc;

namespace openHistorian.WebUI.Controllers;

/// <summary>
/// A fixed route, not [controller], keeps this URL if the class is renamed.
/// </summary>
[Route("api/PhasorValues")]
[ApiController]
public class PhasorValuesController : ReadOnlyModelController<PhasorValues>
{
}
