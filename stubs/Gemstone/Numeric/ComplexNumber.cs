// Stand-in for the outside library's complex number (Gemstone.Numeric.ComplexNumber), handing its
// arithmetic on to System.Numerics.Complex.

using System.Numerics;
using Gemstone.Units;

namespace Gemstone.Numeric;

/// <summary>
/// A complex number.
/// </summary>
public readonly struct ComplexNumber
{
    private readonly Complex m_value;

    private ComplexNumber(Complex value) => m_value = value;

    /// <summary>Creates the number <paramref name="real"/> + i·<paramref name="imaginary"/>.</summary>
    public ComplexNumber(double real, double imaginary) : this(new Complex(real, imaginary))
    {
    }

    /// <summary>Creates the number of the polar form <paramref name="magnitude"/>∠<paramref name="angle"/>.</summary>
    public ComplexNumber(Angle angle, double magnitude) : this(Complex.FromPolarCoordinates(magnitude, angle.Value))
    {
    }

    public double Real => m_value.Real;

    public double Imaginary => m_value.Imaginary;

    public double Magnitude => m_value.Magnitude;

    /// <summary>Gets the complex conjugate.</summary>
    public ComplexNumber Conjugate => new(Complex.Conjugate(m_value));

    public static ComplexNumber operator -(ComplexNumber value) => new(-value.m_value);

    public static ComplexNumber operator *(ComplexNumber left, ComplexNumber right) => new(left.m_value * right.m_value);

    public static ComplexNumber operator *(double left, ComplexNumber right) => new(left * right.m_value);

    public static ComplexNumber operator *(ComplexNumber left, double right) => new(left.m_value * right);

    public static ComplexNumber operator /(ComplexNumber left, double right) => new(left.m_value / right);

    public override string ToString() => m_value.ToString();
}
