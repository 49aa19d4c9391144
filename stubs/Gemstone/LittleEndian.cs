// Stand-in for the outside library's little-endian byte conversions (Gemstone.LittleEndian).

using System.Buffers.Binary;

namespace Gemstone;

/// <summary>
/// Converts values to and from little-endian bytes, whatever the byte order of the machine.
/// </summary>
public static class LittleEndian
{
    /// <summary>
    /// Converts primitive values to and from little-endian byte arrays through BinaryPrimitives.
    /// Signed, char and floating-point values go through the unsigned integer of the same width,
    /// and the To methods read from startIndex onward.
    /// </summary>
    public static byte[] GetBytes(char value) => GetBytes((ushort)value);

    public static byte[] GetBytes(short value) => GetBytes((ushort)value);

    public static byte[] GetBytes(ushort value)
    {
        byte[] buffer = new byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(buffer, value);
        return buffer;
    }

    public static byte[] GetBytes(int value) => GetBytes((uint)value);

    public static byte[] GetBytes(uint value)
    {
        byte[] buffer = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, value);
        return buffer;
    }

    public static byte[] GetBytes(long value) => GetBytes((ulong)value);

    public static byte[] GetBytes(ulong value)
    {
        byte[] buffer = new byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(buffer, value);
        return buffer;
    }

    public static byte[] GetBytes(float value) => GetBytes(BitConverter.SingleToUInt32Bits(value));

    public static byte[] GetBytes(double value) => GetBytes(BitConverter.DoubleToUInt64Bits(value));

    public static bool ToBoolean(byte[] buffer, int startIndex) => buffer[startIndex] != 0;

    public static char ToChar(byte[] buffer, int startIndex) => (char)ToUInt16(buffer, startIndex);

    public static short ToInt16(byte[] buffer, int startIndex) => BinaryPrimitives.ReadInt16LittleEndian(buffer.AsSpan(startIndex));

    public static ushort ToUInt16(byte[] buffer, int startIndex) => BinaryPrimitives.ReadUInt16LittleEndian(buffer.AsSpan(startIndex));

    public static int ToInt32(byte[] buffer, int startIndex) => BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(startIndex));

    public static uint ToUInt32(byte[] buffer, int startIndex) => BinaryPrimitives.ReadUInt32LittleEndian(buffer.AsSpan(startIndex));

    public static long ToInt64(byte[] buffer, int startIndex) => BinaryPrimitives.ReadInt64LittleEndian(buffer.AsSpan(startIndex));

    public static ulong ToUInt64(byte[] buffer, int startIndex) => BinaryPrimitives.ReadUInt64LittleEndian(buffer.AsSpan(startIndex));

    public static float ToSingle(byte[] buffer, int startIndex) => BinaryPrimitives.ReadSingleLittleEndian(buffer.AsSpan(startIndex));

    public static double ToDouble(byte[] buffer, int startIndex) => BinaryPrimitives.ReadDoubleLittleEndian(buffer.AsSpan(startIndex));
}
