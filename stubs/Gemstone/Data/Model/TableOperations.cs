// Stand-in for the outside library's table mapping (Gemstone.Data.Model.TableOperations<T>): a model class
// maps to the table or view of its class name (or [TableName]); its public properties map to the
// same-named columns.

using System.ComponentModel;
using System.Data;
using System.Reflection;

namespace Gemstone.Data.Model;

/// <summary>
/// Reads and writes the records of model <typeparamref name="T"/>.
/// </summary>
public class TableOperations<T> where T : class, new()
{
    private static readonly PropertyInfo[] s_properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
        .Where(property => property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
        .ToArray();

    private readonly AdoDataConnection m_connection;

    public TableOperations(AdoDataConnection connection) => m_connection = connection;

    /// <summary>Gets the table or view that <typeparamref name="T"/> maps to.</summary>
    public static string TableName { get; } = typeof(T).GetCustomAttribute<TableNameAttribute>()?.TableName ?? typeof(T).Name;

    /// <summary>Gets the primary-key properties of <typeparamref name="T"/>.</summary>
    public static PropertyInfo[] PrimaryKeyProperties { get; } = s_properties.Where(property => property.IsDefined(typeof(PrimaryKeyAttribute))).ToArray();

    /// <summary>Gets the function that maps a row to a new record; a null row gives null.</summary>
    public static Func<DataRow, T> LoadRecordFunction() => row => row is null ? null! : LoadRecord(row);

    private static T LoadRecord(DataRow row)
    {
        T record = new();

        foreach (PropertyInfo property in s_properties)
        {
            if (!row.Table.Columns.Contains(property.Name))
                continue;

            property.SetValue(record, ConvertValue(row[property.Name], property.PropertyType));
        }

        return record;
    }

    /// <summary>Converts a column's value to <paramref name="type"/>.</summary>
    public static object? ConvertValue(object? value, Type type)
    {
        Type target = Nullable.GetUnderlyingType(type) ?? type;

        if (value is null or DBNull)
            return type.IsValueType && Nullable.GetUnderlyingType(type) is null ? Activator.CreateInstance(type) : null;

        if (target.IsInstanceOfType(value))
            return value;

        if (target == typeof(Guid))
            return Guid.Parse(value.ToString()!);

        if (target.IsEnum)
            return value is string text ? Enum.Parse(target, text, true) : Enum.ToObject(target, Convert.ToInt64(value));

        if (target == typeof(bool))
            return value is string flag ? flag is "1" || flag.Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToInt64(value) != 0;

        if (target == typeof(char))
            return value.ToString()!.FirstOrDefault();

        if (target == typeof(DateTime) && value is string time)
            return DateTime.Parse(time, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);

        return Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Returns the records that match the restriction (all records for null).</summary>
    public IEnumerable<T> QueryRecords(RecordRestriction? restriction = null)
    {
        string where = restriction is null ? "" : $" WHERE {restriction.FilterExpression}";
        DataTable table = m_connection.RetrieveData($"SELECT * FROM {TableName}{where}", restriction?.Parameters ?? []);
        return table.Rows.Cast<DataRow>().Select(LoadRecord).ToList();
    }

    /// <summary>Returns the first record that matches the restriction, or null.</summary>
    public T? QueryRecord(RecordRestriction? restriction) => QueryRecords(restriction).FirstOrDefault();

    /// <summary>Returns the records that match <paramref name="filterExpression"/>, whose <c>{n}</c> are parameters.</summary>
    public IEnumerable<T> QueryRecordsWhere(string filterExpression, params object?[] parameters) => QueryRecords(new RecordRestriction(filterExpression, parameters));

    /// <summary>Returns the first record that matches <paramref name="filterExpression"/>, or null.</summary>
    public T? QueryRecordWhere(string filterExpression, params object?[] parameters) => QueryRecord(new RecordRestriction(filterExpression, parameters));

    /// <summary>Returns the records that match the restriction (all records for null).</summary>
    public Task<IEnumerable<T>> QueryRecordsAsync(RecordRestriction? restriction, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(QueryRecords(restriction));
    }

    /// <summary>Returns the first record that matches the restriction, or null.</summary>
    public Task<T?> QueryRecordAsync(RecordRestriction? restriction, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(QueryRecord(restriction));
    }

    /// <summary>Returns the first record that matches <paramref name="filterExpression"/>, or null.</summary>
    public Task<T?> QueryRecordWhereAsync(string filterExpression, CancellationToken cancellationToken, params object?[] parameters) =>
        QueryRecordAsync(new RecordRestriction(filterExpression, parameters), cancellationToken);

    /// <summary>Returns a new record with the <see cref="DefaultValueAttribute"/> values applied.</summary>
    public T NewRecord()
    {
        T record = new();

        foreach (PropertyInfo property in s_properties)
        {
            if (property.GetCustomAttribute<DefaultValueAttribute>() is { } defaultValue)
                property.SetValue(record, ConvertValue(defaultValue.Value, property.PropertyType));
        }

        return record;
    }

    /// <summary>Inserts the record; an identity key is left to the database. Returns the rows added.</summary>
    public int AddNewRecord(T record)
    {
        PropertyInfo[] fields = s_properties.Where(property => property.GetCustomAttribute<PrimaryKeyAttribute>() is not { IsIdentity: true }).ToArray();
        string columns = string.Join(", ", fields.Select(property => property.Name));
        string values = string.Join(", ", fields.Select((_, index) => $"{{{index}}}"));
        return m_connection.ExecuteNonQuery($"INSERT INTO {TableName}({columns}) VALUES({values})", fields.Select(property => property.GetValue(record)).ToArray());
    }

    /// <summary>Writes the record's columns to the row of its primary key. Returns the rows changed.</summary>
    public int UpdateRecord(T record)
    {
        PropertyInfo[] fields = s_properties.Except(PrimaryKeyProperties).ToArray();
        string assignments = string.Join(", ", fields.Select((property, index) => $"{property.Name} = {{{index}}}"));
        string keys = string.Join(" AND ", PrimaryKeyProperties.Select((property, index) => $"{property.Name} = {{{fields.Length + index}}}"));
        object?[] parameters = fields.Concat(PrimaryKeyProperties).Select(property => property.GetValue(record)).ToArray();
        return m_connection.ExecuteNonQuery($"UPDATE {TableName} SET {assignments} WHERE {keys}", parameters);
    }

    /// <summary>Deletes the row of the record's primary key. Returns the rows deleted.</summary>
    public int DeleteRecord(T record)
    {
        string keys = string.Join(" AND ", PrimaryKeyProperties.Select((property, index) => $"{property.Name} = {{{index}}}"));
        return m_connection.ExecuteNonQuery($"DELETE FROM {TableName} WHERE {keys}", PrimaryKeyProperties.Select(property => property.GetValue(record)).ToArray());
    }

    /// <summary>
    /// Gets the restriction that finds a record just added by <see cref="AddNewRecord"/>: by the identity the database
    /// gave it (SQLite's last inserted row ID on this connection), else by its key values.
    /// </summary>
    public RecordRestriction GetAddedRecordRestriction(T record)
    {
        PropertyInfo[] keys = PrimaryKeyProperties;

        if (keys.FirstOrDefault(property => property.GetCustomAttribute<PrimaryKeyAttribute>()!.IsIdentity) is { } identity)
            return new RecordRestriction($"{identity.Name} = {{0}}", m_connection.ExecuteScalar("SELECT last_insert_rowid()"));

        return new RecordRestriction(string.Join(" AND ", keys.Select((property, index) => $"{property.Name} = {{{index}}}")), keys.Select(property => property.GetValue(record)).ToArray());
    }
}
