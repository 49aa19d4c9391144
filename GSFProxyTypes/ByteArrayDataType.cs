using System;
using Gemstone.ArrayExtensions;

namespace GSFProxyTypes;

/// <summary>
/// Represents an array of <see cref="byte"/> values that can be serialized.
/// </summary>
public class ByteArrayDataType : ISerializableDataType
{
    /// <summary>
    /// Gets the length of this type in bytes when serialized.
    /// </summary>
    public const int FixedLength = sizeof(int);

    /// <summary>
    /// Gets the encoded <see cref="byte"/> array value.
    /// </summary>
    public byte[] Value = [];

    /// <summary>
    /// Gets the data type of this value.
    /// </summary>
    public DataType DataType => DataType.ByteArray;

    /// <summary>
    /// The setter casts directly, so a value of another array type throws an invalid cast
    /// exception.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (byte[])value;
    }

    /// <summary>
    /// Gets the number of bytes used when serializing the current data.
    /// </summary>
    public int BinaryLength => FixedLength + Value.Length;

    /// <summary>
    /// Generates the binary representation of the byte array in the specified buffer.
    /// </summary>
    /// <param name="buffer">The buffer to write bytes into.</param>
    /// <param name="startIndex">The index in the buffer to begin writing bytes.</param>
    /// <returns>The length of data written into the buffer.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // Size is 4 + element count, e.g. 100 bytes take 104, matching the binary length.
        int count = Value.Length;
        int totalLength = FixedLength + count;
        buffer.ValidateParameters(startIndex, totalLength);

        buffer.WriteCount(startIndex, count);
        // The payload is copied after the 4-byte count, so the stored array is never shared with
        // the buffer.
        Array.Copy(Value, 0, buffer, startIndex + FixedLength, count);

        return totalLength;
    }

    /// <summary>
    /// Parses a byte array from the specified buffer.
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
        int totalLength = FixedLength + count;

        // The count is checked against the given length before allocating or copying, so a large
        // count fails here.
        if (count < 0 || count > length - FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        buffer.ValidateParameters(startIndex, totalLength);

        byte[] result = new byte[count];
        // The result is a new array, so later changes to the buffer do not affect the parsed
        // value.
        Array.Copy(buffer, startIndex + FixedLength, result, 0, count);
        Value = result;

        return totalLength;
    }
}
