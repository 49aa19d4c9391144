namespace GSFProxyTypes;

/// <summary>
/// Defines common values for items that need to be identified in generic containers.
/// </summary>
/// <remarks>
/// Values are wire codes; renumbering breaks compatibility with the remote host.
/// </remarks>
public enum DataType : ushort
{
    // Special data types
    Exception = 0x0001,
    Void = 0x0002,

    // Simple data types
    Boolean = 0x0003,
    Char = 0x0004,
    SByte = 0x0005,
    Byte = 0x0006,
    Int16 = 0x0007,
    UInt16 = 0x0008,
    Int32 = 0x0009,
    UInt32 = 0x000A,
    Int64 = 0x000B,
    UInt64 = 0x000C,
    Single = 0x000D,
    Double = 0x000E,
    Decimal = 0x000F,
    DateTime = 0x0010,
    // Code 0x0011 is skipped here, and the other groups leave similar gaps; the codes are not
    // contiguous.
    String = 0x0012,

    // Nullable simple data types
    // Nullable codes sit 0x14 above their non-nullable counterparts, so NullableBoolean = 0x0003 +
    // 0x14 = 0x0017.
    NullableBoolean = 0x0017,
    NullableChar = 0x0018,
    NullableSByte = 0x0019,
    NullableByte = 0x001A,
    NullableInt16 = 0x001B,
    NullableUInt16 = 0x001C,
    NullableInt32 = 0x001D,
    NullableUInt32 = 0x001E,
    NullableInt64 = 0x001F,
    NullableUInt64 = 0x0020,
    NullableSingle = 0x0021,
    NullableDouble = 0x0022,
    NullableDecimal = 0x0023,
    NullableDateTime = 0x0024,
    NullableString = 0x0026,

    // Complex data types
    // Array codes sit 0x28 above their element codes, so BooleanArray = 0x0003 + 0x28 = 0x002B.
    BooleanArray = 0x002B,
    CharArray = 0x002C,
    SByteArray = 0x002D,
    ByteArray = 0x002E,
    Int16Array = 0x002F,
    UInt16Array = 0x0030,
    Int32Array = 0x0031,
    UInt32Array = 0x0032,
    Int64Array = 0x0033,
    UInt64Array = 0x0034,
    SingleArray = 0x0035,
    DoubleArray = 0x0036,
    DecimalArray = 0x0037,
    DateTimeArray = 0x0038,
    StringArray = 0x003A,

    // Nullable complex data types
    // Nullable array codes sit 0x14 above the array codes, so NullableBooleanArray = 0x002B + 0x14
    // = 0x003F.
    NullableBooleanArray = 0x003F,
    NullableCharArray = 0x0040,
    NullableSByteArray = 0x0041,
    NullableByteArray = 0x0042,
    NullableInt16Array = 0x0043,
    NullableUInt16Array = 0x0044,
    NullableInt32Array = 0x0045,
    NullableUInt32Array = 0x0046,
    NullableInt64Array = 0x0047,
    NullableUInt64Array = 0x0048,
    NullableSingleArray = 0x0049,
    NullableDoubleArray = 0x004A,
    NullableDecimalArray = 0x004B,
    NullableDateTimeArray = 0x004C,
    NullableStringArray = 0x004E,

    // Custom data types
    TSFAction = 0x0064
}
