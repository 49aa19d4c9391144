// Stand-in for the outside library's output adapter base (Gemstone.Timeseries.Adapters.OutputAdapterBase):
// an adapter that sends the measurements routed to it to a destination outside the host; Start connects,
// Stop disconnects.

namespace Gemstone.Timeseries.Adapters;

/// <summary>
/// The base of adapters that send measurements to a destination outside the host.
/// </summary>
public abstract class OutputAdapterBase : AdapterBase
{
    /// <summary>Gets whether the destination is an archive.</summary>
    public abstract bool OutputIsForArchive { get; }

    /// <summary>Gets whether <see cref="Start"/> connects in the background.</summary>
    protected virtual bool UseAsyncConnect => false;

    /// <summary>Starts the adapter and connects it to its destination.</summary>
    public override void Start()
    {
        base.Start();

        if (UseAsyncConnect)
            Task.Run(AttemptConnection);
        else
            AttemptConnection();
    }

    /// <summary>Disconnects the adapter from its destination and stops it.</summary>
    public override void Stop()
    {
        AttemptDisconnection();
        base.Stop();
    }

    /// <summary>Hands the measurements to <see cref="ProcessMeasurements"/>.</summary>
    public override void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements) => ProcessMeasurements(measurements.ToArray());

    /// <summary>Reloads the adapter's metadata.</summary>
    [AdapterCommand("Reloads the adapter's metadata.")]
    public void RefreshMetadata() => ExecuteMetadataRefresh();

    /// <summary>Connects to the destination.</summary>
    protected abstract void AttemptConnection();

    /// <summary>Disconnects from the destination.</summary>
    protected abstract void AttemptDisconnection();

    /// <summary>Sends measurements routed to the adapter.</summary>
    protected abstract void ProcessMeasurements(IMeasurement[] measurements);

    /// <summary>Reloads the adapter's metadata; adapters that keep metadata override it.</summary>
    protected virtual void ExecuteMetadataRefresh()
    {
    }
}
