using Gemstone.Data.Model;
using Microsoft.AspNetCore.Mvc;

namespace openHistorian.WebUI.Controllers;

// The routes of the model controllers that also regenerate point tags, handing on to PointTagOpsCore.

public abstract partial class PointTagOpsModelController<T>
{
    /// <summary>
    /// Edits a record and regenerates the point tags of its measurements that still carry their generated tags.
    /// </summary>
    [HttpPatch, Route("PatchAndUpdateTags")]
    public virtual Task<IActionResult> PatchAndUpdateTags([FromBody] T record, [FromQuery] PointTagUpdateSettings settings, CancellationToken cancellationToken) =>
        PointTagOpsCore.Patch(() => Patch(record, cancellationToken), CreateConnection, GetRecordRestriction, record, settings, cancellationToken);

    /// <summary>
    /// Gets the number of measurements whose point tags an edit of the record of key <paramref name="id"/> would regenerate.
    /// </summary>
    [HttpGet, Route("PointTagUpdateCount/{id}")]
    public virtual Task<IActionResult> GetPointTagUpdateCount(string id, [FromQuery] PointTagUpdateSettings settings, CancellationToken cancellationToken) =>
        PointTagOpsCore.GetUpdateCount<T>(CreateConnection, Ok, PrimaryKeyField, GetRecordRestriction, id, settings, cancellationToken);

    /// <summary>
    /// Gets the number of distinct measurements whose point tags an edit of the records of the given keys would regenerate.
    /// </summary>
    [HttpPost, Route("BulkPointTagUpdateCount")]
    public virtual Task<IActionResult> GetBulkPointTagUpdateCount([FromBody] string[] ids, [FromQuery] PointTagUpdateSettings settings, CancellationToken cancellationToken) =>
        PointTagOpsCore.GetBulkUpdateCount<T>(CreateConnection, Ok, PrimaryKeyField, GetRecordRestriction, ids, settings, cancellationToken);
}

public abstract partial class PointTagOpsReloadController<T>
{
    /// <inheritdoc cref="PointTagOpsModelController{T}.PatchAndUpdateTags"/>
    [HttpPatch, Route("PatchAndUpdateTags")]
    public virtual Task<IActionResult> PatchAndUpdateTags([FromBody] T record, [FromQuery] PointTagUpdateSettings settings, CancellationToken cancellationToken) =>
        PointTagOpsCore.Patch(() => Patch(record, cancellationToken), CreateConnection, GetRecordRestriction, record, settings, cancellationToken);

    /// <inheritdoc cref="PointTagOpsModelController{T}.GetPointTagUpdateCount"/>
    [HttpGet, Route("PointTagUpdateCount/{id}")]
    public virtual Task<IActionResult> GetPointTagUpdateCount(string id, [FromQuery] PointTagUpdateSettings settings, CancellationToken cancellationToken) =>
        PointTagOpsCore.GetUpdateCount<T>(CreateConnection, Ok, PrimaryKeyField, GetRecordRestriction, id, settings, cancellationToken);

    /// <inheritdoc cref="PointTagOpsModelController{T}.GetBulkPointTagUpdateCount"/>
    [HttpPost, Route("BulkPointTagUpdateCount")]
    public virtual Task<IActionResult> GetBulkPointTagUpdateCount([FromBody] string[] ids, [FromQuery] PointTagUpdateSettings settings, CancellationToken cancellationToken) =>
        PointTagOpsCore.GetBulkUpdateCount<T>(CreateConnection, Ok, PrimaryKeyField, GetRecordRestriction, ids, settings, cancellationToken);
}
