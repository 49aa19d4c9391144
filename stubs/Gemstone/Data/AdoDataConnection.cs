// Stand-in for the outside library's database connection (Gemstone.Data.AdoDataConnection), over SQLite
// through Microsoft.Data.Sqlite; the connection string is the setting System:ConnectionString.

using System.Data;
using Gemstone.Configuration;
using Microsoft.Data.Sqlite;

namespace Gemstone.Data;

/// <summary>
/// An open connection to the configuration database.
/// </summary>
public class AdoDataConnection : IDisposable, IAsyncDisposable
{
    /// <summary>Opens the database that the settings name.</summary>
    public AdoDataConnection(Settings settings) : this((string)settings["System"].ConnectionString)
    {
    }

    /// <summary>Opens the database of the SQLite <paramref name="connectionString"/>.</summary>
    public AdoDataConnection(string connectionString)
    {
        Connection = new SqliteConnection(connectionString);
        Connection.Open();
    }

    /// <summary>Gets the open connection.</summary>
    public SqliteConnection Connection { get; }

    /// <summary>Creates a command with its text and the values of <c>{0}</c>, <c>{1}</c>… bound as parameters @p0, @p1….</summary>
    public SqliteCommand CreateParameterizedCommand(string sql, params object?[] parameters)
    {
        SqliteCommand command = Connection.CreateCommand();

        for (int i = 0; i < parameters.Length; i++)
        {
            sql = sql.Replace($"{{{i}}}", $"@p{i}");
            command.Parameters.AddWithValue($"@p{i}", ToDatabaseValue(parameters[i]));
        }

        command.CommandText = sql;
        return command;
    }

    /// <summary>Runs a statement; returns the rows it changed.</summary>
    public int ExecuteNonQuery(string sql, params object?[] parameters)
    {
        using SqliteCommand command = CreateParameterizedCommand(sql, parameters);
        return command.ExecuteNonQuery();
    }

    /// <summary>Runs a query; returns the first column of its first row.</summary>
    public object? ExecuteScalar(string sql, params object?[] parameters)
    {
        using SqliteCommand command = CreateParameterizedCommand(sql, parameters);
        object? value = command.ExecuteScalar();
        return value is DBNull ? null : value;
    }

    /// <summary>Runs a query; returns its rows.</summary>
    public DataTable RetrieveData(string sql, params object?[] parameters)
    {
        using SqliteCommand command = CreateParameterizedCommand(sql, parameters);
        using SqliteDataReader reader = command.ExecuteReader();
        DataTable table = new();

        for (int i = 0; i < reader.FieldCount; i++)
            table.Columns.Add(reader.GetName(i), typeof(object));

        while (reader.Read())
        {
            object[] values = new object[reader.FieldCount];
            reader.GetValues(values);
            table.Rows.Add(values);
        }

        return table;
    }

    /// <summary>Converts a value to the form it is stored in: GUIDs as upper-case text, enums as integers, nulls as NULL.</summary>
    public static object ToDatabaseValue(object? value) => value switch
    {
        null => DBNull.Value,
        Guid guid => guid.ToString().ToUpperInvariant(),
        Enum e => Convert.ToInt32(e),
        bool b => b ? 1 : 0,
        char c => c.ToString(),
        DateTime time => time.ToString("yyyy-MM-dd HH:mm:ss.fffffff"),
        _ => value
    };

    public void Dispose()
    {
        Connection.Dispose();
        GC.SuppressFinalize(this);
    }

    public async ValueTask DisposeAsync()
    {
        await Connection.DisposeAsync();
        GC.SuppressFinalize(this);
    }
}
