using Gemstone;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents a sixteen byte nullable decimal value that can be serialized as a data proxy built into GSF.
/// </summary>
public class NullableDecimalDataType : ISerializableDataType
{
    /// <summary>
    /// Defines the fixed length of a standard nullable decimal value image, which is exactly 17 bytes.
    /// </summary>
    public const int FixedLength = 17;

    /// <summary>
    /// Defines the <see cref="System.Nullable{System.Decimal}"/> value.
    /// </summary>
    public decimal? Value;

    /// <summary>
    /// Gets the <see cref="DataType"/> enumeration value that correlates to this type.
    /// </summary>
    public DataType DataType => DataType.NullableDecimal;

    /// <summary>
    /// The boxed value is cast straight to decimal?, so null stays null and a boxed double or int
    /// throws InvalidCastException.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (decimal?)value;
    }

    /// <summary>
    /// Gets the defined length, in bytes, of the <see cref="NullableDecimalDataType"/>.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <summary>
    /// Converts the <see cref="NullableDecimalDataType"/> to its equivalent binary image
    /// and copies this image into the given <paramref name="buffer"/>, starting at the
    /// given <paramref name="startIndex"/>.
    /// </summary>
    /// <param name="buffer">Buffer used to hold generated binary image of the <see cref="NullableDecimalDataType"/>.</param>
    /// <param name="startIndex">0-based starting index of where to begin writing in the <paramref name="buffer"/>.</param>
    /// <returns>The length of data written to the <paramref name="buffer"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="buffer"/> cannot be <c>null</c>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> must be greater than or equal to zero.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="startIndex"/> and <paramref name="buffer"/> length must be large enough to write [<see cref="FixedLength"/>] bytes.</exception>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // The check for seventeen bytes at startIndex runs before anything is written.
        buffer.ValidateParameters(startIndex, FixedLength);

        // The flag goes first. It alone marks presence, because a present 0m also has an all-zero
        // payload.
        buffer[startIndex] = (byte)(Value != null ? 1 : 0);

        if (Value != null)
        {
            // decimal.GetBits returns four ints in the order low, mid, high, flags. The flags word
            // holds the sign and the scale.
            int[] components = decimal.GetBits(Value.Value);
            // Each int is written as four bytes, low byte first, at offsets 1, 5, 9 and 13. For
            // example, 1.5m has the bits {15, 0, 0, 0x00010000}, which is scale 1.
            for (int i = 0; i < 4; i++)
                LittleEndian.GetBytes(components[i]).CopyTo(buffer, startIndex + 1 + (i * 4));
        }
        else
        {
            // A null value zeroes all sixteen payload bytes, so the image is always seventeen
            // bytes.
            for (int i = 0; i < 16; i++)
                buffer[startIndex + 1 + i] = 0;
        }

        return FixedLength;
    }

    /// <summary>
    /// Interprets a binary image and assigns the result to the <see cref="NullableDecimalDataType"/>.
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

        // When the flag is 0, the method returns before touching the payload and still reports
        // FixedLength.
        if (buffer[startIndex] == 0)
        {
            Value = null;
            return FixedLength;
        }

        // The four ints are rebuilt in the same order they were written. Changing that order on
        // either side breaks the round trip.
        int[] components = new int[4];

        for (int i = 0; i < 4; i++)
            components[i] = LittleEndian.ToInt32(buffer, startIndex + 1 + (i * 4));

        // The decimal(int[]) constructor throws ArgumentException when the flags word has an
        // invalid scale or stray bits, so a corrupt image fails here rather than producing a
        // value.
        Value = new decimal(components);

        return FixedLength;
    }
}
