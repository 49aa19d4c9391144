using Gemstone;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents an array of <see cref="ulong"/> that can be serialized through Remoting.
/// </summary>
public class UInt64ArrayDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Size of fixed length region at beginning of buffer image.
    /// </summary>
    public const int FixedLength = sizeof(int);

    /// <summary>
    /// Defines the type of data stored in this <see cref="ISerializableDataType"/>.
    /// </summary>
    public DataType DataType =>
        DataType.UInt64Array;

    // Create Object data type from an object.
    object? ISerializableDataType.DataValue
    {
        // The array reference is exposed directly, so callers see later changes to Value.
        get => Value;
        // A non-ulong[] value fails the cast with an exception; a null value leaves Value null,
        // and later length reads throw.
        set => Value = (ulong[])value!;
    }

    /// <summary>
    /// Four-byte count plus eight bytes per item, e.g. 3 items give 4 + 24 = 28 bytes.
    /// </summary>
    public int BinaryLength =>
        FixedLength + Value.Length * sizeof(ulong);

    // Create binary image of the data element.
    /// <summary>
    /// Generates the binary image of the <see cref="UInt64ArrayDataType"/>.
    /// </summary>
    /// <returns>The binary image.</returns>
    /// <param name="buffer">Binary image write buffer.</param>
    /// <param name="startIndex">Start index into buffer to write to.</param>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        // Fails before any write if the whole image does not fit, so a short buffer is never
        // partly written.
        buffer.ValidateParameters(startIndex, length);

        buffer.WriteCount(startIndex, Value.Length);
        // Skips the count written just above; this must match FixedLength.
        startIndex += FixedLength;

        foreach (ulong item in Value)
        {
            LittleEndian.GetBytes(item).CopyTo(buffer, startIndex);
            startIndex += sizeof(ulong);
        }

        // Returns the size computed before writing, so Value must not change during the call.
        return length;
    }

    // Parse binary image to create object data type.
    /// <summary>
    /// Parses a binary image to populate the <see cref="UInt64ArrayDataType"/>.
    /// </summary>
    /// <param name="buffer">Binary image of the data to be copied.</param>
    /// <param name="startIndex">0-based starting index in the <paramref name="buffer"/> to start reading.</param>
    /// <param name="length">Valid number of bytes within <paramref name="buffer"/> from <paramref name="startIndex"/>.</param>
    /// <returns>The number of bytes used from the <paramref name="buffer"/> during parsing.</returns>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        // Without the count there is nothing to read; an empty array still needs its four bytes.
        if (length < FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        int itemCount = buffer.ReadCount(startIndex);

        // Caps the count by the given length, so a negative or huge
        // count cannot force a large allocation or an overflow in readLength.
        if (itemCount < 0 || itemCount > (length - FixedLength) / sizeof(ulong))
            throw new ArgumentOutOfRangeException(nameof(length));

        // Example: a count of 2 needs 4 + 16 = 20 bytes.
        int readLength = FixedLength + itemCount * sizeof(ulong);

        buffer.ValidateParameters(startIndex, readLength);

        ulong[] value = new ulong[itemCount];
        startIndex += FixedLength;

        for (int i = 0; i < itemCount; i++)
        {
            value[i] = LittleEndian.ToUInt64(buffer, startIndex);
            startIndex += sizeof(ulong);
        }

        // Value is replaced only after every item parses, so a failed parse leaves the old array
        // in place.
        Value = value;

        return readLength;
    }

    /// <summary>
    /// Array of <see cref="ulong"/> value.
    /// </summary>
    public ulong[] Value = [];
}
