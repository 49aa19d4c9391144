using System;
using Gemstone;
using Gemstone.ArrayExtensions;

namespace GSFProxyTypes;

/// <summary>
/// Represents an array of <see cref="sbyte"/> values that can be serialized.
/// </summary>
public class SByteArrayDataType : ISerializableDataType
{
    /// <summary>
    /// Gets the length of this type in bytes when serialized.
    /// </summary>
    public const int FixedLength = sizeof(int);

    /// <summary>
    /// Gets the encoded <see cref="sbyte"/> array value.
    /// </summary>
    public sbyte[] Value = [];

    /// <summary>
    /// Gets the data type of this value.
    /// </summary>
    public DataType DataType => DataType.SByteArray;

    /// <summary>
    /// The setter casts directly, so a value of another array type throws an invalid cast
    /// exception.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (sbyte[])value;
    }

    /// <summary>
    /// Gets the number of bytes used when serializing the current data.
    /// </summary>
    public int BinaryLength => FixedLength + Value.Length;

    /// <summary>
    /// Generates the binary representation of the sbyte array in the specified buffer.
    /// </summary>
    /// <param name="buffer">The buffer to write bytes into.</param>
    /// <param name="startIndex">The index in the buffer to begin writing bytes.</param>
    /// <returns>The length of data written into the buffer.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;

        buffer.ValidateParameters(startIndex, length);

        // The prefix holds the element count, which equals the payload byte count here.
        buffer.WriteCount(startIndex, Value.Length);

        int offset = startIndex + FixedLength;
        // Each signed byte is stored as its raw bit pattern, so -1 is written as 0xFF and read
        // back unchanged.
        foreach (sbyte b in Value)
            buffer[offset++] = (byte)b;

        return length;
    }

    /// <summary>
    /// Parses an sbyte array from the specified buffer.
    /// </summary>
    /// <param name="buffer">The buffer containing the serialized data.</param>
    /// <param name="startIndex">The index in the buffer to begin parsing.</param>
    /// <param name="length">The length of the available data in the buffer.</param>
    /// <returns>The number of bytes parsed from the buffer.</returns>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        // Without four bytes the count prefix itself cannot be read.
        if (length < FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        int count = buffer.ReadCount(startIndex);
        // One byte per element, e.g. a count of 10 covers 14 bytes.
        int totalLength = FixedLength + count;

        // The count is bounded by the given length before allocating, so a count too large for it
        // fails here even where the size above wrapped around.
        if (count < 0 || count > length - FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        buffer.ValidateParameters(startIndex, totalLength);

        sbyte[] result = new sbyte[count];
        int offset = startIndex + FixedLength;

        for (int i = 0; i < count; i++)
            result[i] = (sbyte)buffer[offset++];

        Value = result;

        return totalLength;
    }
}
