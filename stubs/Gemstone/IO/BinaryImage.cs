// Stand-in for the outside library's binary image parsing contract (Gemstone.IO.Parsing).

namespace Gemstone.IO.Parsing;

/// <summary>
/// An object that can generate and parse its own binary image.
/// </summary>
public interface ISupportBinaryImage
{
    /// <summary>Gets the length of the binary image.</summary>
    int BinaryLength { get; }

    /// <summary>Writes the binary image into <paramref name="buffer"/>; returns the bytes written.</summary>
    int GenerateBinaryImage(byte[] buffer, int startIndex);

    /// <summary>Reads the binary image from <paramref name="buffer"/>; returns the bytes read.</summary>
    int ParseBinaryImage(byte[] buffer, int startIndex, int length);
}

/// <summary>
/// Extensions for <see cref="ISupportBinaryImage"/>.
/// </summary>
public static class BinaryImageExtensions
{
    /// <summary>Returns a new buffer holding the binary image of <paramref name="imageSource"/>.</summary>
    public static byte[] BinaryImage(this ISupportBinaryImage imageSource)
    {
        byte[] buffer = new byte[imageSource.BinaryLength];
        imageSource.GenerateBinaryImage(buffer, 0);
        return buffer;
    }
}

/// <summary>
/// Marks the type that a class serializes to; informational only.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class SerializationTargetAttribute : Attribute
{
    public SerializationTargetAttribute(object target)
    {
    }
}
