/*
 * Runs the islanding detector end to end once and checks what it recorded. IslandingRun builds a
 * database and a five-PMU CSV. It registers four detector rows and a CSV replay input, then starts
 * an AdapterSession and listens to the static logger until the replay reports it is done. After
 * that it reads EventDetails from the database. IslandingJobTests gets that single run through its
 * class fixture, so every fact checks the same captured events, log lines, adapter names and
 * mid-island status without replaying again.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Diagnostics;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Model;

namespace Tests.Islanding;

/// <summary>
/// The program's session run once over a database and CSV of five PMUs, PMU4 and PMU5 drifting together
/// from 10 s to 22 s: one islanding detector with default settings, one with AggregateEvents=true, and
/// two rows whose settings the detector refuses.
/// </summary>
public sealed class IslandingRun : IDisposable
{
    /// <summary>
    /// Shared by the three rows that need inputs: it selects every voltage phase-magnitude
    /// measurement at 10 frames per second, and the trailing "; " lets more settings be appended.
    /// </summary>
    private const string Voltages = "Voltages={FILTER ActiveMeasurements WHERE SignalType = 'VPHM'}; framesPerSecond=10; ";
    private readonly PmuData m_data = new(5);

    public IslandingRun()
    {
        // Writes the replay CSV in which PMUs 4 and 5 drift together over 10.0 to 22.0 s, the
        // window the event times below are checked against; the returned path feeds the replay
        // row.
        string csv = m_data.WriteCsv(5, [4, 5], 10, 32, 10.0, 22.0);
        m_data.AddAdapter("CustomActionAdapter", "ISL", "IslandingAdapter.IslandingDetection", Voltages + "outputMeasurements=ISLAND!ALARM");
        // Same inputs with AggregateEvents=true and its own output, so its events are kept apart
        // from ISL's.
        m_data.AddAdapter("CustomActionAdapter", "ISL_AGG", "IslandingAdapter.IslandingDetection", Voltages + "outputMeasurements=ISLAND!ALARM2; AggregateEvents=true");
        // Has no Voltages key, so the detector is expected to refuse it for having no inputs.
        m_data.AddAdapter("CustomActionAdapter", "ISL_NOKEYS", "IslandingAdapter.IslandingDetection", "outputMeasurements=ISLAND!ALARM");
        // Names two outputs where exactly one is accepted, so this row is refused as well.
        m_data.AddAdapter("CustomActionAdapter", "ISL_TWOOUT", "IslandingAdapter.IslandingDetection", Voltages + "outputMeasurements={ISLAND!ALARM;ISLAND!ALARM2}");
        // Added last, yet the fact on running adapters expects ISL_PMUS first, so the session's
        // list order is not the row order.
        m_data.AddAdapter("CustomInputAdapter", "ISL_PMUS", "PhasorProtocolAdapters.CsvReplayAdapter", $"FileName={csv}");

        using AdapterSession session = new(m_data.ConnectionString);
        // Set by the replay's completion line; the constructor blocks on it before reading any
        // results.
        ManualResetEventSlim replayed = new();

        // Status is read on the replay thread when the first island opens, i.e. while PMU4 and PMU5 are off.
        void OnLog(MessageLevel level, string message)
        {
            // The "[ISL" prefix keeps lines from all five rows, ISL_PMUS included, and drops
            // everything else.
            if (!message.StartsWith("[ISL"))
                return;

            Log.Add(message);

            // "[ISL] Event" with the bracket excludes ISL_AGG, and ??= keeps the first island's
            // status from being overwritten when the second device's event starts.
            if (message.StartsWith("[ISL] Event") && message.Contains("started"))
                StatusDuringIsland ??= session.Adapters.Single(adapter => adapter.Name == "ISL").Status;

            if (message.StartsWith("[ISL_PMUS] Replay"))
                replayed.Set();
        }

        // Subscribed before Start so that the refused rows' initialization messages are captured.
        Logger.MessageLogged += OnLog;

        try
        {
            session.Start();
            // A timeout fails the fixture, and with it every test in the class.
            Assert.True(replayed.Wait(TimeSpan.FromSeconds(60)), "The replay did not finish.");
            Adapters = session.Adapters.Select(adapter => adapter.Name).ToArray();
        }
        finally
        {
            // MessageLogged is static, so the handler is removed even on failure; otherwise it
            // would keep collecting messages from later runs.
            Logger.MessageLogged -= OnLog;
        }

        using AdoDataConnection connection = new(m_data.ConnectionString);
        Events = new TableOperations<EventDetails>(connection).QueryRecords().ToArray();
    }

    public ConcurrentBag<string> Log { get; } = [];

    public string[] Adapters { get; } = [];

    public string? StatusDuringIsland { get; private set; }

    public EventDetails[] Events { get; }

    /// <summary>
    /// Parses the event's JSON Details and returns its Devices array. Tests use the array length to
    /// tell per-device events (1) from aggregated ones (more than 1).
    /// </summary>
    public static string[] Devices(EventDetails details) => JsonDocument.Parse(details.Details).RootElement.GetProperty("Devices").EnumerateArray().Select(device => device.GetString()!).ToArray();

    public void Dispose() => m_data.Dispose();
}

public class IslandingJobTests(IslandingRun run) : IClassFixture<IslandingRun>
{
    [Fact]
    public void EachDeviceOffTheMainIslandOpensAndClosesAnIslandEvent()
    {
        // Single-device events come from ISL; sorting by device name gives PMU4, PMU5 whichever
        // opened first.
        EventDetails[] events = run.Events.Where(details => IslandingRun.Devices(details).Length == 1).OrderBy(details => IslandingRun.Devices(details)[0]).ToArray();

        Assert.Equal(["PMU4", "PMU5"], events.Select(details => IslandingRun.Devices(details)[0]));

        foreach (EventDetails details in events)
        {
            Assert.Equal("island", details.Type);
            // Opened once both the frequency and the angle have been off for over 3 s, closed when the PMU returned.
            Assert.InRange(details.StartTime, new DateTime(2024, 1, 1, 0, 0, 13), new DateTime(2024, 1, 1, 0, 0, 16));
            // EndTime is nullable; both events are expected to be closed within a second after the
            // drift stops at 22 s.
            Assert.InRange(details.EndTime!.Value, new DateTime(2024, 1, 1, 0, 0, 22), new DateTime(2024, 1, 1, 0, 0, 23));
        }

        // The status lists each device's acronym, then three lines, then Current Island; PMU1
        // stays on island 0 while PMU4 is on island 1.
        Assert.Matches(@"Device Acronym: PMU1\r?\n(?:.*\n){3}   Current Island: 0", run.StatusDuringIsland);
        Assert.Matches(@"Device Acronym: PMU4\r?\n(?:.*\n){3}   Current Island: 1", run.StatusDuringIsland);
    }

    [Fact]
    public void AggregateEventsGivesOneEventPerIsland()
    {
        EventDetails island = Assert.Single(run.Events, details => IslandingRun.Devices(details).Length > 1);

        Assert.Equal(["PMU4", "PMU5"], IslandingRun.Devices(island).Order());
        Assert.NotNull(island.EndTime);
        // Two events from ISL plus one from ISL_AGG; the refused rows add none.
        Assert.Equal(3, run.Events.Length);
    }

    [Fact]
    public void RefusedSettingsAreReportedAndTheOthersRun()
    {
        Assert.Contains("[ISL_NOKEYS] Initialization failed: No input measurements were specified.", run.Log);
        Assert.Contains("[ISL_TWOOUT] Initialization failed: Exaclty one Output Measurement must be specified.", run.Log);
        // The refused rows are absent, while the replay and both valid detectors run.
        Assert.Equal(["ISL_PMUS", "ISL", "ISL_AGG"], run.Adapters);
    }
}
