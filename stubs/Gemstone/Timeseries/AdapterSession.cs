// Stand-in for the outside library's time-series host (its adapter session): loads the enabled adapters of
// the configuration database, gives each its name, connection string and DataSource, initializes and
// starts it, routes published measurements to the adapters whose inputs name them, and writes the event
// of each alarm measurement into EventDetails before routing it on. Messages go to the console log.

using System.Data;
using System.Globalization;
using System.Reflection;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Diagnostics;
using Gemstone.Timeseries.Adapters;
using Gemstone.Timeseries.Model;
using Microsoft.Data.Sqlite;

namespace Gemstone.Timeseries;

/// <summary>
/// Runs the adapters configured in the database.
/// </summary>
public sealed class AdapterSession : IDisposable
{
    // Tables of adapter rows, in the order their adapters are created (inputs first: a proxy action adapter
    // initializes through the STTPSubscriberProxy input); the inputs start last, once the adapters that take
    // their measurements run.
    private static readonly string[] s_adapterTables = ["CustomInputAdapter", "CustomActionAdapter"];

    // Tables and views of the configuration that each adapter gets in its DataSource.
    private static readonly string[] s_dataSourceTables = ["ActiveMeasurements", "PhasorValues", "Device"];

    private readonly AdoDataConnection m_connection;
    private readonly object m_databaseLock = new();
    private readonly List<AdapterBase> m_adapters = [];
    private readonly List<AdapterBase> m_started = [];

    /// <summary>Opens the configuration database of the SQLite <paramref name="connectionString"/>.</summary>
    public AdapterSession(string connectionString) => m_connection = new AdoDataConnection(connectionString);

    /// <summary>Gets the adapters that initialized.</summary>
    public IReadOnlyList<AdapterBase> Adapters => m_adapters;

    /// <summary>Gets the configuration tables handed to the adapters.</summary>
    public DataSet DataSource { get; private set; } = new();

    /// <summary>
    /// Loads the DataSource and the enabled adapters, initializes each (an adapter that fails is reported
    /// and left out) and starts them.
    /// </summary>
    public void Start()
    {
        lock (m_databaseLock)
            DataSource = LoadDataSource();

        MeasurementKey.EstablishCache(DataSource.Tables["ActiveMeasurements"]!);

        foreach (string table in s_adapterTables)
        {
            DataTable rows;

            lock (m_databaseLock)
                rows = m_connection.RetrieveData($"SELECT AdapterName, TypeName, ConnectionString FROM {table} WHERE Enabled <> 0 ORDER BY LoadOrder");

            foreach (DataRow row in rows.Rows)
            {
                if (Create(row["AdapterName"].ToString()!, row["TypeName"].ToString()!, row["ConnectionString"].ToString()!) is { } adapter)
                    m_adapters.Add(adapter);
            }
        }

        foreach (AdapterBase adapter in m_adapters.OrderBy(adapter => adapter is InputAdapterBase))
        {
            try
            {
                adapter.Start();
                m_started.Add(adapter);
                Logger.Log(MessageLevel.Info, "Started.", adapter.Name);
            }
            catch (Exception ex)
            {
                Logger.Log(MessageLevel.Error, $"Start failed: {ex.Message}", adapter.Name);
            }
        }
    }

    /// <summary>Stops the adapters it started (a proxy adapter's start is its remote call alone), inputs first, and logs the status of each.</summary>
    public void Stop()
    {
        foreach (AdapterBase adapter in m_started.OrderBy(adapter => adapter is not InputAdapterBase))
        {
            try
            {
                adapter.Stop();
            }
            catch (Exception ex)
            {
                Logger.Log(MessageLevel.Error, $"Stop failed: {ex.Message}", adapter.Name);
            }
        }

        m_started.Clear();

        foreach (AdapterBase adapter in m_adapters)
            Logger.Log(MessageLevel.Info, $"Status:{Environment.NewLine}{adapter.Status}", adapter.Name);
    }

    public void Dispose()
    {
        Stop();

        foreach (AdapterBase adapter in m_adapters)
            adapter.Dispose();

        m_adapters.Clear();
        m_connection.Dispose();
    }

    private AdapterBase? Create(string name, string typeName, string connectionString)
    {
        AdapterBase? adapter = null;

        try
        {
            Type type = FindType(typeName) ?? throw new TypeLoadException($"Type \"{typeName}\" is not in the program's assemblies.");
            adapter = (AdapterBase)Activator.CreateInstance(type)!;
            adapter.Name = name;
            adapter.StatusMessage += (source, level, message) => Logger.Log(level, message, source.Name);
            adapter.ProcessException += (source, level, exception) => Logger.Log(level, exception.Message, source.Name);
            adapter.NewMeasurements += Route;
            adapter.ConnectionString = connectionString;
            adapter.DataSource = DataSource;
            adapter.Initialize();
            adapter.Initialized = true;
            Logger.Log(MessageLevel.Info, $"Initialized ({typeName}).", name);
            return adapter;
        }
        catch (Exception ex)
        {
            Logger.Log(MessageLevel.Error, $"Initialization failed: {(ex as TargetInvocationException)?.InnerException?.Message ?? ex.Message}", name);
            adapter?.Dispose();
            return null;
        }
    }

    // Writes the events of the alarms, then hands each measurement to the started adapters whose inputs name it.
    private void Route(AdapterBase source, ICollection<IMeasurement> measurements)
    {
        foreach (AlarmMeasurement alarm in measurements.OfType<AlarmMeasurement>())
            WriteEvent(source, alarm);

        foreach (AdapterBase adapter in m_adapters)
        {
            if (!adapter.Enabled)
                continue;

            List<IMeasurement> inputs = measurements.Where(measurement => adapter.IsInputMeasurement(measurement.Key)).ToList();

            if (inputs.Count == 0)
                continue;

            try
            {
                adapter.QueueMeasurementsForProcessing(inputs);
            }
            catch (Exception ex)
            {
                Logger.Log(MessageLevel.Warning, ex.Message, adapter.Name);
            }
        }
    }

    // Value 1 opens the event AlarmID (a new EventDetails row), Value 0 closes it (its EndTime).
    private void WriteEvent(AdapterBase source, AlarmMeasurement alarm)
    {
        DateTime time = alarm.AlarmTimestamp != default ? alarm.AlarmTimestamp : alarm.Timestamp;

        try
        {
            lock (m_databaseLock)
            {
                if (alarm.Value == 1.0D)
                {
                    // An alarm of an event that is already written (raised again, or replayed) leaves its row as it is.
                    if (m_connection.ExecuteScalar("SELECT COUNT(*) FROM EventDetails WHERE EventGuid = {0}", alarm.AlarmID) is not 0L)
                        return;

                    new TableOperations<EventDetails>(m_connection).AddNewRecord(new EventDetails { EventGuid = alarm.AlarmID, Type = alarm.AlarmType ?? "", Details = alarm.AlarmDetails ?? "", StartTime = time });
                }
                else if (alarm.Value == 0.0D)
                    m_connection.ExecuteNonQuery("UPDATE EventDetails SET EndTime = {0} WHERE EventGuid = {1}", time, alarm.AlarmID);
                else
                    return;
            }

            Logger.Log(MessageLevel.Info, $"Event {alarm.AlarmID} ({alarm.AlarmType}) {(alarm.Value == 1.0D ? "started" : "ended")} at {time:yyyy-MM-dd HH:mm:ss.fff}.", source.Name);
        }
        catch (Exception ex)
        {
            Logger.Log(MessageLevel.Error, $"Event {alarm.AlarmID} was not written: {ex.Message}", source.Name);
        }
    }

    /// <summary>Reads the configuration tables handed to the adapters from the database.</summary>
    public DataSet LoadDataSource()
    {
        DataSet dataSource = new();

        foreach (string name in s_dataSourceTables)
        {
            using SqliteCommand command = m_connection.Connection.CreateCommand();
            command.CommandText = $"SELECT * FROM {name}";
            using SqliteDataReader reader = command.ExecuteReader();
            DataTable table = dataSource.Tables.Add(name);

            // Columns take the type their SQL declares, so that DataTable filters and Field<T> see numbers as numbers.
            for (int i = 0; i < reader.FieldCount; i++)
                table.Columns.Add(reader.GetName(i), reader.GetDataTypeName(i).ToUpperInvariant() switch { "INTEGER" => typeof(long), "REAL" => typeof(double), _ => typeof(string) });

            while (reader.Read())
            {
                DataRow row = table.NewRow();

                for (int i = 0; i < reader.FieldCount; i++)
                    row[i] = reader.IsDBNull(i) ? DBNull.Value : Convert.ChangeType(reader.GetValue(i), table.Columns[i].DataType, CultureInfo.InvariantCulture);

                table.Rows.Add(row);
            }
        }

        return dataSource;
    }

    // Looks the type up in the loaded assemblies, then in those beside the program.
    private static Type? FindType(string typeName)
    {
        Type? type = LoadedType(typeName);

        if (type is not null)
            return type;

        foreach (string path in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
        {
            try
            {
                Assembly.Load(AssemblyName.GetAssemblyName(path));
            }
            catch (Exception ex) when (ex is BadImageFormatException or FileLoadException or FileNotFoundException)
            {
            }
        }

        return LoadedType(typeName);

        static Type? LoadedType(string name) => AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(name)).FirstOrDefault(type => type is not null);
    }
}
