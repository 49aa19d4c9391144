/*
 * Checks the binary format of the RPC data types. Each value type must survive Serialize, the
 * RPCPackage binary image, ParseBinaryImage and Deserialize. Count-prefixed images must refuse
 * counts that run past the given length. Exception packages must rethrow on the caller's side, and
 * a wrong target type or a short buffer must throw. RoundTrip is the shared path: it also checks
 * that the call ID survives.
 */
using Gemstone.IO.Parsing;
using GSFProxyTypes;

namespace Tests.GSFProxyTypes;

public class SerializerTests
{
    // Serialize -> RPCPackage binary image -> ParseBinaryImage -> Deserialize.
    private static object? RoundTrip<T>(T value) where T : ISerializableDataType, new()
    {
        // Call ID 7 goes into the package and is checked again after parsing, so the header
        // survives along with the payload.
        byte[] image = value.Serialize(7).BinaryImage();
        RPCPackage package = new();
        package.ParseBinaryImage(image, 0, image.Length);
        Assert.Equal(7u, package.CallID);
        // Returns the boxed DataValue, so the asserts compare plain values such as -12345 rather
        // than wrapper objects.
        return package.Deserialize<T>().DataValue;
    }

    [Fact]
    public void EachLayoutGroupSurvivesTheRoundTrip()
    {
        Assert.Equal(-12345, RoundTrip(new Int32DataType { Value = -12345 }));
        Assert.Equal(2.5, RoundTrip(new DoubleDataType { Value = 2.5 }));
        // decimal.MaxValue, long.MaxValue and negative values test the extremes of each fixed-size
        // layout.
        Assert.Equal(79228162514264337593543950335m, RoundTrip(new DecimalDataType { Value = decimal.MaxValue }));
        Assert.Equal(new DateTime(2026, 12, 14, 1, 2, 3), RoundTrip(new DateTimeDataType { Value = new DateTime(2026, 12, 14, 1, 2, 3) }));
        Assert.Equal((int?)5, RoundTrip(new NullableInt32DataType { Value = 5 }));
        Assert.Null(RoundTrip(new NullableInt32DataType { Value = null }));
        Assert.Equal(new long[] { 1, -2, long.MaxValue }, RoundTrip(new Int64ArrayDataType { Value = [1, -2, long.MaxValue] }));
        // A null element must come back as null inside a nullable array, next to a non-null 1.5.
        Assert.Equal(new double?[] { 1.5, null }, RoundTrip(new NullableDoubleArrayDataType { Value = [1.5, null] }));
        Assert.Equal("héllo", RoundTrip(new StringDataType { Value = "héllo" }));
        // Non-ASCII characters and an empty element check the string encoding and the per-element
        // length prefixes.
        Assert.Equal(new[] { "a", "", "ç" }, RoundTrip(new StringArrayDataType { Value = ["a", "", "ç"] }));
        Assert.Null(RoundTrip(new NullableStringDataType { Value = null }));

        // The cast succeeds only because a TSFActionDataType's DataValue is the object itself. Its
        // Action and its Parameters array must both come back.
        TSFActionDataType action = (TSFActionDataType)RoundTrip(new TSFActionDataType { Action = "GetProperty", Parameters = ["adapter", "Status"] })!;
        Assert.Equal("GetProperty", action.Action);
        Assert.Equal(["adapter", "Status"], action.Parameters);

        // VoidDataType carries no value, and its DataValue is likewise a VoidDataType.
        Assert.IsType<VoidDataType>(RoundTrip(new VoidDataType()));
    }

    // Every type whose image starts with a count: the fixed-size arrays and the strings.
    public static IEnumerable<object[]> CountPrefixedTypes() => typeof(RPCPackage).Assembly.GetTypes()
        .Where(type => type.Name.EndsWith("ArrayDataType") && !type.Name.Contains("String"))
        .Append(typeof(StringDataType)).Append(typeof(NullableStringDataType))
        .Select(type => new object[] { type });

    [Theory]
    [MemberData(nameof(CountPrefixedTypes))]
    public void ACountBeyondTheGivenLengthIsRefused(Type type)
    {
        // The buffer holds the whole image of two elements, but the given length ends a byte short.
        ISerializableDataType value = (ISerializableDataType)Activator.CreateInstance(type)!;
        // Strings get "ab", two characters; array types get a new array of two default elements of
        // their own element type. Either way the image is a count of 2 followed by two elements.
        value.DataValue = value.DataValue is null or string ? "ab" : Array.CreateInstance(value.DataValue.GetType().GetElementType()!, 2);
        byte[] image = value.BinaryImage();
        // The buffer is long enough, but the given length is one byte short, so the count must be
        // checked against the length and not against the buffer.
        Assert.Throws<ArgumentOutOfRangeException>(() => value.ParseBinaryImage(image, 0, image.Length - 1));
    }

    [Fact]
    public void AnExceptionPackageRethrowsAsItsTypeOrAsException()
    {
        RPCPackage known = new ExceptionDataType { TypeName = typeof(InvalidCastException).AssemblyQualifiedName!, ErrorMessage = "bad cast" }.Serialize(1);
        // A type name that resolves, here InvalidCastException, is rethrown as that type with the
        // remote message.
        Assert.Equal("bad cast", Assert.Throws<InvalidCastException>(() => known.Deserialize<Int32DataType>()).Message);

        RPCPackage unknown = new ExceptionDataType { TypeName = "No.Such.Exception", ErrorMessage = "remote failure" }.Serialize(1);
        // Assert.Throws needs the exact type, so a name that does not resolve must fall back to
        // plain Exception, keeping the message.
        Exception ex = Assert.Throws<Exception>(() => unknown.Deserialize<Int32DataType>());
        Assert.Equal("remote failure", ex.Message);
    }

    [Fact]
    public void APackageOfAnotherTypeOrAShortBufferThrows()
    {
        RPCPackage package = new Int32DataType { Value = 1 }.Serialize(1);
        // A package of Int32DataType read as StringDataType throws InvalidOperationException
        // instead of misreading the bytes.
        Assert.Throws<InvalidOperationException>(() => package.Deserialize<StringDataType>());

        byte[] image = package.BinaryImage();
        // The same image with its last byte dropped.
        byte[] shortImage = image[..^1];
        Assert.ThrowsAny<ArgumentException>(() => new RPCPackage().ParseBinaryImage(shortImage, 0, shortImage.Length));
        // An Int64 needs 8 bytes, and only 4 are given.
        Assert.ThrowsAny<ArgumentException>(() => new Int64DataType().ParseBinaryImage(new byte[4], 0, 4));
    }
}
