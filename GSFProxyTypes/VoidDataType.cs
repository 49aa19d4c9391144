using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Represents a <see cref="SerializationTargetAttribute"/> for the <see cref="DataTypeSerializer"/>
/// when a fixed length <see cref="ISerializableDataType"/> data type is being used.
/// </summary>
/// <remarks>
/// Represents an empty response for an RPC that has no return value.
/// </remarks>
[SerializationTarget(DataType.Void)]
public class VoidDataType() : ISerializableDataType
{
    /// <summary>
    /// Represents the fixed length of the <see cref="VoidDataType"/> data; this value is 0.
    /// </summary>
    public const int FixedLength = 0;

    /// <inheritdoc />
    public DataType DataType => DataType.Void;

    /// <summary>
    /// Accepts any value and ignores it, since a void reply carries no data.
    /// </summary>
    object? ISerializableDataType.DataValue
    {
        // The instance stands for its own value because there is nothing else to hand back.
        get => this;
        set { }
    }

    /// <inheritdoc />
    public int BinaryLength => FixedLength;

    /// <inheritdoc />
    public int GenerateBinaryImage(byte[] buffer, int startIndex) => 0;

    /// <inheritdoc />
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length) => 0;
}
