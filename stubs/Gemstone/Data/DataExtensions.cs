// Stand-in for the outside library's DataRow helpers (Gemstone.Data.DataExtensions.ConvertField<T>).

using System.Data;
using System.Globalization;

namespace Gemstone.Data.DataExtensions;

/// <summary>
/// Typed reads of <see cref="DataRow"/> fields.
/// </summary>
public static class DataRowExtensions
{
    /// <summary>
    /// Reads the field <paramref name="field"/> as <typeparamref name="T"/>; a NULL field gives the default of <typeparamref name="T"/>.
    /// </summary>
    public static T ConvertField<T>(this DataRow row, string field)
    {
        object value = row[field];

        if (value is DBNull)
            return default!;

        return value is T typed ? typed : (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
    }
}
