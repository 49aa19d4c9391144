/*
 * Publishes vendor devices at api/VendorDevice with inherited bulk editing, and their read-only
 * details at api/VendorDeviceView.
 */
using Gemstone.Data.Model;
using Gemstone.Timeseries.Model;
using Microsoft.AspNetCore.Mvc;
using Gemstone.Timeseries.Adapters;
using openHistorian.Model;
using Gemstone.Web.APIController;

namespace openHistorian.WebUI.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class VendorDeviceController : BulkModifyController<VendorDevice>
    {
    }

    /// <summary>
    /// A fixed route, since [controller] here would resolve to VendorDeviceDetail.
    /// </summary>
    [Route("api/VendorDeviceView")]
    [ApiController]
    public class VendorDeviceDetailController : ReadOnlyModelController<VendorDeviceDetail>
    {
    }
}
