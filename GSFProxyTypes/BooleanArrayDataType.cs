using System;
using Gemstone.ArrayExtensions;

namespace GSFProxyTypes;

/// <summary>
/// Represents an array of boolean values, backed by a boolean array.
/// </summary>
public class BooleanArrayDataType : ISerializableDataType
{
    /// <summary>
    /// Gets the length of this type in bytes when serialized.
    /// </summary>
    public const int FixedLength = sizeof(int);

    /// <summary>
    /// Gets the encoded boolean array value.
    /// </summary>
    public bool[] Value = [];

    /// <summary>
    /// Gets the data type of this value.
    /// </summary>
    public DataType DataType => DataType.BooleanArray;

    /// <summary>
    /// The setter casts directly, so a value of another array type throws an invalid cast
    /// exception.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (bool[])value;
    }

    /// <summary>
    /// Gets the number of bytes used when serializing the current data.
    /// </summary>
    public int BinaryLength => FixedLength + Value.Length;

    /// <summary>
    /// Generates the binary representation of the boolean array in the specified buffer.
    /// </summary>
    /// <param name="buffer">The buffer to write bytes into.</param>
    /// <param name="startIndex">The index in the buffer to begin writing bytes.</param>
    /// <returns>The length of data written into the buffer.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // One byte per element after the 4-byte count, e.g. 3 values take 7 bytes.
        int length = BinaryLength;

        buffer.ValidateParameters(startIndex, length);

        // The prefix holds the element count, which equals the payload byte count here.
        buffer.WriteCount(startIndex, Value.Length);

        int offset = startIndex + FixedLength;
        foreach (bool b in Value)
            buffer[offset++] = (byte)(b ? 1 : 0);

        return length;
    }

    /// <summary>
    /// Parses a boolean array from the specified buffer.
    /// </summary>
    /// <param name="buffer">The buffer containing the serialized data.</param>
    /// <param name="startIndex">The index in the buffer to begin parsing.</param>
    /// <param name="length">The length of the available data in the buffer.</param>
    /// <returns>The number of bytes parsed from the buffer.</returns>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        // Without four bytes the count prefix itself cannot be read.
        if (length < sizeof(int))
            throw new ArgumentOutOfRangeException(nameof(length), "Insufficient length for count prefix.");

        int count = buffer.ReadCount(startIndex);
        // Nonzero bytes read back as true, so only 0 and 1 are written but any value is tolerated.
        int totalLength = sizeof(int) + count;

        // The count is bounded by the given length before allocating, so a count too large for it
        // fails here even where the size above wrapped around.
        if (count < 0 || count > length - sizeof(int))
            throw new ArgumentOutOfRangeException(nameof(length));

        buffer.ValidateParameters(startIndex, totalLength);

        bool[] result = new bool[count];
        int offset = startIndex + FixedLength;

        for (int i = 0; i < count; i++)
            result[i] = buffer[offset++] != 0;

        Value = result;

        return totalLength;
    }
}
