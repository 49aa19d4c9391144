using Gemstone;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents an eight byte nullable unsigned integer value that can be serialized as a data proxy built into GSF.
/// </summary>
public class NullableUInt64DataType : ISerializableDataType
{
    /// <summary>
    /// Defines the fixed length of a nullable UInt64 value image, which is exactly 9 bytes.
    /// </summary>
    public const int FixedLength = 9;

    /// <summary>
    /// Defines the <see cref="System.Nullable{System.UInt64}"/> value.
    /// </summary>
    public ulong? Value;

    /// <summary>
    /// The boxed value is cast straight to ulong?, so null stays null and a boxed long or other
    /// type throws InvalidCastException.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (ulong?)value;
    }

    /// <summary>
    /// Gets the <see cref="DataType"/> enumeration value that correlates to this type.
    /// </summary>
    public DataType DataType => DataType.NullableUInt64;

    /// <summary>
    /// Gets the defined length, in bytes, of the <see cref="NullableUInt64DataType"/>.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <summary>
    /// Converts the <see cref="NullableUInt64DataType"/> to its equivalent binary image
    /// and copies this image into the given <paramref name="buffer"/>, starting at the
    /// given <paramref name="startIndex"/>.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image of the <see cref="NullableUInt64DataType"/>.</param>
    /// <param name="startIndex">0-based starting index of where to begin writing in the <paramref name="buffer"/>.</param>
    /// <returns>The length of data written to the <paramref name="buffer"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="buffer"/> cannot be <c>null</c>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> must be greater than or equal to zero.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> and <paramref name="buffer"/> length must be large enough to write [<see cref="FixedLength"/>] bytes.</exception>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // The check for nine bytes at startIndex runs before any write.
        buffer.ValidateParameters(startIndex, FixedLength);

        // The flag goes first. Any nonzero flag reads back as present.
        buffer[startIndex] = (byte)(Value != null ? 1 : 0);

        // A present value takes eight bytes, low byte first. For example, ulong.MaxValue gives 01
        // followed by eight FF bytes. A null value zeroes all eight, so the width stays nine.
        if (Value != null)
            LittleEndian.GetBytes((ulong)Value).CopyTo(buffer, startIndex + 1);
        else
            for (int i = 0; i < 8; i++)
                buffer[startIndex + 1 + i] = 0;

        return FixedLength;
    }

    /// <summary>
    /// Interprets a binary image and assigns the result to the <see cref="NullableUInt64DataType"/>.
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
        // The value is decoded only when the flag is nonzero. FixedLength is returned either way.
        Value = buffer[startIndex] == 0 ? null : LittleEndian.ToUInt64(buffer, startIndex + 1);
        return FixedLength;
    }
}
