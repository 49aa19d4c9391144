using System.Text;
using Gemstone;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents a string or <c>null</c> value that can be serialized as a data proxy built into GSF.
/// Since this type has a dynamic binary length, the <see cref="FixedLength"/> defines only the base overhead.
/// </summary>
public class NullableStringDataType : ISerializableDataType
{
    /// <summary>
    /// Defines the base binary overhead for a nullable string value image (1 byte).
    /// </summary>
    public const int FixedLength = 1;

    /// <summary>
    /// Defines the <see cref="System.String"/> value, or <c>null</c>.
    /// </summary>
    public string Value;

    /// <summary>
    /// Gets the <see cref="DataType"/> enumeration value that correlates to this type.
    /// </summary>
    public DataType DataType => DataType.NullableString;

    /// <summary>
    /// The setter calls ToString on any object, so a boxed number is stored as its text and a null
    /// object gives a null Value.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = value?.ToString();
    }

    /// <summary>
    /// Gets the calculated length, in bytes, of the <see cref="NullableStringDataType"/> instance.
    /// </summary>
    public int BinaryLength
    {
        // The string is encoded to UTF-8 to get its length, so the result counts bytes, not chars.
        // For example, "héllo" is 6 bytes, so the image is 11 bytes.
        get
        {
            // Null representation requires 1 byte (just the null flag)
            if (Value is null)
                return 1;

            // String representation requires 1 (null flag) + 4 (length prefix) + UTF-8 string bytes
            byte[] stringBytes = Encoding.UTF8.GetBytes(Value);
            // The 5 bytes are the 1-byte flag plus the 4-byte length prefix. An empty string gives
            // 5, which keeps it distinct from null at 1 byte.
            return 5 + stringBytes.Length;
        }
    }

    /// <summary>
    /// Converts the <see cref="NullableStringDataType"/> to its equivalent binary image
    /// and copies this image into the given <paramref name="buffer"/>, starting at the
    /// given <paramref name="startIndex"/>.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image of the <see cref="NullableStringDataType"/>.</param>
    /// <param name="startIndex">0-based starting index of where to begin writing in the <paramref name="buffer"/>.</param>
    /// <returns>The length of data written to the <paramref name="buffer"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="buffer"/> cannot be <c>null</c>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> must be greater than or equal to zero.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> and <paramref name="buffer"/> length must be large enough to write the serialized length.</exception>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // Handle null representation (1 byte: 0x00)
        if (Value is null)
        {
            // A null value needs only one byte, so only one byte is checked and written.
            buffer.ValidateParameters(startIndex, 1);
            buffer[startIndex] = 0;
            return 1;
        }

        // Handle non-null representation: Sequence is [HasValue][Length (4B)][UTF8 Bytes...]
        byte[] stringBytes = Encoding.UTF8.GetBytes(Value);
        // The total is the flag plus the 4-byte prefix plus the UTF-8 byte count. It must agree
        // with BinaryLength, because callers size the buffer from that property.
        int totalLength = 5 + stringBytes.Length;
        
        // The whole image is checked before any byte is written, so a short buffer is left
        // unchanged.
        buffer.ValidateParameters(startIndex, totalLength);

        buffer[startIndex] = 1; // Non-null flag
        // The length prefix is a byte count written low byte first. For example, "ab" gives 01 02
        // 00 00 00 61 62.
        LittleEndian.GetBytes(stringBytes.Length).CopyTo(buffer, startIndex + 1); // Length prefix (Int32)
        stringBytes.CopyTo(buffer, startIndex + 1 + 4); // UTF-8 data

        return totalLength;
    }

    /// <summary>
    /// Interprets a binary image and assigns the result to the <see cref="NullableStringDataType"/>.
    /// </summary>
    /// <param name="buffer">Buffer containing binary image to parse.</param>
    /// <param name="startIndex">0-based starting index of where to begin parsing in the <paramref name="buffer"/>.</param>
    /// <param name="length">Valid number of bytes within <paramref name="buffer"/> from <paramref name="startIndex"/>.</param>
    /// <returns>The number of bytes used for parsing.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="buffer"/> cannot be <c>null</c>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> and <paramref name="length"/> must be sufficient for parsing.</exception>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        // This first check covers only the length given by the caller. The full image is checked
        // again below once its size is known.
        buffer.ValidateParameters(startIndex, length);

        // Check for null flag (a first byte of 0 indicates a null value)
        if (buffer[startIndex] == 0)
        {
            // A null value uses a single byte, so the method returns 1 and not FixedLength plus a
            // prefix.
            Value = null;
            return 1;
        }

        // Parse length prefix (Int32 following the null flag)
        if (length < 5)
            throw new ArgumentOutOfRangeException(nameof(length), "Insufficient length for NullableStringDataType length prefix.");

        // The prefix is the count of UTF-8 bytes that follow, not a count of chars.
        int stringLength = LittleEndian.ToInt32(buffer, startIndex + 1);

        // A negative prefix is read as null. The method consumes the flag and the prefix, so it
        // returns 5.
        if (stringLength < 0)
        {
            Value = null;
            return 5;
        }

        // This is the same layout the writer uses: flag plus 4 plus the byte count. For example, a
        // prefix of 2 gives 7 bytes.
        int totalLength = FixedLength + 4 + stringLength;
        if (stringLength > length - (FixedLength + 4))
            throw new ArgumentOutOfRangeException(nameof(length), "Insufficient length for NullableStringDataType payload.");

        buffer.ValidateParameters(startIndex, totalLength);

        // The decoder replaces invalid UTF-8 sequences with U+FFFD instead of throwing an
        // exception.
        Value = Encoding.UTF8.GetString(buffer, startIndex + 1 + 4, stringLength);
        
        return totalLength;
    }
}
