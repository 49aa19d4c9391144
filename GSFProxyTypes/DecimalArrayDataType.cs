using Gemstone;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents an array of <see cref="decimal"/> that can be serialized through Remoting.
/// </summary>
public class DecimalArrayDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Size of fixed length region at beginning of buffer image.
    /// </summary>
    public const int FixedLength = sizeof(int);

    /// <summary>
    /// Defines the type of data stored in this <see cref="ISerializableDataType"/>.
    /// </summary>
    public DataType DataType =>
        DataType.DecimalArray;

    // Create Object data type from an object.
    object? ISerializableDataType.DataValue
    {
        get => Value;
        // A non-decimal[] value fails the cast; a null value leaves Value null.
        set => Value = (decimal[])value!;
    }

    /// <summary>
    /// Each decimal takes 16 bytes, e.g. 2 items give 4 + 32 = 36 bytes.
    /// </summary>
    public int BinaryLength =>
        FixedLength + Value.Length * sizeof(decimal);

    // Create binary image of the data element.
    /// <summary>
    /// Generates the binary image of the <see cref="DecimalArrayDataType"/>.
    /// </summary>
    /// <returns>The binary image.</returns>
    /// <param name="buffer">Binary image write buffer.</param>
    /// <param name="startIndex">Start index into buffer to write to.</param>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        buffer.ValidateParameters(startIndex, length);

        buffer.WriteCount(startIndex, Value.Length);
        startIndex += FixedLength;

        foreach (decimal item in Value)
        {
            // GetBits yields four ints; the parser rebuilds the value from the same four ints in
            // the same order.
            int[] bits = decimal.GetBits(item);

            // Four 4-byte parts per item match sizeof(decimal), which keeps the writes within
            // BinaryLength.
            for (int i = 0; i < 4; ++i)
            {
                LittleEndian.GetBytes(bits[i]).CopyTo(buffer, startIndex);
                startIndex += 4;
            }
        }

        return length;
    }

    // Parse binary image to create object data type.
    /// <summary>
    /// Parses a binary image to populate the <see cref="DecimalArrayDataType"/>.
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

        // Bounds the count by the given length before allocating, so a bad count throws instead of
        // allocating.
        if (itemCount < 0 || itemCount > (length - FixedLength) / sizeof(decimal))
            throw new ArgumentOutOfRangeException(nameof(length));

        // Example: a count of 3 needs 4 + 48 = 52 bytes.
        int readLength = FixedLength + itemCount * sizeof(decimal);

        buffer.ValidateParameters(startIndex, readLength);

        decimal[] value = new decimal[itemCount];
        startIndex += FixedLength;

        for (int i = 0; i < itemCount; i++)
        {
            int[] bits = new int[4];

            for (int j = 0; j < 4; j++)
            {
                bits[j] = LittleEndian.ToInt32(buffer, startIndex);
                startIndex += 4;
            }

            // The decimal constructor throws on bit patterns that GetBits never produces, so a
            // corrupt image can fail here.
            value[i] = new decimal(bits);
        }

        // Replaced only after every element is built.
        Value = value;

        return readLength;
    }

    /// <summary>
    /// Array of <see cref="decimal"/> value.
    /// </summary>
    public decimal[] Value = [];
}
