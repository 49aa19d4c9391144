using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using System.Diagnostics.CodeAnalysis;
using static Gemstone.StringExtensions.StringExtensions;

namespace GemstoneProxyAdapters;

/// <summary>
/// Represents a base class for filter adapters that are hosted in a proxy assembly for back-end connectivity with a
/// GSF based data source.
/// </summary>
[SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Pending>")]
public abstract class ProxyFilterAdapterBase : FilterAdapterBase, IProxyAdapter
{
    /// <inheritdoc />
    public abstract string RemoteAssemblyName { get; }

    /// <inheritdoc />
    public abstract string RemoteTypeName { get; }

    /// <inheritdoc />
    public override bool SupportsTemporalProcessing =>
        ProxyAdapterRemoteCalls.Call_SupportsTemporalProcessing(this);

    /// <inheritdoc />
    public override string Status => ProxyAdapterRemoteCalls.Call_Status(this);

    /// <inheritdoc />
    public override string ConnectionString
    {
        // Reading goes straight to the base; only setting is changed.
        get => base.ConnectionString;   
        set
        {
            // Parsed first so the forced timeout below replaces any supplied value.
            base.ConnectionString = value;
            // Every assignment forces InitializationTimeout to ProxyInitializationTimeout (-1).
            Settings["InitializationTimeout"] = $"{ProxyAdapterRemoteCalls.ProxyInitializationTimeout}";
            // The string is rebuilt so it carries the forced timeout.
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
        // Filters are hidden from base.Initialize and restored afterwards; unlike the action
        // adapter, source IDs are left in place.
        settings.Remove("InputMeasurementKeys");
        settings.Remove("OutputMeasurements");

        // Update connection string to use modified settings
        ConnectionString = settings.JoinKeyValuePairs();

        // Initialize base adapter which will parse remapped proxy connection string parameters
        base.Initialize();

        // Restore original signal filter settings adapter will use at this end of proxy for parsing local measurement inputs
        // and for parsing measurements clients receive from this library's action adapter instance that will result from
        // subscribing to the event from the remote proxy publisher that is locally encapsulated by this proxy adapter.
        settings = Settings;

        // Blank or missing values are not restored.
        if (!string.IsNullOrWhiteSpace(inputs))
            settings["InputMeasurementKeys"] = inputs;

        if (!string.IsNullOrWhiteSpace(outputs))
            settings["OutputMeasurements"] = outputs;

        // Registration sends this string, so the restored filters have to be in place first.
        ConnectionString = settings.JoinKeyValuePairs();

        // Registration blocks until the subscriber is connected and throws if the remote side
        // rejects the adapter.
        ProxyAdapterRemoteCalls.Call_RegisterAdapter(this, "filter");
    }

    /// <inheritdoc />
    protected override void ProcessMeasurements(IEnumerable<IMeasurement> measurements)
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
}
