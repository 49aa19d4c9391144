// Stand-in for the sttp library's publisher (sttp.DataPublisher, sttp.SubscriberConnection): an adapter
// that listens for subscribers ("port=N", "interface=" defaulting to loopback), answers metadata requests
// with its DataSource, sends the measurements routed to it to every subscribed client (keeping those
// routed before the first subscription for it) and hands user commands to HandleUserCommand. Plain TCP framing (see Transport.cs).

using System.Collections.Concurrent;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Gemstone.Diagnostics;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;

namespace sttp;

/// <summary>
/// A subscriber connected to a <see cref="DataPublisher"/>.
/// </summary>
public class SubscriberConnection
{
    internal SubscriberConnection(FrameChannel channel, EndPoint? remoteEndPoint)
    {
        Channel = channel;
        RemoteEndPoint = remoteEndPoint;
    }

    /// <summary>Gets the ID of the client.</summary>
    public Guid ClientID { get; } = Guid.NewGuid();

    /// <summary>Gets where the client connected from.</summary>
    public EndPoint? RemoteEndPoint { get; }

    internal FrameChannel Channel { get; }

    internal bool Subscribed { get; set; }
}

/// <summary>
/// Publishes measurements and metadata to subscribers.
/// </summary>
public class DataPublisher : AdapterBase
{
    private readonly ConcurrentDictionary<Guid, SubscriberConnection> m_clients = new();
    private readonly List<IMeasurement> m_pending = [];
    private TcpListener? m_listener;

    public override string Status => $"{base.Status}      Subscribers: {m_clients.Count:N0}{Environment.NewLine}";

    /// <summary>Starts listening on <c>interface</c>:<c>port</c> of the connection string.</summary>
    public override void Start()
    {
        base.Start();

        if (m_listener is not null)
            return;

        if (!Settings.TryGetValue("port", out string? setting) || !int.TryParse(setting, out int port))
            throw new ArgumentException($"Connection string of {Name} needs \"port=N\".");

        IPAddress address = Settings.TryGetValue("interface", out setting) ? IPAddress.Parse(setting) : IPAddress.Loopback;
        m_listener = new TcpListener(address, port);
        m_listener.Start();
        OnStatusMessage(MessageLevel.Info, $"Listening for subscribers on {address}:{port}.");
        new Thread(AcceptClients) { IsBackground = true, Name = $"{Name} listener" }.Start(m_listener);
    }

    /// <summary>
    /// Sends the measurements to every subscribed client; until the first client subscribes they are kept
    /// and sent to it then, so that nothing routed before the subscriber connected is lost.
    /// </summary>
    public override void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements)
    {
        lock (m_pending)
        {
            if (m_pending.Count > 0 || !m_clients.Values.Any(client => client.Subscribed))
            {
                m_pending.AddRange(measurements);
                return;
            }
        }

        Send(measurements.ToArray());
    }

    /// <summary>Sends a response to one subscriber, tagged with the command it answers; false if not sent.</summary>
    protected bool SendClientResponse(Guid clientID, ServerResponse response, ServerCommand command, byte[]? data) =>
        m_clients.TryGetValue(clientID, out SubscriberConnection? client) && client.Channel.Send([(byte)response, (byte)command], data);

    /// <summary>Takes a user command of a subscriber; derived publishers answer it.</summary>
    protected virtual void HandleUserCommand(SubscriberConnection connection, ServerCommand command, byte[] buffer, int startIndex, int length)
    {
    }

    protected override void Dispose(bool disposing)
    {
        m_listener?.Stop();

        foreach (SubscriberConnection client in m_clients.Values)
            client.Channel.Dispose();

        base.Dispose(disposing);
    }

    private void Send(IMeasurement[] measurements)
    {
        SubscriberConnection[] clients = m_clients.Values.Where(client => client.Subscribed).ToArray();

        if (measurements.Length == 0 || clients.Length == 0)
            return;

        byte[] data = FrameChannel.SerializeMeasurements(measurements);

        foreach (SubscriberConnection client in clients)
            client.Channel.Send([(byte)ServerResponse.DataPacket, 0], data);
    }

    private void AcceptClients(object? state)
    {
        TcpListener listener = (TcpListener)state!;

        while (true)
        {
            TcpClient client;

            try
            {
                client = listener.AcceptTcpClient();
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            SubscriberConnection connection = new(new FrameChannel(client), client.Client.RemoteEndPoint);
            m_clients[connection.ClientID] = connection;
            OnStatusMessage(MessageLevel.Info, $"Subscriber {connection.RemoteEndPoint} connected.");
            new Thread(() => ReceiveCommands(connection)) { IsBackground = true, Name = $"{Name} client" }.Start();
        }
    }

    private void ReceiveCommands(SubscriberConnection connection)
    {
        while (connection.Channel.Receive() is { Length: >= 1 } body)
        {
            ServerCommand command = (ServerCommand)body[0];

            try
            {
                switch (command)
                {
                    case ServerCommand.MetadataRefresh:
                        MemoryStream metadata = new();
                        (DataSource ?? new DataSet()).WriteXml(metadata, XmlWriteMode.WriteSchema);
                        SendClientResponse(connection.ClientID, ServerResponse.Succeeded, command, metadata.ToArray());
                        break;
                    case ServerCommand.Subscribe or ServerCommand.Unsubscribe:
                        connection.Subscribed = command == ServerCommand.Subscribe;
                        SendClientResponse(connection.ClientID, ServerResponse.Succeeded, command, null);

                        lock (m_pending)
                        {
                            Send(m_pending.ToArray());
                            m_pending.Clear();
                        }
                        break;
                    case >= ServerCommand.UserCommand00 and <= (ServerCommand)0xDF:
                        HandleUserCommand(connection, command, body, 1, body.Length - 1);
                        break;
                    default:
                        SendClientResponse(connection.ClientID, ServerResponse.Failed, command, Encoding.UTF8.GetBytes($"Command {command} is not supported."));
                        break;
                }
            }
            catch (Exception ex)
            {
                OnProcessException(MessageLevel.Warning, ex);
            }
        }

        m_clients.TryRemove(connection.ClientID, out _);
        connection.Channel.Dispose();
        OnStatusMessage(MessageLevel.Info, $"Subscriber {connection.RemoteEndPoint} disconnected.");
    }
}
