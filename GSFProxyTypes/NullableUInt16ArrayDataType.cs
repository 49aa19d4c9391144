using Gemstone;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents an array of nullable <see cref="ushort"/> values that can be serialized through Remoting.
/// </summary>
public class NullableUInt16ArrayDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Size of fixed length region at beginning of buffer image.
    /// </summary>
    public const int FixedLength = sizeof(int);

    /// <summary>
    /// Defines the type of data stored in this <see cref="ISerializableDataType"/>.
    /// </summary>
    public DataType DataType =>
        DataType.NullableUInt16Array;

    // Create Object data type from an object.
    object? ISerializableDataType.DataValue
    {
        get => Value;
        // A non-ushort?[] value fails the cast; a null value leaves Value null.
        set => Value = (ushort?[])value!;
    }

    // Size of each element is fixed at 3-bytes
    public int BinaryLength =>
        FixedLength + Value.Length * 3;

    // Create binary image of the data element.
    /// <summary>
    /// Generates the binary image of the <see cref="NullableUInt16ArrayDataType"/>.
    /// </summary>
    /// <returns>The binary image.</returns>
    /// <param name="buffer">Binary image write buffer.</param>
    /// <param name="startIndex">Start index into buffer to write to.</param>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // Must match BinaryLength. Example: 4 items give 4 + 12 = 16 bytes.
        int length = FixedLength + Value.Length * 3;
        buffer.ValidateParameters(startIndex, length);

        buffer.WriteCount(startIndex, Value.Length);

        NullableUInt16DataType helper = new();
        // Each element takes three bytes, null or not, matching the helper's image.
        int elementSize = 3;

        // Skips the count written above.
        startIndex += FixedLength;

        foreach (ushort? item in Value)
        {
            helper.Value = item;
            helper.GenerateBinaryImage(buffer, startIndex);
            startIndex += elementSize;
        }

        return length;
    }

    // Parse binary image to create object data type.
    /// <summary>
    /// Parses a binary image to populate the <see cref="NullableUInt16ArrayDataType"/>.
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

        // Bounds the count by the given length at three per item before allocating.
        if (itemCount < 0 || itemCount > (length - FixedLength) / 3)
            throw new ArgumentOutOfRangeException(nameof(length));

        // Example: a count of 5 needs 4 + 15 = 19 bytes.
        int readLength = FixedLength + itemCount * 3;

        buffer.ValidateParameters(startIndex, readLength);

        ushort?[] value = new ushort?[itemCount];
        int elementSize = 3;

        NullableUInt16DataType helper = new();

        startIndex += FixedLength;

        for (int i = 0; i < itemCount; i++)
        {
            // The fixed three-byte step drives the offset; the helper's return value is ignored.
            helper.ParseBinaryImage(buffer, startIndex, elementSize);
            value[i] = helper.Value;
            startIndex += elementSize;
        }

        // Replaced only after all elements parse.
        Value = value;

        return readLength;
    }

    /// <summary>
    /// Array of nullable <see cref="ushort"/> values.
    /// </summary>
    public ushort?[] Value = [];
}
