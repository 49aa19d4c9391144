// Stand-in for the outside library's input adapter base (Gemstone.Timeseries.Adapters.InputAdapterBase):
// an adapter that brings measurements in from outside; Start connects, Stop disconnects.

using System.Text;

namespace Gemstone.Timeseries.Adapters;

/// <summary>
/// The base of adapters that bring measurements in from a source outside the host.
/// </summary>
public abstract partial class InputAdapterBase : AdapterBase
{
    /// <summary>Gets whether the adapter is connected to its source.</summary>
    public virtual bool IsConnected { get; protected set; }

    /// <summary>Gets whether <see cref="Start"/> connects in the background.</summary>
    protected virtual bool UseAsyncConnect => false;

    public override string Status
    {
        get
        {
            StringBuilder status = new(base.Status);
            status.AppendLine($"           Connected: {IsConnected}");
            return status.ToString();
        }
    }

    /// <summary>Starts the adapter and connects it to its source.</summary>
    public override void Start()
    {
        base.Start();

        if (UseAsyncConnect)
            Task.Run(Connect);
        else
            Connect();
    }

    /// <summary>Disconnects the adapter from its source and stops it.</summary>
    public override void Stop()
    {
        AttemptDisconnection();
        IsConnected = false;
        base.Stop();
    }

    /// <summary>Connects to the source.</summary>
    protected abstract void AttemptConnection();

    /// <summary>Disconnects from the source.</summary>
    protected abstract void AttemptDisconnection();

    private void Connect()
    {
        AttemptConnection();
        IsConnected = true;
    }
}
