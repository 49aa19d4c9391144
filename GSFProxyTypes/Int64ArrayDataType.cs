using System;
using Gemstone;
using Gemstone.ArrayExtensions;

namespace GSFProxyTypes;

/// <summary>
/// Represents a 64-bit <see cref="long"/> array value that can be serialized.
/// </summary>
public class Int64ArrayDataType : ISerializableDataType
{
    /// <summary>
    /// Gets the length of this type in bytes when serialized.
    /// </summary>
    public const int FixedLength = sizeof(int);

    /// <summary>
    /// Gets or sets the encoded <see cref="long"/> value.
    /// </summary>
    public long[] Value = [];

    /// <summary>
    /// Gets the data type of this value.
    /// </summary>
    public DataType DataType => DataType.Int64Array;

    /// <summary>
    /// The setter casts directly, so a value of another array type throws an invalid cast
    /// exception.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (long[])value;
    }

    /// <summary>
    /// Gets the number of bytes used when serializing the current data.
    /// </summary>
    public int BinaryLength => FixedLength + (Value.Length * 8);

    /// <summary>
    /// Generates the binary representation of the long array in the specified buffer.
    /// </summary>
    /// <param name="buffer">The buffer to write bytes into.</param>
    /// <param name="startIndex">The index in the buffer to begin writing bytes.</param>
    /// <returns>The length of data written into the buffer.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        buffer.ValidateParameters(startIndex, length);

        // The prefix holds the element count, not the byte count; the reader multiplies it by
        // eight.
        buffer.WriteCount(startIndex, Value.Length);

        int offset = startIndex + FixedLength;
        foreach (long item in Value)
        {
            // Each value takes 8 little-endian bytes, e.g. 3 values take 4 + 24 = 28 bytes.
            LittleEndian.GetBytes(item).CopyTo(buffer, offset);
            offset += 8;
        }

        return length;
    }

    /// <summary>
    /// Parses a long array from the specified buffer.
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
        // Eight bytes per element, e.g. a count of 5 covers 44 bytes including the prefix.
        int totalLength = FixedLength + (count * 8);

        // The count is bounded by the given length before allocating, so a count too large for it
        // fails here even where the size above wrapped around.
        if (count < 0 || count > (length - FixedLength) / 8)
            throw new ArgumentOutOfRangeException(nameof(length));

        buffer.ValidateParameters(startIndex, totalLength);

        long[] result = new long[count];
        int offset = startIndex + FixedLength;
        for (int i = 0; i < count; i++)
        {
            result[i] = LittleEndian.ToInt64(buffer, offset);
            offset += 8;
        }

        Value = result;
        return totalLength;
    }
}
