using System;
using System.Collections.Generic;
using System.Linq;
using Gemstone.Configuration;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Security.AccessControl;
using Gemstone.Timeseries.Model;
using Microsoft.AspNetCore.Mvc;
using openHistorian.Adapters;

namespace openHistorian.WebUI.Controllers;

/// <summary>
/// Represents the settings used when updating point tags for measurements.
/// </summary>
public class PointTagUpdateSettings
{
    /// <summary>
    /// Gets or sets a value indicating whether to update measurements that come from subscription adapters.
    /// </summary>
    public bool IncludeSubscribed { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to update measurements that are not associated with phasor points, devices, etc.
    /// </summary>
    public bool IncludeManual { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to update calculated measurements.
    /// </summary>
    public bool IncludeCalculated { get; set; } = true;
}

/// <summary>
/// API operations for managing point tag updates for measurements.
/// </summary>
[Route("api/[controller]")]
[ApiController]
public class PointTagOpsController : Controller
{
    /// <summary>
    /// Updates all internal measurements that match for autoincluded measurements.
    /// </summary>
    [HttpPost, Route("UpdateAllPointTags")]
    [ResourceAccess(ResourceAccessType.Update)]
    public IActionResult UpdateAllPointTags([FromBody] PointTagUpdateSettings settings)
    {
        // Get the calculated signal type ID.
        Func<AdoDataConnection> createConnection = () => new AdoDataConnection(Settings.Default);
        // Both IDs are looked up once per request and may be null when the signal type table has
        // no matching acronym, in which case that exclusion is skipped.
        int? calculatedSignalTypeID = PointTagOpsCore.GetCalculatedSignalTypeID(createConnection);
        int? statisticSignalTypeID = PointTagOpsCore.GetStatisticSignalTypeID(createConnection);

        using AdoDataConnection connection = createConnection();
        TableOperations<Measurement> measurementTable = new(connection);
        // Only internal measurements that are not bulk adapter outputs are loaded, so outputs
        // mapped in BulkAdapterMappings keep their tags.
        List<Measurement> internalMeasurements = measurementTable
            .QueryRecordsWhere(
                $"Internal <> 0 AND {PointTagOpsCore.ExcludeBulkAdapterOutputsFilter}")
            .ToList();

        // Only update measurements that are included in the settings.
        foreach (Measurement measurement in internalMeasurements)
        {
            // Statistics are always skipped; subscribed, manual and calculated measurements are
            // skipped unless the settings include them.
            if (measurement is null || !PointTagOpsCore.IsMeasurementIncluded(measurement, settings, calculatedSignalTypeID, statisticSignalTypeID))
                continue;

            // Regenerate current point tag.
            measurement.PointTag = measurement.GeneratePointTag();
            // Each measurement is written on its own, so a failure partway leaves earlier rows
            // already updated.
            measurementTable.UpdateRecord(measurement);
        }

        // The response carries no count of how many tags were regenerated.
        return Ok();
    }
}
