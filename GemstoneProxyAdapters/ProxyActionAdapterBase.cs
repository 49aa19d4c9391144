using Gemstone.ComponentModel.DataAnnotations;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using System.Diagnostics.CodeAnalysis;
using static Gemstone.StringExtensions.StringExtensions;

namespace GemstoneProxyAdapters;

/// <summary>
/// Represents a base class for action adapters that are hosted in a proxy assembly for back-end connectivity with a
/// GSF based data source.
/// </summary>
[SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
public abstract class ProxyActionAdapterBase : ActionAdapterBase, IProxyAdapter
{
    /// <inheritdoc />
    public abstract string RemoteAssemblyName { get; }

    /// <inheritdoc />
    public abstract string RemoteTypeName { get; }


    /// <inheritdoc />
    public override bool SupportsTemporalProcessing =>
        ProxyAdapterRemoteCalls.Call_SupportsTemporalProcessing(this);

    /// <inheritdoc />
    public override string ConnectionInfo =>
        ProxyAdapterRemoteCalls.Call_ConnectionInfo(this) ?? "";

    /// <inheritdoc />
    public override string Status => ProxyAdapterRemoteCalls.Call_Status(this);

    /// <summary>
    /// Gets or sets the connection string for the proxy adapter.
    /// </summary>
    public override string ConnectionString
    {
        // Reading goes straight to the base; only setting is changed.
        get => base.ConnectionString;   
        set
        {
            // The incoming string is parsed first, then the timeout is forced and the string
            // rebuilt, so the forced value always wins over any supplied one.
            base.ConnectionString = value;
            // Every assignment, including the internal ones in Initialize, forces
            // InitializationTimeout to ProxyInitializationTimeout (-1).
            Settings["InitializationTimeout"] = $"{ProxyAdapterRemoteCalls.ProxyInitializationTimeout}";
            base.ConnectionString = Settings.JoinKeyValuePairs();
        }
    }

    /// <inheritdoc />
    public override void Initialize()
    {
        // Remap any local adapter specific input and output signal references to proxy assembly so
        // assembly specific comparisons happen downstream in different library or application domain
        Dictionary<string, string> settings = Settings;

        // Flag input measurements for proxy library
        settings.TryGetValue("InputMeasurementKeys", out string? inputs);

        // Flag output measurements for proxy library
        settings.TryGetValue("OutputMeasurements", out string? outputs);
        // The signal filters are hidden from base.Initialize so the local base does not parse
        // them; they are restored after it returns.
        settings.Remove("InputMeasurementKeys");
        settings.Remove("OutputMeasurements");

        // Flag any input source IDs for proxy library
        settings.TryGetValue("InputSourceIDs", out string? inSourceIDs);

        // Flag any output source IDs for proxy library
        settings.TryGetValue("OutputSourceIDs", out string? outSourceIDs);
        // Source ID filters are hidden for the same reason and restored after base initialization.
        settings.Remove("InputSourceIDs");
        settings.Remove("OutputSourceIDs");

        // Update connection string to use modified settings
        ConnectionString = settings.JoinKeyValuePairs();

        // Initialize base adapter which will parse remapped proxy connection string parameters
        base.Initialize();

        // Restore original signal filter settings adapter will use at this end of proxy for parsing local measurement inputs
        // and for parsing measurements clients receive from this library's action adapter instance that will result from
        // subscribing to the event from the remote proxy publisher that is locally encapsulated by this proxy adapter.
        settings = Settings;

        // Blank or missing values are not restored, so those keys stay absent.
        if (!string.IsNullOrWhiteSpace(inputs))
            settings["InputMeasurementKeys"] = inputs;

        if (!string.IsNullOrWhiteSpace(outputs))
            settings["OutputMeasurements"] = outputs;

        if (!string.IsNullOrWhiteSpace(inSourceIDs))
            settings["InputSourceIDs"] = inSourceIDs;

        if (!string.IsNullOrWhiteSpace(outSourceIDs))
            settings["OutputSourceIDs"] = outSourceIDs;

        // Registration sends this connection string to the remote side, so the restored filters
        // have to be in place first.
        ConnectionString = settings.JoinKeyValuePairs();

        // Registration may block until the subscriber proxy is initialized and connected, and it
        // throws if the remote side rejects the adapter.
        ProxyAdapterRemoteCalls.Call_RegisterAdapter(this, "action");
    }

    /// <inheritdoc />
    protected override void PublishFrame(IFrame frame, int index)
    {
    }

    /// <inheritdoc />
    public override void Start() => 
        ProxyAdapterRemoteCalls.Call_Start(this);

    /// <inheritdoc />
    public override void Stop() => 
        ProxyAdapterRemoteCalls.Call_Stop(this);
    
    /// <inheritdoc />
    public override void SetInitializedState(bool initialized) => 
        ProxyAdapterRemoteCalls.Call_SetInitializedState(this, initialized);

    /// <inheritdoc />
    public override void SetTemporalConstraint(string startTime, string stopTime, string constraintParameters) => 
        ProxyAdapterRemoteCalls.Call_SetTemporalConstraint(this, startTime, stopTime, constraintParameters);

    /// <summary>
    /// Examines concentration frame queue state.
    /// </summary>
    [AdapterCommand("Examines concentration frame queue state.")]
    [Label("Examine Queue State")]
    public string ExamineQueueState() =>
        ProxyAdapterRemoteCalls.Call_ExamineQueueState(this);

    /// <inheritdoc />
    public override void ResetStatistics() =>
        ProxyAdapterRemoteCalls.Call_ResetStatistics(this);
}
