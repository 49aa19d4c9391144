// Stand-in for the remote proxy host's publisher (a server that cannot be had here): answers the RPCs of
// STTPSubscriberProxy. RegisterAdapter creates, configures and initializes the named adapter; GetProperty,
// ExecuteFunction and ExecuteAction run on that adapter by reflection; a failure is answered with an exception
// package. The measurements it is handed (Route) go to the started adapters whose inputs name them, and the
// adapters' outputs are published to the subscribers.

using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Reflection;
using Gemstone.Diagnostics;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using GSFProxyTypes;

namespace ProxyHost;

/// <summary>
/// The publisher of the remote proxy host, holding the adapters registered through it.
/// </summary>
public class ProxyHostPublisher : STTPPublisherProxyBase
{
    private static readonly Dictionary<string, Type> s_iaonTypes = new()
    {
        ["input"] = typeof(InputAdapterBase),
        ["filter"] = typeof(FilterAdapterBase),
        ["action"] = typeof(ActionAdapterBase),
        ["output"] = typeof(OutputAdapterBase)
    };

    private readonly ConcurrentDictionary<string, AdapterBase> m_adapters = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Gets the registered adapters by name.</summary>
    public IReadOnlyDictionary<string, AdapterBase> RegisteredAdapters => m_adapters;

    /// <summary>Hands measurements to the started adapters whose inputs name them.</summary>
    public void Route(ICollection<IMeasurement> measurements)
    {
        foreach (AdapterBase adapter in m_adapters.Values.Where(adapter => adapter.Enabled))
        {
            List<IMeasurement> inputs = measurements.Where(measurement => adapter.IsInputMeasurement(measurement.Key)).ToList();

            if (inputs.Count > 0)
                adapter.QueueMeasurementsForProcessing(inputs);
        }
    }

    protected override bool HandleRPCRequest(Guid clientID, RPCPackage package)
    {
        try
        {
            TSFActionDataType request = package.Deserialize<TSFActionDataType>();
            string[] parameters = request.Parameters;

            ISerializableDataType reply;

            switch (request.Action)
            {
                case "RegisterAdapter":
                    reply = new BooleanDataType { Value = RegisterAdapter(parameters[0], parameters[1], parameters[2], parameters[3], parameters[4]) };
                    break;
                case "GetProperty":
                    reply = CreateReply(parameters[2], GetProperty(GetAdapter(parameters[0]), parameters[1]));
                    break;
                case "ExecuteFunction":
                    reply = CreateReply(parameters[2], Execute(GetAdapter(parameters[0]), parameters[1], parameters[3..]));
                    break;
                case "ExecuteAction":
                    Execute(GetAdapter(parameters[0]), parameters[1], parameters[2..]);
                    return true;
                default:
                    throw new NotSupportedException($"RPC action \"{request.Action}\" is not supported.");
            }

            // Call ID 0 is a one-way call: processed, never answered.
            if (package.CallID != 0u)
                SendRPCResponse(clientID, reply.Serialize(package.CallID));
        }
        catch (Exception ex)
        {
            HandleExceptionResponse((ex as TargetInvocationException)?.InnerException ?? ex, clientID, package.CallID);
        }

        return true;
    }

    protected override void Dispose(bool disposing)
    {
        foreach (AdapterBase adapter in m_adapters.Values)
            adapter.Dispose();

        base.Dispose(disposing);
    }

    // Creates the adapter, gives it its name, connection string and DataSource, initializes it and keeps it
    // (replacing one of the same name).
    private bool RegisterAdapter(string iaonType, string name, string assemblyName, string typeName, string connectionString)
    {
        if (!s_iaonTypes.TryGetValue(iaonType, out Type? baseType))
            throw new ArgumentException($"IAON type \"{iaonType}\" is not one of input, filter, action or output.");

        Type type = Assembly.Load(assemblyName).GetType(typeName, true)!;

        if (!baseType.IsAssignableFrom(type))
            throw new InvalidOperationException($"{typeName} is not an {iaonType} adapter.");

        AdapterBase adapter = (AdapterBase)Activator.CreateInstance(type)!;
        adapter.Name = name;
        adapter.StatusMessage += (source, level, message) => Logger.Log(level, $"[ProxyHost] [{source.Name}] {message}");
        adapter.ProcessException += (source, level, exception) => Logger.Log(level, $"[ProxyHost] [{source.Name}] {exception.Message}");
        adapter.NewMeasurements += (_, measurements) => QueueMeasurementsForProcessing(measurements);
        adapter.ConnectionString = connectionString;
        adapter.DataSource = DataSource;
        adapter.Initialize();
        adapter.Initialized = true;

        if (m_adapters.TryRemove(name, out AdapterBase? previous))
            previous.Dispose();

        m_adapters[name] = adapter;
        OnStatusMessage(MessageLevel.Info, $"Registered {iaonType} adapter \"{name}\" [{typeName} in {assemblyName}].");
        return true;
    }

    private AdapterBase GetAdapter(string name) =>
        m_adapters.TryGetValue(name, out AdapterBase? adapter) ? adapter : throw new InvalidOperationException($"No adapter \"{name}\" is registered.");

    private static object? GetProperty(AdapterBase adapter, string propertyName) =>
        (adapter.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new InvalidOperationException($"Adapter \"{adapter.Name}\" has no property \"{propertyName}\".")).GetValue(adapter);

    // Calls the adapter's method of that name and argument count, converting the text arguments ("" is null).
    private static object? Execute(AdapterBase adapter, string methodName, string[] arguments)
    {
        MethodInfo method = adapter.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(method => method.Name == methodName && method.GetParameters().Length == arguments.Length)
            ?? throw new InvalidOperationException($"Adapter \"{adapter.Name}\" has no method \"{methodName}\" taking {arguments.Length} arguments.");

        object?[] values = method.GetParameters().Select((parameter, index) => arguments[index].Length == 0 && !parameter.ParameterType.IsValueType
            ? null
            : TypeDescriptor.GetConverter(parameter.ParameterType).ConvertFromInvariantString(arguments[index])).ToArray();

        return method.Invoke(adapter, values);
    }

    // The reply of the requested data type (its .NET full name) holding the value.
    private static ISerializableDataType CreateReply(string typeName, object? value)
    {
        Type type = typeof(RPCPackage).Assembly.GetType(typeName) ?? throw new InvalidOperationException($"Result type \"{typeName}\" is not a GSFProxyTypes data type.");
        ISerializableDataType reply = (ISerializableDataType)Activator.CreateInstance(type)!;

        if (type.GetField("Value")?.FieldType is not { } valueType)
            return reply;

        Type target = Nullable.GetUnderlyingType(valueType) ?? valueType;
        reply.DataValue = value is null || target.IsInstanceOfType(value) ? value! : Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        return reply;
    }
}
