// Stand-in for the outside library's read-only model controller (Gemstone.Web.APIController.ReadOnlyModelController<T>):
// the GET routes over the table or view of model T.

using Gemstone.Configuration;
using Gemstone.Data;
using Gemstone.Data.Model;
using Microsoft.AspNetCore.Mvc;

namespace Gemstone.Web.APIController;

/// <summary>
/// Serves the records of model <typeparamref name="T"/>: <c>GET</c> all and <c>GET {id}</c> by primary key.
/// </summary>
public class ReadOnlyModelController<T> : ControllerBase where T : class, new()
{
    /// <summary>Gets the column of the (first) primary key of <typeparamref name="T"/>.</summary>
    protected static string PrimaryKeyField => TableOperations<T>.PrimaryKeyProperties.FirstOrDefault()?.Name ?? "ID";

    /// <summary>Returns all records.</summary>
    [HttpGet, Route("")]
    public virtual async Task<IActionResult> Get(CancellationToken cancellationToken)
    {
        await using AdoDataConnection connection = CreateConnection();
        return Ok(await new TableOperations<T>(connection).QueryRecordsAsync(null, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>Returns the record of primary key <paramref name="id"/>, or 404.</summary>
    [HttpGet, Route("{id}")]
    public virtual async Task<IActionResult> GetOne(string id, CancellationToken cancellationToken)
    {
        await using AdoDataConnection connection = CreateConnection();
        T? record = await new TableOperations<T>(connection).QueryRecordWhereAsync($"{PrimaryKeyField} = {{0}}", cancellationToken, id).ConfigureAwait(false);
        return record is null ? NotFound() : Ok(record);
    }

    /// <summary>Opens the configuration database of the settings.</summary>
    protected AdoDataConnection CreateConnection() => new(Settings.Default);
}
