// Stand-in for the outside library's bulk model controller (Gemstone.Web.APIController.BulkModifyController<T>
// and BulkModifyOperations): ModelController<T> plus routes that add, edit or delete several records at once.

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;

namespace Gemstone.Web.APIController;

/// <summary>
/// Runs a single-record operation over several records.
/// </summary>
public static class BulkModifyOperations
{
    /// <summary>
    /// Runs <paramref name="operation"/> on each record in order and answers <paramref name="ok"/> with the number that
    /// succeeded (a 2xx result).
    /// </summary>
    public static async Task<IActionResult> Process<T>(T[] records, CancellationToken cancellationToken, Func<T, CancellationToken, Task<IActionResult>> operation, Func<int, IActionResult> ok)
    {
        int count = 0;

        foreach (T record in records)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (await operation(record, cancellationToken).ConfigureAwait(false) is IStatusCodeActionResult { StatusCode: >= 200 and < 300 })
                count++;
        }

        return ok(count);
    }
}

/// <summary>
/// Edits the records of model <typeparamref name="T"/> one or several at a time.
/// </summary>
public class BulkModifyController<T> : ModelController<T> where T : class, new()
{
    /// <summary>Adds the records; answers the number added.</summary>
    [HttpPost, Route("BulkAdd")]
    public virtual Task<IActionResult> BulkAdd([FromBody] T[] records, CancellationToken cancellationToken) =>
        BulkModifyOperations.Process(records, cancellationToken, Post, count => Ok(count));

    /// <summary>Edits the records; answers the number edited.</summary>
    [HttpPatch, Route("BulkEdit")]
    public virtual Task<IActionResult> BulkEdit([FromBody] T[] records, CancellationToken cancellationToken) =>
        BulkModifyOperations.Process(records, cancellationToken, Patch, count => Ok(count));

    /// <summary>Deletes the records; answers the number deleted.</summary>
    [HttpDelete, Route("BulkDelete")]
    public virtual Task<IActionResult> BulkDelete([FromBody] T[] records, CancellationToken cancellationToken) =>
        BulkModifyOperations.Process(records, cancellationToken, Delete, count => Ok(count));
}
