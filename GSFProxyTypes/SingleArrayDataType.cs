using Gemstone;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents an array of <see cref="float"/> that can be serialized through Remoting.
/// </summary>
public class SingleArrayDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Size of fixed length region at beginning of buffer image.
    /// </summary>
    public const int FixedLength = sizeof(int);

    /// <summary>
    /// Defines the type of data stored in this <see cref="ISerializableDataType"/>.
    /// </summary>
    public DataType DataType =>
        DataType.SingleArray;

    // Create Object data type from an object.
    object? ISerializableDataType.DataValue
    {
        get => Value;
        // A non-float[] value fails the cast; a null value leaves Value null.
        set => Value = (float[])value!;
    }

    /// <summary>
    /// Four-byte count plus four bytes per item, e.g. 5 items give 4 + 20 = 24 bytes.
    /// </summary>
    public int BinaryLength =>
        FixedLength + Value.Length * sizeof(float);

    // Create binary image of the data element.
    /// <summary>
    /// Copies the binary image of the <see cref="SingleArrayDataType"/> into the given <paramref name="buffer"/>.
    /// </summary>
    /// <returns>The binary image.</returns>
    /// <param name="buffer">Binary image write buffer.</param>
    /// <param name="startIndex">Start index into buffer to write image to.</param>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        // Checks the whole image fits before writing anything.
        buffer.ValidateParameters(startIndex, length);

        buffer.WriteCount(startIndex, Value.Length);
        // Steps over the count; the items follow at offset 4.
        startIndex += FixedLength;

        foreach (float item in Value)
        {
            LittleEndian.GetBytes(item).CopyTo(buffer, startIndex);
            startIndex += sizeof(float);
        }

        return length;
    }

    // Parse binary image to create object data type.
    /// <summary>
    /// Parses a binary image to populate the <see cref="SingleArrayDataType"/>.
    /// </summary>
    /// <param name="buffer">Binary image of the data to be copied.</param>
    /// <param name="startIndex">0-based starting index in the <paramref name="buffer"/> to start reading.</param>
    /// <param name="length">Valid number of bytes within <paramref name="buffer"/> from <paramref name="startIndex"/>.</param>
    /// <returns>The number of bytes used from the <paramref name="buffer"/> during parsing.</returns>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        // Even an empty array carries its four-byte count.
        if (length < FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        int itemCount = buffer.ReadCount(startIndex);

        // The count is checked against the given length before any allocation, so a
        // negative or oversized count throws instead of allocating.
        if (itemCount < 0 || itemCount > (length - FixedLength) / sizeof(float))
            throw new ArgumentOutOfRangeException(nameof(length));

        // Example: a count of 3 needs 4 + 12 = 16 bytes.
        int readLength = FixedLength + itemCount * sizeof(float);

        buffer.ValidateParameters(startIndex, readLength);

        float[] value = new float[itemCount];
        startIndex += FixedLength;

        for (int i = 0; i < itemCount; i++)
        {
            value[i] = LittleEndian.ToSingle(buffer, startIndex);
            startIndex += sizeof(float);
        }

        // Assigned only after all items are read, so a failure keeps the prior array.
        Value = value;

        return readLength;
    }

    /// <summary>
    /// Array of <see cref="float"/> value.
    /// </summary>
    public float[] Value = [];
}
