// Stand-in for the outside library's angle unit (Gemstone.Units.Angle): an angle kept in radians.

namespace Gemstone.Units;

/// <summary>
/// An angle, in radians.
/// </summary>
public readonly struct Angle(double radians)
{
    /// <summary>Gets the angle in radians.</summary>
    public double Value { get; } = radians;

    /// <summary>Gets the angle in degrees.</summary>
    public double ToDegrees() => Value * 180.0D / Math.PI;

    /// <summary>Gets the angle of <paramref name="degrees"/>.</summary>
    public static Angle FromDegrees(double degrees) => new(degrees * Math.PI / 180.0D);
}
