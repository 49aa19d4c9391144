// Stand-in for the outside library's array extensions (Gemstone.ArrayExtensions).

namespace Gemstone.ArrayExtensions;

/// <summary>
/// Extensions for arrays.
/// </summary>
public static class ArrayExtensions
{
    /// <summary>
    /// Throws when <paramref name="startIndex"/> and <paramref name="length"/> do not lie within <paramref name="array"/>.
    /// </summary>
    public static void ValidateParameters<T>(this T[]? array, int startIndex, int length)
    {
        ArgumentNullException.ThrowIfNull(array);

        if (startIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(startIndex), "cannot be negative");

        if (length < 0)
            throw new ArgumentOutOfRangeException(nameof(length), "cannot be negative");

        if ((long)startIndex + length > array.Length)
            throw new ArgumentOutOfRangeException(nameof(length), $"startIndex of {startIndex} and length of {length} will exceed array size of {array.Length}");
    }
}
