using Gemstone.StringExtensions;
using Gemstone.Timeseries.Adapters;
using Gemstone.Timeseries;
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace GemstoneProxyAdapters;

/// <summary>
/// Defines the base class for a variety of output adapter proxies.
/// </summary>
public abstract class ProxyOutputAdapterBase : OutputAdapterBase, IProxyAdapter
{
    /// <inheritdoc/>
    public abstract string RemoteAssemblyName { get; }

    /// <inheritdoc/>
    public abstract string RemoteTypeName { get; }

    /// <inheritdoc/>
    public override bool OutputIsForArchive => ProxyAdapterRemoteCalls.Call_OutputIsForArchive(this);

    /// <inheritdoc/>
    protected override bool UseAsyncConnect => ProxyAdapterRemoteCalls.Call_UseAsyncConnect(this);

    /// <inheritdoc/>
    public override string ConnectionInfo => ProxyAdapterRemoteCalls.Call_ConnectionInfo(this);

    /// <inheritdoc/>
    public override string Status => ProxyAdapterRemoteCalls.Call_Status(this);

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
            // Rejoined so the stored connection string reflects the forced timeout.
            base.ConnectionString = Settings.JoinKeyValuePairs();
        }
    }

    /// <inheritdoc/>
    public override void Initialize()
    {
        // Captured before removal, as the removals below change Settings.
        Dictionary<string, string> settings = Settings;
        settings.TryGetValue("InputMeasurementKeys", out string inputMeasurementKeys);
        settings.TryGetValue("OutputMeasurements", out string outputMeasurements);

        // InputSourceIDs wins when both are present; SourceIDs is only a fallback.
        if (!settings.TryGetValue("InputSourceIDs", out string inputSourceIDs))
            settings.TryGetValue("SourceIDs", out inputSourceIDs);

        // Remove settings that are not pushed to server as these values control input/output selection locally
        settings.Remove("InputMeasurementKeys");
        // Stripped before base initialization so local input/output selection is not driven by
        // these keys.
        settings.Remove("OutputMeasurements");
        settings.Remove("InputSourceIDs");
        settings.Remove("SourceIDs");

        // Rebuilding goes through the setter, which re-applies InitializationTimeout.
        ConnectionString = settings.JoinKeyValuePairs();

        base.Initialize();

        // Re-read after base initialization so restored keys go into the current settings.
        settings = Settings;

        // Only non-whitespace values are restored; absent ones stay removed.
        if (!string.IsNullOrWhiteSpace(inputMeasurementKeys))
            settings["InputMeasurementKeys"] = inputMeasurementKeys;

        if (!string.IsNullOrWhiteSpace(outputMeasurements))
            settings["OutputMeasurements"] = outputMeasurements;

        if (!string.IsNullOrWhiteSpace(inputSourceIDs))
            settings["InputSourceIDs"] = inputSourceIDs;

        // The restored connection string is what registration sends to the remote host.
        ConnectionString = settings.JoinKeyValuePairs();

        // Registered last so the remote side gets the complete settings.
        ProxyAdapterRemoteCalls.Call_RegisterAdapter(this, "output");
    }

    /// <inheritdoc/>
    public override string GetShortStatus(int maxLength) => ProxyAdapterRemoteCalls.Call_GetShortStatus(this, maxLength);

    /// <inheritdoc/>
    protected override void AttemptConnection()
    {
        // Connection is handled remotely
    }

    /// <inheritdoc/>
    protected override void AttemptDisconnection()
    {
        // Disconnection is handled remotely
    }

    /// <inheritdoc/>
    protected override void ProcessMeasurements(IMeasurement[] measurements)
    {
        // Output measurements are handled remotely
    }

    /// <inheritdoc/>
    public override void Start() => ProxyAdapterRemoteCalls.Call_Start(this);

    /// <inheritdoc/>
    public override void Stop() => ProxyAdapterRemoteCalls.Call_Stop(this);

    /// <inheritdoc/>
    public override void SetInitializedState(bool initialized) => ProxyAdapterRemoteCalls.Call_SetInitializedState(this, initialized);

    /// <inheritdoc/>
    public override void SetTemporalConstraint(string startTime, string stopTime, string constraintParameters) => ProxyAdapterRemoteCalls.Call_SetTemporalConstraint(this, startTime, stopTime, constraintParameters);

    /// <inheritdoc/>
    protected override void ExecuteMetadataRefresh() => ProxyAdapterRemoteCalls.Call_RefreshMetadata(this);
}
