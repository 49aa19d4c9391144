using Gemstone.Data;

namespace Tests;

/// <summary>
/// A configuration database made from the program's schema, in a temporary folder of its own that is
/// removed on dispose. The test data of each part derives from it.
/// </summary>
public abstract class ConfigDatabase : IDisposable
{
    protected ConfigDatabase(string name)
    {
        Folder = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        ServiceHost.Program.OpenDatabase(ConnectionString);
    }

    public string Folder { get; }

    public string ConnectionString => $"Data Source={Path.Combine(Folder, "config.db")}";

    public void AddAdapter(string table, string name, string typeName, string connectionString)
    {
        using AdoDataConnection connection = new(ConnectionString);
        connection.ExecuteNonQuery($"INSERT INTO {table}(AdapterName, TypeName, ConnectionString, Enabled) VALUES({{0}}, {{1}}, {{2}}, 1)", name, typeName, connectionString);
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }

    protected static void AddMeasurement(AdoDataConnection connection, object? deviceID, string pointTag, string signalType, int? phasorIndex) =>
        connection.ExecuteNonQuery("INSERT INTO Measurement(SignalID, DeviceID, PointTag, SignalTypeID, PhasorSourceIndex) VALUES({0}, {1}, {2}, (SELECT ID FROM SignalType WHERE Acronym = {3}), {4})",
            Guid.NewGuid(), deviceID, pointTag, signalType, phasorIndex);
}
