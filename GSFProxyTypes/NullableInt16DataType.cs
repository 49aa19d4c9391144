using Gemstone;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents a two byte nullable signed integer value that can be serialized as a data proxy built into GSF.
/// </summary>
public class NullableInt16DataType : ISerializableDataType
{
    /// <summary>
    /// Defines the fixed length of a nullable Int16 value image, which is exactly 3 bytes.
    /// </summary>
    public const int FixedLength = 3;

    /// <summary>
    /// Defines the <see cref="System.Nullable{System.Int16}"/> value.
    /// </summary>
    public short? Value;

    /// <summary>
    /// Gets the <see cref="DataType"/> enumeration value that correlates to this type.
    /// </summary>
    public DataType DataType => DataType.NullableInt16;

    /// <summary>
    /// The boxed value is cast straight to short?, so null stays null and a boxed int throws
    /// InvalidCastException even when its value fits in a short.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (short?)value;
    }

    /// <summary>
    /// Gets the defined length, in bytes, of the <see cref="NullableInt16DataType"/>.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <summary>
    /// Converts the <see cref="NullableInt16DataType"/> to its equivalent binary image
    /// and copies this image into the given <paramref name="buffer"/>, starting at the
    /// given <paramref name="startIndex"/>.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image of the <see cref="NullableInt16DataType"/>.</param>
    /// <param name="startIndex">0-based starting index of where to begin writing in the <paramref name="buffer"/>.</param>
    /// <returns>The length of data written to the <paramref name="buffer"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="buffer"/> cannot be <c>null</c>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> must be greater than or equal to zero.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> and <paramref name="buffer"/> length must be large enough to write [<see cref="FixedLength"/>] bytes.</exception>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // The check for three bytes at startIndex runs before anything is written.
        buffer.ValidateParameters(startIndex, FixedLength);

        // The flag goes first. Any nonzero flag is read back as present.
        buffer[startIndex] = (byte)(Value != null ? 1 : 0);

        // A present value takes two bytes, low byte first. For example, -2 (0xFFFE) gives 01 FE
        // FF. A null value zeroes both bytes, so the image is always three bytes.
        if (Value != null)
            LittleEndian.GetBytes((short)Value).CopyTo(buffer, startIndex + 1);
        else
            buffer[startIndex + 2] = buffer[startIndex + 1] = 0;

        return FixedLength;
    }

    /// <summary>
    /// Interprets a binary image and assigns the result to the <see cref="NullableInt16DataType"/>.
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
        // The two bytes are read only when the flag is nonzero. The width returned is FixedLength
        // whether or not a value is present.
        Value = buffer[startIndex] == 0 ? null : LittleEndian.ToInt16(buffer, startIndex + 1);
        return FixedLength;
    }
}
