/*
 * Writes and reads the four-byte little-endian element count that prefixes serialized array
 * images.
 */
using System;
using Gemstone;

namespace GSFProxyTypes;

internal static class ArraySerializationExtensions
{
    /// <summary>
    /// Callers check buffer room before this call.
    /// </summary>
    public static void WriteCount(this byte[] buffer, int startIndex, int count) =>
        LittleEndian.GetBytes(count).CopyTo(buffer, startIndex);

    public static int ReadCount(this byte[] buffer, int startIndex) =>
        LittleEndian.ToInt32(buffer, startIndex);
}
