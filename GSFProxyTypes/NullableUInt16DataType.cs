using Gemstone;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents a two byte nullable unsigned integer value that can be serialized as a GSF data proxy.
/// </summary>
public class NullableUInt16DataType : ISerializableDataType
{
    /// <summary>
    /// Defines the fixed length of a nullable UInt16 value image, which is exactly 3 bytes.
    /// </summary>
    public const int FixedLength = 3;

    /// <summary>
    /// Defines the <see cref="System.Nullable{System.UInt16}"/> value.
    /// </summary>
    public ushort? Value;

    /// <summary>
    /// Gets the <see cref="DataType"/> enumeration value that correlates to this type.
    /// </summary>
    public DataType DataType => DataType.NullableUInt16;

    /// <summary>
    /// The boxed value is cast straight to ushort?, so null stays null and a boxed value of any
    /// other type throws InvalidCastException.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (ushort?)value;
    }

    /// <summary>
    /// Gets the defined length, in bytes, of the <see cref="NullableUInt16DataType"/>.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <summary>
    /// Converts the <see cref="NullableUInt16DataType"/> to its equivalent binary image
    /// and copies this image into the given <paramref name="buffer"/>, starting at the
    /// given <paramref name="startIndex"/>.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image of the <see cref="NullableUInt16DataType"/>.</param>
    /// <param name="startIndex">0-based starting index of where to begin writing in the <paramref name="buffer"/>.</param>
    /// <returns>The length of data written to the <paramref name="buffer"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="buffer"/> cannot be <c>null</c>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> must be greater than or equal to zero.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> and <paramref name="buffer"/> length must be large enough to write [<see cref="FixedLength"/>] bytes.</exception>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // The check for three bytes at startIndex runs before any write.
        buffer.ValidateParameters(startIndex, FixedLength);

        // The flag goes first. A reader treats any nonzero flag as present.
        buffer[startIndex] = (byte)(Value != null ? 1 : 0);

        // A present value takes two bytes, low byte first. For example, 0x1234 gives 01 34 12. A
        // null value zeroes both bytes, so the image is always three bytes.
        if (Value != null)
            LittleEndian.GetBytes((ushort)Value).CopyTo(buffer, startIndex + 1);
        else
            buffer[startIndex + 2] = buffer[startIndex + 1] = 0;

        return FixedLength;
    }

    /// <summary>
    /// Interprets a binary image and assigns the result to the <see cref="NullableUInt16DataType"/>.
    /// </summary>
    /// <param name="buffer">Buffer containing binary image to parse.</param>
    /// <param name="startIndex">0-based starting index of where to begin parsing in the <paramref name="buffer"/>.</param>
    /// <param name="length">Valid number of bytes within <paramref name="buffer"/> from <paramref name="startIndex"/>.</param>
    /// <returns>The number of bytes used for parsing.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="buffer"/> cannot be <c>null</c>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> and <paramref name="length"/> must be less than or equal to buffer length.</exception>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);
        // The value bytes are read only when the flag is nonzero. FixedLength is returned for both
        // null and present values.
        Value = buffer[startIndex] == 0 ? null : LittleEndian.ToUInt16(buffer, startIndex + 1);
        return FixedLength;
    }
}
