/*
 * Serves vendor records at api/Vendor using the inherited bulk point tag operations.
 */
using Gemstone.Data.Model;
using Gemstone.IO.Parsing;
using Gemstone.Timeseries.Model;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using openHistorian.Model;
using System.Collections.Concurrent;

namespace openHistorian.WebUI.Controllers;

[Route("api/[controller]")]
[ApiController]
public class VendorController : BulkPointTagOpsModelController<Vendor>
{
    /// <summary>
    /// Matches rows whose VendorID column equals this record's ID.
    /// </summary>
    protected override RecordRestriction GetRecordRestriction(Vendor record)
        => new("VendorID = {0}", record.ID);
}
