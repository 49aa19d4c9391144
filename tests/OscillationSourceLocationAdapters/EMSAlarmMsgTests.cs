/*
 * A fixture adds three EMS adapters, each reading the identification alarm of its own event chain,
 * then runs the session once so the tests can only read what it left. It stores the oscillation
 * and computation events, raises one identification alarm per adapter, and stops on a condition
 * over the log and files. The three tests share that one run and check message files, the script's
 * marker and the log.
 */
using OscillationSourceLocationAdapters.Model;

namespace Tests.SourceLocationReports;

/// <summary>
/// The session run once with EMS adapters, each taking the identification alarm of one oscillation: EMS's
/// oscillation (0.8 Hz, 30 MW on SUB1's LINE1, 5 MVAr) goes on and its source is identified by CDEF, and a script
/// runs after the message; EMS_Q's (1.25 Hz, 40 MVAr on SUB2's LINE2) has ceased and has no CDEF identification;
/// EMS_NOCOMP's identification names a computation that is not in EventDetails.
/// </summary>
public sealed class EmsRun : IDisposable
{
    public EmsRun()
    {
        string marker = Path.Combine(Data.Folder, "script-ran");
        string script = Data.WriteFile("notify.sh", $"#!/bin/sh\necho ran > {marker}\n");
        // The script is started as a program, so it needs the owner's execute bit on Unix.
        File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        foreach (string name in new[] { "EMS", "EMS_Q", "EMS_NOCOMP" })
        {
            Data.AddMeasurement($"{name}-ID");
            // Only EMS gets a PowershellAction, so the marker file can come only from its message.
            Data.AddAdapter("CustomActionAdapter", name, "OscillationSourceLocationAdapters.EMSAlarmMsgAdapter", $"inputMeasurementKeys={name}-ID; OutputDirectory={Folder(name)}" + (name == "EMS" ? $"; PowershellAction={script}" : ""));
        }

        RankDetails source = new() { Probability = 0.9, Area = "A1", Station = "ST2", Unit = "G2", Message = "", NumberOfSubstations = 1 };
        Guid ongoing = Data.AddEvent(ReportData.Oscillation());
        Guid ceased = Data.AddEvent(ReportData.Oscillation(1.25), ReportData.AlarmTime.AddSeconds(90));
        Data.RaiseAlarm("EMS-ID", Data.AddEvent(Identification(Data.AddEvent(ReportData.Computation(ongoing)), source)));
        // The 5 MW and 40 MVAr swings make Q the larger one, which the EMS_Q message reports.
        Data.RaiseAlarm("EMS_Q-ID", Data.AddEvent(Identification(Data.AddEvent(ReportData.Computation(ceased, 5.0, 40.0)), null)));
        // A fresh Guid names a computation that no added event has.
        Data.RaiseAlarm("EMS_NOCOMP-ID", Data.AddEvent(Identification(Guid.NewGuid(), source)));

        // The run waits for all three results: EMS's script marker, EMS_Q's message file and
        // EMS_NOCOMP's log line.
        Data.Run(log => File.Exists(marker) && File.Exists(Path.Combine(Folder("EMS_Q"), FileName)) && log.Any(message => message.StartsWith("[EMS_NOCOMP] Could not find computation details")));
    }

    public const string FileName = "OscillationAlarm_20240101_000300";

    public ReportData Data { get; } = new();

    public string Folder(string name) => Path.Combine(Data.Folder, name);

    /// <summary>
    /// A null rank goes into both the CDEF and the CPSD ranks, which is how EMS_Q gets no source.
    /// </summary>
    private static IdentificationDetails Identification(Guid computation, RankDetails? rank) =>
        new() { Rank_CDEF = rank!, Rank_CPSD = rank!, Frequency = 0.8, AlarmTime = ReportData.AlarmTime, LatLong = [], ComputationID = computation };

    public void Dispose() => Data.Dispose();
}

[Collection("Settings")]
public class EMSAlarmMsgTests(EmsRun run) : IClassFixture<EmsRun>
{
    [Fact]
    public void TheMessageFileIsWrittenAndTheScriptRun()
    {
        Assert.Equal($"OSL {ReportData.AlarmTime} 30MW 0.800Hz SUB1@LINE1; Source:A1,ST2,G2; Ongoing", File.ReadAllText(Path.Combine(run.Folder("EMS"), EmsRun.FileName)));
        Assert.Equal("ran", File.ReadAllText(Path.Combine(run.Data.Folder, "script-ran")).Trim());
    }

    [Fact]
    public void TheMessageTellsTheLargerSwingAndACeasedOscillationWithoutSource()
    {
        Assert.Equal($"OSL {ReportData.AlarmTime} 40MVar 1.25Hz SUB2@LINE2; No source identified; Ceased", File.ReadAllText(Path.Combine(run.Folder("EMS_Q"), EmsRun.FileName)));
    }

    [Fact]
    public void WithoutTheComputationNothingIsWritten()
    {
        Assert.Contains(run.Data.Log, message => message.StartsWith("[EMS_NOCOMP] Could not find computation details using eventID"));
        // With no computation found, not even the output folder is made.
        Assert.False(Directory.Exists(run.Folder("EMS_NOCOMP")));
    }
}
