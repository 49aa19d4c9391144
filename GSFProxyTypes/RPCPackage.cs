using System;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;
using System.Diagnostics;

namespace GSFProxyTypes;

/// <summary>
/// Represents a binary network package for communicating with the GSF proxy service.
/// </summary>
public record RPCPackage
    : ISupportBinaryImage
{
    /// <summary>
    /// Gets the fixed length of the RPC package.
    /// </summary>
    public const int FixedLength = 10;

    /// <summary>
    /// Gets or sets the RPC call ID.
    /// </summary>
    public uint CallID { get; set; }

    /// <summary>
    /// Gets or sets the data type of the RPC message.
    /// </summary>
    public ushort DataType { get; set; }

    /// <summary>
    /// Gets or sets the serialized data payload.
    /// </summary>
    public byte[] Payload { get; set; } = Array.Empty<byte>();

    /// <summary>
    /// Gets the length of the binary image.
    /// </summary>
    public int BinaryLength => FixedLength + Payload.Length;

    /// <summary>
    /// Generates a binary image of this instance and copies it to the given <paramref name="buffer"/>.
    /// </summary>
    /// <param name="buffer">Buffer used to store generated binary image of this instance.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> where image should be generated.</param>
    /// <returns>The length of the binary image.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;

        // Validate the whole span before writing anything, so a buffer that is too small is
        // rejected before any field is written.
        buffer.ValidateParameters(startIndex, length);

        UInt32DataType callID = new() { Value = CallID };
        UInt16DataType dataType = new() { Value = DataType };
        ByteArrayDataType payload = new() { Value = Payload };
        int index = startIndex;

        // Field order must stay CallID, DataType, Payload; ParseBinaryImage reads them back in
        // this same order.
        index += callID.GenerateBinaryImage(buffer, index);
        index += dataType.GenerateBinaryImage(buffer, index);
        index += payload.GenerateBinaryImage(buffer, index);

        Debug.Assert(length == index - startIndex, "Length mismatch during RPCPackage serialization");

        return length;
    }

    /// <summary>
    /// Parses a <see cref="RPCPackage"/> instance from the specified <paramref name="buffer"/>.
    /// </summary>
    /// <param name="buffer">Buffer containing binary image to parse.</param>
    /// <param name="startIndex">Start index into <paramref name="buffer"/> where image begins.</param>
    /// <param name="length">Maximum length of valid data from <paramref name="startIndex"/>; i.e., the length of the images.</param>
    /// <returns>The length of the binary image that was parsed.</returns>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        // Reject input shorter than the fixed header before any field parser runs.
        if (length < FixedLength)
            throw new ArgumentException($"Insufficient data length for {nameof(RPCPackage)}. Expected at least {FixedLength} bytes but received {length} bytes.", nameof(length));

        UInt32DataType callID = new();
        UInt16DataType dataType = new();
        ByteArrayDataType payload = new();
        int index = startIndex;

        index += callID.ParseBinaryImage(buffer, index, length);
        // Each later field gets only the bytes still unread, i.e. length minus what earlier fields
        // consumed.
        index += dataType.ParseBinaryImage(buffer, index, length - (index - startIndex));
        index += payload.ParseBinaryImage(buffer, index, length - (index - startIndex));

        // Properties are assigned only after all three fields parse, so a throw above leaves this
        // instance unchanged.
        CallID = callID.Value;
        DataType = dataType.Value;
        Payload = payload.Value;

        // This check runs only in debug builds.
        Debug.Assert(BinaryLength == index - startIndex, "Length mismatch during RPCPackage deserialization");

        return BinaryLength;
    }
}
