// Stand-in for the sttp library's wire protocol (sttp.ServerCommand, sttp.ServerResponse and the framing):
// a plain transport over TCP. Every frame is an int32 length (little-endian) and a body; a command body is
// [command][data], a response body is [response][command answered][data].

using System.Buffers.Binary;
using System.Net.Sockets;
using Gemstone.Timeseries;

namespace sttp;

/// <summary>
/// Commands a subscriber sends to a publisher (codes of the STTP protocol).
/// </summary>
public enum ServerCommand : byte
{
    /// <summary>Asks for the publisher's metadata.</summary>
    MetadataRefresh = 0x01,
    /// <summary>Starts the flow of measurements to the subscriber.</summary>
    Subscribe = 0x02,
    /// <summary>Stops the flow of measurements to the subscriber.</summary>
    Unsubscribe = 0x03,
    UserCommand00 = 0xD0,
    UserCommand01 = 0xD1
}

/// <summary>
/// Responses a publisher sends to a subscriber (codes of the STTP protocol).
/// </summary>
public enum ServerResponse : byte
{
    Succeeded = 0x80,
    Failed = 0x81,
    /// <summary>Carries measurements.</summary>
    DataPacket = 0x82,
    UserResponse00 = 0xE0,
    UserResponse01 = 0xE1
}

/// <summary>
/// One TCP connection carrying length-prefixed frames; sends from several threads are serialized.
/// </summary>
internal sealed class FrameChannel(TcpClient client) : IDisposable
{
    // Signal ID, timestamp ticks, value.
    private const int MeasurementLength = 16 + 8 + 8;

    private readonly NetworkStream m_stream = client.GetStream();
    private readonly Lock m_sendLock = new();

    /// <summary>Sends one frame made of <paramref name="header"/> and <paramref name="data"/>; false when the connection failed.</summary>
    public bool Send(ReadOnlySpan<byte> header, byte[]? data)
    {
        int length = header.Length + (data?.Length ?? 0);
        byte[] frame = new byte[4 + length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, length);
        header.CopyTo(frame.AsSpan(4));
        data?.CopyTo(frame, 4 + header.Length);

        try
        {
            lock (m_sendLock)
                m_stream.Write(frame);

            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException)
        {
            Dispose();
            return false;
        }
    }

    /// <summary>Reads the next frame's body; null when the connection closed.</summary>
    public byte[]? Receive()
    {
        try
        {
            byte[] prefix = new byte[4];
            m_stream.ReadExactly(prefix);
            byte[] body = new byte[BinaryPrimitives.ReadInt32LittleEndian(prefix)];
            m_stream.ReadExactly(body);
            return body;
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException or ObjectDisposedException or SocketException or OverflowException)
        {
            return null;
        }
    }

    public void Dispose() => client.Dispose();

    /// <summary>Writes measurements as a count and (signal ID, ticks, value) each.</summary>
    public static byte[] SerializeMeasurements(IMeasurement[] measurements)
    {
        byte[] buffer = new byte[4 + measurements.Length * MeasurementLength];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, measurements.Length);

        for (int i = 0; i < measurements.Length; i++)
        {
            Span<byte> item = buffer.AsSpan(4 + i * MeasurementLength, MeasurementLength);
            measurements[i].ID.TryWriteBytes(item);
            BinaryPrimitives.WriteInt64LittleEndian(item[16..], measurements[i].Timestamp);
            BinaryPrimitives.WriteDoubleLittleEndian(item[24..], measurements[i].Value);
        }

        return buffer;
    }

    /// <summary>
    /// Reads measurements written by <see cref="SerializeMeasurements"/>; each gets the cached key of its
    /// signal ID, or a new key holding only the signal ID when the metadata has not named it.
    /// </summary>
    public static List<IMeasurement> DeserializeMeasurements(byte[] buffer, int startIndex)
    {
        ReadOnlySpan<byte> data = buffer.AsSpan(startIndex);
        int count = BinaryPrimitives.ReadInt32LittleEndian(data);

        if (count < 0 || count > (data.Length - 4) / MeasurementLength)
            throw new InvalidDataException($"Data packet announces {count} measurements but holds {data.Length} bytes.");

        List<IMeasurement> measurements = new(count);

        for (int i = 0; i < count; i++)
        {
            ReadOnlySpan<byte> item = data.Slice(4 + i * MeasurementLength, MeasurementLength);
            Guid signalID = new(item[..16]);
            MeasurementKey key = MeasurementKey.LookUpBySignalID(signalID);

            if (key == MeasurementKey.Undefined)
                key = MeasurementKey.CreateOrUpdate(signalID, "");

            measurements.Add(new Measurement
            {
                Metadata = key.Metadata,
                Timestamp = BinaryPrimitives.ReadInt64LittleEndian(item[16..]),
                Value = BinaryPrimitives.ReadDoubleLittleEndian(item[24..])
            });
        }

        return measurements;
    }
}
