using GSFProxyTypes;
using Gemstone;
using Gemstone.Configuration;
using Gemstone.Timeseries.Adapters;
using System.Diagnostics.CodeAnalysis;
using Gemstone.Diagnostics;

namespace GemstoneProxyAdapters;

/// <summary>
/// Remote calls used by proxy adapter classes.
/// </summary>
public static class ProxyAdapterRemoteCalls
{
    /// <summary>
    /// Proxy initialization timeout, in milliseconds, for proxy adapters.
    /// </summary>
    public const int ProxyInitializationTimeout = -1;

    /// <summary>
    /// Set on the first access to Proxy and kept afterwards, even if a newer subscriber instance
    /// appears later.
    /// </summary>
    private static STTPSubscriberProxy? s_proxy;

    /// <summary>
    /// STTP subscriber proxy instance for the proxy adapters.
    /// </summary>
    // There can only be one subscriber proxy instance for a given proxy library as we currently
    // cannot determine the source of a given data packet. This means that proxy libraries can
    // only host one set of adapters (i.e., any open actions and input filters associated with a
    // given direct action adapter or output adapter) since the subscriber needs to be configured
    // before DataSource so that database can be defined for what will be all hosted adapters...
    public static STTPSubscriberProxy Proxy => s_proxy ??= WaitForProxy();

    /// <summary>
    /// The timeout parameter is not used; the loop ends only when an instance exists, is
    /// initialized and is connected.
    /// </summary>
    private static STTPSubscriberProxy WaitForProxy(int timeout = 10000)
    {
        // Counts 200 ms polls, so the elapsed wait is i * 200 ms.
        long i = 0;

        // An adapter that calls Proxy on a host with no connected subscriber blocks its thread
        // here indefinitely.
        while (STTPSubscriberProxy.Instance is null || !STTPSubscriberProxy.Instance.Initialized || !STTPSubscriberProxy.Instance.CommandChannelConnected)
        {
            // A status message every 50 polls, about every 10 seconds (50 × 200 ms).
            if ((i += 1L) % 50 == 0)
                STTPSubscriberProxy.ShowStatusMessage?.Invoke(MessageLevel.Warning, $"Waiting for STTPSubscriberProxy instance to be initialized and connected, total wait time so far: {TimeSpan.FromMilliseconds(i * 200).TotalSeconds} seconds");

            // Polls by sleeping, so the calling thread stays blocked the whole time.
            Thread.Sleep(200);
        }

        // The loop has just confirmed Instance is non-null, connected and initialized.
        return STTPSubscriberProxy.Instance;
    }

    /// <summary>
    /// RegisterAdapter remote call.
    /// </summary>
    /// <param name="iaonType">IAON type expected by publisher, i.e., "action" or "filter".</param>
    public static void Call_RegisterAdapter(IProxyAdapter instance, string iaonType)
    {
        // Parses the connection string into the adapter's marked properties before registering, so
        // any parse error stops registration.
        ConnectionStringParser<ConnectionStringParameterAttribute> parser = new();
        parser.ParseConnectionString(instance.ConnectionString, instance);

        (bool success, Exception? exception) = Proxy.RegisterAdapter(iaonType, instance.Name, instance.RemoteAssemblyName, instance.RemoteTypeName, instance.ConnectionString);
        
        // A failed registration throws, which aborts the adapter's Initialize.
        if (!success)
            throw new InvalidOperationException($"Failed to register {iaonType} proxy adapter '{instance.Name}' [{instance.RemoteTypeName} in {instance.RemoteAssemblyName}: {exception?.Message}", exception);
        
        // Reports success only after the remote side has accepted the adapter.
        STTPSubscriberProxy.ShowStatusMessage?.Invoke(MessageLevel.Info, $"Registered {iaonType} proxy adapter '{instance.Name}' [{instance.RemoteTypeName} in {instance.RemoteAssemblyName}]");
    }

    /// <summary>
    /// SupportsTemporalProcessing remote call.
    /// </summary>
    public static bool Call_SupportsTemporalProcessing(IProxyAdapter instance)
    {
        // Every call checks the instance before touching Proxy, so a null instance fails fast
        // without waiting for a connection.
        ArgumentNullException.ThrowIfNull(instance, nameof(instance));
        
        (BooleanDataType? value, Exception? exception) = Proxy.GetProperty<BooleanDataType>(instance.Name, "SupportsTemporalProcessing");

        // A remote exception is rethrown here on the caller's thread.
        if (exception is not null)
            throw exception;

        // A null reply for a non-nullable property counts as a protocol error and is not given a
        // default.
        return value?.Value ?? throw new NullReferenceException("BooleanDataType null in SupportsTemporalProcessing RPC processing");
    }

    /// <summary>
    /// ConnectionInfo remote call.
    /// </summary>
    public static string? Call_ConnectionInfo(IProxyAdapter instance)
    {
        // Null is checked before the remote call.
        ArgumentNullException.ThrowIfNull(instance, nameof(instance));
        
        (NullableStringDataType? value, Exception? exception) = Proxy.GetProperty<NullableStringDataType>(instance.Name, "ConnectionInfo");
        
        // Remote failures surface as exceptions instead of a null string.
        if (exception is not null)
            throw exception;

        // ConnectionInfo may legitimately be null, so no exception is raised for a null reply.
        return value?.Value;
    }
    
    /// <summary>
    /// IsConnected remote call.
    /// </summary>
    public static bool Call_IsConnected(IProxyAdapter instance)
    {
        // Null is checked before the remote call.
        ArgumentNullException.ThrowIfNull(instance, nameof(instance));
        
        (BooleanDataType? value, Exception? exception) = Proxy.GetProperty<BooleanDataType>(instance.Name, "IsConnected");
        
        // Remote failures are rethrown.
        if (exception is not null)
            throw exception;

        // A null reply throws rather than being read as false.
        return value?.Value ?? throw new NullReferenceException("BooleanDataType null in IsConnected RPC processing");
    }

    /// <summary>
    /// OutputIsForArchive remote call.
    /// </summary>
    public static bool Call_OutputIsForArchive(IProxyAdapter instance)
    {
        // Null is checked before the remote call.
        ArgumentNullException.ThrowIfNull(instance, nameof(instance));
        
        (BooleanDataType? value, Exception? exception) = Proxy.GetProperty<BooleanDataType>(instance.Name, "OutputIsForArchive");
        
        // Remote failures are rethrown.
        if (exception is not null)
            throw exception;

        // A null reply throws rather than being read as false.
        return value?.Value ?? throw new NullReferenceException("BooleanDataType null in OutputIsForArchive RPC processing");
    }

    /// <summary>
    /// UseAsyncConnect remote call.
    /// </summary>
    public static bool Call_UseAsyncConnect(IProxyAdapter instance)
    {
        // Null is checked before the remote call.
        ArgumentNullException.ThrowIfNull(instance, nameof(instance));
        
        (BooleanDataType? value, Exception? exception) = Proxy.GetProperty<BooleanDataType>(instance.Name, "UseAsyncConnect");
        
        // Remote failures are rethrown.
        if (exception is not null)
            throw exception;

        // A null reply throws rather than being read as false.
        return value?.Value ?? throw new NullReferenceException("BooleanDataType null in UseAsyncConnect RPC processing");
    }

    /// <summary>
    /// Status remote call.
    /// </summary>
    public static string Call_Status(IProxyAdapter instance)
    {
        // Null is checked before the remote call.
        ArgumentNullException.ThrowIfNull(instance, nameof(instance));
        
        (StringDataType? value, Exception? exception) = Proxy.GetProperty<StringDataType>(instance.Name, "Status");
        
        // Remote failures are rethrown.
        if (exception is not null)
            throw exception;

        // Status is non-nullable, so a null reply is an error.
        return value?.Value ?? throw new NullReferenceException("StringDataType null in Status RPC processing");
    }

    /// <summary>
    /// GetShortStatus remote call.
    /// </summary>
    public static string Call_GetShortStatus(IProxyAdapter instance, int maxLength)
    {
        // Null is checked before the remote call.
        ArgumentNullException.ThrowIfNull(instance, nameof(instance));
        
        (StringDataType? value, Exception? exception) = Proxy.ExecuteFunction<StringDataType>(instance.Name, "GetShortStatus", maxLength.ToString());
        
        // Remote failures are rethrown.
        if (exception is not null)
            throw exception;

        // A null reply throws rather than returning an empty status.
        return value?.Value ?? throw new NullReferenceException("StringDataType null in GetShortStatus RPC processing");
    }

    /// <summary>
    /// Start remote call.
    /// </summary>
    public static void Call_Start(IProxyAdapter instance)
    {
        // Null is checked before the remote call.
        ArgumentNullException.ThrowIfNull(instance, nameof(instance));
        
        (VoidDataType? _, Exception? exception) = Proxy.ExecuteFunction<VoidDataType>(instance.Name, "Start");

        // Start blocks until the remote side answers and throws on any remote failure.
        if (exception is not null)
            throw exception;
    }

    /// <summary>
    /// Stop remote call.
    /// </summary>
    public static void Call_Stop(IProxyAdapter instance)
    {
        // Null is checked before the remote call.
        ArgumentNullException.ThrowIfNull(instance, nameof(instance));
        
        (VoidDataType? _, Exception? exception) = Proxy.ExecuteFunction<VoidDataType>(instance.Name, "Stop");

        // Remote failures during Stop are rethrown to the caller.
        if (exception is not null)
            throw exception;
    }

    /// <summary>
    /// SetInitializedState remote call.
    /// </summary>
    public static void Call_SetInitializedState(IProxyAdapter instance, bool initialized)
    {
        // Null is checked before the remote call.
        ArgumentNullException.ThrowIfNull(instance, nameof(instance));
        
        (VoidDataType? _, Exception? exception) = Proxy.ExecuteFunction<VoidDataType>(instance.Name, "SetInitializedState", initialized.ToString());

        // Remote failures are rethrown.
        if (exception is not null)
            throw exception;
    }

    /// <summary>
    /// SetTemporalConstraint remote call.
    /// </summary>
    public static void Call_SetTemporalConstraint(IProxyAdapter instance, string startTime, string stopTime, string constraintParameters)
    {
        // Null arguments are sent as empty strings so the remote call always gets three values.
        ArgumentNullException.ThrowIfNull(instance, nameof(instance));
        
        (VoidDataType? _, Exception? exception) = Proxy.ExecuteFunction<VoidDataType>(instance.Name, "SetTemporalConstraint", startTime ?? "", stopTime ?? "", constraintParameters ?? "");

        // Remote failures are rethrown.
        if (exception is not null)
            throw exception;
    }

    /// <summary>
    /// ExamineQueueState remote call.
    /// </summary>
    public static string Call_ExamineQueueState(IProxyAdapter instance)
    {
        // Null is checked before the remote call.
        ArgumentNullException.ThrowIfNull(instance, nameof(instance));
        
        (StringDataType? value, Exception? exception) = Proxy.ExecuteFunction<StringDataType>(instance.Name, "ExamineQueueState");
        
        // Remote failures are rethrown.
        if (exception is not null)
            throw exception;

        // A null reply throws.
        return value?.Value ?? throw new NullReferenceException("StringDataType null in ExamineQueueState RPC processing");
    }

    /// <summary>
    /// ResetStatistics remote call.
    /// </summary>
    public static void Call_ResetStatistics(IProxyAdapter instance)
    {
        // Null is checked before the remote call.
        ArgumentNullException.ThrowIfNull(instance, nameof(instance));
        
        (VoidDataType? _, Exception? exception) = Proxy.ExecuteFunction<VoidDataType>(instance.Name, "ResetStatistics");

        // Remote failures are rethrown.
        if (exception is not null)
            throw exception;
    }

    /// <summary>
    /// RefreshMetadata remote call.
    /// </summary>
    public static void Call_RefreshMetadata(IProxyAdapter instance)
    {
        // Null is checked before the remote call.
        ArgumentNullException.ThrowIfNull(instance, nameof(instance));
        
        (VoidDataType? _, Exception? exception) = Proxy.ExecuteFunction<VoidDataType>(instance.Name, "RefreshMetadata");

        // Remote failures are rethrown.
        if (exception is not null)
            throw exception;
    }
}
