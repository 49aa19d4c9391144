/*
 * Provides create and update endpoints for output stream device digitals. Before storing a record,
 * each endpoint makes sure the digital's measurement is registered as an output measurement of its
 * stream device, then passes the record to the inherited Post or Patch.
 */
using Microsoft.AspNetCore.Mvc;
using openHistorian.Model;
using System.Threading;
using System.Threading.Tasks;

namespace openHistorian.WebUI.Controllers;

[Route("api/[controller]")]
[ApiController]
public class OutputStreamDeviceDigitalController : ReloadController<OutputStreamDeviceDigital>
{
    [Microsoft.AspNetCore.Mvc.HttpPatch]
    [Route("")]
    public override async Task<IActionResult> Patch([FromBody] OutputStreamDeviceDigital record, CancellationToken cancellationToken)
    {
        // The output measurement is ensured first, so it exists before the digital row that
        // references it is saved.
        await OutputStreamDeviceMeasurementController.EnsureOutputMeasurementExistsAsync(record.OutputStreamDeviceID, record.OutputMeasurementID, cancellationToken);
        return await base.Patch(record, cancellationToken).ConfigureAwait(false);
    }

    [Microsoft.AspNetCore.Mvc.HttpPost]
    [Route("")]
    public override async Task<IActionResult> Post([FromBody] OutputStreamDeviceDigital record, CancellationToken cancellationToken)
    {
        // Creation follows the same order as Patch: ensure the output measurement, then save the
        // row.
        await OutputStreamDeviceMeasurementController.EnsureOutputMeasurementExistsAsync(record.OutputStreamDeviceID, record.OutputMeasurementID, cancellationToken);
        return await base.Post(record, cancellationToken).ConfigureAwait(false);
    }
}
