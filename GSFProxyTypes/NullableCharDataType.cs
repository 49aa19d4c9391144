using Gemstone;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents a one byte nullable character value that can be serialized as a data proxy built into GSF.
/// </summary>
public class NullableCharDataType : ISerializableDataType
{
    /// <summary>
    /// Defines the fixed length of a nullable character image to be exactly 3 bytes.
    /// </summary>
    public const int FixedLength = 3;

    /// <summary>
    /// Defines the <see cref="System.Nullable{System.Char}"/> value.
    /// </summary>
    public char? Value;

    /// <summary>
    /// Gets the <see cref="DataType"/> enumeration value that correlates to this type.
    /// </summary>
    public DataType DataType => DataType.NullableChar;

    /// <summary>
    /// The boxed value is cast straight to char?, so a null object gives a null Value and a boxed
    /// value of any other type throws InvalidCastException.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (char?)value;
    }

    /// <summary>
    /// Gets the defined length, in bytes, of the <see cref="NullableCharDataType"/>.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <summary>
    /// Converts the <see cref="NullableCharDataType"/> to its equivalent binary image
    /// and copies this image into the given <paramref name="buffer"/>, starting at the
    /// given <paramref name="startIndex"/>.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image of the <see cref="NullableCharDataType"/>.</param>
    /// <param name="startIndex">0-based starting index of where to begin writing in the <paramref name="buffer"/>.</param>
    /// <returns>The length of data written to the <paramref name="buffer"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="buffer"/> cannot be <c>null</c>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> must be greater than or equal to zero.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> and <paramref name="buffer"/> length must be large enough to write [<see cref="FixedLength"/>] bytes.</exception>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // This checks that buffer can hold all three bytes from startIndex before anything is
        // written, so a short buffer leaves it untouched.
        buffer.ValidateParameters(startIndex, FixedLength);

        // The flag is written first. The reader treats any nonzero first byte as present, so only
        // 0 means null.
        buffer[startIndex] = (byte)(Value != null ? 1 : 0);

        // A present char takes the two bytes after the flag, low byte first. For example, 'A'
        // (0x41) gives the image 01 41 00.
        if (Value != null)
            LittleEndian.GetBytes((char)Value).CopyTo(buffer, startIndex + 1);
        else
            buffer[startIndex + 2] = buffer[startIndex + 1] = 0;

        // The width is the same whether or not a value is present, so callers can advance by
        // FixedLength either way.
        return FixedLength;
    }

    /// <summary>
    /// Interprets a binary image and assigns the result to the <see cref="NullableCharDataType"/>.
    /// </summary>
    /// <param name="buffer">Buffer containing binary image to parse.</param>
    /// <param name="startIndex">0-based starting index of where to begin parsing in the <paramref name="buffer"/>.</param>
    /// <param name="length">Valid number of bytes within <paramref name="buffer"/> from <paramref name="startIndex"/>.</param>
    /// <returns>The number of bytes used for parsing.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="buffer"/> cannot be <c>null</c>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> and <paramref name="length"/> must be less than or equal to buffer length.</exception>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        // Only startIndex and length are checked here. The two value bytes are read only when the
        // flag is nonzero, and FixedLength is returned in both cases.
        buffer.ValidateParameters(startIndex, length);
        Value = buffer[startIndex] != 0 ? LittleEndian.ToChar(buffer, startIndex + 1) : null;
        return FixedLength;
    }
}
