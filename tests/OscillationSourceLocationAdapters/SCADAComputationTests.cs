/*
 * Runs one shared session in which an archive of per-second generator MW and MVAR samples feeds
 * three SCADA computation adapters, then checks the identification events, report file and log
 * they leave behind. ScadaRun builds the archive, mapping and classification files, registers
 * measurements and adapters, adds an oscillation event with two computation events, raises one
 * alarm per computation and runs until both working adapters report sending their output alarm.
 * Most tests only read that finished state through Identification and the log; three call adapter
 * and loader methods directly or build their own ReportData.
 */
using System.Globalization;
using System.Text;
using Gemstone.Numeric;
using Gemstone.Timeseries.Model;
using Newtonsoft.Json;
using OscillationSourceLocationAdapters;
using OscillationSourceLocationAdapters.Model;

namespace Tests.SourceLocationReports;

/// <summary>
/// The session run once with the PI stand-in over an archive of four generators and SCADA adapters taking DEF
/// computation alarms: ST2's G2 oscillates in MW and MVAR, G1 runs at 100 MW with 5 MVAR, G3 at 10 MW with 80 MVAR,
/// G4 oscillates in MW at 3 MVAR. SCADA ranks G1–G3; SCADA_LOWQ ranks G1 and G4, whose MVARs are all below the
/// 50 MW/MVAR threshold; SCADA_NOMAP names a mapping file that does not exist.
/// </summary>
public sealed class ScadaRun : IDisposable
{
    public ScadaRun()
    {
        // The archive's column names must match the MW and MVAR columns named in the mapping
        // files.
        StringBuilder archive = new("Timestamp,G1_MW,G1_MVAR,G2_MW,G2_MVAR,G3_MW,G3_MVAR,G4_MW,G4_MVAR" + Environment.NewLine);

        // This gives 191 rows, one per second from 180 s before the alarm to 10 s after. The
        // analysis window checked later starts at -120 s, so the archive covers it with room to
        // spare.
        for (int t = -180; t <= 10; t++)
        {
            // Values follow the header order: G1 MW, G1 MVAR, G2 MW, G2 MVAR, G3 MW, G3 MVAR, G4
            // MW, G4 MVAR. G2's two sides share a 0.1 Hz period, with MVAR shifted by one radian.
            // G1 and G3 move by only 0.2 and 0.5 around flat levels, and G4's MW swings at 0.05
            // Hz.
            double[] values = [100.0 + 0.2 * Math.Sin(0.7 * t), 5.0, 200.0 + 20.0 * Math.Sin(2 * Math.PI * 0.1 * t), 60.0 + 10.0 * Math.Sin(2 * Math.PI * 0.1 * t + 1.0),
                10.0, 80.0 + 0.5 * Math.Sin(0.3 * t), 150.0 + 15.0 * Math.Sin(2 * Math.PI * 0.05 * t), 3.0];
            // Round-trip timestamps and invariant numbers keep the file readable whatever the
            // current culture.
            archive.AppendLine(ReportData.AlarmTime.AddSeconds(t).ToString("O", CultureInfo.InvariantCulture) + "," + string.Join(",", values.Select(value => value.ToString(CultureInfo.InvariantCulture))));
        }

        const string Header = "Station,Generator,MW,MVAR\n";
        string mapping = Data.WriteFile("mapping.csv", Header + "ST1,G1,G1_MW,G1_MVAR\nST2,G2,G2_MW,G2_MVAR\nST3,G3,G3_MW,G3_MVAR\n");
        // The empty line sits between two rows. The low-MVAR test expects exactly G4 and G1, so
        // that line yields no generator.
        string lowQMapping = Data.WriteFile("mapping-lowq.csv", Header + "ST1,G1,G1_MW,G1_MVAR\n\nST4,G4,G4_MW,G4_MVAR\n");
        // There is a single classification row, for ST2 G2, with two lines and two D values. The
        // culture test reads this same file back.
        string classification = Data.WriteFile("classification.csv", "ID,Enabled,Area,Station,Generator,L1,L2,D1,D2\n1,1,A1,ST2,G2,SUB1__LINE1,SUB2__LINE2,0.9,-0.1\n");
        string common = $"ClassificationFile={classification}; framesPerSecond=30; ";

        // Measurements are added before the adapters whose input and output keys name them.
        foreach (string tag in new[] { "DEF-ALARM", "DEF-ALARM2", "SCADA-ALARM", "SCADA-ALARM2" })
            Data.AddMeasurement(tag);

        Data.AddAdapter("CustomActionAdapter", "PI", "PIAdapters.PIBufferAdapter", $"FileName={Data.WriteFile("pi.csv", archive.ToString())}");
        Data.AddAdapter("CustomActionAdapter", "SCADA", "OscillationSourceLocationAdapters.SCADAComputationAdapter", common + $"inputMeasurementKeys=DEF-ALARM; outputMeasurements=SCADA-ALARM; SCADAMappingFile={mapping}; ReportFolder={ReportFolder}");
        Data.AddAdapter("CustomActionAdapter", "SCADA_LOWQ", "OscillationSourceLocationAdapters.SCADAComputationAdapter", common + $"inputMeasurementKeys=DEF-ALARM2; outputMeasurements=SCADA-ALARM2; SCADAMappingFile={lowQMapping}; ReportFolder={ReportFolder}-lowq");
        // This adapter listens on the same alarm as SCADA but has no readable mapping file. It
        // never sends an output alarm and only leaves its failed initialization in the log.
        Data.AddAdapter("CustomActionAdapter", "SCADA_NOMAP", "OscillationSourceLocationAdapters.SCADAComputationAdapter", common + $"inputMeasurementKeys=DEF-ALARM; outputMeasurements=SCADA-ALARM; SCADAMappingFile={Path.Combine(Data.Folder, "none.csv")}");

        // Both computations point at one oscillation event. Each is raised on its own alarm, so
        // each working adapter handles exactly one.
        Guid oscillation = Data.AddEvent(ReportData.Oscillation());
        Computation = Data.AddEvent(ReportData.Computation(oscillation));
        LowQComputation = Data.AddEvent(ReportData.Computation(oscillation));
        Data.RaiseAlarm("DEF-ALARM", Computation);
        Data.RaiseAlarm("DEF-ALARM2", LowQComputation);
        // The run stops once two output alarms are logged, one from SCADA and one from SCADA_LOWQ.
        // A third never comes because SCADA_NOMAP failed to start.
        Data.Run(log => log.Count(message => message.Contains("SCADA output alarm was sent.")) == 2);
    }

    public ReportData Data { get; } = new();

    /// <summary>
    /// SCADA writes its report here, and SCADA_LOWQ writes to the same path with -lowq appended.
    /// </summary>
    public string ReportFolder => Path.Combine(Data.Folder, "scada");

    public Guid Computation { get; }

    public Guid LowQComputation { get; }

    /// <summary>Gets the SCADA identification published for the computation <paramref name="computationID"/>.</summary>
    public SCADAIdentificationDetails Identification(Guid computationID)
    {
        // Assert.Single fails if no identification or more than one matches the computation, so it
        // also checks that each alarm produced exactly one event.
        EventDetails[] events = Data.Events.Where(details => details.Type == "DEFSCADAIdentification").ToArray();
        return Assert.Single(events.Select(details => JsonConvert.DeserializeObject<SCADAIdentificationDetails>(details.Details)!), details => details.ComputationID == computationID);
    }

    public void Dispose() => Data.Dispose();
}

/// <summary>
/// Classes in one collection don't run in parallel, which matters for the culture change made
/// below.
/// </summary>
[Collection("Settings")]
public class SCADAComputationTests(ScadaRun run) : IClassFixture<ScadaRun>
{
    [Fact]
    public void TheOscillatingGeneratorRanksFirstInTheEventAndTheReport()
    {
        SCADAIdentificationDetails identification = run.Identification(run.Computation);

        // A rank item's Line holds the generator name.
        Assert.Equal(("ST2", "G2"), (identification.Rank![0].Substation, identification.Rank[0].Line));
        Assert.Equal(1.0, identification.Rank[0].MWIndex, 6);
        // The window starts 120 s before the alarm, 60 s after the archive's first sample.
        Assert.Equal(ReportData.AlarmTime.AddSeconds(-120), identification.AnalysisStart);
        Assert.Equal(0.8, identification.Frequency);

        string report = File.ReadAllText(Path.Combine(run.ReportFolder, "2024-01-01T00.01.00.txt"));
        Assert.StartsWith("~~~SCADA pattern recognition results~~~", report);
        // This is rank row 1 for ST2 G2, with its MW index written to three decimals.
        Assert.Contains("1,ST2,G2,1.000,", report);
    }

    [Fact]
    public void MWAndMVARArePairedByGenerator()
    {
        SCADARankDetails[] rank = run.Identification(run.Computation).Rank!;

        // G1's MVAR and G3's MW never pass the threshold: the two filtered matrices keep different generators.
        Assert.Equal(["G2", "G1", "G3"], rank.Select(item => item.Line));
        Assert.InRange(rank[0].MVARIndex, 0.3, 0.7);
        // The first value of each side is the archive sample at -120 s, the window's first second,
        // which ties the MW and MVAR values to G2's own columns.
        Assert.Equal(60.0 + 10.0 * Math.Sin(2 * Math.PI * 0.1 * -120 + 1.0), rank[0].MVARValues[0], 6);
        Assert.Equal(200.0 + 20.0 * Math.Sin(2 * Math.PI * 0.1 * -120), rank[0].MWValues[0], 6);
        // G1's MVAR of 5 is below the threshold, so its MVAR index is 0 and it carries no MVAR
        // values.
        Assert.Equal(0.0, rank[1].MVARIndex);
        Assert.Empty(rank[1].MVARValues);
        Assert.InRange(rank[1].MWIndex, 0.0, 0.05);
        // G3's MW of 10 is below the threshold too, yet the item still keeps G3's own substation.
        Assert.Equal((0.0, "ST3"), (rank[2].MWIndex, rank[2].Substation));
        Assert.InRange(rank[2].MVARIndex, 0.0, 0.05);
    }

    [Fact]
    public void ASideBelowTheThresholdEverywhereLeavesTheOtherSideToRank()
    {
        SCADARankDetails[] rank = run.Identification(run.LowQComputation).Rank!;

        // G4's MW swing puts it ahead of G1. With every MVAR at 5 or 3, only MW decides the order.
        Assert.Equal(["G4", "G1"], rank.Select(item => item.Line));
        Assert.All(rank, item => Assert.Equal(0.0, item.MVARIndex));
    }

    [Fact]
    public void MileageIsTheSumOfTheDetrendedSteps()
    {
        // The adapter is built directly, outside any session.
        SCADAComputationAdapter adapter = new() { RemoveTrendFlag = TrendMethod.SubtractAverage };

        // For each column, the result is the sum of absolute steps between rows. For example,
        // 1→3→2 gives 2 + 1 = 3, the constant 5s give 0, and 0→2→0 gives 2 + 2 = 4. Subtracting
        // the column average moves every value alike, so the steps are unchanged.
        Assert.Equal([3.0, 0.0, 4.0], adapter.GetMileage(new Matrix<double>([[1.0, 5.0, 0.0], [3.0, 5.0, 2.0], [2.0, 5.0, 0.0]])));
    }

    [Fact]
    public void TheClassificationFileIsReadWithItsDecimalPointInAnyCulture()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        // fr-FR uses a comma as its decimal separator, so a culture-bound parse of 0.9 would not
        // give 0.9.
        CultureInfo.CurrentCulture = new CultureInfo("fr-FR");

        try
        {
            (_, Matrix<double> values) = DELabel.LoadFromClassificationFile(Path.Combine(run.Data.Folder, "classification.csv"));
            Assert.Equal([0.9, -0.1], values[0]);
        }
        finally
        {
            // Restoring the culture keeps later tests on the culture they started with.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void AMissingMappingFileKeepsTheAdapterOut()
    {
        // The failure is logged with the adapter's name and the missing path.
        Assert.Contains(run.Data.Log, message => message.StartsWith("[SCADA_NOMAP] Initialization failed: SCADA mapping file") && message.Contains("none.csv"));
    }

    [Fact]
    public void WithoutThePIAdapterTheComputationIsSkipped()
    {
        using ReportData data = new();
        // This is a fresh session without any archive adapter.
        data.AddMeasurement("DEF-ALARM");
        data.AddMeasurement("SCADA-ALARM");
        string mapping = data.WriteFile("mapping.csv", "Station,Generator,MW,MVAR\nST1,G1,G1_MW,G1_MVAR\n");
        string classification = data.WriteFile("classification.csv", "ID,Enabled,Area,Station,Generator,L1,D1\n1,1,A1,ST1,G1,SUB1__LINE1,1.0\n");
        data.AddAdapter("CustomActionAdapter", "SCADA", "OscillationSourceLocationAdapters.SCADAComputationAdapter", $"inputMeasurementKeys=DEF-ALARM; outputMeasurements=SCADA-ALARM; SCADAMappingFile={mapping}; ClassificationFile={classification}; framesPerSecond=30");
        data.RaiseAlarm("DEF-ALARM", data.AddEvent(ReportData.Computation(data.AddEvent(ReportData.Oscillation()))));
        data.Run(log => log.Contains("[SCADA] PI Buffer Adapter is not available."), 20);

        Assert.Contains("[SCADA] PI Buffer Adapter is not available.", data.Log);
        // A skipped computation publishes no identification event.
        Assert.DoesNotContain(data.Events, details => details.Type == "DEFSCADAIdentification");
    }
}
