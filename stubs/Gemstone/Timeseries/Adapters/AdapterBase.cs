// Stand-in for the outside library's adapter base (Gemstone.Timeseries.Adapters.IAdapter, AdapterBase):
// the connection string parsed into Settings, the [ConnectionStringParameter] properties set from it,
// input and output measurements parsed against the DataSource, and the events raised to the host.

using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Gemstone.Diagnostics;
using Gemstone.StringExtensions;
using SignalType = Gemstone.Numeric.EE.SignalType;

namespace Gemstone.Timeseries.Adapters;

/// <summary>
/// An adapter that a host loads by name and connection string.
/// </summary>
public interface IAdapter : IDisposable
{
    /// <summary>Gets the name of the adapter.</summary>
    string Name { get; }

    /// <summary>Gets the connection string of the adapter.</summary>
    string ConnectionString { get; }
}

/// <summary>
/// The base of every adapter.
/// </summary>
public abstract partial class AdapterBase : IAdapter
{
    private static readonly Regex s_filterExpression = new(@"^FILTER\s+(\w+)\s+WHERE\s+(.+?)(?:\s+ORDER\s+BY\s+(.+))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

    private string m_connectionString = "";
    private DataSet? m_dataSource;
    private MeasurementKey[] m_inputMeasurementKeys = [];
    private IMeasurement[] m_outputMeasurements = [];
    private (MeasurementKey[] keys, DataSet? dataSource, SignalType[] types)? m_inputMeasurementKeyTypes;
    private (MeasurementKey[] keys, HashSet<MeasurementKey> set)? m_inputMeasurementKeySet;
    private long m_publishedMeasurements;

    /// <summary>Raised with a status message of the adapter.</summary>
    public event Action<AdapterBase, MessageLevel, string>? StatusMessage;

    /// <summary>Raised with an exception that the adapter met while processing.</summary>
    public event Action<AdapterBase, MessageLevel, Exception>? ProcessException;

    /// <summary>Raised with the measurements that the adapter publishes.</summary>
    public event Action<AdapterBase, ICollection<IMeasurement>>? NewMeasurements;

    /// <summary>Gets or sets the name of the adapter.</summary>
    public virtual string Name { get; set; } = "";

    /// <summary>Gets or sets the connection string; setting it parses its <c>key=value;</c> pairs into <see cref="Settings"/>.</summary>
    public virtual string ConnectionString
    {
        get => m_connectionString;
        set
        {
            m_connectionString = value ?? "";
            Settings = m_connectionString.ParseKeyValuePairs();
        }
    }

    /// <summary>Gets the settings of the connection string, keys compared case-insensitively.</summary>
    public Dictionary<string, string> Settings { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Gets or sets the configuration tables; the keys of its ActiveMeasurements are cached.</summary>
    public virtual DataSet? DataSource
    {
        get => m_dataSource;
        set
        {
            m_dataSource = value;

            if (value?.Tables["ActiveMeasurements"] is { } activeMeasurements)
                MeasurementKey.EstablishCache(activeMeasurements);
        }
    }

    /// <summary>Gets or sets the keys of the measurements the adapter takes in.</summary>
    public virtual MeasurementKey[] InputMeasurementKeys
    {
        get => m_inputMeasurementKeys;
        set => m_inputMeasurementKeys = value;
    }

    /// <summary>Gets or sets the measurements the adapter publishes.</summary>
    public virtual IMeasurement[] OutputMeasurements
    {
        get => m_outputMeasurements;
        set => m_outputMeasurements = value;
    }

    /// <summary>
    /// Gets the signal types of <see cref="InputMeasurementKeys"/>, by index, from the SignalType column of
    /// the DataSource's ActiveMeasurements (NONE for a key it lacks); null when there are no input keys.
    /// </summary>
    public SignalType[]? InputMeasurementKeyTypes
    {
        get
        {
            MeasurementKey[]? keys = InputMeasurementKeys;

            if (keys is null)
                return null;

            if (m_inputMeasurementKeyTypes is not { } cached || cached.keys != keys || cached.dataSource != DataSource)
                m_inputMeasurementKeyTypes = cached = (keys, DataSource, keys.Select(LookUpSignalType).ToArray());

            return cached.types;
        }
    }

    /// <summary>Gets or sets whether the host has initialized the adapter.</summary>
    public bool Initialized { get; set; }

    /// <summary>Gets or sets whether the adapter is started.</summary>
    public virtual bool Enabled { get; set; }

    /// <summary>Gets whether the adapter can process a span of past data.</summary>
    public virtual bool SupportsTemporalProcessing => false;

    /// <summary>Gets a description of the adapter's connection, if it has one.</summary>
    public virtual string? ConnectionInfo => null;

    /// <summary>Gets the status of the adapter.</summary>
    public virtual string Status
    {
        get
        {
            StringBuilder status = new();
            status.AppendLine($"                Name: {Name}");
            status.AppendLine($"         Initialized: {Initialized}");
            status.AppendLine($"             Enabled: {Enabled}");
            status.AppendLine($"  Input measurements: {InputMeasurementKeys?.Length ?? 0:N0}");
            status.AppendLine($" Output measurements: {OutputMeasurements?.Length ?? 0:N0}");
            status.AppendLine($"Published measurements: {Interlocked.Read(ref m_publishedMeasurements):N0}");
            return status.ToString();
        }
    }

    /// <summary>
    /// Initializes the adapter from <see cref="Settings"/>: <c>inputMeasurementKeys</c> and
    /// <c>outputMeasurements</c> when given, then every [ConnectionStringParameter] property not marked
    /// IgnoreWhenParsing from the key of its name, else from its [DefaultValue] or [DefaultValueExpression].
    /// </summary>
    public virtual void Initialize()
    {
        Dictionary<string, string> settings = Settings;

        if (settings.TryGetValue("inputMeasurementKeys", out string? setting))
            InputMeasurementKeys = ParseInputMeasurementKeys(DataSource, true, setting);

        if (settings.TryGetValue("outputMeasurements", out setting))
            OutputMeasurements = ParseOutputMeasurements(DataSource, true, setting);

        foreach (PropertyInfo property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!property.CanWrite || Attribute.GetCustomAttribute(property, typeof(ConnectionStringParameterAttribute)) is not ConnectionStringParameterAttribute { IgnoreWhenParsing: false })
                continue;

            if (settings.TryGetValue(property.Name, out setting))
                property.SetValue(this, ConvertSetting(property, setting));
            else if (Attribute.GetCustomAttribute(property, typeof(DefaultValueAttribute)) is DefaultValueAttribute defaultValue)
                property.SetValue(this, defaultValue.Value is string text ? ConvertSetting(property, text) : ConvertDefault(defaultValue.Value, property.PropertyType));
            else if (Attribute.GetCustomAttribute(property, typeof(Gemstone.Expressions.Model.DefaultValueExpressionAttribute)) is Gemstone.Expressions.Model.DefaultValueExpressionAttribute defaultExpression)
                property.SetValue(this, EvaluateDefault(property, defaultExpression.Expression));
        }
    }

    /// <summary>Starts the adapter.</summary>
    public virtual void Start() => Enabled = true;

    /// <summary>Stops the adapter.</summary>
    public virtual void Stop() => Enabled = false;

    /// <summary>Sets whether the adapter is initialized.</summary>
    public virtual void SetInitializedState(bool initialized) => Initialized = initialized;

    /// <summary>Restricts the adapter to a span of past data; this host runs no temporal sessions, so it is not kept.</summary>
    public virtual void SetTemporalConstraint(string? startTime, string? stopTime, string? constraintParameters)
    {
    }

    /// <summary>Gets a one-line status of at most <paramref name="maxLength"/> characters.</summary>
    public virtual string GetShortStatus(int maxLength)
    {
        string status = $"{(Enabled ? "Started" : "Stopped")}, {Interlocked.Read(ref m_publishedMeasurements):N0} measurements published";
        return status.Length > maxLength ? status[..maxLength] : status;
    }

    /// <summary>Resets the adapter's statistics.</summary>
    public virtual void ResetStatistics() => Interlocked.Exchange(ref m_publishedMeasurements, 0);

    /// <summary>Takes measurements routed to the adapter; adapters that process measurements override it.</summary>
    public virtual void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements)
    {
    }

    /// <summary>Gets whether <paramref name="key"/> is one of <see cref="InputMeasurementKeys"/>.</summary>
    public bool IsInputMeasurement(MeasurementKey key)
    {
        MeasurementKey[]? keys = InputMeasurementKeys;

        if (keys is null)
            return false;

        if (m_inputMeasurementKeySet is not { } cached || cached.keys != keys)
            m_inputMeasurementKeySet = cached = (keys, keys.ToHashSet());

        return cached.set.Contains(key);
    }

    /// <summary>Raises <see cref="StatusMessage"/>.</summary>
    protected virtual void OnStatusMessage(MessageLevel level, string status) => StatusMessage?.Invoke(this, level, status);

    /// <summary>Raises <see cref="ProcessException"/>.</summary>
    protected virtual void OnProcessException(MessageLevel level, Exception exception) => ProcessException?.Invoke(this, level, exception);

    /// <summary>Raises <see cref="NewMeasurements"/> with the measurements the adapter publishes.</summary>
    protected virtual void OnNewMeasurements(ICollection<IMeasurement> measurements)
    {
        Interlocked.Add(ref m_publishedMeasurements, measurements.Count);
        NewMeasurements?.Invoke(this, measurements);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>Releases the adapter's resources.</summary>
    protected virtual void Dispose(bool disposing)
    {
    }

    /// <summary>
    /// Parses measurement keys separated by <c>;</c>: each a GUID signal ID, a <c>SOURCE:ID</c> key, a point
    /// tag, or <c>FILTER &lt;table&gt; WHERE &lt;expression&gt; [ORDER BY &lt;columns&gt;]</c> over a table of
    /// <paramref name="dataSource"/>. <paramref name="allowSelect"/> governs SQL SELECT statements, which this
    /// stand-in does not run; FILTER expressions are parsed either way.
    /// </summary>
    public static MeasurementKey[] ParseInputMeasurementKeys(DataSet? dataSource, bool allowSelect, string value, string measurementTable = "ActiveMeasurements")
    {
        List<MeasurementKey> keys = [];
        DataTable? table = dataSource?.Tables[measurementTable];

        foreach (string item in Regex.Split(value, ";(?=(?:[^']*'[^']*')*[^']*$)").Select(item => item.Trim()).Where(item => item.Length > 0))
        {
            Match filter = s_filterExpression.Match(item);

            if (filter.Success)
            {
                DataTable filterTable = dataSource?.Tables[filter.Groups[1].Value] ?? throw new InvalidOperationException($"Table \"{filter.Groups[1].Value}\" of \"{item}\" is not in the data source.");
                keys.AddRange(filterTable.Select(filter.Groups[2].Value, filter.Groups[3].Success ? filter.Groups[3].Value : "").Select(KeyFromRow));
                continue;
            }

            MeasurementKey key = MeasurementKey.Undefined;
            string quoted = item.Replace("'", "''");

            if (Guid.TryParse(item, out Guid signalID))
                key = MeasurementKey.LookUpBySignalID(signalID);
            else if (item.Split(':') is [string source, string id] && ulong.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out ulong number))
                key = MeasurementKey.LookUpBySource(source, number);

            if (key == MeasurementKey.Undefined && table?.Select($"SignalID = '{quoted}' OR ID = '{quoted}' OR PointTag = '{quoted}'").FirstOrDefault() is { } row)
                key = KeyFromRow(row);

            if (key == MeasurementKey.Undefined)
                throw new InvalidOperationException($"Measurement \"{item}\" is not a known signal ID, measurement key or point tag of {measurementTable}.");

            keys.Add(key);
        }

        return keys.ToArray();
    }

    /// <summary>Parses output measurements as <see cref="ParseInputMeasurementKeys"/> parses keys; each gets its key's metadata.</summary>
    public static IMeasurement[] ParseOutputMeasurements(DataSet? dataSource, bool allowSelect, string value, string measurementTable = "ActiveMeasurements") =>
        ParseInputMeasurementKeys(dataSource, allowSelect, value, measurementTable).Select(key => (IMeasurement)new Measurement { Metadata = key.Metadata }).ToArray();

    private static MeasurementKey KeyFromRow(DataRow row)
    {
        MeasurementKey key = MeasurementKey.LookUpBySignalID(Guid.TryParse(row["SignalID"].ToString(), out Guid signalID) ? signalID : Guid.Empty);
        return key != MeasurementKey.Undefined ? key : MeasurementKey.CreateOrUpdate(row);
    }

    private SignalType LookUpSignalType(MeasurementKey key) =>
        DataSource?.Tables["ActiveMeasurements"]?.Select($"SignalID = '{key.SignalID}'").FirstOrDefault() is { } row && Enum.TryParse(row["SignalType"].ToString(), true, out SignalType type)
            ? type
            : SignalType.NONE;

    private object? ConvertSetting(PropertyInfo property, string value)
    {
        Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;

        try
        {
            if (type == typeof(string))
                return value;

            if (type == typeof(MeasurementKey[]))
                return ParseInputMeasurementKeys(DataSource, true, value);

            if (type == typeof(IMeasurement[]))
                return ParseOutputMeasurements(DataSource, true, value);

            if (value.Trim().Length == 0 && type != property.PropertyType)
                return null;

            if (type.IsEnum)
                return Enum.Parse(type, value, true);

            if (type == typeof(bool))
                return value.Trim() is "1" || value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) || value.Trim().Equals("yes", StringComparison.OrdinalIgnoreCase);

            if (type.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, [typeof(string), typeof(IFormatProvider)]) is { } parse)
                return parse.Invoke(null, [value.Trim(), CultureInfo.InvariantCulture]);

            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException or TargetInvocationException)
        {
            throw new InvalidOperationException($"Connection string parameter \"{property.Name}\" cannot take the value \"{value}\": {(ex.InnerException ?? ex).Message}", ex);
        }
    }

    private static object? ConvertDefault(object? value, Type type)
    {
        Type target = Nullable.GetUnderlyingType(type) ?? type;
        return value is null || target.IsInstanceOfType(value) ? value : target.IsEnum ? Enum.ToObject(target, value) : Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
    }
}
