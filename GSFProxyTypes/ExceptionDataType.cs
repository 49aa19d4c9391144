using System;
using Gemstone;
using Gemstone.ArrayExtensions;

namespace GSFProxyTypes;

/// <summary>
/// Represents the data associated with an exception
/// </summary>
public class ExceptionDataType : ISerializableDataType
{
    /// <summary>
    /// Gets the minimum length of the encoded binary image of the exception
    /// </summary>
    public const int FixedLength = 8;

    #region [ Members ]

    /// <summary>
    /// The full name of the exception type
    /// </summary>
    public string TypeName = string.Empty;

    /// <summary>
    /// The exception message
    /// </summary>
    public string ErrorMessage = string.Empty;

    #endregion

    #region [ Properties ]

    /// <summary>
    /// Identifies this value on the wire; the serializer compares it against the package's data
    /// type before parsing.
    /// </summary>
    public DataType DataType => DataType.Exception;

    /// <summary>
    /// Returns the instance itself, so callers reading the value get this object rather than a
    /// copy.
    /// </summary>
    object ISerializableDataType.DataValue
    {
        get => this;
        set
        {
            // Null is rejected here because the dynamic member reads below would fail with a less
            // useful binder error.
            if (value is null) 
                throw new ArgumentNullException(nameof(value), "Cannot set DataValue of ExceptionDataType to null.");

            // Any object exposing TypeName and ErrorMessage members is accepted; a missing member
            // raises a runtime binder exception.
            dynamic v = value;
            TypeName = v.TypeName;
            ErrorMessage = v.ErrorMessage;
        }
    }

    #endregion
    
    #region [ Methods ]

    /// <summary>
    /// Gets the length of the data stored within the encoded binary form of this class.
    /// </summary>
    public int BinaryLength => CalcBinaryLength().length;

    /// <summary>
    /// Builds both string encoders once so the write path can reuse them for both sizing and
    /// output.
    /// </summary>
    private (StringDataType TypeName, StringDataType ErrorMessage, int length) CalcBinaryLength()
    {
        StringDataType typeName = new() { Value = TypeName };
        StringDataType errorMessage = new() { Value = ErrorMessage };

        int length = typeName.BinaryLength + errorMessage.BinaryLength;

        return (typeName, errorMessage, length);
    }

    /// <summary>
    /// Generates the encoded binary image of the class into the destination buffer.
    /// </summary>
    /// <param name="buffer">The destination buffer for the encoded binary image.</param>
    /// <param name="startIndex">The starting position within the <paramref name="buffer"/>.</param>
    /// <returns>The number of bytes written to the buffer.</returns>
    public int GenerateBinaryImage(byte[] buffer, int startIndex)
    {
        (
            StringDataType typeName,
            StringDataType errorMessage,
            int length
        ) = CalcBinaryLength();

        // Checks that the whole image fits before any byte is written, so a short buffer leaves it
        // untouched.
        buffer.ValidateParameters(startIndex, length);

        int index = startIndex;

        // Order is fixed: type name first, then message; the parser reads them in the same order.
        index += typeName.GenerateBinaryImage(buffer, index);
        index += errorMessage.GenerateBinaryImage(buffer, index);

        System.Diagnostics.Debug.Assert(length == index - startIndex, "Length mismatch during ExceptionDataType serialization");

        return length;
    }

    /// <summary>
    /// Will populate the class based on the encoded binary image specified in the source buffer.
    /// </summary>
    /// <param name="buffer">The source buffer containing the encoded binary image.</param>
    /// <param name="startIndex">The starting index within the <paramref name="buffer"/>.</param>
    /// <param name="length">The valid length of data within the <paramref name="buffer"/>.</param>
    /// <returns>The number of bytes used when parsing the image.</returns>
    public int ParseBinaryImage(byte[] buffer, int startIndex, int length)
    {
        buffer.ValidateParameters(startIndex, length);

        // Eight bytes is the least a valid image can occupy, so shorter input is refused before
        // any string is parsed.
        if (length < FixedLength) 
            throw new ArgumentException($"Insufficient data length for {nameof(ExceptionDataType)}. Expected at least {FixedLength} bytes but received {length} bytes.", nameof(length));

        StringDataType typeName = new();
        StringDataType errorMessage = new();

        int index = startIndex;

        index += typeName.ParseBinaryImage(buffer, index, length);
        // The message may only use what remains after the type name, so a malformed name length
        // cannot push it past the caller's range.
        index += errorMessage.ParseBinaryImage(buffer, index, length - (index - startIndex));

        // Fields are assigned only after both strings parse, so a failed parse leaves the previous
        // values in place.
        TypeName = typeName.Value;
        ErrorMessage = errorMessage.Value;

        System.Diagnostics.Debug.Assert(BinaryLength == index - startIndex, "Length mismatch during ExceptionDataType deserialization");

        return index - startIndex;
    }

    #endregion
}
