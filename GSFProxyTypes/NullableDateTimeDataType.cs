using Gemstone;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents an eight byte nullable datetime value that can be serialized as a data proxy built into GSF.
/// </summary>
public class NullableDateTimeDataType : ISerializableDataType
{
    /// <summary>
    /// Defines the fixed length of a nullable DateTime value image, which is exactly 9 bytes.
    /// </summary>
    public const int FixedLength = 9;

    /// <summary>
    /// Defines the <see cref="System.Nullable{System.DateTime}"/> value.
    /// </summary>
    public DateTime? Value;

    /// <summary>
    /// Gets the <see cref="DataType"/> enumeration value that correlates to this type.
    /// </summary>
    public DataType DataType => DataType.NullableDateTime;

    /// <summary>
    /// The boxed value is cast straight to DateTime?, so null stays null and a boxed DateTimeOffset
    /// or string throws InvalidCastException.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (DateTime?)value;
    }

    /// <summary>
    /// Gets the defined length, in bytes, of the <see cref="NullableDateTimeDataType"/>.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <summary>
    /// Converts the <see cref="NullableDateTimeDataType"/> to its equivalent binary image
    /// and copies this image into the given <paramref name="buffer"/>, starting at the
    /// given <paramref name="startIndex"/>.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image of the <see cref="NullableDateTimeDataType"/>.</param>
    /// <param name="startIndex">0-based starting index of where to begin writing in the <paramref name="buffer"/>.</param>
    /// <returns>The length of data written to the <paramref name="buffer"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="buffer"/> cannot be <c>null</c>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> must be greater than or equal to zero.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> and <paramref name="buffer"/> length must be large enough to write [<see cref="FixedLength"/>] bytes.</exception>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // The check for nine bytes at startIndex runs before anything is written.
        buffer.ValidateParameters(startIndex, FixedLength);

        // Binary format is: [bool][ticks(long)]
        buffer[startIndex] = (byte)(Value != null ? 1 : 0);

        // The flag alone marks presence, because a present DateTime.MinValue has zero ticks and so
        // an all-zero payload.
        if (Value != null)
        {
            // Only the ticks are kept and the Kind is dropped, so a UTC and a local time with the
            // same ticks give the same image.
            long ticks = ((DateTime)Value).Ticks;
            // The ticks are written as eight bytes, low byte first. For example, one tick past
            // MinValue gives 01 01 00 00 00 00 00 00 00.
            LittleEndian.GetBytes(ticks).CopyTo(buffer, startIndex + 1);
        }
        else
        {
            // A null value zeroes the eight tick bytes, so the image is always nine bytes.
            for (int i = 0; i < 8; i++)
                buffer[startIndex + 1 + i] = 0;
        }

        return FixedLength;
    }

    /// <summary>
    /// Interprets a binary image and assigns the result to the <see cref="NullableDateTimeDataType"/>.
    /// </summary>
    /// <param name="buffer">Buffer containing binary image to parse.</param>
    /// <param name="startIndex">0-based starting index of where to begin parsing in the <paramref name="buffer"/>.</param>
    /// <param name="length">Valid number of bytes within <paramref name="buffer"/> from <paramref name="startIndex"/>.</param>
    /// <returns>The number of bytes used for parsing.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="buffer"/> cannot be <c>null</c>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> and <paramref name="length"/> must be less than or equal to buffer length.</exception>
    /// <remarks>
    /// Using <see cref="DateTimeKind.Unspecified"/> to force consumer to explicitly make UTC-based conversion.
    /// </remarks>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);
        // Ticks outside the DateTime range make the constructor throw ArgumentOutOfRangeException.
        // The Kind always comes back as Unspecified, whatever it was when written.
        Value = buffer[startIndex] == 0 ? null : new DateTime(LittleEndian.ToInt64(buffer, startIndex + 1), DateTimeKind.Unspecified);
        return FixedLength;
    }
}
