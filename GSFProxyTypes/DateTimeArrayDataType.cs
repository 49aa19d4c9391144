using Gemstone;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents an array of <see cref="DateTime"/> that can be serialized through Remoting.
/// </summary>
public class DateTimeArrayDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Size of fixed length region at beginning of buffer image.
    /// </summary>
    public const int FixedLength = sizeof(int);

    /// <summary>
    /// Defines the type of data stored in this <see cref="ISerializableDataType"/>.
    /// </summary>
    public DataType DataType =>
        DataType.DateTimeArray;

    // Create Object data type from an object.
    object? ISerializableDataType.DataValue
    {
        get => Value;
        // A non-DateTime[] value fails the cast; a null value leaves Value null.
        set => Value = (DateTime[])value!;
    }

    /// <summary>
    /// Each date is stored as its 8-byte tick count, e.g. 2 items give 4 + 16 = 20 bytes.
    /// </summary>
    public int BinaryLength =>
        FixedLength + Value.Length * sizeof(long);

    // Create binary image of the data element.
    /// <summary>
    /// Generates the binary image of the <see cref="DateTimeArrayDataType"/>.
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

        foreach (DateTime item in Value)
        {
            // Only Ticks is written; the DateTimeKind is lost, so a round trip keeps the instant's
            // ticks but not its kind.
            LittleEndian.GetBytes(item.Ticks).CopyTo(buffer, startIndex);
            startIndex += sizeof(long);
        }

        return length;
    }

    // Parse binary image to create object data type.
    /// <summary>
    /// Parses a binary image to populate the <see cref="DateTimeArrayDataType"/>.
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

        // Bounds the count by the given length before allocating.
        if (itemCount < 0 || itemCount > (length - FixedLength) / sizeof(long))
            throw new ArgumentOutOfRangeException(nameof(length));

        // Example: a count of 5 needs 4 + 40 = 44 bytes.
        int readLength = FixedLength + itemCount * sizeof(long);

        buffer.ValidateParameters(startIndex, readLength);

        DateTime[] value = new DateTime[itemCount];
        startIndex += FixedLength;

        for (int i = 0; i < itemCount; i++)
        {
            long ticks = LittleEndian.ToInt64(buffer, startIndex);
            startIndex += sizeof(long);

            // The kind is always Unspecified because no kind is stored; ticks outside the DateTime
            // range make this constructor throw.
            value[i] = new DateTime(ticks, DateTimeKind.Unspecified);
        }

        // Replaced only after all dates parse.
        Value = value;

        return readLength;
    }

    /// <summary>
    /// Array of <see cref="DateTime"/> value.
    /// </summary>
    public DateTime[] Value = [];
}
