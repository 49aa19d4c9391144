using System;
using Gemstone;
using Gemstone.ArrayExtensions;

namespace GSFProxyTypes;

/// <summary>
/// Represents a TSF action and the parameters it operates on
/// </summary>
public class TSFActionDataType : ISerializableDataType
{
    /// <summary>
    /// Gets the minimum length of the encoded binary image of the action
    /// </summary>
    public const int FixedLength = 8;

    #region [ Members ]

    /// <summary>
    /// The TSF action to perform
    /// </summary>
    public string Action = string.Empty;

    /// <summary>
    /// The data to be operated on
    /// </summary>
    public string[] Parameters = [];
    #endregion

    #region [ Properties ]

    /// <summary>
    /// Identifies this value on the wire; the serializer compares it against the package's data
    /// type before parsing.
    /// </summary>
    public DataType DataType => DataType.TSFAction;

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
                throw new ArgumentNullException(nameof(value), "Cannot set DataValue of TSFActionDataType to null.");

            // Any object exposing Action and Parameters members is accepted; the parameters array
            // is taken by reference.
            dynamic v = value;
            Action = v.Action;
            Parameters = v.Parameters;
        }
    }

    #endregion

    #region [ Methods ]

    /// <summary>
    /// Gets the length of the data stored within the encoded binary form of this class.
    /// </summary>
    public int BinaryLength => CalcBinaryLength().length;

    /// <summary>
    /// Builds both encoders once so the write path can reuse them for both sizing and output.
    /// </summary>
    private (StringDataType action, StringArrayDataType parameters, int length) CalcBinaryLength()
    {
        StringDataType action = new() { Value = Action };
        StringArrayDataType parameters = new() { Value = Parameters };

        int length = action.BinaryLength + parameters.BinaryLength;

        return (action, parameters, length);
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
            StringDataType action,
            StringArrayDataType parameters,
            int length
        ) = CalcBinaryLength();

        // Checks that the whole image fits before any byte is written, so a short buffer leaves it
        // untouched.
        buffer.ValidateParameters(startIndex, length);

        int index = startIndex;

        // Order is fixed: action first, then the parameter array; the parser reads them in the
        // same order.
        index += action.GenerateBinaryImage(buffer, index);
        index += parameters.GenerateBinaryImage(buffer, index);

        System.Diagnostics.Debug.Assert(length == index - startIndex, "Length mismatch during TSFActionDataType serialization");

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
        // parsing.
        if (length < FixedLength) 
            throw new ArgumentException($"Insufficient data length for {nameof(TSFActionDataType)}. Expected at least {FixedLength} bytes but received {length} bytes.", nameof(length));

        StringDataType action = new();
        StringArrayDataType parameters = new();

        int index = startIndex;

        index += action.ParseBinaryImage(buffer, index, length);
        // The parameters may only use what remains after the action, so a bad action length cannot
        // push them past the caller's range.
        index += parameters.ParseBinaryImage(buffer, index, length - (index - startIndex));

        // Fields are assigned only after both parts parse, so a failed parse leaves the previous
        // values in place.
        Action = action.Value;
        Parameters = parameters.Value;

        System.Diagnostics.Debug.Assert(BinaryLength == index - startIndex, "Length mismatch during TSFActionDataType deserialization");

        return index - startIndex;
    }

    #endregion
}
