using Gemstone;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents an array of <see cref="double"/> that can be serialized through Remoting.
/// </summary>
public class DoubleArrayDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Size of fixed length region at beginning of buffer image.
    /// </summary>
    public const int FixedLength = sizeof(int);

    /// <summary>
    /// Defines the type of data stored in this <see cref="ISerializableDataType"/>.
    /// </summary>
    public DataType DataType =>
        DataType.DoubleArray;

    // Create Object data type from an object.
    object? ISerializableDataType.DataValue
    {
        get => Value;
        // A non-double[] value fails the cast; a null value leaves Value null.
        set => Value = (double[])value!;
    }

    /// <summary>
    /// Four-byte count plus eight bytes per item, e.g. 2 items give 4 + 16 = 20 bytes.
    /// </summary>
    public int BinaryLength =>
        FixedLength + Value.Length * sizeof(double);

    // Create binary image of the data element.
    /// <summary>
    /// Generates the binary image of the <see cref="DoubleArrayDataType"/>.
    /// </summary>
    /// <returns>The binary image.</returns>
    /// <param name="buffer">Binary image write buffer.</param>
    /// <param name="startIndex">Start index into buffer to write to.</param>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        // Checks the full image fits before any byte is written.
        buffer.ValidateParameters(startIndex, length);

        buffer.WriteCount(startIndex, Value.Length);
        // Advances past the count; the items start at offset 4.
        startIndex += FixedLength;

        foreach (double item in Value)
        {
            LittleEndian.GetBytes(item).CopyTo(buffer, startIndex);
            startIndex += sizeof(double);
        }

        return length;
    }

    // Parse binary image to create object data type.
    /// <summary>
    /// Parses a binary image to populate the <see cref="DoubleArrayDataType"/>.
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

        // Bounds the count by the given length, which guards both the allocation and
        // readLength against overflow.
        if (itemCount < 0 || itemCount > (length - FixedLength) / sizeof(double))
            throw new ArgumentOutOfRangeException(nameof(length));

        // Example: a count of 4 needs 4 + 32 = 36 bytes.
        int readLength = FixedLength + itemCount * sizeof(double);

        buffer.ValidateParameters(startIndex, readLength);

        double[] value = new double[itemCount];
        startIndex += FixedLength;

        for (int i = 0; i < itemCount; i++)
        {
            value[i] = LittleEndian.ToDouble(buffer, startIndex);
            startIndex += sizeof(double);
        }

        // Replaced only on full success.
        Value = value;

        return readLength;
    }

    /// <summary>
    /// Array of <see cref="double"/> value.
    /// </summary>
    public double[] Value = [];
}
