/*
 * Runs the oscillation detector once over a two-PMU replay in which only PMU1's line oscillates.
 * It then checks the single stored event, its JSON details, the HTML report, the logged detection
 * steps and the adapter status. Three detector rows and the replay input are registered before the
 * session starts. A logger handler collects messages and signals when the replay ends. The status
 * is read from the live session, and events are read from the database afterwards. The rows with
 * zero or two outputs are expected to fail initialization.
 */
using System.Text.Json;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Diagnostics;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Model;

namespace Tests.Oscillation;

/// <summary>
/// Classes in the "Oscillation" collection are not run in parallel with one another.
/// </summary>
[Collection("Oscillation")]
public class OscillationJobTests
{
    [Fact]
    public void SustainedOscillationOpensAndClosesAnEventWithReportLogsAndStatus()
    {
        using OscillationData data = new(2);
        string reports = Path.Combine(data.Folder, "reports");
        // Sets the band's frequency limits, its magnitude thresholds and a 12.5 s duration
        // threshold, with reports written under the data folder.
        string settings = OscillationData.Inputs + $"SubBandOscillationFrequency=0.2,3; SubBandOscillationMagnitudeThreshold=2,2; SubBandOscillationDurationThreshold=12.5; ReportFolder={reports}; ";
        // PMU1's line oscillates at 0.8 Hz with 5 MW from 40 s to 85 s; PMU2 stays calm, with noise only.
        string csv = data.WriteCsv(130, (pmu, time) => pmu == 1 ? OscillationData.Sine(time, 5.0, 0.8, 40, 85) : 0.0);
        data.AddAdapter("CustomActionAdapter", "OSC", "OscillationDetection.OscillationDetection", settings + "outputMeasurements=OSC!ALARM");
        // Has no outputMeasurements key, so this row is expected to be refused.
        data.AddAdapter("CustomActionAdapter", "OSC_NOOUT", "OscillationDetection.OscillationDetection", settings);
        data.AddAdapter("CustomActionAdapter", "OSC_TWOOUT", "OscillationDetection.OscillationDetection", settings + "outputMeasurements={OSC!ALARM;OSC!ALARM2}");
        data.AddAdapter("CustomInputAdapter", "OSC_PMUS", "PhasorProtocolAdapters.CsvReplayAdapter", $"FileName={csv}");

        // A plain List, so every add is made under a lock because messages may arrive on other
        // threads.
        List<string> log = [];
        string? status = null;
        ManualResetEventSlim replayed = new();

        void OnLog(MessageLevel level, string message)
        {
            lock (log)
                log.Add(message);

            if (message.StartsWith("[OSC_PMUS] Replay"))
                replayed.Set();
        }

        Logger.MessageLogged += OnLog;

        try
        {
            using AdapterSession session = new(data.ConnectionString);
            session.Start();
            Assert.True(replayed.Wait(TimeSpan.FromSeconds(120)), "The replay did not finish.");
            // Read inside the using block, while the session is still running.
            status = session.Adapters.Single(adapter => adapter.Name == "OSC").Status;
        }
        finally
        {
            Logger.MessageLogged -= OnLog;
        }

        using AdoDataConnection connection = new(data.ConnectionString);
        // Exactly one event: PMU2 stays calm and the refused rows record nothing.
        EventDetails oscillation = Assert.Single(new TableOperations<EventDetails>(connection).QueryRecords());
        Assert.Equal("oscillation", oscillation.Type);

        // The start is when the duration threshold was reached; the end is back-dated to when the oscillation faded.
        Assert.InRange((oscillation.StartTime - OscillationData.Start).TotalSeconds, 40 + 12.5 - 3, 40 + 12.5 + 3);
        Assert.InRange((oscillation.EndTime!.Value - OscillationData.Start).TotalSeconds, 85 - 5, 85 + 5);

        using JsonDocument details = JsonDocument.Parse(oscillation.Details);
        JsonElement alarm = details.RootElement;
        // Frequency and magnitude are checked against the injected 0.8 Hz and 5 MW.
        Assert.InRange(alarm.GetProperty("Frequency").GetDouble(), 0.78, 0.82);
        Assert.InRange(alarm.GetProperty("Magnitude").GetDouble(), 4.0, 5.5);
        Assert.Equal(("Substation 1", "Line 1", "PMU1:IM"), (alarm.GetProperty("DeviceLabel").GetString(), alarm.GetProperty("PhasorLabel").GetString(), alarm.GetProperty("CurrentTag").GetString()));

        // The report name begins with the band in brackets to two decimals; only * and ? are
        // wildcards in the pattern, so the brackets match literally.
        string report = Assert.Single(Directory.GetFiles(reports, "[0.20-3.00]*.html"));
        Assert.Contains("Sustained Oscillation", File.ReadAllText(report));

        // The vote, the FFT result and both notifications are logged.
        Assert.Contains(log, message => message.Contains("Sustained disturbance detected") && message.Contains("PMU1_LINE I_P"));
        Assert.Contains(log, message => message.Contains("PMU1_LINE I_PA[F0.80"));
        Assert.Contains(log, message => message.Contains("***Notify Start"));
        Assert.Contains(log, message => message.Contains("***Notify End"));

        // The status still describes the last alarm after its event has ended.
        Assert.Contains("Last Oscillation Detected at", status);
        Assert.Contains("Alarm location: Substation 1__Line 1", status);
        Assert.Contains("Alarm frequency: 0.8 Hz", status);

        // Both refused rows log the same text; StartsWith allows anything that follows it.
        Assert.Contains(log, message => message.StartsWith("[OSC_NOOUT] Initialization failed: Exactly one output measurement must be specified"));
        Assert.Contains(log, message => message.StartsWith("[OSC_TWOOUT] Initialization failed: Exactly one output measurement must be specified"));
    }
}
