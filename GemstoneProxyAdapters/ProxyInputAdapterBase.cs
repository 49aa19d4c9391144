using Gemstone.StringExtensions;
using Gemstone.Timeseries.Adapters;
using System.Collections.Generic;

// ReSharper disable once CheckNamespace
namespace GemstoneProxyAdapters;

/// <summary>
/// Defines the base class for a variety of input adapter proxies.
/// </summary>
public abstract class ProxyInputAdapterBase : InputAdapterBase, IProxyAdapter
{
    /// <inheritdoc/>
    public abstract string RemoteAssemblyName { get; }

    /// <inheritdoc/>
    public abstract string RemoteTypeName { get; }

    /// <inheritdoc/>
    public override bool SupportsTemporalProcessing => ProxyAdapterRemoteCalls.Call_SupportsTemporalProcessing(this);

    /// <inheritdoc/>
    protected override bool UseAsyncConnect => ProxyAdapterRemoteCalls.Call_UseAsyncConnect(this);

    /// <inheritdoc/>
    public override string ConnectionInfo => ProxyAdapterRemoteCalls.Call_ConnectionInfo(this);

    /// <inheritdoc/>
    public override bool IsConnected => ProxyAdapterRemoteCalls.Call_IsConnected(this);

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
            // Rejoined so the connection string itself carries the forced timeout, not only the
            // dictionary.
            base.ConnectionString = Settings.JoinKeyValuePairs();
        }
    }

    /// <inheritdoc/>
    public override void Initialize()
    {
        // Settings is read once here; removals below change it before the connection string is
        // rebuilt, so the selection values must be captured first.
        Dictionary<string, string> settings = Settings;
        settings.TryGetValue("InputMeasurementKeys", out string inputMeasurementKeys);
        settings.TryGetValue("OutputMeasurements", out string outputMeasurements);

        // OutputSourceIDs wins when both are present; SourceIDs is only a fallback.
        if (!settings.TryGetValue("OutputSourceIDs", out string outputSourceIDs))
            settings.TryGetValue("SourceIDs", out outputSourceIDs);

        // Remove settings that are not pushed to server as these values control input/output selection locally
        settings.Remove("InputMeasurementKeys");
        // These keys are stripped before base initialization so the base class does not parse them
        // into local input/output selections.
        settings.Remove("OutputMeasurements");
        settings.Remove("OutputSourceIDs");
        settings.Remove("SourceIDs");

        // Rebuilding the connection string re-runs the setter, which also re-adds
        // InitializationTimeout.
        ConnectionString = settings.JoinKeyValuePairs();

        base.Initialize();

        // Settings is re-read after base initialization so the restored keys go into the current
        // dictionary.
        settings = Settings;

        // Blank or missing values stay removed; only non-whitespace values are put back.
        if (!string.IsNullOrWhiteSpace(inputMeasurementKeys))
            settings["InputMeasurementKeys"] = inputMeasurementKeys;

        if (!string.IsNullOrWhiteSpace(outputMeasurements))
            settings["OutputMeasurements"] = outputMeasurements;

        if (!string.IsNullOrWhiteSpace(outputSourceIDs))
            settings["OutputSourceIDs"] = outputSourceIDs;

        // The restored keys travel with the connection string that registration sends to the
        // remote host.
        ConnectionString = settings.JoinKeyValuePairs();

        // Registration comes last so the remote side receives the full, restored settings.
        ProxyAdapterRemoteCalls.Call_RegisterAdapter(this, "input");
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
    public override void Start() => ProxyAdapterRemoteCalls.Call_Start(this);

    /// <inheritdoc/>
    public override void Stop() => ProxyAdapterRemoteCalls.Call_Stop(this);

    /// <inheritdoc/>
    public override void SetInitializedState(bool initialized) => ProxyAdapterRemoteCalls.Call_SetInitializedState(this, initialized);

    /// <inheritdoc/>
    public override void SetTemporalConstraint(string startTime, string stopTime, string constraintParameters) => ProxyAdapterRemoteCalls.Call_SetTemporalConstraint(this, startTime, stopTime, constraintParameters);
}
