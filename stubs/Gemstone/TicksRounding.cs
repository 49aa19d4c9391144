// Stand-in for the outside library's time value (Gemstone.Ticks), its rounding members:
// RoundToSubsecondDistribution and Truncate.

namespace Gemstone;

public readonly partial struct Ticks
{
    /// <summary>Gets this time rounded to the nearest of <paramref name="samplesPerSecond"/> even slots of its second.</summary>
    public Ticks RoundToSubsecondDistribution(int samplesPerSecond) => RoundToSubsecondDistribution(this, samplesPerSecond);

    /// <summary>Gets <paramref name="ticks"/> rounded to the nearest of <paramref name="samplesPerSecond"/> even slots of its second.</summary>
    public static Ticks RoundToSubsecondDistribution(Ticks ticks, int samplesPerSecond)
    {
        long second = ticks.Value - ticks.Value % PerSecond;
        long slot = (long)Math.Round((ticks.Value - second) * (double)samplesPerSecond / PerSecond);
        return new Ticks(second + slot * PerSecond / samplesPerSecond);
    }

    /// <summary>Gets this time cut down to a whole multiple of <paramref name="interval"/> ticks.</summary>
    public Ticks Truncate(long interval) => new(Value - Value % interval);
}
