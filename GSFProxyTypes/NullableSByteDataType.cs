using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents a one byte nullable signed integer value that can be serialized as a data proxy built into GSF.
/// </summary>
public class NullableSByteDataType : ISerializableDataType
{
    /// <summary>
    /// Defines the fixed length of a nullable signed byte value image, which is exactly 2 bytes.
    /// </summary>
    public const int FixedLength = 2;

    /// <summary>
    /// Defines the <see cref="System.Nullable{System.SByte}"/> value.
    /// </summary>
    public sbyte? Value;

    /// <summary>
    /// Gets the <see cref="DataType"/> enumeration value that correlates to this type.
    /// </summary>
    public DataType DataType => DataType.NullableSByte;

    /// <summary>
    /// The boxed value is cast straight to sbyte?, so a null object gives null and a boxed value of
    /// another numeric type, such as int, throws InvalidCastException.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (sbyte?)value;
    }

    /// <summary>
    /// Gets the defined length, in bytes, of the <see cref="NullableSByteDataType"/>.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <summary>
    /// Converts the <see cref="NullableSByteDataType"/> to its equivalent binary image
    /// and copies this image into the given <paramref name="buffer"/>, starting at the
    /// given <paramref name="startIndex"/>.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image of the <see cref="NullableSByteDataType"/>.</param>
    /// <param name="startIndex">0-based starting index of where to begin writing in the <paramref name="buffer"/>.</param>
    /// <returns>The length of data written to the <paramref name="buffer"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="buffer"/> cannot be <c>null</c>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> must be greater than or equal to zero.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> and <paramref name="buffer"/> length must be large enough to write [<see cref="FixedLength"/>] bytes.</exception>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // The check for two bytes at startIndex runs before either byte is written.
        buffer.ValidateParameters(startIndex, FixedLength);

        // The reader treats any nonzero flag byte as present.
        buffer[startIndex] = (byte)(Value != null ? 1 : 0);
        // A null value writes 0 as the payload, so the image is always two bytes. The cast keeps
        // the two's-complement bit pattern, so -1 is stored as 0xFF and the image is 01 FF.
        buffer[startIndex + 1] = (byte)Value.GetValueOrDefault();

        return FixedLength;
    }

    /// <summary>
    /// Interprets a binary image and assigns the result to the <see cref="NullableSByteDataType"/>.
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
        // The payload is read only when the flag is nonzero. The cast back to sbyte restores the
        // sign, so 0xFF reads as -1. FixedLength is returned even for a null value.
        Value = buffer[startIndex] == 0 ? null : (sbyte)buffer[startIndex + 1];
        return FixedLength;
    }
}
