/*
 * Runs the oscillation detector and the DEF computation together over a three-line replay, then
 * checks the computation event, its details, its report file and its status. SourceLocationRun is
 * the shared harness, and derived fixtures choose per-line swings, the reactive ratio, an optional
 * per-sample change and extra rows. Its constructor writes the CSV and registers OSC, DEF and the
 * extras before the replay input. It points the program's settings at the test database, runs
 * until the replay ends and DEF finishes or gives up, and then gathers adapters, status, events
 * and reports. DEFComputationJobTests uses SourceRun inside the Settings collection, which runs
 * without parallelism.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using Gemstone.Configuration;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Diagnostics;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Model;
using OscillationSourceLocationAdapters;
using OscillationSourceLocationAdapters.Model;

namespace Tests.SourceLocation;

/// <summary>
/// The program's session run once over a database and CSV of three lines with a 0.5 Hz oscillation from 45 s on:
/// the oscillation detector (011) raises its alarm, the DEF computation (DEF) takes it. The computation reads the
/// event through the program's settings, so these runs share the settings and run alone.
/// </summary>
public abstract class SourceLocationRun : IDisposable
{
    /// <summary>
    /// Inputs for both OSC and DEF: current and voltage magnitudes and angles plus frequency of
    /// every device, at 30 frames per second.
    /// </summary>
    protected const string Phasors = "inputMeasurementKeys={FILTER ActiveMeasurements WHERE SignalType IN ('IPHM', 'IPHA', 'VPHM', 'VPHA', 'FREQ')}; framesPerSecond=30; ";
    private readonly LineData m_data = new(3);

    /// <summary>
    /// swings gives one amplitude per line. reactiveRatio scales reactive swings against active
    /// ones. change may alter a line's values at a given time before they are written. otherRows
    /// adds DEF rows by name and settings.
    /// </summary>
    protected SourceLocationRun(double[] swings, double reactiveRatio, Action<int, double, double[]>? change = null, params (string name, string settings)[] otherRows)
    {
        // The oscillation is at 0.5 Hz from 45 s on, with the lines lagging 0°, 50° and 70°.
        string csv = m_data.WriteCsv(30, 120, 45.0, 0.5, swings, [0.0, 50.0, 70.0], reactiveRatio, change);
        ReportFolder = Path.Combine(m_data.Folder, "def");
        // OSC publishes OSC-ALARM, which DEF names as its OscillationEventMeasurement; this chains
        // the two adapters.
        m_data.AddAdapter("CustomActionAdapter", "OSC", "OscillationDetection.OscillationDetection", Phasors + "outputMeasurements=OSC-ALARM; SubBandOscillationFrequency=0.2,3; SubBandOscillationMagnitudeThreshold=2,2; SubBandOscillationDurationThreshold=10");
        // TimeMargin=40 matches the expectation that the computation's data starts 40 s before the
        // alarm.
        m_data.AddAdapter("CustomActionAdapter", "DEF", "OscillationSourceLocationAdapters.DEFComputationAdapter", Phasors + $"outputMeasurements=DEF-ALARM; OscillationEventMeasurement=OSC-ALARM; TimeMargin=40; CMinH=4; CMinL=4; CMinW=3; ReportFolder={ReportFolder}");

        // Each extra row runs the DEF computation with only the given settings.
        foreach ((string name, string settings) in otherRows)
            m_data.AddAdapter("CustomActionAdapter", name, "OscillationSourceLocationAdapters.DEFComputationAdapter", settings);

        m_data.AddAdapter("CustomInputAdapter", "LINES", "PhasorProtocolAdapters.CsvReplayAdapter", $"FileName={csv}");

        // Settings are process-wide, which is why classes using them sit in a collection with
        // parallelization disabled.
        Settings.Initialize([$"System:ConnectionString={m_data.ConnectionString}"]);
        using AdapterSession session = new(m_data.ConnectionString);
        // replayed marks the end of the CSV; finished marks either DEF's event ending or DEF
        // declining to compute.
        ManualResetEventSlim replayed = new(), finished = new();

        void OnLog(MessageLevel level, string message)
        {
            Log.Add(message);

            if (message.StartsWith("[LINES] Replay"))
                replayed.Set();

            // && binds tighter than ||, so this reads as (DEF event that ended) or (unable to
            // compute).
            if (message.StartsWith("[DEF] Event") && message.Contains("ended") || message.StartsWith("[DEF] Unable to compute DEF"))
                finished.Set();
        }

        Logger.MessageLogged += OnLog;

        try
        {
            session.Start();
            Assert.True(replayed.Wait(TimeSpan.FromSeconds(120)), "The replay did not finish.");
            // Not asserted: if DEF never finishes, the run goes on after 30 s and the tests find
            // no computation.
            finished.Wait(TimeSpan.FromSeconds(30));
            Adapters = session.Adapters.Select(adapter => adapter.Name).ToArray();
            Status = session.Adapters.Single(adapter => adapter.Name == "DEF").Status;
        }
        finally
        {
            Logger.MessageLogged -= OnLog;
        }

        using AdoDataConnection connection = new(m_data.ConnectionString);
        Events = new TableOperations<EventDetails>(connection).QueryRecords().ToArray();
        // When the folder does not exist, Reports is empty.
        Reports = Directory.Exists(ReportFolder) ? Directory.GetFiles(ReportFolder) : [];
    }

    public string ReportFolder { get; }

    public ConcurrentBag<string> Log { get; } = [];

    public string[] Adapters { get; } = [];

    public string Status { get; } = "";

    public EventDetails[] Events { get; }

    public string[] Reports { get; }

    /// <summary>Gets the DEF computation's event and its details (ranked line names, DE, source type).</summary>
    public (EventDetails row, ComputationDetails details)? Computation =>
        Events.FirstOrDefault(row => row.Type == "DEFComputation") is { } row
            ? (row, JsonSerializer.Deserialize<ComputationDetails>(row.Details, new JsonSerializerOptions { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals })!)
            : null;

    public void Dispose() => m_data.Dispose();
}

/// <summary>
/// LINE1 swings most (8), then LINE2 (5), then LINE3 (3). DEF_NOEVENT has no
/// OscillationEventMeasurement, and DEF_TWOOUT names two outputs.
/// </summary>
public sealed class SourceRun() : SourceLocationRun([8.0, 5.0, 3.0], 0.2, null,
    ("DEF_NOEVENT", Phasors + "outputMeasurements=DEF-ALARM"),
    ("DEF_TWOOUT", Phasors + "outputMeasurements={DEF-ALARM;OSC-ALARM}; OscillationEventMeasurement=OSC-ALARM"));

/// <summary>
/// Every class marked [Collection("Settings")] shares this definition, so their fixtures and tests
/// run one at a time.
/// </summary>
[CollectionDefinition("Settings", DisableParallelization = true)]
public class SettingsCollection;

[Collection("Settings")]
public class DEFComputationJobTests(SourceRun run) : IClassFixture<SourceRun>
{
    [Fact]
    public void TheOscillationAlarmGivesAComputationEventThatRanksTheSourceLineFirst()
    {
        EventDetails oscillation = Assert.Single(run.Events, row => row.Type == "oscillation");
        (EventDetails row, ComputationDetails details) = run.Computation ?? throw new Xunit.Sdk.XunitException("No DEFComputation event.\n" + string.Join("\n", run.Log));

        // Start (Value 1) and end (Value 0) alarms of one event span the data: 40 s before the alarm to 26 s after.
        Assert.Equal(oscillation.EventGuid, details.OscillationID);
        // The computation starts 40 s before the oscillation event's start, truncated to whole
        // seconds; for example, 55.4 s gives 15.0 s.
        Assert.Equal(oscillation.StartTime.AddSeconds(-40).AddTicks(-(oscillation.StartTime.Ticks % TimeSpan.TicksPerSecond)), row.StartTime);
        Assert.Equal(new DateTime(2024, 1, 1, 0, 1, 17), row.EndTime);

        // The study interval begins as the oscillation does (45 s) and holds at least 4 cycles.
        DateTime studyStart = details.AlarmTime.AddSeconds(details.StudyIntervalStart), studyEnd = details.AlarmTime.AddSeconds(details.StudyIntervalEnd);
        Assert.InRange(studyStart, new DateTime(2024, 1, 1, 0, 0, 44), new DateTime(2024, 1, 1, 0, 0, 48));
        // At 0.5 Hz, four cycles take 8 s.
        Assert.True((studyEnd - studyStart).TotalSeconds >= 8);
        Assert.Equal(DataStatus.Success, details.PMUStatus);

        // Energy flows out of LINE1 most, then LINE2 (5 MW lagging 50°), then LINE3 (3 MW lagging 70°), by both methods.
        Assert.Equal(["LINE1", "LINE2", "LINE3"], Ranked(details, details.CDEF_DECurve));
        // For each line, the CPSD ranking sums the four P and Q terms against voltage angle and
        // magnitude before ranking.
        Assert.Equal(["LINE1", "LINE2", "LINE3"], Ranked(details, details.CPSD_P_VPHA.Select((p, i) => p + details.CPSD_P_VPHM[i] + details.CPSD_Q_VPHA[i] + details.CPSD_Q_VPHM[i]).ToArray()));
        // LINE2's value, the second entry in the curve.
        Assert.InRange(details.CDEF_DECurve[1], 0.3, 0.5);
        Assert.Equal(SourceType.MWControl, details.SourceType);
        Assert.Equal("SUB1 - LINE1", details.TriggerEMSName);

        string report = File.ReadAllText(Assert.Single(run.Reports));
        // The file is named after the computation's StartTime as yyyy-MM-ddTHH.mm.ss with a .txt
        // extension.
        Assert.Equal(row.StartTime.ToString("yyyy-MM-ddTHH.mm.ss") + ".txt", Path.GetFileName(run.Reports[0]));
        // Under the DE(MW) header, the first row is LINE1, written SUB1__LINE1, with 1.000.
        Assert.Matches(@"DE\(MW\)\r?\nSUB1__LINE1,1\.000,", report);
        Assert.Contains("Active power control loop", report);
        // StartsWith takes the expected prefix first, so the status must begin with the whole
        // report text.
        Assert.StartsWith(report, run.Status);
    }

    [Fact]
    public void SettingsThatTheComputationRefusesAreReported()
    {
        Assert.Contains("[DEF_NOEVENT] Initialization failed: At least 1 valid event measurement is required.", run.Log);
        Assert.Contains("[DEF_TWOOUT] Initialization failed: Only up to 1 output measurement is allowed.", run.Log);
        // Order() makes the check independent of the session's adapter order; the two refused rows
        // are absent.
        Assert.Equal(["DEF", "LINES", "OSC"], run.Adapters.Order());
    }

    /// <summary>
    /// Pairs each DE value with its line index, sorts by value in descending order and maps the
    /// indices to LineNames, so the line with the most energy comes first; de must follow
    /// LineNames' order.
    /// </summary>
    private static string[] Ranked(ComputationDetails details, double[] de) =>
        de.Select((value, line) => (value, line)).OrderByDescending(item => item.value).Select(item => details.LineNames[item.line].Line).ToArray();
}
