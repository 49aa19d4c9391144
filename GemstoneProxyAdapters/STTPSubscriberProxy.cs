using Gemstone.Diagnostics;
using Gemstone.StringExtensions;
using Gemstone.Timeseries.Adapters;
using GSFProxyTypes;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace GemstoneProxyAdapters;

/// <summary>
/// Represents a proxy subscriber that connects to an STTP publisher proxy.
/// </summary>
[AdapterProtocol("Gemstone-RPC-STTP", "Gemstone RPC/STTP")]
[UIAdapterProtocol("Gemstone-RPC-STTP", "GemstoneProxyAdapters", ".UI.Gemstone-RPC-STTP.js")]
// For the high-speed data channel, this STTP subscriber will share the protocol name "Gemstone-RPC-STTP",
// but will use defined ConnectionString filter parameters to distinguish between the control and data channels
[UIAdapterProtocol("Gemstone-RPC-STTP", "GemstoneProxyAdapters", ".UI.Gemstone-RPC-STTPChunk.js")]
[EditorBrowsable(EditorBrowsableState.Never)]
public class STTPSubscriberProxy : STTPSubscriberProxyBase
{
    #region [ Members ]

    #endregion

    #region [ Constructors ]

    /// <summary>
    /// Creates a new instance of the <see cref="STTPSubscriberProxy"/> proxy class.
    /// </summary>
    public STTPSubscriberProxy()
    {
        // Only the first instance sets the static callback; later instances keep routing status
        // through it.
        ShowStatusMessage ??= (level, message) => OnStatusMessage(level, message);
    }

    #endregion

    #region [ Properties ]

    /// <summary>
    /// Null when the base instance is absent or not of this type.
    /// </summary>
    internal static new STTPSubscriberProxy? Instance => STTPSubscriberProxyBase.Instance as STTPSubscriberProxy;

    /// <summary>
    /// Initialize blocks until this is true; <see cref="GSFProxyHost"/> sets it once the host listens.
    /// </summary>
    internal static bool GSFProxyHostInitialized;

    internal static Action<MessageLevel, string>? ShowStatusMessage { get; private set; }

    #endregion

    #region [ Methods ]

    /// <inheritdoc/>
    public override string ConnectionString
    {
        get => base.ConnectionString;
        set
        {
            // Always ensure InitializationTimeout is set for these proxied adapters, it will not be handled
            // by the default adapter base class because the proxied adapters do not manage their own initialization
            base.ConnectionString = value;
            // The timeout is forced to -1 after any assignment, overriding any caller value.
            Settings["InitializationTimeout"] = $"{ProxyAdapterRemoteCalls.ProxyInitializationTimeout}";
            // Rejoined so the stored connection string carries the forced timeout.
            base.ConnectionString = Settings.JoinKeyValuePairs();
        }
    }

    /// <summary>
    /// Initializes subscriber proxy once the proxy host has been initialized.
    /// </summary>
    public override void Initialize()
    {
        // Counts 200 ms sleeps; 50 of them make 10 seconds, so the third message reports 150 * 200
        // ms = 30 seconds.
        long i = 0;

        // There is no timeout, so this waits forever if the host never initializes.
        while (!GSFProxyHostInitialized)
        {
            if (++i % 50 == 0)  // Only show status every 10 seconds
                OnStatusMessage(MessageLevel.Warning, $"Waiting for GSFProxyHost to be initialized, total wait time so far: {TimeSpan.FromMilliseconds(200*i).TotalSeconds} seconds");
            
            Thread.Sleep(200);
        }

        base.Initialize();
    }

    /// <summary>
    /// Registers an adapter within the <see cref="GSFProxyHost" />
    /// </summary>
    /// <param name="iaonType">Adapter type: One of "input", "filter", "action" or "output".</param>
    /// <param name="adapterName">Adapter name.</param>
    /// <param name="assemblyName">Assembly name.</param>
    /// <param name="typeName">Type name.</param>
    /// <param name="connectionString">Connection string.</param>
    public (bool Successful, Exception? ex) RegisterAdapter(string iaonType, string adapterName, string assemblyName, string typeName, string connectionString)
    {
        try
        {
            // Blocks the caller until the remote call completes; failures come back in the tuple
            // instead of being thrown.
            bool result = RegisterAdapterAsync(iaonType, adapterName, assemblyName, typeName, connectionString).ConfigureAwait(false).GetAwaiter().GetResult();
            return (result, null);
        }
        catch (Exception ex)
        {
            return (false, ex);
        }
    }

    /// <summary>
    /// Registers an adapter within the <see cref="GSFProxyHost" />
    /// </summary>
    /// <param name="iaonType">Adapter type: One of "input", "filter", "action" or "output".</param>
    /// <param name="adapterName">Adapter name.</param>
    /// <param name="assemblyName">Assembly name.</param>
    /// <param name="typeName">Type name.</param>
    /// <param name="connectionString">Connection string.</param>
    /// <returns>Task that represents the asynchronous result, when set <c>true</c> registration was successful.</returns>
    public async Task<bool> RegisterAdapterAsync(string iaonType, string adapterName, string assemblyName, string typeName, string connectionString)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(iaonType);
        ArgumentException.ThrowIfNullOrWhiteSpace(adapterName);
        ArgumentException.ThrowIfNullOrWhiteSpace(assemblyName);
        ArgumentException.ThrowIfNullOrWhiteSpace(typeName);
        ArgumentException.ThrowIfNullOrWhiteSpace(connectionString);

        // Normalized so " Input " matches "input" and the remote side sees one spelling.
        iaonType = iaonType.Trim().ToLowerInvariant();

        switch (iaonType)
        {
            case "input":
            case "filter":
            case "action":
            case "output":
                break;
            default:
                throw new ArgumentException("must be one of: input, filter, action or output", nameof(iaonType));
        }

        // Parameter order is positional and must match what the remote handler reads.
        TSFActionDataType action = new()
        {
            Action = nameof(RegisterAdapter),
            Parameters = [iaonType, adapterName, assemblyName, typeName, connectionString]
        };

        // Registration succeeds only if the remote side returns true.
        BooleanDataType result = await ExecuteRPCFunctionAsync<TSFActionDataType, BooleanDataType>(action);
        return result.Value;
    }

    /// <summary>
    /// Gets the specified property, if found.
    /// </summary>
    /// <param name="adapterName">The target proxied adapter name to invoke function.</param>
    /// <param name="propertyName">The target property name to retrieve.</param>
    /// <returns>Dynamic .NET value returned from remote call or exception on failure.</returns>
    public (TResult? Result, Exception? ex) GetProperty<TResult>(string adapterName, string propertyName) where TResult : ISerializableDataType, new()
    {
        try
        {
            // Blocks the caller; on failure Result is default and ex holds the cause.
            TResult result = GetPropertyAsync<TResult>(adapterName, propertyName).ConfigureAwait(false).GetAwaiter().GetResult();
            return (result, null);
        }
        catch (Exception ex)
        {
            return (default, ex);
        }
    }

    /// <summary>
    /// Asynchronously gets the specified property, if found.
    /// </summary>
    /// <param name="adapterName">The target proxied adapter name to invoke function.</param>
    /// <param name="propertyName">The target property name to retrieve.</param>
    /// <returns>Task that represents the asynchronous result, dynamic .NET value returned from remote call.</returns>
    public Task<TResult> GetPropertyAsync<TResult>(string adapterName, string propertyName) where TResult : ISerializableDataType, new()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(adapterName);
        ArgumentException.ThrowIfNullOrWhiteSpace(propertyName);

        // The result type's full name is sent so the remote side can build a reply of that type.
        TSFActionDataType action = new()
        {
            Action = nameof(GetProperty),
            Parameters = [adapterName, propertyName, typeof(TResult).FullName]
        };

        return ExecuteRPCFunctionAsync<TSFActionDataType, TResult>(action);
    }

    /// <summary>
    /// Executes the specified function with any parameters.
    /// </summary>
    /// <param name="adapterName">The target proxied adapter name to invoke function.</param>
    /// <param name="functionName">The target function name to execute.</param>
    /// <param name="parameters">The parameters to pass to function.</param>
    /// <returns>Dynamic .NET value returned from remote call or exception in case of failure.</returns>
    public (TResult? Result, Exception? ex) ExecuteFunction<TResult>(string adapterName, string functionName, params string[] parameters) where TResult : ISerializableDataType, new()
    {
        try
        {
            // Blocks the caller; on failure Result is default and ex holds the cause.
            TResult result = ExecuteFunctionAsync<TResult>(adapterName, functionName, parameters).ConfigureAwait(false).GetAwaiter().GetResult();
            return (result, null);
        }
        catch (Exception ex)
        {
            return (default, ex);
        }
    }

    /// <summary>
    /// Asynchronously executes the specified function with any parameters.
    /// </summary>
    /// <param name="adapterName">The target proxied adapter name to invoke function.</param>
    /// <param name="functionName">The target function name to execute.</param>
    /// <param name="parameters">The parameters to pass to function.</param>
    /// <returns>Task that represents the asynchronous result, dynamic .NET value returned from remote call.</returns>
    public Task<TResult> ExecuteFunctionAsync<TResult>(string adapterName, string functionName, params string[] parameters) where TResult : ISerializableDataType, new()
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(adapterName);
        ArgumentException.ThrowIfNullOrWhiteSpace(functionName);

        // Caller parameters follow the three fixed ones, so the remote side must skip the first
        // three.
        TSFActionDataType action = new()
        {
            Action = nameof(ExecuteFunction),
            Parameters = [adapterName, functionName, typeof(TResult).FullName, ..parameters]
        };

        return ExecuteRPCFunctionAsync<TSFActionDataType, TResult>(action);
    }

    /// <summary>
    /// Executes the specified action with any parameters.
    /// </summary>
    /// <param name="adapterName">The target proxied adapter name to invoke action.</param>
    /// <param name="functionName">The target function name to execute.</param>
    /// <param name="parameters">The parameters to pass to function.</param>
    public void ExecuteAction(string adapterName, string functionName, params string[] parameters)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(adapterName);
        ArgumentException.ThrowIfNullOrWhiteSpace(functionName);

        // Unlike functions, no result type is sent; caller parameters follow the two fixed ones.
        TSFActionDataType action = new()
        {
            Action = nameof(ExecuteAction),
            Parameters = [adapterName, functionName, .. parameters]
        };

        // No result is awaited or returned to the caller.
        ExecuteRPCAction(action);
    }

    #endregion
}
