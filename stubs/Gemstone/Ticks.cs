// Stand-in for the outside library's time value (Gemstone.Ticks): a count of 100-nanosecond intervals
// since 0001-01-01 (the ticks of a UTC DateTime).

using System.Globalization;

namespace Gemstone;

/// <summary>
/// A point in time, or a span of time, in 100-nanosecond ticks.
/// </summary>
public readonly partial struct Ticks(long value) : IComparable<Ticks>, IEquatable<Ticks>, IFormattable
{
    /// <summary>Ticks in one second.</summary>
    public const long PerSecond = TimeSpan.TicksPerSecond;

    /// <summary>The smallest value.</summary>
    public static readonly Ticks MinValue = new(0L);

    /// <summary>Gets the number of ticks.</summary>
    public long Value { get; } = value;

    /// <summary>Gets the value in seconds.</summary>
    public double ToSeconds() => Value / (double)PerSecond;

    /// <summary>Gets the ticks of <paramref name="seconds"/>.</summary>
    public static Ticks FromSeconds(double seconds) => new((long)Math.Round(seconds * PerSecond));

    public static implicit operator Ticks(long value) => new(value);

    public static implicit operator long(Ticks ticks) => ticks.Value;

    public static implicit operator Ticks(DateTime time) => new(time.Ticks);

    public static implicit operator DateTime(Ticks ticks) => new(ticks.Value, DateTimeKind.Utc);

    public static Ticks operator +(Ticks left, Ticks right) => new(left.Value + right.Value);

    public static Ticks operator -(Ticks left, Ticks right) => new(left.Value - right.Value);

    public static bool operator ==(Ticks left, Ticks right) => left.Value == right.Value;

    public static bool operator !=(Ticks left, Ticks right) => left.Value != right.Value;

    public static bool operator <(Ticks left, Ticks right) => left.Value < right.Value;

    public static bool operator >(Ticks left, Ticks right) => left.Value > right.Value;

    public static bool operator <=(Ticks left, Ticks right) => left.Value <= right.Value;

    public static bool operator >=(Ticks left, Ticks right) => left.Value >= right.Value;

    public int CompareTo(Ticks other) => Value.CompareTo(other.Value);

    public bool Equals(Ticks other) => Value == other.Value;

    public override bool Equals(object? obj) => obj is Ticks other && Equals(other);

    public override int GetHashCode() => Value.GetHashCode();

    /// <summary>Formats the value as a UTC date and time.</summary>
    public string ToString(string? format, IFormatProvider? formatProvider) =>
        ((DateTime)this).ToString(format ?? "yyyy-MM-dd HH:mm:ss.fff", formatProvider ?? CultureInfo.InvariantCulture);

    /// <summary>Formats the value as a UTC date and time.</summary>
    public string ToString(string format) => ToString(format, null);

    public override string ToString() => ToString(null, null);
}
