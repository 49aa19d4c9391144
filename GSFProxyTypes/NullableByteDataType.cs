using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents a one byte nullable unsigned integer value that can be serialized as a data proxy built into GSF.
/// </summary>
public class NullableByteDataType : ISerializableDataType
{
    /// <summary>
    /// Defines the fixed length of a nullable byte value image, which is exactly 2 bytes.
    /// </summary>
    public const int FixedLength = 2;

    /// <summary>
    /// Defines the <see cref="System.Nullable{System.Byte}"/> value.
    /// </summary>
    public byte? Value;

    /// <summary>
    /// Gets the <see cref="DataType"/> enumeration value that correlates to this type.
    /// </summary>
    public DataType DataType => DataType.NullableByte;

    /// <summary>
    /// The boxed value is cast straight to byte?, so null stays null and a boxed int or other type
    /// throws InvalidCastException.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (byte?)value;
    }

    /// <summary>
    /// Gets the defined length, in bytes, of the <see cref="NullableByteDataType"/>.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <summary>
    /// Converts the <see cref="NullableByteDataType"/> to its equivalent binary image
    /// and copies this image into the given <paramref name="buffer"/>, starting at the
    /// given <paramref name="startIndex"/>.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image of the <see cref="NullableByteDataType"/>.</param>
    /// <param name="startIndex">0-based starting index of where to begin writing in the <paramref name="buffer"/>.</param>
    /// <returns>The length of data written to the <paramref name="buffer"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="buffer"/> cannot be <c>null</c>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> must be greater than or equal to zero.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> and <paramref name="buffer"/> length must be large enough to write [<see cref="FixedLength"/>] bytes.</exception>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // The check for two bytes at startIndex runs before any write.
        buffer.ValidateParameters(startIndex, FixedLength);

        // The flag is 1 when a value is present and 0 when it is null. On read, any nonzero flag
        // counts as present.
        buffer[startIndex] = (byte)(Value != null ? 1 : 0);
        // A null value writes a payload of 0, so the image width never varies. For example, 200
        // gives 01 C8 and null gives 00 00.
        buffer[startIndex + 1] = Value.GetValueOrDefault();

        return FixedLength;
    }

    /// <summary>
    /// Interprets a binary image and assigns the result to the <see cref="NullableByteDataType"/>.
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
        // The payload byte is read only when the flag is nonzero. The method returns FixedLength
        // in both cases so the caller advances by the same width.
        Value = buffer[startIndex] == 0 ? null : buffer[startIndex + 1];
        return FixedLength;
    }
}
