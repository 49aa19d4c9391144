#nullable disable
using System;
using Gemstone;
using Gemstone.ArrayExtensions;
using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents a serializable array of nullable <see cref="ulong"/> values.
/// Byte order: <see cref="LittleEndian"/>.
/// </summary>
/// <remarks>
/// The array is prefixed with a 4-byte count followed by each element encoded as its 
/// 1-byte null flag + 8-byte value.
/// </remarks>
public class NullableUInt64ArrayDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Fixed number of bytes used to store the array length (little-endian).
    /// </summary>
    public const int FixedLength = sizeof(uint);

    /// <summary>
    /// Array of nullable <see cref="ulong"/> values to be stored as binary.
    /// </summary>
    public ulong?[] Value = [];

    /// <inheritdoc/>
    public DataType DataType => DataType.NullableUInt64Array;

    object ISerializableDataType.DataValue
    {
        get => Value;
        // The unboxing cast accepts only an array of this exact element type. Any other type
        // throws InvalidCastException.
        set => Value = (ulong?[])value;
    }

    /// <summary>
    /// Gets the number of bytes needed to serialize current value.
    /// </summary>
    public int BinaryLength => FixedLength + Value.Length * NullableUInt64DataType.FixedLength;

    /// <inheritdoc/>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // The whole span is validated before the count is written, so a buffer that is too short
        // throws with nothing written.
        int length = BinaryLength;
        buffer.ValidateParameters(startIndex, length);

        // Write number of elements
        ArraySerializationExtensions.WriteCount(buffer, startIndex, Value.Length);

        // One element serializer is reused for every element, and its Value is overwritten on each
        // pass.
        NullableUInt64DataType serializer = new();
        int currentPosition = startIndex + FixedLength;

        foreach (ulong? value in Value)
        {
            serializer.Value = value;
            serializer.GenerateBinaryImage(buffer, currentPosition);
            // Elements are fixed-size, so the cursor moves by FixedLength rather than by the
            // call's return value. With the 9-byte element in the remarks, element i starts at
            // startIndex + 4 + 9 * i.
            currentPosition += NullableUInt64DataType.FixedLength;
        }

        // The precomputed size is returned. For example, three elements at 9 bytes each give 4 +
        // 27 = 31.
        return length;
    }

    /// <inheritdoc/>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        // The 4-byte count prefix must be present, and an empty array still occupies these 4
        // bytes.
        if (length < FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        int count = ArraySerializationExtensions.ReadCount(buffer, startIndex);

        // Dividing the remaining bytes by the element size, instead of multiplying count, keeps
        // the product below within int range. A negative count read from the prefix is rejected
        // here.
        if (count < 0 || count > (length - FixedLength) / NullableUInt64DataType.FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length), "Insufficient bytes for NullableUInt64ArrayDataType element count.");

        int totalRequired = FixedLength + count * NullableUInt64DataType.FixedLength;

        // This confirms that the whole count-declared span exists before anything is allocated or
        // parsed.
        buffer.ValidateParameters(startIndex, totalRequired);

        // A count of 0 yields an empty array and a return value of 4.
        ulong?[] result = new ulong?[count];
        NullableUInt64DataType deserializer = new();
        int currentPosition = startIndex + FixedLength;

        for (int i = 0; i < count; i++)
        {
            deserializer.ParseBinaryImage(buffer, currentPosition, NullableUInt64DataType.FixedLength);
            result[i] = deserializer.Value;
            currentPosition += NullableUInt64DataType.FixedLength;
        }

        // Value is replaced only after every element has parsed, so an exception leaves the
        // previous array in place.
        Value = result;
        // This returns the size implied by count, which can be smaller than length. Callers
        // advance by this value, not by length.
        return totalRequired;
    }
}

/// <summary>
/// Represents a serializable array of nullable <see cref="float"/> values.
/// Byte order: <see cref="LittleEndian"/>.
/// </summary>
/// <remarks>
/// The array is prefixed with a 4-byte count followed by each element encoded as its 
/// 1-byte null flag + 4-byte value.
/// </remarks>
public class NullableSingleArrayDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Fixed number of bytes used to store the array length (little-endian).
    /// </summary>
    public const int FixedLength = sizeof(uint);

    /// <summary>
    /// Array of nullable <see cref="float"/> values to be stored as binary.
    /// </summary>
    public float?[] Value = [];

    /// <inheritdoc/>
    public DataType DataType => DataType.NullableSingleArray;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (float?[])value;
    }

    /// <summary>
    /// Gets the number of bytes needed to serialize current value.
    /// </summary>
    public int BinaryLength => FixedLength + Value.Length * NullableSingleDataType.FixedLength;

    /// <inheritdoc/>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        buffer.ValidateParameters(startIndex, length);

        // Write number of elements
        ArraySerializationExtensions.WriteCount(buffer, startIndex, Value.Length);

        NullableSingleDataType serializer = new();
        // Elements are fixed-size, so with the 5-byte element in the remarks, element i starts at
        // startIndex + 4 + 5 * i.
        int currentPosition = startIndex + FixedLength;

        foreach (float? value in Value)
        {
            serializer.Value = value;
            serializer.GenerateBinaryImage(buffer, currentPosition);
            currentPosition += NullableSingleDataType.FixedLength;
        }

        return length;
    }

    /// <inheritdoc/>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        if (length < FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        int count = ArraySerializationExtensions.ReadCount(buffer, startIndex);

        // The division bound keeps count * element size from overflowing int. A negative count is
        // also rejected.
        if (count < 0 || count > (length - FixedLength) / NullableSingleDataType.FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length), "Insufficient bytes for NullableSingleArrayDataType element count.");

        // For example, three elements at 5 bytes each need 4 + 15 = 19 bytes.
        int totalRequired = FixedLength + count * NullableSingleDataType.FixedLength;

        buffer.ValidateParameters(startIndex, totalRequired);

        float?[] result = new float?[count];
        NullableSingleDataType deserializer = new();
        int currentPosition = startIndex + FixedLength;

        for (int i = 0; i < count; i++)
        {
            deserializer.ParseBinaryImage(buffer, currentPosition, NullableSingleDataType.FixedLength);
            result[i] = deserializer.Value;
            currentPosition += NullableSingleDataType.FixedLength;
        }

        // Value is assigned last, so a failed parse keeps the old array.
        Value = result;
        return totalRequired;
    }
}

/// <summary>
/// Represents a serializable array of nullable <see cref="double"/> values.
/// Byte order: <see cref="LittleEndian"/>.
/// </summary>
/// <remarks>
/// The array is prefixed with a 4-byte count followed by each element encoded as its 
/// 1-byte null flag + 8-byte value.
/// </remarks>
public class NullableDoubleArrayDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Fixed number of bytes used to store the array length (little-endian).
    /// </summary>
    public const int FixedLength = sizeof(uint);

    /// <summary>
    /// Array of nullable <see cref="double"/> values to be stored as binary.
    /// </summary>
    public double?[] Value = [];

    /// <inheritdoc/>
    public DataType DataType => DataType.NullableDoubleArray;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (double?[])value;
    }

    /// <summary>
    /// Gets the number of bytes needed to serialize current value.
    /// </summary>
    public int BinaryLength => FixedLength + Value.Length * NullableDoubleDataType.FixedLength;

    /// <inheritdoc/>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        buffer.ValidateParameters(startIndex, length);

        // Write number of elements
        ArraySerializationExtensions.WriteCount(buffer, startIndex, Value.Length);

        NullableDoubleDataType serializer = new();
        int currentPosition = startIndex + FixedLength;

        foreach (double? value in Value)
        {
            serializer.Value = value;
            serializer.GenerateBinaryImage(buffer, currentPosition);
            currentPosition += NullableDoubleDataType.FixedLength;
        }

        return length;
    }

    /// <inheritdoc/>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        if (length < FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        int count = ArraySerializationExtensions.ReadCount(buffer, startIndex);

        // The division bound keeps count * element size from overflowing int. A negative count is
        // also rejected.
        if (count < 0 || count > (length - FixedLength) / NullableDoubleDataType.FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length), "Insufficient bytes for NullableDoubleArrayDataType element count.");

        // For example, two elements at 9 bytes each need 4 + 18 = 22 bytes.
        int totalRequired = FixedLength + count * NullableDoubleDataType.FixedLength;

        buffer.ValidateParameters(startIndex, totalRequired);

        double?[] result = new double?[count];
        NullableDoubleDataType deserializer = new();
        int currentPosition = startIndex + FixedLength;

        for (int i = 0; i < count; i++)
        {
            deserializer.ParseBinaryImage(buffer, currentPosition, NullableDoubleDataType.FixedLength);
            result[i] = deserializer.Value;
            currentPosition += NullableDoubleDataType.FixedLength;
        }

        // Value is assigned last, so a failed parse keeps the old array.
        Value = result;
        return totalRequired;
    }
}

/// <summary>
/// Represents a serializable array of nullable <see cref="decimal"/> values.
/// Byte order: <see cref="LittleEndian"/>.
/// </summary>
/// <remarks>
/// The array is prefixed with a 4-byte count followed by each element encoded as its 
/// 1-byte null flag + 16-byte value (per <see cref="NullableDecimalDataType"/>).
/// </remarks>
public class NullableDecimalArrayDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Fixed number of bytes used to store the array length (little-endian).
    /// </summary>
    public const int FixedLength = sizeof(uint);

    /// <summary>
    /// Array of nullable <see cref="decimal"/> values to be stored as binary.
    /// </summary>
    public decimal?[] Value = [];

    /// <inheritdoc/>
    public DataType DataType => DataType.NullableDecimalArray;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (decimal?[])value;
    }

    /// <summary>
    /// Gets the number of bytes needed to serialize current value.
    /// </summary>
    public int BinaryLength => FixedLength + Value.Length * NullableDecimalDataType.FixedLength;

    /// <inheritdoc/>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        buffer.ValidateParameters(startIndex, length);

        // Write number of elements
        ArraySerializationExtensions.WriteCount(buffer, startIndex, Value.Length);

        NullableDecimalDataType serializer = new();
        int currentPosition = startIndex + FixedLength;

        foreach (decimal? value in Value)
        {
            serializer.Value = value;
            serializer.GenerateBinaryImage(buffer, currentPosition);
            currentPosition += NullableDecimalDataType.FixedLength;
        }

        return length;
    }

    /// <inheritdoc/>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        if (length < FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        int count = ArraySerializationExtensions.ReadCount(buffer, startIndex);

        // The division bound keeps count * element size from overflowing int. A negative count is
        // also rejected.
        if (count < 0 || count > (length - FixedLength) / NullableDecimalDataType.FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length), "Insufficient bytes for NullableDecimalArrayDataType element count.");

        // For example, two elements at 17 bytes each need 4 + 34 = 38 bytes.
        int totalRequired = FixedLength + count * NullableDecimalDataType.FixedLength;

        buffer.ValidateParameters(startIndex, totalRequired);

        decimal?[] result = new decimal?[count];
        NullableDecimalDataType deserializer = new();
        int currentPosition = startIndex + FixedLength;

        for (int i = 0; i < count; i++)
        {
            deserializer.ParseBinaryImage(buffer, currentPosition, NullableDecimalDataType.FixedLength);
            result[i] = deserializer.Value;
            currentPosition += NullableDecimalDataType.FixedLength;
        }

        // Value is assigned last, so a failed parse keeps the old array.
        Value = result;
        return totalRequired;
    }
}

/// <summary>
/// Represents a serializable array of nullable <see cref="DateTime"/> values.
/// Byte order: <see cref="LittleEndian"/>.
/// </summary>
/// <remarks>
/// The array is prefixed with a 4-byte count followed by each element encoded as its 
/// 1-byte null flag + 8-byte value (per <see cref="NullableDateTimeDataType"/>).
/// </remarks>
public class NullableDateTimeArrayDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Fixed number of bytes used to store the array length (little-endian).
    /// </summary>
    public const int FixedLength = sizeof(uint);

    /// <summary>
    /// Array of nullable <see cref="DateTime"/> values to be stored as binary.
    /// </summary>
    public DateTime?[] Value = [];

    /// <inheritdoc/>
    public DataType DataType => DataType.NullableDateTimeArray;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (DateTime?[])value;
    }

    /// <summary>
    /// Gets the number of bytes needed to serialize current value.
    /// </summary>
    public int BinaryLength => FixedLength + Value.Length * NullableDateTimeDataType.FixedLength;

    /// <inheritdoc/>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        int length = BinaryLength;
        buffer.ValidateParameters(startIndex, length);

        // Write number of elements
        ArraySerializationExtensions.WriteCount(buffer, startIndex, Value.Length);

        NullableDateTimeDataType serializer = new();
        int currentPosition = startIndex + FixedLength;

        foreach (DateTime? value in Value)
        {
            serializer.Value = value;
            serializer.GenerateBinaryImage(buffer, currentPosition);
            currentPosition += NullableDateTimeDataType.FixedLength;
        }

        return length;
    }

    /// <inheritdoc/>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        if (length < FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        int count = ArraySerializationExtensions.ReadCount(buffer, startIndex);

        // The division bound keeps count * element size from overflowing int. A negative count is
        // also rejected.
        if (count < 0 || count > (length - FixedLength) / NullableDateTimeDataType.FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length), "Insufficient bytes for NullableDateTimeArrayDataType element count.");

        // For example, four elements at 9 bytes each need 4 + 36 = 40 bytes.
        int totalRequired = FixedLength + count * NullableDateTimeDataType.FixedLength;

        buffer.ValidateParameters(startIndex, totalRequired);

        DateTime?[] result = new DateTime?[count];
        NullableDateTimeDataType deserializer = new();
        int currentPosition = startIndex + FixedLength;

        for (int i = 0; i < count; i++)
        {
            deserializer.ParseBinaryImage(buffer, currentPosition, NullableDateTimeDataType.FixedLength);
            result[i] = deserializer.Value;
            currentPosition += NullableDateTimeDataType.FixedLength;
        }

        // Value is assigned last, so a failed parse keeps the old array.
        Value = result;
        return totalRequired;
    }
}

/// <summary>
/// Represents a serializable array of (possibly null) <see cref="string"/> values.
/// Byte order: <see cref="LittleEndian"/>.
/// </summary>
/// <remarks>
/// The array is serialized as:
/// <list type="number">
/// <item><description>4-byte little-endian count of elements</description></item>
/// <item><description>Each element encoded via <see cref="NullableStringDataType"/></description></item>
/// </list>
/// Each element is independently nullable and carries its own has-value flag.
/// </remarks>
public class NullableStringArrayDataType : ISerializableDataType, ISupportBinaryImage
{
    /// <summary>
    /// Fixed number of bytes used to store the array length (little-endian).
    /// </summary>
    public const int FixedLength = sizeof(uint);

    // Size of the per-element has-value flag
    private const int NullFlagLength = sizeof(bool);

    // Size of the has-value flag plus the length prefix of a non-null element
    private const int HeaderLength = NullFlagLength + sizeof(uint);

    /// <summary>
    /// Array of (nullable) <see cref="string"/> values to be stored as binary.
    /// </summary>
    public string[] Value = [];

    /// <inheritdoc/>
    public DataType DataType => DataType.NullableStringArray;

    object ISerializableDataType.DataValue
    {
        get => Value;
        set => Value = (string[])value;
    }

    /// <summary>
    /// Gets the number of bytes needed to serialize current value.
    /// </summary>
    public int BinaryLength
    {
        get
        {
            // Elements vary in size, so the total is summed per string and there is no fixed
            // multiplier.
            int total = FixedLength; // count prefix

            NullableStringDataType serializer = new();

            foreach (string s in Value)
            {
                serializer.Value = s;
                total += serializer.BinaryLength;
            }

            return total;
        }
    }

    /// <inheritdoc/>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        // Precompute total payload length based on current Value.
        int length = BinaryLength;
        buffer.ValidateParameters(startIndex, length);

        // Write number of elements
        ArraySerializationExtensions.WriteCount(buffer, startIndex, Value.Length);

        int currentPosition = startIndex + FixedLength;

        NullableStringDataType serializer = new();

        foreach (string s in Value)
        {
            serializer.Value = s;
            // The element size is read before writing because the cursor must advance by this
            // variable amount.
            int stringLength = serializer.BinaryLength;

            serializer.GenerateBinaryImage(buffer, currentPosition);
            currentPosition += stringLength;
        }

        return length;
    }

    /// <inheritdoc/>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        if (length < FixedLength)
            throw new ArgumentOutOfRangeException(nameof(length));

        int count = ArraySerializationExtensions.ReadCount(buffer, startIndex);
        int currentPosition = startIndex + FixedLength;

        // Remaining allowed length after the array count
        int remainingLength = length - FixedLength;

        // Every element occupies at least its has-value flag
        if (count < 0 || count > remainingLength / NullFlagLength)
            throw new ArgumentOutOfRangeException(nameof(length), "Insufficient bytes for NullableStringArrayDataType element count.");

        // The check above caps count at one element per remaining byte, so a large count cannot
        // allocate more slots than there are bytes.
        string[] result = new string[count];

        NullableStringDataType deserializer = new();

        for (int i = 0; i < count; i++)
        {
            // remainingLength is derived from length rather than buffer.Length, so parsing never
            // goes past the caller's span.
            if (remainingLength < NullFlagLength)
                throw new ArgumentOutOfRangeException(nameof(length), "Insufficient bytes while parsing NullableStringArrayDataType.");

            bool hasValue = buffer[currentPosition] != 0;

            if (hasValue)
            {
                // For non-null strings, NullableStringDataType always writes:
                // [0]  = HasValue flag (1)
                // [1-4] = 4-byte length prefix (LittleEndian)
                // [5..] = UTF-8 payload of that length

                if (remainingLength < HeaderLength)
                    throw new ArgumentOutOfRangeException(nameof(length), "Insufficient bytes for nullable string header.");

                // The payload size is read here, ahead of the element parser, to learn how far
                // this element extends.
                int payloadLength = LittleEndian.ToInt32(buffer, currentPosition + NullFlagLength);
                // A negative prefix is sized as the header alone. For example, a prefix of 3 gives
                // 5 + 3 = 8 bytes, and a prefix of -1 gives 5.
                int itemSize = HeaderLength + (payloadLength < 0 ? 0 : payloadLength);

                if (remainingLength < itemSize)
                    throw new ArgumentOutOfRangeException(nameof(length), "Insufficient bytes for nullable string element.");

                // The element parser receives exactly itemSize bytes, so it cannot read into the
                // next element.
                deserializer.ParseBinaryImage(buffer, currentPosition, itemSize);

                result[i] = deserializer.Value;

                currentPosition += itemSize;
                remainingLength -= itemSize;
            }
            else
            {
                // A null element is only its flag byte, so just 1 byte is passed and consumed.
                deserializer.ParseBinaryImage(buffer, currentPosition, NullFlagLength);

                result[i] = null;

                currentPosition += NullFlagLength;
                remainingLength -= NullFlagLength;
            }
        }

        // Value is replaced only after all elements have parsed, so an exception leaves the
        // previous array in place.
        Value = result;

        // This returns the bytes actually consumed, which may be less than length when the span
        // has trailing data.
        return currentPosition - startIndex;
    }
}
