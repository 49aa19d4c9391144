#pragma warning disable CS0618
// ReSharper disable EventNeverSubscribedTo.Global
// ReSharper disable InconsistentNaming
// ReSharper disable MemberCanBePrivate.Global
#nullable disable
using System;
using System.Text;
using Gemstone;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents a serializable <see cref="bool"/> value.
/// Byte order: <see cref="LittleEndian"/>.
/// </summary>
public class BooleanDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Fixed number of bytes used to store the <see cref="bool"/> value (little-endian).
    /// </summary>
    public const int FixedLength = sizeof(bool);

    /// <summary>
    /// <see cref="bool"/> value to be stored as binary.
    /// </summary>
    public bool Value;

    /// <inheritdoc/>
    public DataType DataType => DataType.Boolean;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (bool)value;
    }

    /// <summary>
    /// Gets the number of bytes needed to serialize current value.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <inheritdoc/>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        buffer.ValidateParameters(startIndex, length);
        // True is always written as 1 and false as 0.
        buffer[startIndex] = (byte)(Value ? 1 : 0);
        return length;
    }

    /// <inheritdoc/>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);
        Value = LittleEndian.ToBoolean(buffer, startIndex);
        // FixedLength is returned whatever length was passed. The length argument is only checked
        // against the buffer.
        return BinaryLength;
    }
}

/// <summary>
/// Represents a serializable <see cref="char"/> value.
/// Byte order: <see cref="LittleEndian"/>.
/// </summary>
public class CharDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Fixed number of bytes used to store the <see cref="char"/> value (little-endian).
    /// </summary>
    public const int FixedLength = sizeof(char);

    /// <summary>
    /// <see cref="char"/> value to be stored as binary.
    /// </summary>
    public char Value;

    /// <inheritdoc/>
    public DataType DataType => DataType.Char;

    object ISerializableDataType.DataValue
    {
        get => Value;
        // The unboxing cast needs a boxed char. A boxed int or string throws InvalidCastException.
        set => Value = (char)value;
    }

    /// <summary>
    /// Gets the number of bytes needed to serialize current value.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <inheritdoc/>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        buffer.ValidateParameters(startIndex, length);
        // The UTF-16 code unit is stored in 2 bytes, low byte first. 'A' (0x0041) is written as 41
        // 00.
        LittleEndian.GetBytes(Value).CopyTo(buffer, startIndex);
        return length;
    }

    /// <inheritdoc/>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);
        Value = LittleEndian.ToChar(buffer, startIndex);
        return BinaryLength;
    }
}

/// <summary>
/// Represents a serializable <see cref="sbyte"/> value.
/// Byte order: <see cref="LittleEndian"/>.
/// </summary>
public class SByteDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Fixed number of bytes used to store the <see cref="sbyte"/> value (little-endian).
    /// </summary>
    public const int FixedLength = sizeof(sbyte);

    /// <summary>
    /// <see cref="sbyte"/> value to be stored as binary.
    /// </summary>
    public sbyte Value;

    /// <inheritdoc/>
    public DataType DataType => DataType.SByte;

    object ISerializableDataType.DataValue
    {
        get => Value;
        // The unboxing cast needs a boxed sbyte exactly, so a boxed int holding 5 throws
        // InvalidCastException.
        set => Value = (sbyte)value;
    }

    /// <summary>
    /// Gets the number of bytes needed to serialize current value.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <inheritdoc/>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        buffer.ValidateParameters(startIndex, length);
        // The cast keeps the two's-complement bits, so -1 is written as 0xFF and 0xFF reads back
        // as -1.
        buffer[startIndex] = (byte)Value;
        return length;
    }

    /// <inheritdoc/>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);
        Value = (sbyte)buffer[startIndex];
        return BinaryLength;
    }
}

/// <summary>
/// Represents a serializable <see cref="byte"/> value.
/// Byte order: <see cref="LittleEndian"/>.
/// </summary>
public class ByteDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Fixed number of bytes used to store the <see cref="byte"/> value (little-endian).
    /// </summary>
    public const int FixedLength = sizeof(byte);

    /// <summary>
    /// <see cref="byte"/> value to be stored as binary.
    /// </summary>
    public byte Value;


    /// <inheritdoc/>
    public DataType DataType => DataType.Byte;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (byte)value;
    }

    /// <summary>
    /// Gets the number of bytes needed to serialize current value.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <inheritdoc/>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        buffer.ValidateParameters(startIndex, length);
        buffer[startIndex] = Value;
        return length;
    }

    /// <inheritdoc/>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);
        Value = buffer[startIndex];
        return BinaryLength;
    }
}

/// <summary>
/// Represents a serializable <see cref="short"/> value.
/// Byte order: <see cref="LittleEndian"/>.
/// </summary>
public class Int16DataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Fixed number of bytes used to store the <see cref="short"/> value (little-endian).
    /// </summary>
    public const int FixedLength = sizeof(short);

    /// <summary>
    /// <see cref="short"/> value to be stored as binary.
    /// </summary>
    public short Value;

    /// <inheritdoc/>
    public DataType DataType => DataType.Int16;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (short)value;
    }

    /// <summary>
    /// Gets the number of bytes needed to serialize current value.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <inheritdoc/>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        buffer.ValidateParameters(startIndex, length);
        // The low byte always comes first, whatever the host order. For example, 0x1234 is written
        // as 34 12.
        LittleEndian.GetBytes(Value).CopyTo(buffer, startIndex);
        return length;
    }

    /// <inheritdoc/>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);
        Value = LittleEndian.ToInt16(buffer, startIndex);
        return BinaryLength;
    }
}

/// <summary>
/// Represents a serializable <see cref="ushort"/> value.
/// Byte order: <see cref="LittleEndian"/>.
/// </summary>
public class UInt16DataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Fixed number of bytes used to store the <see cref="ushort"/> value (little-endian).
    /// </summary>
    public const int FixedLength = sizeof(ushort);

    /// <summary>
    /// <see cref="ushort"/> value to be stored as binary.
    /// </summary>
    public ushort Value;

    /// <inheritdoc/>
    public DataType DataType => DataType.UInt16;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (ushort)value;
    }

    /// <summary>
    /// Gets the number of bytes needed to serialize current value.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <inheritdoc/>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        buffer.ValidateParameters(startIndex, length);
        LittleEndian.GetBytes(Value).CopyTo(buffer, startIndex);
        return length;
    }

    /// <inheritdoc/>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);
        Value = LittleEndian.ToUInt16(buffer, startIndex);
        return BinaryLength;
    }
}

/// <summary>
/// Represents a serializable <see cref="int"/> value.
/// Byte order: <see cref="LittleEndian"/>.
/// </summary>
public class Int32DataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Fixed number of bytes used to store the <see cref="int"/> value (little-endian).
    /// </summary>
    public const int FixedLength = sizeof(int);

    /// <summary>
    /// <see cref="int"/> value to be stored as binary.
    /// </summary>
    public int Value;

    /// <inheritdoc/>
    public DataType DataType => DataType.Int32;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (int)value;
    }

    /// <summary>
    /// Gets the number of bytes needed to serialize current value.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <inheritdoc/>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        buffer.ValidateParameters(startIndex, length);
        LittleEndian.GetBytes(Value).CopyTo(buffer, startIndex);
        return length;
    }

    /// <inheritdoc/>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);
        Value = LittleEndian.ToInt32(buffer, startIndex);
        return BinaryLength;
    }
}

/// <summary>
/// Represents a serializable <see cref="uint"/> value.
/// Byte order: <see cref="LittleEndian"/>.
/// </summary>
public class UInt32DataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Fixed number of bytes used to store the <see cref="uint"/> value (little-endian).
    /// </summary>
    public const int FixedLength = sizeof(uint);

    /// <summary>
    /// <see cref="uint"/> value to be stored as binary.
    /// </summary>
    public uint Value;

    /// <inheritdoc/>
    public DataType DataType => DataType.UInt32;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (uint)value;
    }

    /// <summary>
    /// Gets the number of bytes needed to serialize current value.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <inheritdoc/>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        buffer.ValidateParameters(startIndex, length);
        LittleEndian.GetBytes(Value).CopyTo(buffer, startIndex);
        return length;
    }

    /// <inheritdoc/>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);
        Value = LittleEndian.ToUInt32(buffer, startIndex);
        return BinaryLength;
    }
}

/// <summary>
/// Represents a serializable <see cref="long"/> value.
/// Byte order: <see cref="LittleEndian"/>.
/// </summary>
public class Int64DataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Fixed number of bytes used to store the <see cref="long"/> value (little-endian).
    /// </summary>
    public const int FixedLength = sizeof(long);

    /// <summary>
    /// <see cref="long"/> value to be stored as binary.
    /// </summary>
    public long Value;

    /// <inheritdoc/>
    public DataType DataType => DataType.Int64;

    object ISerializableDataType.DataValue
    {
        get => Value;
        // The unboxing cast needs a boxed long. A boxed int, even if small, throws
        // InvalidCastException.
        set => Value = (long)value;
    }

    /// <summary>
    /// Gets the number of bytes needed to serialize current value.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <inheritdoc/>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        buffer.ValidateParameters(startIndex, length);
        LittleEndian.GetBytes(Value).CopyTo(buffer, startIndex);
        return length;
    }

    /// <inheritdoc/>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);
        Value = LittleEndian.ToInt64(buffer, startIndex);
        return BinaryLength;
    }
}

/// <summary>
/// Represents a serializable <see cref="ulong"/> value.
/// Byte order: <see cref="LittleEndian"/>.
/// </summary>
public class UInt64DataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Fixed number of bytes used to store the <see cref="ulong"/> value (little-endian).
    /// </summary>
    public const int FixedLength = sizeof(ulong);

    /// <summary>
    /// <see cref="ulong"/> value to be stored as binary.
    /// </summary>
    public ulong Value;

    /// <inheritdoc/>
    public DataType DataType => DataType.UInt64;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (ulong)value;
    }

    /// <summary>
    /// Gets the number of bytes needed to serialize current value.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <inheritdoc/>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        buffer.ValidateParameters(startIndex, length);
        LittleEndian.GetBytes(Value).CopyTo(buffer, startIndex);
        return length;
    }

    /// <inheritdoc/>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);
        Value = LittleEndian.ToUInt64(buffer, startIndex);
        return BinaryLength;
    }
}

/// <summary>
/// Represents a serializable <see cref="float"/> value.
/// Byte order: <see cref="LittleEndian"/>.
/// </summary>
public class SingleDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Fixed number of bytes used to store the <see cref="float"/> value (little-endian).
    /// </summary>
    public const int FixedLength = sizeof(float);

    /// <summary>
    /// <see cref="float"/> value to be stored as binary.
    /// </summary>
    public float Value;

    /// <inheritdoc/>
    public DataType DataType => DataType.Single;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (float)value;
    }

    /// <summary>
    /// Gets the number of bytes needed to serialize current value.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <inheritdoc/>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        buffer.ValidateParameters(startIndex, length);
        // The IEEE 754 bit pattern is stored, so NaN, infinities and -0.0 keep their bits.
        LittleEndian.GetBytes(Value).CopyTo(buffer, startIndex);
        return length;
    }

    /// <inheritdoc/>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);
        Value = LittleEndian.ToSingle(buffer, startIndex);
        return BinaryLength;
    }
}

/// <summary>
/// Represents a serializable <see cref="double"/> value.
/// Byte order: <see cref="LittleEndian"/>.
/// </summary>
public class DoubleDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Fixed number of bytes used to store the <see cref="double"/> value (little-endian).
    /// </summary>
    public const int FixedLength = sizeof(double);

    /// <summary>
    /// <see cref="double"/> value to be stored as binary.
    /// </summary>
    public double Value;

    /// <inheritdoc/>
    public DataType DataType => DataType.Double;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (double)value;
    }

    /// <summary>
    /// Gets the number of bytes needed to serialize current value.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <inheritdoc/>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        buffer.ValidateParameters(startIndex, length);
        LittleEndian.GetBytes(Value).CopyTo(buffer, startIndex);
        return length;
    }

    /// <inheritdoc/>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);
        Value = LittleEndian.ToDouble(buffer, startIndex);
        return BinaryLength;
    }
}

/// <summary>
/// Represents a serializable <see cref="decimal"/> value.
/// Byte order: <see cref="LittleEndian"/>.
/// </summary>
public class DecimalDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Fixed number of bytes used to store the <see cref="decimal"/> value (little-endian).
    /// </summary>
    public const int FixedLength = sizeof(int) * 4;

    /// <summary>
    /// <see cref="decimal"/> value to be stored as binary.
    /// </summary>
    public decimal Value;

    /// <inheritdoc/>
    public DataType DataType => DataType.Decimal;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (decimal)value;
    }

    /// <summary>
    /// Gets the number of bytes needed to serialize current value.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <inheritdoc/>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        buffer.ValidateParameters(startIndex, length);

        // GetBits returns low, middle and high 32 bits of the integer part, then a flags word
        // holding scale and sign.
        int[] parts = decimal.GetBits(Value);

        // The four ints are written at offsets 0, 4, 8 and 12 in GetBits order. The read loop
        // below must keep that order.
        for (int i = 0; i < 4; i++)
            LittleEndian.GetBytes(parts[i]).CopyTo(buffer, startIndex + i * 4);

        return length;
    }

    /// <inheritdoc/>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        int[] parts = new int[4];

        for (int i = 0; i < 4; i++)
            parts[i] = LittleEndian.ToInt32(buffer, startIndex + i * 4);

        // The decimal constructor throws ArgumentException when the flags word holds an invalid
        // scale or stray bits, so malformed input fails here.
        Value = new decimal(parts);

        return BinaryLength;
    }
}

/// <summary>
/// Represents a serializable <see cref="DateTime"/> value.
/// Byte order: <see cref="LittleEndian"/>.
/// </summary>
public class DateTimeDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Fixed number of bytes used to store the <see cref="DateTime"/> value (little-endian).
    /// </summary>
    public const int FixedLength = sizeof(long);

    /// <summary>
    /// <see cref="DateTime"/> value to be stored as binary.
    /// </summary>
    public DateTime Value;

    /// <inheritdoc/>
    public DataType DataType => DataType.DateTime;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (DateTime)value;
    }

    /// <summary>
    /// Gets the number of bytes needed to serialize current value.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <inheritdoc/>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        buffer.ValidateParameters(startIndex, length);
        // Only Ticks are stored, so DateTimeKind is not part of the image.
        long ticks = Value.Ticks;
        LittleEndian.GetBytes(ticks).CopyTo(buffer, startIndex);
        return length;
    }

    /// <inheritdoc/>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);
        long ticks = LittleEndian.ToInt64(buffer, startIndex);
        // The parsed value always has Kind Unspecified. Ticks outside DateTime's range throw
        // ArgumentOutOfRangeException.
        Value = new DateTime(ticks);
        return BinaryLength;
    }
}

/// <summary>
/// Represents serializable <see cref="string"/> value. Length information is serialized as a
/// 4-byte prefix holding the UTF-8 byte length of the <see cref="string"/>.
/// Byte order: <see cref="LittleEndian"/>.
/// </summary>
public class StringDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Fixed number of bytes used to store the <see cref="string"/> binary length (little-endian).
    /// </summary>
    public const int FixedLength = sizeof(uint);

    /// <inheritdoc/>
    public DataType DataType => DataType.String;

    object ISerializableDataType.DataValue
    {
        get => Value;
        // A null input becomes an empty string, and non-string values are stored via ToString.
        // This is the only DataValue setter here that does not cast.
        set => Value = value?.ToString() ?? "";
    }

    /// <summary>
    /// Actual <see cref="string"/> value to be stored as binary.
    /// </summary>
    public string Value = string.Empty;

    /// <summary>
    /// Gets the number of bytes needed to serialize current value.
    /// </summary>
    public int BinaryLength
    {
        get
        {
            // Compute UTF-8 byte length of current string.
            return FixedLength + Encoding.UTF8.GetBytes(Value).Length;
        }
    }

    /// <inheritdoc/>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // Encoding.UTF8 replaces unpaired surrogates with U+FFFD, so such strings do not
        // round-trip exactly.
        byte[] stringBytes = Encoding.UTF8.GetBytes(Value);
        int length = FixedLength + stringBytes.Length;

        buffer.ValidateParameters(startIndex, length);

        // Write the byte length prefix.
        ArraySerializationExtensions.WriteCount(buffer, startIndex, stringBytes.Length);

        // Write the string bytes after the length prefix.
        stringBytes.CopyTo(buffer, startIndex + FixedLength);

        return length;
    }

    /// <inheritdoc/>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        if (length < FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length), "Insufficient length for StringDataType length prefix.");

        // The prefix counts UTF-8 bytes, not characters.
        int byteLength = ArraySerializationExtensions.ReadCount(buffer, startIndex);

        // A negative prefix produces an empty string and consumes only the 4 prefix bytes.
        if (byteLength < 0)
        {
            Value = string.Empty;
            return FixedLength;
        }

        int totalLength = FixedLength + byteLength;
        // The prefix-declared size is checked against the given length before decoding.
        if (byteLength > length - FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length), "Insufficient length for StringDataType payload.");

        buffer.ValidateParameters(startIndex, totalLength);

        // Decode string from subsequent UTF-8 bytes
        Value = Encoding.UTF8.GetString(buffer, startIndex + FixedLength, byteLength);

        // This returns prefix plus payload, for example 4 + 2 = 6 for "é".
        return totalLength;
    }
}

/// <summary>
/// Represents a serializable nullable <see cref="bool"/> value.
/// Byte order: <see cref="LittleEndian"/>.
/// </summary>
public class NullableBooleanDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Fixed number of bytes used to store the nullable <see cref="bool"/> value (little-endian).
    /// </summary>
    public const int FixedLength = sizeof(bool) + sizeof(bool);

    /// <summary>
    /// Nullable <see cref="bool"/> value to be stored as binary.
    /// </summary>
    public bool? Value;

    /// <inheritdoc/>
    public DataType DataType => DataType.NullableBoolean;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (bool?)value;
    }

    /// <summary>
    /// Gets the number of bytes needed to serialize current value.
    /// </summary>
    public int BinaryLength => FixedLength;

    /// <inheritdoc/>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        const int length = FixedLength;
        buffer.ValidateParameters(startIndex, length);
        // The flag byte comes first, and both bytes are always written. true is 01 01, false is 01
        // 00, and null is 00 00.
        buffer[startIndex] = (byte)(Value.HasValue ? 1 : 0);
        buffer[startIndex + 1] = (byte)(Value.GetValueOrDefault() ? 1 : 0);
        return length;
    }

    /// <inheritdoc/>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);
        bool hasValue = buffer[startIndex] != 0;
        // When the flag byte is 0, the second byte is ignored, so any value there still reads as
        // null.
        Value = hasValue ? buffer[startIndex + 1] != 0 : null;
        return BinaryLength;
    }
}
