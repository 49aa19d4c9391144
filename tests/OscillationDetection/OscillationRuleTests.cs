using System.Data;
using System.Globalization;
using Gemstone.Data;
using Gemstone.Diagnostics;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using OscillationDetection;
using OscillationDetection.ComLib;
using Measurement = Gemstone.Timeseries.Measurement;

namespace Tests.Oscillation;

/// <summary>The detector with its per-phasor state in view.</summary>
public class ProbeDetection : OscillationDetection.OscillationDetection
{
    public DeviceExtension[] Sets => deviceSet;
}

[Collection("Oscillation")]
public class OscillationRuleTests
{
    private const string Band = "outputMeasurements=OSC!ALARM; SubBandOscillationFrequency=0.2,3; SubBandOscillationMagnitudeThreshold=2,2; SubBandOscillationDurationThreshold=12.5; ";

    private static List<string> Logged(Action action)
    {
        List<string> log = [];
        void OnLog(MessageLevel level, string message) => log.Add(message);
        Logger.MessageLogged += OnLog;

        try
        {
            action();
        }
        finally
        {
            Logger.MessageLogged -= OnLog;
        }

        return log;
    }

    [Fact]
    public void PowerComesFromTheCurrentAndTheFirstGoodVoltage()
    {
        using OscillationData data = new(1);

        // A second bus voltage of PMU1, after the first.
        using (AdoDataConnection connection = new(data.ConnectionString))
        {
            connection.ExecuteNonQuery("INSERT INTO Phasor(DeviceID, Label, SourceIndex, BaseKV) VALUES(1, 'BUS2 V', 3, 230)");
            connection.ExecuteNonQuery("INSERT INTO Measurement(SignalID, DeviceID, PointTag, SignalTypeID, PhasorSourceIndex) VALUES({0}, 1, 'PMU1:V2M', 3, 3), ({1}, 1, 'PMU1:V2A', 4, 3)", Guid.NewGuid(), Guid.NewGuid());
        }

        DataSet source = data.LoadDataSource();
        ProbeDetection detector = data.CreateDetector<ProbeDetection>(source, Band + "lagTime=0");
        DeviceExtension set = Assert.Single(detector.Sets);
        Assert.Equal(2, set.VoltageMagnitude.Length);

        void Frame(int index, params (string Tag, double Value)[] values) => detector.QueueMeasurementsForProcessing(values.Select(value => (IMeasurement)new Measurement
        {
            Metadata = AdapterBase.ParseInputMeasurementKeys(source, false, value.Tag).Single().Metadata,
            Timestamp = OscillationData.Start.AddTicks(index * TimeSpan.TicksPerSecond / OscillationData.Fps),
            Value = value.Value
        }).ToArray());

        // The first voltage is a fifth of its 230 kV base, so the second one is used.
        Frame(0, ("PMU1:VM", 26000), ("PMU1:VA", 0), ("PMU1:V2M", 132000), ("PMU1:V2A", 20), ("PMU1:IM", 500), ("PMU1:IA", 10), ("PMU1:F", 60));
        Assert.False(set.VoltageDataQualityFlag[0].IsValid);
        Assert.True(set.VoltageDataQualityFlag[1].IsValid);
        Assert.Equal(3 * 500 * 132000 * Math.Cos(-10 * Math.PI / 180) / 1e6, set.PQ.Value1, 6);
        Assert.Equal(3 * 500 * 132000 * Math.Sin(-10 * Math.PI / 180) / 1e6, set.PQ.Value2, 6);

        // A bad current gives no power and does not count as missing.
        Frame(1, ("PMU1:VM", 132000), ("PMU1:VA", 20), ("PMU1:IM", -5), ("PMU1:IA", 10), ("PMU1:F", 60));
        Assert.False(set.CurrentDataQualityFlag.IsValid);
        Assert.True(double.IsNaN(set.PQ.Value1));
        Assert.Equal((0, 0), set.NaNCount);

        // A missing current is missing data: P and Q are NaN and counted.
        Frame(2, ("PMU1:VM", 132000), ("PMU1:VA", 20), ("PMU1:IA", 10), ("PMU1:F", 60));
        Assert.True(set.CurrentDataQualityFlag.IsValid);
        Assert.Equal((1, 1), set.NaNCount);
        Assert.Equal(3 * 500 * 132000 * Math.Cos(-10 * Math.PI / 180) / 1e6, set.PreviousPQ.Value1, 6);
    }

    [Fact]
    public void SubBandSettingsFallBackToDefaultsAndOutputsAreChecked()
    {
        using OscillationData data = new(1);
        DataSet source = data.LoadDataSource();
        List<string> messages = [];

        // The second band's upper frequency does not parse, the third band is not a pair; only one magnitude pair and no durations are given.
        List<string> log = Logged(() =>
        {
            ProbeDetection detector = data.CreateDetector<ProbeDetection>(source, "outputMeasurements=OSC!ALARM; lagTime=0; SubBandOscillationFrequency=0.2,3|1,x|0.5; SubBandOscillationMagnitudeThreshold=3,4; SpecificPhasorThresholdRatio=PMU1_LINE I,1,2.5", messages);
            detector.QueueMeasurementsForProcessing(data.Frames(source, 1.0 / 30, (_, _) => 0.0).Single());
        });

        Assert.Contains("Warning: The number of sub-band magnitude thresholds is less than the number of frequency bands. Default duration thresholds will be used for the missing bands.", messages);
        Assert.Contains("Error: Invalid sub-band 2 parameter frequency 2 unable to parse \"x\".", messages);
        Assert.Contains("Error: Invalid magnitude threshold format for sub-band 3 frequencies. Expected format: f1,f2", messages);
        Assert.Equal(["Sub-band 1: 0.2Hz to 3Hz with thresholds duration: 120,P: 3, Q: 4", "Sub-band 2: 1Hz to 15Hz with thresholds duration: 120,P: 2, Q: 2", "Sub-band 3: 0.2Hz to 15Hz with thresholds duration: 120,P: 2, Q: 2"],
            messages.Where(message => message.StartsWith("Info: Sub-band")).Select(message => message["Info: ".Length..]));

        // The phasor's ratio of each band scales that band's thresholds.
        Assert.Contains(log, message => message.Contains("Threshold Change: PMU1_LINE I_P, 2 --> 5"));
        Assert.DoesNotContain(log, message => message.Contains("Threshold Change: PMU1_LINE I_P, 3 -->"));

        InvalidOperationException none = Assert.Throws<InvalidOperationException>(() => data.CreateDetector<ProbeDetection>(source, Band.Replace("outputMeasurements=OSC!ALARM; ", "")));
        InvalidOperationException two = Assert.Throws<InvalidOperationException>(() => data.CreateDetector<ProbeDetection>(source, Band.Replace("OSC!ALARM", "{OSC!ALARM;OSC!ALARM2}")));
        Assert.All(new[] { none, two }, ex => Assert.StartsWith("Exactly one output measurement must be specified", ex.Message));
    }

    [Fact]
    public void DetectorVotesOnceTheAmplitudeLastsAndResetClearsTheVote()
    {
        OscillationSubBandDetector band = new(new OscillationDetection.OscillationDetection(), 0.2, 3, 2, 2, 10, 30, 450) { OsciStopThresholdRatio = 0.7 };
        Detector strong = new("PMU1_LINE I_P", band, 2.0), weak = new("PMU2_LINE I_P", band, 2.0);
        DateTime? votedAt = null, revotedAt = null;

        // 5 MW (strong) and 1.5 MW (weak) at 0.8 Hz from 10 s on; the detection time lags the newest sample by 13 s.
        for (int frame = 0; frame < 80 * 30; frame++)
        {
            DateTime time = OscillationData.Start.AddTicks(frame * TimeSpan.TicksPerSecond / 30);
            double seconds = frame / 30.0;
            band.CurrentTime = time;
            strong.Detect(time, 200 + OscillationData.Sine(seconds, 5, 0.8, 10, 1000));
            weak.Detect(time, 200 + OscillationData.Sine(seconds, 1.5, 0.8, 10, 1000));

            if (strong.IsForcedOsciVoted && votedAt is null)
            {
                votedAt = time;
                Assert.InRange((strong.ForcedOsciVoteTime - OscillationData.Start).TotalSeconds, 8, 11);
                strong.Reset();
                Assert.Equal((false, DateTime.MaxValue), (strong.IsForcedOsciVoted, strong.ForcedOsciVoteTime));
            }
            else if (strong.IsForcedOsciVoted && revotedAt is null)
            {
                revotedAt = time;
            }
        }

        // The vote waits for the 10 s duration at the detection time; after a reset it waits for it again.
        Assert.InRange((votedAt!.Value - OscillationData.Start).TotalSeconds, 10 + 10 + 13 - 2, 10 + 10 + 13 + 1);
        Assert.InRange((revotedAt!.Value - votedAt.Value).TotalSeconds, 10 - 0.1, 10 + 1);
        Assert.False(weak.IsForcedOsciVoted);
        Assert.False(weak.ExceedForcedTh);

        Assert.NotEmpty(strong.Buffer);
        strong.ResetAndClear();
        Assert.Empty(strong.Buffer);
        Assert.False(strong.IsForcedOsciVoted);
    }

    [Fact]
    public void DftMagDevRatioIsTheSpreadOfTheSlidingAmplitude()
    {
        static List<DataForDetection> Samples(Func<double, double> amplitude) => Enumerable.Range(0, 20 * 30)
            .Select(i => new DataForDetection(OscillationData.Start.AddTicks(i * TimeSpan.TicksPerSecond / 30), 100 + amplitude(i / 30.0) * Math.Sin(2 * Math.PI * 0.8 * i / 30.0))).ToList();

        List<DataForDetection> steady = Samples(_ => 3.0);
        double spread = FFTAnalysis.DFTGetMagDevRatio(steady, 30, 0.8, 2.0, 150, out string remark);
        Assert.InRange(spread, 0, 0.05);
        Assert.InRange(steady[300].DFTMag, 2.9, 3.1);
        Assert.Contains("%(3.0-", remark);

        // Half strong and half weak spreads the sliding amplitude widely.
        Assert.InRange(FFTAnalysis.DFTGetMagDevRatio(Samples(t => t < 10 ? 3.0 : 0.5), 30, 0.8, 2.0, 150, out _), 0.4, 1.0);

        // Fewer samples than one DFT window (2 whole cycles, 75 samples) give 0.
        Assert.Equal(0, FFTAnalysis.DFTGetMagDevRatio(steady.Take(74).ToList(), 30, 0.8, 2.0, 150, out remark));
        Assert.Equal("", remark);
    }

    [Fact]
    public void DominantModeIsTheFrequencyWithTheLargestSummedPeaks()
    {
        using OscillationData data = new(3);
        DataSet source = data.LoadDataSource();
        List<AlarmMeasurement> alarms = [];
        ProbeDetection detector = data.CreateDetector<ProbeDetection>(source, Band, alarms: alarms);

        // Two lines at 0.8 Hz with 3 MW each outweigh one line at 1.6 Hz with 5 MW (starting 1 s later, so that all three have voted by the first FFT).
        foreach (IMeasurement[] frame in data.Frames(source, 60, (pmu, time) => pmu < 3 ? OscillationData.Sine(time, 3, 0.8, 10, 60) : OscillationData.Sine(time, 5, 1.6, 11, 60)))
            detector.QueueMeasurementsForProcessing(frame);

        OscillationAlarm alarm = alarms.First(alarm => alarm.Value == 1.0).GetAlarmDetails<OscillationAlarm>()!;
        Assert.Equal(0.8, alarm.Frequency);
        Assert.InRange(alarm.Magnitude, 2.5, 3.2);
        Assert.Equal(3, alarm.Tags.Length);
    }

    [Fact]
    public void MissingDataLongerThanTheThresholdResetsTheDetectors()
    {
        using OscillationData data = new(1);
        DataSet source = data.LoadDataSource();
        List<string> messages = [];
        List<AlarmMeasurement> alarms = [];
        ProbeDetection detector = data.CreateDetector<ProbeDetection>(source, Band + "MissingDataThreshold=1", messages, alarms);

        // The oscillation runs from 10 s on; the PMU is silent from 25 s to 27 s.
        foreach (IMeasurement[] frame in data.Frames(source, 90, (_, time) => OscillationData.Sine(time, 5, 0.8, 10, 1000), time => time is >= 25 and < 27))
            detector.QueueMeasurementsForProcessing(frame);

        Assert.Contains(messages, message => message.StartsWith("Warning: Received frame with timestamp") && message.EndsWith("This may indicate a gap in data."));

        // Without the reset the oscillation would start at 10 s + 12.5 s; after it, the detectors start over at 27 s.
        AlarmMeasurement start = alarms.First(alarm => alarm.Value == 1.0);
        Assert.True(((DateTime)start.AlarmTimestamp - OscillationData.Start).TotalSeconds >= 27 + 12.5 - 1, $"Start {(DateTime)start.AlarmTimestamp:HH:mm:ss.fff}");
    }

    [Fact]
    public void SettingsAndReportKeepTheirDecimalPointUnderACommaCulture()
    {
        using OscillationData data = new(1);
        DataSet source = data.LoadDataSource();
        string reports = Path.Combine(data.Folder, "reports");
        List<string> messages = [];
        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");

        try
        {
            ProbeDetection detector = data.CreateDetector<ProbeDetection>(source, Band + $"ReportFolder={reports}", messages);
            foreach (IMeasurement[] frame in data.Frames(source, 50, (_, time) => OscillationData.Sine(time, 5, 0.8, 10, 1000)))
                detector.QueueMeasurementsForProcessing(frame);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        // The band and duration are read with their decimal point; the charts' script, time series and spectrum, writes its numbers with one.
        Assert.Contains("Info: Sub-band 1: 0,2Hz to 3Hz with thresholds duration: 12,5,P: 2, Q: 2", messages);
        string report = File.ReadAllText(Assert.Single(Directory.GetFiles(reports)));
        Assert.Matches(@"\{x:'2024-01-01 00:00:\d\d\.\d{3}', y:-?\d+\.\d{8} \}", report);
        Assert.Matches(@"\{x:'\d+\.\d{8}', y:\d+\.\d{8} \}", report);
        Assert.DoesNotMatch(@"\d,\d{8}", report);
    }

    [Fact]
    public void ASecondInitializeDetectsEachBandOnce()
    {
        using OscillationData data = new(1);
        DataSet source = data.LoadDataSource();
        List<AlarmMeasurement> alarms = [];
        ProbeDetection detector = data.CreateDetector<ProbeDetection>(source, Band, alarms: alarms);
        // Initialized again, as on a configuration reload.
        detector.Initialize();

        foreach (IMeasurement[] frame in data.Frames(source, 50, (_, time) => OscillationData.Sine(time, 5, 0.8, 10, 1000)))
            detector.QueueMeasurementsForProcessing(frame);

        Assert.Single(alarms, alarm => alarm.Value == 1.0);
    }

    [Fact]
    public void BuffersKeepTheirItemsOnLatePushesAndOnPushesFromSeveralThreads()
    {
        // A sample older than the newest is rejected without taking the window's entries with it.
        USlideWindowForMax<TimeStampedValue> window = new(30, 10, (a, b) => a > b, item => item.Value);
        window.Push(new TimeStampedValue(OscillationData.Start.AddSeconds(1), 5));
        window.Push(new TimeStampedValue(OscillationData.Start.AddSeconds(2), 3));
        Assert.False(window.Push(new TimeStampedValue(OscillationData.Start, 9)));
        Assert.Equal((2, 5.0), (window.Count, window.MaxValue));

        // Pushes of four threads racing across the queue's resizes all land.
        for (int round = 0; round < 5; round++)
        {
            UQueue<int> queue = new();
            Task.WaitAll(Enumerable.Range(0, 4).Select(t => Task.Factory.StartNew(() => { for (int i = t; i < 400000; i += 4) queue.Push(i); }, TaskCreationOptions.LongRunning)).ToArray());
            Assert.Equal(Enumerable.Range(0, 400000), queue.Order());
        }
    }
}
