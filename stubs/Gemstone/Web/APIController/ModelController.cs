// Stand-in for the outside library's model controller (Gemstone.Web.APIController.ModelController<T>): the GET
// routes plus POST (add), PATCH (edit) and DELETE of one record of model T.

using Gemstone.Data;
using Gemstone.Data.Model;
using Microsoft.AspNetCore.Mvc;

namespace Gemstone.Web.APIController;

/// <summary>
/// Serves and edits the records of model <typeparamref name="T"/>.
/// </summary>
public class ModelController<T> : ReadOnlyModelController<T> where T : class, new()
{
    /// <summary>Adds the record; answers <c>Ok</c> with the saved record, holding its new identity key.</summary>
    [HttpPost, Route("")]
    public virtual async Task<IActionResult> Post([FromBody] T record, CancellationToken cancellationToken)
    {
        await using AdoDataConnection connection = CreateConnection();
        TableOperations<T> tableOperations = new(connection);

        if (tableOperations.AddNewRecord(record) == 0)
            return BadRequest();

        return Ok(await tableOperations.QueryRecordAsync(tableOperations.GetAddedRecordRestriction(record), cancellationToken).ConfigureAwait(false));
    }

    /// <summary>Writes the record to the row of its primary key; 404 when there is none.</summary>
    [HttpPatch, Route("")]
    public virtual Task<IActionResult> Patch([FromBody] T record, CancellationToken cancellationToken)
    {
        using AdoDataConnection connection = CreateConnection();
        return Task.FromResult<IActionResult>(new TableOperations<T>(connection).UpdateRecord(record) > 0 ? Ok() : NotFound());
    }

    /// <summary>Deletes the row of the record's primary key; 404 when there is none.</summary>
    [HttpDelete, Route("")]
    public virtual Task<IActionResult> Delete([FromBody] T record, CancellationToken cancellationToken)
    {
        using AdoDataConnection connection = CreateConnection();
        return Task.FromResult<IActionResult>(new TableOperations<T>(connection).DeleteRecord(record) > 0 ? Ok() : NotFound());
    }
}
