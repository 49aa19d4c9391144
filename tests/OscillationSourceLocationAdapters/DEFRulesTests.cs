/*
 * Checks how the DEF computation handles poor PMU data and reactive-dominated swings, and
 * unit-tests the cleaning helpers. Three SourceLocationRun fixtures alter the replay. StuckRun
 * freezes LINE1, GapRun blanks it for a second, and VoltageControlRun makes reactive swings
 * dominate. Their test classes read the resulting computation or its absence. PMUCleaningTests
 * builds 20 s of synthetic line signals and calls PMUCleaning, DataCleaning and
 * DEFComputationAdapter.Unwrap directly, with no session.
 */
using OscillationSourceLocationAdapters;
using OscillationSourceLocationAdapters.Functions;
using Matrix = Gemstone.Numeric.Matrix<double>;

namespace Tests.SourceLocation;

/// <summary>LINE1's phasors frozen from 20 s to 25 s, inside the study data.</summary>
public sealed class StuckRun() : SourceLocationRun([8.0, 5.0, 3.0], 0.2, Freeze(20.0, 25.0))
{
    /// <summary>
    /// Returns a change that, for LINE1 in [from, to), overwrites each sample with the first sample
    /// seen in that window; the captured array is shared by every call, so the values stay
    /// identical across the window.
    /// </summary>
    private static Action<int, double, double[]> Freeze(double from, double to)
    {
        double[]? frozen = null;

        return (line, time, values) =>
        {
            if (line == 1 && time >= from && time < to)
                (frozen ??= (double[])values.Clone()).CopyTo(values, 0);
        };
    }
}

/// <summary>LINE1 without data from 20 s to 21 s.</summary>
public sealed class GapRun() : SourceLocationRun([8.0, 5.0, 3.0], 0.2, (line, time, values) =>
{
    /// <summary>
    /// NaN marks LINE1's samples as missing for the whole second.
    /// </summary>
    if (line == 1 && time >= 20.0 && time < 21.0)
        Array.Fill(values, double.NaN);
});

/// <summary>Reactive power swinging five times as much as active power: a voltage control source.</summary>
public sealed class VoltageControlRun() : SourceLocationRun([3.0, 2.5, 2.0], 5.0);

/// <summary>
/// xUnit builds both fixtures, and so runs both sessions, before any test in this class.
/// </summary>
[Collection("Settings")]
public class DEFDataGradeTests(StuckRun stuck, GapRun gap) : IClassFixture<StuckRun>, IClassFixture<GapRun>
{
    [Fact]
    public void AStuckAlarmLineIsBadDataAndNotComputed()
    {
        Assert.Contains(stuck.Events, row => row.Type == "oscillation");
        Assert.Null(stuck.Computation);
        // Both LINE1 phasors are reported stuck for 5 s, the length of the freeze from 20 s to 25
        // s.
        Assert.Contains(stuck.Log, message => message.StartsWith("[DEF] PMU data graded BadData: voltage phasor stuck for 5 s; current phasor stuck for 5 s"));
        Assert.Contains("[DEF] Unable to compute DEF, Possibly false Alarm", stuck.Log);
        Assert.Empty(stuck.Reports);
    }

    [Fact]
    public void ASuspectAlarmLineIsComputedOverTheWholeStudyInterval()
    {
        var (_, details) = gap.Computation ?? throw new Xunit.Sdk.XunitException("No DEFComputation event.\n" + string.Join("\n", gap.Log));

        Assert.Equal(DataStatus.SuspectData, details.PMUStatus);
        // At least 8 s, which is four cycles at 0.5 Hz, despite the gap.
        Assert.True(details.StudyIntervalEnd - details.StudyIntervalStart >= 8);
        // LINE1's DE is 1.0 to three decimal places.
        Assert.Equal(1.0, details.CDEF_DECurve[0], 3);
    }
}

[Collection("Settings")]
public class DEFSourceTypeTests(VoltageControlRun run) : IClassFixture<VoltageControlRun>
{
    [Fact]
    public void ReactiveSwingsAboveActiveOnesMeanVoltageControl()
    {
        var (_, details) = run.Computation ?? throw new Xunit.Sdk.XunitException("No DEFComputation event.\n" + string.Join("\n", run.Log));

        Assert.Equal(SourceType.VControl, details.SourceType);
        Assert.True(details.CumulativePQRatio <= 1);
        Assert.InRange(details.SelectedKFactor, 0.2, 0.4);
    }
}

public class PMUCleaningTests
{
    /// <summary>
    /// Frame rate of the synthetic signals, also passed to the cleaning.
    /// </summary>
    private const int Fps = 30;

    [Fact]
    public void GradesTheAlarmLine()
    {
        Assert.Equal(DataStatus.Success, Grade(_ => { }));
        // Twenty missing current frames from frame 100 give only SuspectData.
        Assert.Equal(DataStatus.SuspectData, Grade(signals => Array.Fill(signals[2], double.NaN, 100, 20)));
        // A current signal that is missing throughout is BadData.
        Assert.Equal(DataStatus.BadData, Grade(signals => Array.Fill(signals[2], double.NaN)));
        // Three seconds of missing frequency is BadData.
        Assert.Equal(DataStatus.BadData, Grade(signals => Array.Fill(signals[4], double.NaN, 100, 3 * Fps)));
        // A frequency that is zero throughout is BadData.
        Assert.Equal(DataStatus.BadData, Grade(signals => Array.Fill(signals[4], 0.0D)));
        Assert.Equal(DataStatus.BadData, Grade(signals =>
        {
            // Voltage magnitude and angle held at frame 100's values for 2 s is BadData.
            Array.Fill(signals[0], signals[0][100], 100, 2 * Fps);
            Array.Fill(signals[1], signals[1][100], 100, 2 * Fps);
        }));
        Assert.Equal(DataStatus.SuspectData, Grade(signals =>
        {
            // Tripling every 20th current sample from 50 to 290 makes 13 spikes, which give
            // SuspectData.
            for (int i = 50; i < 300; i += 20)
                signals[2][i] *= 3;
        }));
    }

    [Fact]
    public void CleaningLeavesNoGapsNorSpikesAndInterpolatesAnglesAcrossTheWrap()
    {
        double[][] signals = Signals();
        // The current loses its first 10 frames and spikes at frame 200, and the current angle
        // loses frames 240 to 269.
        Array.Fill(signals[2], double.NaN, 0, 10);
        signals[2][200] = 1e6;
        Array.Fill(signals[3], double.NaN, 240, 30);
        Matrix[] matrices = signals.Select(signal => new Matrix(signal, 2)).ToArray();
        PMUCleaning cleaning = new(_ => { }, (_, _) => { });

        // The last argument is true here and false in Grade; the cleaned matrices come back
        // through the ref parameters.
        cleaning.PMUDataCleaning(ref matrices[0], ref matrices[1], ref matrices[2], ref matrices[3], ref matrices[4], Fps, true);

        Assert.All(matrices, matrix => Assert.DoesNotContain(matrix.GetColumn(1), double.IsNaN));
        // The leading gap takes the first valid sample, frame 10's.
        Assert.Equal(signals[2][10], matrices[2][0][1]);
        // The 1e6 spike is replaced by a value near the swinging current around frame 200.
        Assert.InRange(matrices[2][200][1], 310, 325);

        // The current angle turns 1°/frame through ±180° at frame 255: the gap is filled on the turn, not across it.
        for (int i = 241; i < 270; i++)
            Assert.InRange(Math.Abs(((matrices[3][i][0] - matrices[3][i - 1][0]) % 360 + 540) % 360 - 180), 0.99, 1.01);
    }

    [Fact]
    public void InterpolatesGapsAndCutsPeriods()
    {
        // Interior NaN is filled linearly (1, NaN, 3 gives 2), and the leading and trailing NaN
        // take the nearest value.
        Assert.Equal([1.0, 1.0, 2.0, 3.0, 4.0, 4.0], DataCleaning.InterpolateNaN([double.NaN, 1.0, double.NaN, 3.0, 4.0, double.NaN]));
        // From 1 s to 2 s at 2 samples per second keeps indices 2 to 4, which are 3, 4 and 5.
        Assert.Equal([3.0, 4.0, 5.0], DataCleaning.CutPeriod(1.0, 2.0, [1.0, 2.0, 3.0, 4.0, 5.0, 6.0], 2.0));
    }

    [Fact]
    public void UnwrapTurnsAnglesIntoAContinuousCurve()
    {
        // Each row is a time step and each column an angle series; column 0 has a NaN at step 3.
        Matrix angles = new([[170.0, -10.0], [-170.0, -170.0], [-150.0, 170.0], [double.NaN, 150.0], [-130.0, -170.0]]);

        DEFComputationAdapter.Unwrap(angles);

        // In column 0, 170 to -170 is a -340 jump read as +20, giving 190 and 210; the NaN stays,
        // and -130 continues from 210 to 230.
        Assert.Equal([170.0, 190.0, 210.0, double.NaN, 230.0], angles.GetColumn(0).Select(angle => Math.Round(angle, 9)));
        // In column 1, -10 to -170 is a real -160 step and is kept; the later 170 after -170 is
        // read as -190.
        Assert.Equal([-10.0, -170.0, -190.0, -210.0, -170.0], angles.GetColumn(1).Select(angle => Math.Round(angle, 9)));
    }

    private static DataStatus Grade(Action<double[][]> change)
    {
        double[][] signals = Signals();
        change(signals);
        return new PMUCleaning(_ => { }, (_, _) => { }).PMUDataCleaning(ref signals[0], ref signals[1], ref signals[2], ref signals[3], ref signals[4], Fps, false);
    }

    // 20 s of a line: voltage, voltage angle, current (swinging), current angle turning 1°/frame, frequency.
    private static double[][] Signals()
    {
        // A fixed seed gives every call the same noise.
        Random random = new(3);
        double Noise() => random.NextDouble() - 0.5;

        // Each signal has 600 frames (20 s × 30); the current swings 300 ± 20 with a 60-frame
        // period, that is 0.5 Hz.
        return
        [
            Enumerable.Range(0, 20 * Fps).Select(_ => 132790.0 + 10 * Noise()).ToArray(),
            Enumerable.Range(0, 20 * Fps).Select(i => 10.0 + 0.1 * Noise()).ToArray(),
            Enumerable.Range(0, 20 * Fps).Select(i => 300.0 + 20 * Math.Sin(Math.PI * i / Fps) + Noise()).ToArray(),
            Enumerable.Range(0, 20 * Fps).Select(i => (i + 255.0) % 360 - 180).ToArray(),
            Enumerable.Range(0, 20 * Fps).Select(_ => 60.0 + 0.001 * Noise()).ToArray()
        ];
    }
}
