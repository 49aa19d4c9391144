using Gemstone;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents an eight byte nullable floating-point value that can be serialized as a data proxy built into GSF.
/// </summary>
public class NullableDoubleDataType : ISerializableDataType
{
    /// <summary>
    /// Defines the fixed length of a nullable double value image, which is exactly 9 bytes.
    /// </summary>
    public const int FixedLength = 9;

    /// <summary>
    /// Defines the <see cref="System.Nullable{System.Double}"/> value.
    /// </summary>
    public double? Value;

    /// <summary>
    /// Gets the <see cref="DataType"/> enumeration value that correlates to this type.
    /// </summary>
    public DataType DataType => DataType.NullableDouble;

    /// <summary>
    /// The boxed value is cast straight to double?, so null stays null and a boxed float throws
    /// InvalidCastException rather than widening.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (double?)value;
    }

    /// <summary>
    /// Gets the defined length, in bytes, of the <see cref="NullableDoubleDataType"/>.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <summary>
    /// Converts the <see cref="NullableDoubleDataType"/> to its equivalent binary image
    /// and copies this image into the given <paramref name="buffer"/>, starting at the
    /// given <paramref name="startIndex"/>.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image of the <see cref="NullableDoubleDataType"/>.</param>
    /// <param name="startIndex">0-based starting index of where to begin writing in the <paramref name="buffer"/>.</param>
    /// <returns>The length of data written to the <paramref name="buffer"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="buffer"/> cannot be <c>null</c>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> must be greater than or equal to zero.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> and <paramref name="buffer"/> length must be large enough to write [<see cref="FixedLength"/>] bytes.</exception>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // The check for nine bytes at startIndex runs before any write.
        buffer.ValidateParameters(startIndex, FixedLength);

        // The flag goes first. It alone marks presence, because a present 0.0 also has an all-zero
        // payload.
        buffer[startIndex] = (byte)(Value != null ? 1 : 0);

        // A present value takes its eight IEEE 754 bytes, low byte first. For example, 1.0
        // (0x3FF0000000000000) gives 01 00 00 00 00 00 00 F0 3F. A null value zeroes the eight
        // bytes.
        if (Value != null)
            LittleEndian.GetBytes((double)Value).CopyTo(buffer, startIndex + 1);
        else
            for (int i = 0; i < 8; i++)
                buffer[startIndex + 1 + i] = 0;

        return FixedLength;
    }

    /// <summary>
    /// Interprets a binary image and assigns the result to the <see cref="NullableDoubleDataType"/>.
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
        // The bits are read only when the flag is nonzero, so NaN and infinities round-trip
        // unchanged. FixedLength is returned either way.
        Value = buffer[startIndex] == 0 ? null : LittleEndian.ToDouble(buffer, startIndex + 1);
        return FixedLength;
    }
}
