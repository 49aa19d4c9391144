using Gemstone;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents a four byte nullable signed integer value that can be serialized as a data proxy built into GSF.
/// </summary>
public class NullableInt32DataType : ISerializableDataType
{
    /// <summary>
    /// Defines the fixed length of a nullable Int32 value image, which is exactly 5 bytes.
    /// </summary>
    public const int FixedLength = 5;

    /// <summary>
    /// Defines the <see cref="System.Nullable{System.Int32}"/> value.
    /// </summary>
    public int? Value;

    /// <summary>
    /// Gets the <see cref="DataType"/> enumeration value that correlates to this type.
    /// </summary>
    public DataType DataType => DataType.NullableInt32;

    /// <summary>
    /// The boxed value is cast straight to int?, so null stays null and a boxed long or other type
    /// throws InvalidCastException.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (int?)value;
    }

    /// <summary>
    /// Gets the defined length, in bytes, of the <see cref="NullableInt32DataType"/>.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <summary>
    /// Converts the <see cref="NullableInt32DataType"/> to its equivalent binary image
    /// and copies this image into the given <paramref name="buffer"/>, starting at the
    /// given <paramref name="startIndex"/>.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image of the <see cref="NullableInt32DataType"/>.</param>
    /// <param name="startIndex">0-based starting index of where to begin writing in the <paramref name="buffer"/>.</param>
    /// <returns>The length of data written to the <paramref name="buffer"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="buffer"/> cannot be <c>null</c>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> must be greater than or equal to zero.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> and <paramref name="buffer"/> length must be large enough to write [<see cref="FixedLength"/>] bytes.</exception>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // The check for five bytes at startIndex runs before anything is written.
        buffer.ValidateParameters(startIndex, FixedLength);

        // The flag goes first. On read, any nonzero flag means present.
        buffer[startIndex] = (byte)(Value != null ? 1 : 0);

        // A present value takes four bytes, low byte first. For example, 1 gives 01 01 00 00 00. A
        // null value zeroes all four bytes, so the width is always five.
        if (Value != null)
            LittleEndian.GetBytes((int)Value).CopyTo(buffer, startIndex + 1);
        else
            for (int i = 0; i < 4; i++)
                buffer[startIndex + 1 + i] = 0;

        return FixedLength;
    }

    /// <summary>
    /// Interprets a binary image and assigns the result to the <see cref="NullableInt32DataType"/>.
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
        // The four bytes are read only when the flag is nonzero. FixedLength is returned either
        // way.
        Value = buffer[startIndex] == 0 ? null : LittleEndian.ToInt32(buffer, startIndex + 1);
        return FixedLength;
    }
}
