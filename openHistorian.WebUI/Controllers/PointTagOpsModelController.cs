using System.Collections.Concurrent;
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Numeric.EE;
using Gemstone.Timeseries.Model;
using Microsoft.AspNetCore.Mvc;
using openHistorian.Adapters;
using openHistorian.Model;
using SignalType = Gemstone.Timeseries.Model.SignalType;

namespace openHistorian.WebUI.Controllers;

/// <summary>
/// Provides core functionality for controllers that utilize point tag options.
/// </summary>
public static class PointTagOpsCore
{
    /// <summary>
    /// Used by both the full rebuild and the per-record paths so bulk adapter outputs are never
    /// retagged by either.
    /// </summary>
    internal const string ExcludeBulkAdapterOutputsFilter = "SignalID NOT IN (SELECT OutputMeasurementID FROM BulkAdapterMappings)";

    /// <summary>
    /// Gets an action result that contains and integer count in the form of the message.
    /// </summary>
    /// <typeparam name="T">The database record type.</typeparam>
    /// <param name="createConnection">The method to directly create a <see cref="AdoDataConnection"/>.</param>
    /// <param name="ok">The method to generate the OK response.</param>
    /// <param name="primaryKeyField">The table field of the primary key.</param>
    /// <param name="primaryKeyVal">The primary key value to filter on.</param>
    /// <param name="getRecordRestriction">The method to handle the fetched record and create a record restriction for querying the update count.</param>
    /// <param name="settings">The other settings of the request.</param>
    /// <param name="cancellationToken">The cancellation token of the request.</param>
    /// <returns>The action result with the number of measurements to update inside.</returns>
    public static async Task<IActionResult> GetUpdateCount<T>(Func<AdoDataConnection> createConnection, Func<object, IActionResult> ok, string primaryKeyField, Func<T, RecordRestriction> getRecordRestriction, string primaryKeyVal, PointTagUpdateSettings settings, CancellationToken cancellationToken) where T : class, new()
    {
        // Get the row that will be modified and use it to filter the measurements.
        using AdoDataConnection connection = createConnection();
        TableOperations<T> tableOps = new(connection);

        // The key is passed as a query parameter rather than spliced into the SQL text.
        T record = await tableOps.QueryRecordAsync(new RecordRestriction($"{primaryKeyField} = {{0}}", primaryKeyVal), cancellationToken).ConfigureAwait(false);

        // A missing record means nothing would be touched, so zero is reported instead of an
        // error.
        if (record is null)
            return ok(0);

        // The count only covers measurements whose current tag still equals the generated tag, so
        // hand-edited tags are not counted.
        int measurementsToUpdateCount = GetMeasurementsToUpdate(getRecordRestriction(record), createConnection, settings).Count;
        return ok(measurementsToUpdateCount);

    }

    /// <summary>
    /// Gets an action result that contains and integer count in the form of the message.
    /// </summary>
    /// <typeparam name="T">The database record type.</typeparam>
    /// <param name="createConnection">The method to directly create a <see cref="AdoDataConnection"/>.</param>
    /// <param name="ok">The method to generate the OK response.</param>
    /// <param name="primaryKeyField">The table field of the primary key.</param>
    /// <param name="primaryKeyValues">The primary key values to filter on.</param>
    /// <param name="getRecordRestriction">The method to handle the fetched record and create a record restriction for querying the update count.</param>
    /// <param name="settings">The other settings of the request.</param>
    /// <param name="cancellationToken">The cancellation token of the request.</param>
    /// <returns>The action result with the number of measurements to update inside.</returns>
    public static async Task<IActionResult> GetBulkUpdateCount<T>(Func<AdoDataConnection> createConnection, Func<object, IActionResult> ok, string primaryKeyField, Func<T, RecordRestriction> getRecordRestriction, string[] primaryKeyValues, PointTagUpdateSettings settings, CancellationToken cancellationToken) where T : class, new()
    {
        // Get the rows that will be modified and use it to get the total number of updated measurements without duplication.
        using AdoDataConnection connection = createConnection();
        TableOperations<T> tableOps = new(connection);

        // A set keeps the total unique when several records share a measurement; two records
        // covering 3 and 4 signals with 2 in common report 5.
        HashSet<Guid> signalIDs = [];

        foreach (string primaryKeyValue in primaryKeyValues)
        {
            // Checked between records because each one costs a query and the filtering queries
            // ignore the token.
            cancellationToken.ThrowIfCancellationRequested();

            T record = await tableOps.QueryRecordAsync(new RecordRestriction($"{primaryKeyField} = {{0}}", primaryKeyValue), cancellationToken).ConfigureAwait(false);

            // Unknown keys are skipped so one stale key does not fail the whole count.
            if (record is null)
                continue;

            List<MeasurementDetail> measurementsToUpdate = GetMeasurementsToUpdate(getRecordRestriction(record), createConnection, settings);

            foreach (MeasurementDetail measurement in measurementsToUpdate)
            {
                cancellationToken.ThrowIfCancellationRequested();

                signalIDs.Add(measurement.SignalID);
            }
        }

        return ok(signalIDs.Count);

    }

    /// <summary>
    /// Edits a record and patches updated point tags for measurements impacted by the patch operation.
    /// </summary>
    /// <typeparam name="T">The database record type.</typeparam>
    /// <param name="basePatch">The base task to update the record.</param>
    /// <param name="createConnection">The method to directly create a <see cref="AdoDataConnection"/>.</param>
    /// <param name="getRecordRestriction">The method used to get the update query restriction after the record is fetched.</param>
    /// <param name="record">The database row to update.</param>
    /// <param name="settings">The other settings of the request.</param>
    /// <param name="cancellationToken">The cancellation token associated with the request.</param>
    /// <returns>The result of the patch.</returns>
    public static async Task<IActionResult> Patch<T>(Func<Task<IActionResult>> basePatch, Func<AdoDataConnection> createConnection, Func<T, RecordRestriction> getRecordRestriction, T record, PointTagUpdateSettings settings, CancellationToken cancellationToken) where T : class, new()
    {
        // Manually track what measurements need updated.
        Dictionary<string, MeasurementDetail> measurementToUpdate;

        // One connection serves both the post-patch reread and the tag writes.
        await using AdoDataConnection connection = createConnection();
        TableOperations<MeasurementDetail> measurementDetailOps = new(connection);
        TableOperations<Measurement> measurementOps = new(connection);

        // The candidate set is taken before the patch so it reflects tags that matched the old
        // values; after the patch those tags no longer match the generated ones.
        measurementToUpdate = GetMeasurementsToUpdate(getRecordRestriction(record), createConnection, settings)
            .ToDictionary(m => m.SignalID.ToString());

        // Call the current patch.
        IActionResult result = await basePatch().ConfigureAwait(false);

        // If no measurements, we don't need to update it.
        if (measurementToUpdate.Count == 0)
            return result;

        // Regenerate current point tag for affected measurements.
        List<MeasurementDetail> updatedMeasurements = measurementDetailOps
            .QueryRecords(getRecordRestriction(record))
            .Where(m => m is not null && measurementToUpdate.ContainsKey(m.SignalID.ToString()))
            .ToList();

        // Tags are regenerated from the reread rows so they pick up the patched values.
        foreach (MeasurementDetail measurement in updatedMeasurements)
        {
            measurement.PointTag = measurement.GeneratePointTag();
            // A MeasurementDetail is written through the Measurement table, so only Measurement
            // columns are saved.
            measurementOps.UpdateRecord(measurement);
        }

        // The base patch result is returned even when tags were rewritten, so callers see no sign
        // of the tag update.
        return result;
    }

    /// <summary>
    /// Picks measurements under the restriction that are eligible under the settings and still
    /// carry their generated tag.
    /// </summary>
    private static List<MeasurementDetail> GetMeasurementsToUpdate(RecordRestriction recordRestriction, Func<AdoDataConnection> createConnection, PointTagUpdateSettings settings)
    {
        // These lookups open their own connections, adding two queries on each call.
        int? calculatedSignalTypeID = GetCalculatedSignalTypeID(createConnection);
        int? statisticSignalTypeID = GetStatisticSignalTypeID(createConnection);

        using (AdoDataConnection connection = createConnection())
        {
            TableOperations<MeasurementDetail> measurementDetailOps = new(connection);

            // The record restriction and the bulk adapter filter are combined so both must hold.
            return measurementDetailOps
                .QueryRecords(recordRestriction + new RecordRestriction(ExcludeBulkAdapterOutputsFilter))
                .Where(m => m is not null && IsMeasurementIncluded(m, settings, calculatedSignalTypeID, statisticSignalTypeID) && m.PointTag == m.GeneratePointTag())
                .ToList();
        }
    }

    /// <summary>
    /// Returns null when no signal type row has the calculated acronym.
    /// </summary>
    internal static int? GetCalculatedSignalTypeID(Func<AdoDataConnection> createConnection)
    {
        using AdoDataConnection connection = createConnection();
        TableOperations<SignalType> signalTypeOps = new(connection);

        return signalTypeOps.QueryRecordWhere("Acronym = {0}", Gemstone.Numeric.EE.SignalType.CALC.ToString())?.ID;
    }

    /// <summary>
    /// Returns null when no signal type row has the statistic acronym.
    /// </summary>
    internal static int? GetStatisticSignalTypeID(Func<AdoDataConnection> createConnection)
    {
        using AdoDataConnection connection = createConnection();
        TableOperations<SignalType> signalTypeOps = new(connection);

        return signalTypeOps.QueryRecordWhere("Acronym = {0}", Gemstone.Numeric.EE.SignalType.STAT.ToString())?.ID;
    }

    /// <summary>
    /// Non-internal and statistic measurements are always excluded; when a signal type ID is null,
    /// its check passes.
    /// </summary>
    internal static bool IsMeasurementIncluded(Measurement measurement, PointTagUpdateSettings settings, int? calculatedSignalTypeID, int? statisticSignalTypeID) =>
        measurement.Internal &&
        (!statisticSignalTypeID.HasValue || measurement.SignalTypeID != statisticSignalTypeID) &&
        (settings.IncludeSubscribed || !measurement.Subscribed) &&
        (settings.IncludeManual || !measurement.Manual) &&
        (settings.IncludeCalculated || !calculatedSignalTypeID.HasValue || measurement.SignalTypeID != calculatedSignalTypeID);
}

/// <summary>
/// Provides base functionality for a <see cref="ModelController{T}"/> that updates point tags of affected measurements.
/// </summary>
/// <typeparam name="T">The type of data model.</typeparam>
public abstract partial class PointTagOpsModelController<T> : ModelController<T> where T : class, new()
{
    /// <summary>
    /// Gets the record restriction used in querying the <see cref="MeasurementDetail"/> entris that will get updated.
    /// </summary>
    /// <param name="record">The record that will get updated.</param>
    /// <returns><see langword="record"/> record restriction.</returns>
    protected abstract RecordRestriction GetRecordRestriction(T record);
}

/// <summary>
/// Provides base functionality for a <see cref="Gemstone.Web.APIController.ModelController{T}"/> that can perform bulk update operations and can update point tags of affected measurements.
/// </summary>
/// <typeparam name="T">The type of data model.</typeparam>
public abstract class BulkPointTagOpsModelController<T> : PointTagOpsModelController<T> where T : class, new()
{
    /// <summary>
    /// Adds multiple new records to the data model.
    /// </summary>
    /// <param name="records">Records to add to the data model.</param>
    /// <param name="cancellationToken">The cancellation token of the request.</param>
    /// <returns>The number of records added.</returns>
    [HttpPost, Route("BulkAdd")]
    public virtual Task<IActionResult> BulkAdd([FromBody] T[] records, CancellationToken cancellationToken)
    {
        // Each record goes through the single-record Post; the result is the count returned by
        // Process.
        return BulkModifyOperations.Process(records, cancellationToken, Post, count => Ok(count));
    }

    /// <summary>
    /// Edits multiple records.
    /// </summary>
    /// <param name="records">The records to edit with the updated data.</param>
    /// <param name="cancellationToken">The cancellation token of the request.</param>
    /// <returns>The number of affected records.</returns>
    [HttpPatch, Route("BulkEdit")]
    public virtual Task<IActionResult> BulkEdit([FromBody] T[] records, CancellationToken cancellationToken)
    {
        // Plain Patch edits records without touching point tags.
        return BulkModifyOperations.Process(records, cancellationToken, Patch, count => Ok(count));
    }

    /// <summary>
    /// Edits multiple records and updates measurements point tags.
    /// </summary>
    /// <param name="records">The records to edit with the updated data.</param>
    /// <param name="settings">The settings for the operation.</param>
    /// <param name="cancellationToken">The cancellation token of the request.</param>
    /// <returns>The number of affected records.</returns>
    [HttpPatch, Route("BulkEditAndUpdatePointTags")]
    public virtual Task<IActionResult> BulkEditAndUpdatePointTags([FromBody] T[] records, [FromQuery] PointTagUpdateSettings settings, CancellationToken cancellationToken)
    {
        // Settings come from the query string because the body holds the records.
        return BulkModifyOperations.Process(records, cancellationToken, (record, ct) => PatchAndUpdateTags(record, settings, ct), count => Ok(count));
    }

    /// <summary>
    /// Deletes multiple records.
    /// </summary>
    /// <param name="records">The records to delete.</param>
    /// <param name="cancellationToken">The cancellation token of the request.</param>
    /// <returns>The number of records deleted.</returns>
    [HttpDelete, Route("BulkDelete")]
    public virtual Task<IActionResult> BulkDelete([FromBody] T[] records, CancellationToken cancellationToken)
    {
        // Each record is deleted through the single-record Delete.
        return BulkModifyOperations.Process(records, cancellationToken, Delete, count => Ok(count));
    }
}

/// <summary>
/// Provides base functionality for a <see cref="ReloadController{T}"/> that updates point tags of affected measurements.
/// </summary>
/// <typeparam name="T">The type of data model.</typeparam>
public abstract partial class PointTagOpsReloadController<T> : ReloadController<T> where T : class, new()
{
    /// <summary>
    /// Gets the record restriction used in querying the <see cref="MeasurementDetail"/> entris that will get updated.
    /// </summary>
    /// <param name="record">The record that will get updated.</param>
    /// <returns><see langword="record"/> record restriction.</returns>
    protected abstract RecordRestriction GetRecordRestriction(T record);
}

/// <summary>
/// Provides base functionality for a <see cref="ReloadController{T}"/> that can perform bulk update operations and can update point tags of affected measurements.
/// </summary>
/// <typeparam name="T">The type of data model.</typeparam>
public abstract class BulkPointTagOpsReloadController<T> : PointTagOpsReloadController<T> where T : class, new()
{
    /// <summary>
    /// Adds multiple new records to the data model.
    /// </summary>
    /// <param name="records">Records to add to the data model.</param>
    /// <param name="cancellationToken">The cancellation token of the request.</param>
    /// <returns>The number of records added.</returns>
    [HttpPost, Route("BulkAdd")]
    public virtual Task<IActionResult> BulkAdd([FromBody] T[] records, CancellationToken cancellationToken)
    {
        // Each record goes through the single-record Post; the result is the count returned by
        // Process.
        return BulkModifyOperations.Process(records, cancellationToken, Post, count => Ok(count));
    }

    /// <summary>
    /// Edits multiple records.
    /// </summary>
    /// <param name="records">The records to edit with the updated data.</param>
    /// <param name="cancellationToken">The cancellation token of the request.</param>
    /// <returns>The number of affected records.</returns>
    [HttpPatch, Route("BulkEdit")]
    public virtual Task<IActionResult> BulkEdit([FromBody] T[] records, CancellationToken cancellationToken)
    {
        // Plain Patch edits records without touching point tags.
        return BulkModifyOperations.Process(records, cancellationToken, Patch, count => Ok(count));
    }

    /// <summary>
    /// Edits multiple records and updates measurements point tags.
    /// </summary>
    /// <param name="records">The records to edit with the updated data.</param>
    /// <param name="settings">The settings for the operation.</param>
    /// <param name="cancellationToken">The cancellation token of the request.</param>
    /// <returns>The number of affected records.</returns>
    [HttpPatch, Route("BulkEditAndUpdatePointTags")]
    public virtual Task<IActionResult> BulkEditAndUpdatePointTags([FromBody] T[] records, [FromQuery] PointTagUpdateSettings settings, CancellationToken cancellationToken)
    {
        // Settings come from the query string because the body holds the records.
        return BulkModifyOperations.Process(records, cancellationToken, (record, ct) => PatchAndUpdateTags(record, settings, ct), count => Ok(count));
    }

    /// <summary>
    /// Deletes multiple records.
    /// </summary>
    /// <param name="records">The records to delete.</param>
    /// <param name="cancellationToken">The cancellation token of the request.</param>
    /// <returns>The number of records deleted.</returns>
    [HttpDelete, Route("BulkDelete")]
    public virtual Task<IActionResult> BulkDelete([FromBody] T[] records, CancellationToken cancellationToken)
    {
        // Each record is deleted through the single-record Delete.
        return BulkModifyOperations.Process(records, cancellationToken, Delete, count => Ok(count));
    }
}
