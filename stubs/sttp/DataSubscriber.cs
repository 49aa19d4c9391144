// Stand-in for the sttp library's subscriber (sttp.DataSubscriber): an input adapter that keeps a command
// channel to a publisher ("server=host:port"), asks for its metadata and, once started, publishes the
// measurements the publisher sends into its host. Plain TCP framing (see Transport.cs), loopback by default.

using System.Data;
using System.Net.Sockets;
using System.Text;
using Gemstone.Diagnostics;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;

namespace sttp;

/// <summary>
/// Subscribes to the measurements and metadata of a publisher.
/// </summary>
public class DataSubscriber : InputAdapterBase
{
    private FrameChannel? m_channel;
    private Thread? m_connectThread;
    private volatile bool m_subscribed;
    private volatile bool m_disposed;
    private string m_hostName = "127.0.0.1";
    private int m_port;

    /// <summary>Gets whether the command channel to the publisher is connected.</summary>
    public bool CommandChannelConnected => m_channel is not null;

    /// <summary>Gets the metadata last received from the publisher.</summary>
    public DataSet? Metadata { get; private set; }

    public override string? ConnectionInfo => $"{m_hostName}:{m_port}";

    /// <summary>
    /// Reads the publisher's address from the <c>server</c> setting (<c>host:port</c>) and starts keeping the
    /// command channel connected (retried every second until disposed).
    /// </summary>
    public override void Initialize()
    {
        base.Initialize();

        Settings.TryGetValue("server", out string? server);
        int colon = server?.LastIndexOf(':') ?? -1;

        if (colon < 0 || !int.TryParse(server![(colon + 1)..], out m_port))
            throw new ArgumentException($"Connection string of {Name} needs \"server=host:port\".");

        m_hostName = server[..colon].Trim();

        if (m_connectThread is null)
        {
            m_connectThread = new Thread(MaintainConnection) { IsBackground = true, Name = $"{Name} command channel" };
            m_connectThread.Start();
        }
    }

    /// <summary>
    /// Frames <paramref name="command"/> with an optional payload and sends it to the publisher; false if it
    /// was not sent.
    /// </summary>
    public bool SendServerCommand(ServerCommand command, byte[]? data) => m_channel?.Send([(byte)command], data) ?? false;

    /// <summary>Asks the publisher for its metadata; the reply is applied when it arrives.</summary>
    public void RefreshMetadata()
    {
        if (!SendServerCommand(ServerCommand.MetadataRefresh, null))
            OnStatusMessage(MessageLevel.Warning, "Metadata refresh not requested: command channel is not connected.");
    }

    /// <summary>Starts the flow of measurements from the publisher.</summary>
    protected override void AttemptConnection()
    {
        m_subscribed = true;
        SendServerCommand(ServerCommand.Subscribe, null);
    }

    /// <summary>Stops the flow of measurements from the publisher.</summary>
    protected override void AttemptDisconnection()
    {
        m_subscribed = false;
        SendServerCommand(ServerCommand.Unsubscribe, null);
    }

    /// <summary>Raised on the receive thread for each user response, with the command it answers.</summary>
    protected virtual void OnReceivedUserCommandResponse(ServerCommand command, ServerResponse response, byte[] buffer, int startIndex, int length)
    {
    }

    protected override void Dispose(bool disposing)
    {
        m_disposed = true;
        m_channel?.Dispose();
        base.Dispose(disposing);
    }

    private void MaintainConnection()
    {
        while (!m_disposed)
        {
            try
            {
                TcpClient client = new();
                client.Connect(m_hostName, m_port);
                m_channel = new FrameChannel(client);
            }
            catch (SocketException)
            {
                Thread.Sleep(1000);
                continue;
            }

            OnStatusMessage(MessageLevel.Info, $"Command channel connected to {m_hostName}:{m_port}.");
            RefreshMetadata();

            if (m_subscribed)
                SendServerCommand(ServerCommand.Subscribe, null);

            while (m_channel?.Receive() is { Length: >= 2 } body)
            {
                try
                {
                    HandleResponse(body);
                }
                catch (Exception ex)
                {
                    OnProcessException(MessageLevel.Warning, ex);
                }
            }

            m_channel?.Dispose();
            m_channel = null;

            if (!m_disposed)
                OnStatusMessage(MessageLevel.Warning, $"Command channel to {m_hostName}:{m_port} closed; reconnecting.");
        }
    }

    private void HandleResponse(byte[] body)
    {
        ServerResponse response = (ServerResponse)body[0];
        ServerCommand command = (ServerCommand)body[1];

        switch (response)
        {
            case ServerResponse.DataPacket:
                if (m_subscribed)
                    OnNewMeasurements(FrameChannel.DeserializeMeasurements(body, 2));
                break;
            case ServerResponse.Succeeded when command == ServerCommand.MetadataRefresh:
                DataSet metadata = new();
                metadata.ReadXml(new MemoryStream(body, 2, body.Length - 2), XmlReadMode.ReadSchema);

                if (metadata.Tables["ActiveMeasurements"] is { } activeMeasurements)
                    MeasurementKey.EstablishCache(activeMeasurements);

                Metadata = metadata;
                OnStatusMessage(MessageLevel.Info, $"Received metadata: {metadata.Tables.Count:N0} tables, {metadata.Tables["ActiveMeasurements"]?.Rows.Count ?? 0:N0} measurements.");
                break;
            case >= ServerResponse.UserResponse00 and <= (ServerResponse)0xEF:
                OnReceivedUserCommandResponse(command, response, body, 2, body.Length - 2);
                break;
            case ServerResponse.Failed:
                OnStatusMessage(MessageLevel.Warning, $"Publisher failed command {command}: {Encoding.UTF8.GetString(body, 2, body.Length - 2)}");
                break;
        }
    }
}
