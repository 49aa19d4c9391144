using Gemstone;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents an array of <see cref="string"/> that can be serialized through Remoting.
/// </summary>
public class StringArrayDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Size of fixed length region at beginning of buffer image.
    /// </summary>
    public const int FixedLength = sizeof(int);

    /// <summary>
    /// Defines the type of data stored in this <see cref="ISerializableDataType"/>.
    /// </summary>
    public DataType DataType =>
        DataType.StringArray;

    // Create Object data type from an object.
    object? ISerializableDataType.DataValue
    {
        get => Value;
        // A non-string[] value fails the cast; a null value leaves Value null.
        set => Value = (string[])value!;
    }

    /// <summary>
    /// The size varies per string, so it is summed item by item through the same helper that writes
    /// the items.
    /// </summary>
    public int BinaryLength
    {
        get
        {
            int length = sizeof(int);
            // One helper is reused for every item so sizing matches GenerateBinaryImage exactly.
            StringDataType helper = new StringDataType();
            foreach (string item in Value)
            {
                helper.Value = item;
                length += helper.BinaryLength;
            }

            return length;
        }
    }

    // Create binary image of the data element.
    /// <summary>
    /// Generates the binary image of the <see cref="StringArrayDataType"/>.
    /// </summary>
    /// <returns>The binary image.</returns>
    /// <param name="buffer">Binary image write buffer.</param>
    /// <param name="startIndex">Start index into buffer to write to.</param>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        // Checks that the total of all items fits before any write.
        buffer.ValidateParameters(startIndex, length);
        buffer.WriteCount(startIndex, Value.Length);
        startIndex += sizeof(int);

        StringDataType helper = new StringDataType();
        foreach (string item in Value)
        {
            helper.Value = item;
            // The length is read before generating, and the index advances by this value rather
            // than by the helper's return.
            int helperBinaryLength = helper.BinaryLength;
            helper.GenerateBinaryImage(buffer, startIndex);
            startIndex += helperBinaryLength;
        }

        return length;
    }

    // Parse binary image to create object data type.
    /// <summary>
    /// Parses a binary image to populate the <see cref="StringArrayDataType"/>.
    /// </summary>
    /// <param name="buffer">Binary image of the data to be copied.</param>
    /// <param name="startIndex">0-based starting index in the <paramref name="buffer"/> to start reading.</param>
    /// <param name="length">Valid number of bytes within <paramref name="buffer"/> from <paramref name="startIndex"/>.</param>
    /// <returns>The number of bytes used from the <paramref name="buffer"/> during parsing.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="length"/> is less than <see cref="FixedLength"/>.</exception>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        // Even an empty array carries its four-byte count.
        if (length < FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        int itemCount = buffer.ReadCount(startIndex);
        int originalStartIndex = startIndex;
        startIndex += sizeof(int);
        // Unlike the fixed-size types, this is bounded by the caller's length, not by the buffer
        // end.
        int bytesRemaining = length - sizeof(int);

        // Each element requires at least its length prefix.
        if (itemCount < 0 || itemCount > bytesRemaining / sizeof(int))
            throw new ArgumentOutOfRangeException(nameof(length), "Invalid item count while parsing StringArrayDataType.");

        // The count check above makes sure each item has at least four bytes, so this allocation
        // is bounded by length / 4.
        string[] value = new string[itemCount];
        StringDataType helper = new StringDataType();
        for (int i = 0; i < itemCount; i++)
        {
            // Ensure at least the length prefix for StringDataType is available.
            if (bytesRemaining < sizeof(int))
                throw new ArgumentOutOfRangeException(nameof(length), "Insufficient bytes while parsing StringArrayDataType.");

            int helperLength = LittleEndian.ToInt32(buffer, startIndex);
            // A negative prefix counts as no payload here; what that means is left to the helper.
            int helperBinarySize = sizeof(int) + (helperLength < 0 ? 0 : helperLength);

            // Ensure the helper string (length prefix + payload) fits in the remaining buffer.
            if (bytesRemaining < helperBinarySize)
                throw new ArgumentOutOfRangeException(nameof(length), "Insufficient bytes for string element.");

            // Advances by what the helper reports using, not by helperBinarySize.
            int used = helper.ParseBinaryImage(buffer, startIndex, helperBinarySize);
            value[i] = helper.Value!;
            startIndex += used;
            bytesRemaining -= used;
        }

        Value = value;
        // Returns the bytes actually consumed, which can be less than length.
        return startIndex - originalStartIndex;
    }

    /// <summary>
    /// Array of <see cref="string"/> value.
    /// </summary>
    public string[] Value = [];
}
