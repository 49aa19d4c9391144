/*
 * Tests rules of the adapter framework that the islanding detector depends on. They cover the
 * concentrator's time slots and lag-based release, how angle differences pair frames across
 * windows of different length, input-key parsing, the detector's defaults, and the order in which
 * an alarm's event row is written before the alarm is routed. FrameRecorder, AlarmSource and
 * EventReader are small adapters plugged into these tests. PmuData and AdapterSession provide a
 * configuration database and a started session.
 */
using System.Collections.Concurrent;
using System.Data;
using Gemstone;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using Gemstone.Timeseries.Model;
using IslandingAdapter;
using Measurement = Gemstone.Timeseries.Measurement;

namespace Tests.Islanding;

/// <summary>Records the frames the concentrator publishes.</summary>
public class FrameRecorder : CalculatedMeasurementBase
{
    /// <summary>
    /// Each frame keeps its timestamp, its slot index and its values sorted ascending, so asserts
    /// do not depend on the dictionary's order.
    /// </summary>
    public List<(Ticks Timestamp, int Index, double[] Values)> Frames { get; } = [];

    protected override void PublishFrame(IFrame frame, int index) =>
        Frames.Add((frame.Timestamp, index, frame.Measurements.Values.Select(measurement => measurement.Value).Order().ToArray()));
}

/// <summary>Publishes, when started, the open and then the close of one island event.</summary>
public class AlarmSource : InputAdapterBase
{
    public static readonly Guid AlarmID = Guid.NewGuid();

    protected override void AttemptConnection()
    {
        // The alarm time, 5 s, is earlier than the measurement time, 10 s.
        // AlarmEventIsWrittenBeforeTheAlarmIsRouted expects the event to start at the alarm time.
        AlarmMeasurement open = new() { Metadata = OutputMeasurements[0].Metadata, Timestamp = new DateTime(2024, 1, 1, 0, 0, 10), AlarmTimestamp = new DateTime(2024, 1, 1, 0, 0, 5), Value = 1, AlarmID = AlarmID };
        open.SetAlarmDetails(new IslandingAlarm { Devices = ["PMU9"] });
        OnNewMeasurements([open]);

        // A close that carries only its AlarmID, as the islanding detector makes it.
        AlarmMeasurement close = new() { Metadata = OutputMeasurements[0].Metadata, Timestamp = new DateTime(2024, 1, 1, 0, 0, 20), Value = 0, AlarmID = AlarmID };
        close.SetAlarmDetails(close.GetAlarmDetails<IslandingAlarm>());
        OnNewMeasurements([close]);
    }

    /// <summary>
    /// Nothing to release: the connection attempt only publishes two measurements.
    /// </summary>
    protected override void AttemptDisconnection()
    {
    }
}

/// <summary>Looks up, for each alarm routed to it, the event the session has written.</summary>
public class EventReader : AdapterBase
{
    /// <summary>
    /// Static, because the session creates this adapter from its configuration row and the test
    /// never holds the instance. A ConcurrentQueue accepts additions from the session's threads.
    /// </summary>
    public static readonly ConcurrentQueue<(double Value, EventDetails? Details)> Seen = [];

    public override void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements)
    {
        using AdoDataConnection connection = new(Settings["Database"]);

        // For each alarm, queues its value with the event row whose EventGuid is the alarm's
        // AlarmID, or null if none exists yet. The connection comes from the Database setting and
        // is opened once per batch.
        foreach (AlarmMeasurement alarm in measurements.OfType<AlarmMeasurement>())
            Seen.Enqueue((alarm.Value, new TableOperations<EventDetails>(connection).QueryRecordWhere("EventGuid = {0}", alarm.AlarmID)));
    }
}

public class AdapterRulesTests
{
    /// <summary>
    /// Makes one measurement on the key at the given number of seconds, converted to ticks.
    /// </summary>
    private static IMeasurement Value(MeasurementKey key, double seconds, double value) =>
        new Measurement { Metadata = key.Metadata, Timestamp = Ticks.FromSeconds(seconds), Value = value };

    [Fact]
    public void ConcentratorPublishesOneFramePerSlotInTimeOrderByTimestamps()
    {
        MeasurementKey a = MeasurementKey.CreateOrUpdate(Guid.NewGuid(), "TST:1"), b = MeasurementKey.CreateOrUpdate(Guid.NewGuid(), "TST:2");
        // Ten frames per second gives 0.1 s slots, and a slot is released once the newest
        // timestamp is 0.5 s past it.
        FrameRecorder recorder = new() { ConnectionString = "framesPerSecond=10; lagTime=0.5" };
        recorder.Initialize();

        // Out of order and off the slot boundaries: 0.098 s belongs to the 0.1 s slot.
        recorder.QueueMeasurementsForProcessing([Value(a, 0.1, 3), Value(b, 0.098, 4), Value(a, 0.003, 1), Value(b, 0.0, 2)]);
        // The newest timestamp so far is 0.1 s, within the lag, so no slot has been released yet.
        Assert.Empty(recorder.Frames);

        // 0.52 minus the 0.5 lag passes the 0 s slot, so that slot is published here with the
        // values 1 and 2.
        recorder.QueueMeasurementsForProcessing([Value(a, 0.52, 5)]);
        // The empty slots from 0.2 to 0.4 s give no frame. A frame's index is its slot's position
        // within its second, so 0.5 s is index 5.
        recorder.QueueMeasurementsForProcessing([Value(b, 0.0, 9), Value(a, 1.65, 7)]);

        // The late value of the published 0 s slot is dropped; 1.65 s releases the slots up to 1.15 s.
        Assert.Equal([(0L, 0, [1.0, 2.0]), (Ticks.PerSecond / 10, 1, [3.0, 4.0]), (Ticks.PerSecond / 2, 5, [5.0])],
            recorder.Frames.Select(frame => (frame.Timestamp.Value, frame.Index, frame.Values)));
    }

    [Fact]
    public void AngleDifferencePairsTheSameFramesOfWindowsOfUnequalLength()
    {
        MeasurementKey magnitude = MeasurementKey.CreateOrUpdate(Guid.NewGuid(), "TST:VM"), angle = MeasurementKey.CreateOrUpdate(Guid.NewGuid(), "TST:VA");
        IslandingPMU device = new(10, 0.5, 3, 3) { Measurements = new IslandingDetection.VFSet { DeviceLabel = "PMU2", VoltageMagnitude = [magnitude], VoltageAngle = [angle] } };

        // This device's window holds only the last 5 of the 10 frames, each 10 degrees ahead of the other device's.
        for (int frame = 5; frame < 10; frame++)
            device.AddMeasurements(new MeasurementDictionary { [magnitude] = Value(magnitude, frame / 10.0, 230000), [angle] = Value(angle, frame / 10.0, 10 + frame) }, Ticks.FromSeconds(frame / 10.0));

        // The other device has all ten frames with an angle equal to the frame number. Pairing by
        // position would start at 15 − 0 = 15. Pairing by timestamp gives (10 + f) − f = 10 for
        // each of the five shared frames.
        IMeasurement[] other = Enumerable.Range(0, 10).Select(frame => Value(angle, frame / 10.0, frame)).ToArray();
        Assert.Equal(Enumerable.Repeat(10.0, 5), device.AngleDifference(other).Select(difference => difference.Value));
    }

    [Fact]
    public void InputKeysParseFromFilterGuidKeyAndPointTag()
    {
        using PmuData data = new(2);
        using AdapterSession session = new(data.ConnectionString);
        session.Start();
        DataSet source = session.DataSource;
        // Rows sorted by ID, so rows[0] and rows[1] are PMU1's magnitude and angle.
        DataRow[] rows = source.Tables["ActiveMeasurements"]!.Select("", "ID");

        // The filter's ORDER BY decides the order of the keys, PMU2 before PMU1.
        MeasurementKey[] frequencies = AdapterBase.ParseInputMeasurementKeys(source, false, "FILTER ActiveMeasurements WHERE SignalType = 'FREQ' ORDER BY PointTag DESC");
        Assert.Equal(["PMU2:F", "PMU1:F"], frequencies.Select(key => key.Metadata.TagName));

        // A Guid, an ID, a point tag and a FILTER can be mixed in one semicolon list, and the keys
        // come back in list order.
        MeasurementKey[] keys = AdapterBase.ParseInputMeasurementKeys(source, true, $"{rows[0]["SignalID"]}; {rows[1]["ID"]}; PMU2:VA; FILTER ActiveMeasurements WHERE Device = 'PMU1' AND SignalType = 'FREQ'");
        Assert.Equal(["PMU1:VM", "PMU1:VA", "PMU2:VA", "PMU1:F"], keys.Select(key => key.Metadata.TagName));
        // Resolving by signal ID returns the same key instance that LookUpBySignalID finds, not a
        // copy.
        Assert.Same(keys[0], MeasurementKey.LookUpBySignalID(Guid.Parse(rows[0]["SignalID"].ToString()!)));

        // An unknown point tag and an unknown table both throw InvalidOperationException instead
        // of giving an empty result.
        Assert.Throws<InvalidOperationException>(() => AdapterBase.ParseInputMeasurementKeys(source, true, "PMU7:VA"));
        Assert.Throws<InvalidOperationException>(() => AdapterBase.ParseInputMeasurementKeys(source, true, "FILTER Missing WHERE ID = 1"));
    }

    [Fact]
    public void DetectorSettingsTakeDefaultsAndInputKeysTheirSignalTypes()
    {
        using PmuData data = new(2);
        using AdapterSession session = new(data.ConnectionString);
        session.Start();

        // Only VOLTAGES names the inputs. Setting names are matched without regard to case, as
        // deltaAngleThreshold and aggregateevents show.
        IslandingDetection byVoltages = new() { DataSource = session.DataSource, ConnectionString = "VOLTAGES={FILTER ActiveMeasurements WHERE SignalType = 'VPHA'}; outputMeasurements=ISLAND!ALARM; deltaAngleThreshold=45; aggregateevents=TRUE" };
        byVoltages.Initialize();

        // deltaAngleThreshold and AggregateEvents take the given values; the other settings keep
        // their defaults.
        Assert.Equal((0.02, 45.0, 3.0, 3, 1.0, 1000000.0, true, 30), (byVoltages.DeltaFrequencyThreshold, byVoltages.DeltaAngleThreshold, byVoltages.DeltaFrequencyThresholdTime,
            byVoltages.MaxIslands, byVoltages.MinimumFrequency, byVoltages.MaximumVoltage, byVoltages.AggregateEvents, byVoltages.FramesPerSecond));
        // Magnitude, angle and frequency once per device.
        Assert.Equal(6, byVoltages.InputMeasurementKeys.Distinct().Count());
        // The count equals the distinct count, so no key appears twice, even though the filter
        // selects only one signal type per device.
        Assert.Equal(6, byVoltages.InputMeasurementKeys.Length);

        // Without voltages the input keys are split by the signal types of ActiveMeasurements.
        IslandingDetection byInputs = new() { DataSource = session.DataSource, ConnectionString = "inputMeasurementKeys={FILTER ActiveMeasurements WHERE SignalType <> 'ALRM' ORDER BY PointTag DESC}; outputMeasurements=ISLAND!ALARM" };
        // With no VOLTAGES, the detector still groups its inputs by device, and its Status lists
        // both devices.
        byInputs.Initialize();
        Assert.Contains("Device Acronym: PMU1", byInputs.Status);
        Assert.Contains("Device Acronym: PMU2", byInputs.Status);
    }

    [Fact]
    public void AlarmEventIsWrittenBeforeTheAlarmIsRouted()
    {
        using PmuData data = new(1);
        // The doubled braces give literal braces in the interpolated string, so the connection
        // string's own semicolons stay inside the single Database setting.
        data.AddAdapter("CustomActionAdapter", "READER", typeof(EventReader).FullName!, $"Database={{{data.ConnectionString}}}; inputMeasurementKeys=ISLAND!ALARM");
        // SOURCE publishes the open and the close of one event when started; READER subscribes to
        // the same alarm key.
        data.AddAdapter("CustomInputAdapter", "SOURCE", typeof(AlarmSource).FullName!, "outputMeasurements=ISLAND!ALARM");

        using (AdapterSession session = new(data.ConnectionString))
            session.Start();

        (double Value, EventDetails? Details)[] seen = EventReader.Seen.ToArray();
        // The open, with value 1, is seen before the close, with value 0.
        Assert.Equal([1.0, 0.0], seen.Select(item => item.Value));

        EventDetails opened = seen[0].Details!;
        // The open's row already exists when READER looks it up: its type is "island", it starts
        // at the alarm time rather than at the 10 s measurement time, and it has no end time yet.
        Assert.Equal((AlarmSource.AlarmID, "island", new DateTime(2024, 1, 1, 0, 0, 5), (DateTime?)null), (opened.EventGuid, opened.Type, opened.StartTime, opened.EndTime));
        Assert.Contains("\"PMU9\"", opened.Details);
        // The close's lookup already sees an end time of 20 s, the close's measurement time, so
        // the row is updated before the close is routed.
        Assert.Equal(new DateTime(2024, 1, 1, 0, 0, 20), seen[1].Details!.EndTime);
    }
}
