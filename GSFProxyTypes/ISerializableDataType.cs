using Gemstone.IO.Parsing;

namespace GSFProxyTypes;

/// <summary>
/// Defines common functionality for serializable data types.
/// </summary>
public interface ISerializableDataType : ISupportBinaryImage
{
    /// <summary>
    /// Gets the data type enumeration.
    /// </summary>
    DataType DataType { get; }

    /// <summary>
    /// Gets or sets the data value.
    /// </summary>
    object DataValue { get; set; }
}
