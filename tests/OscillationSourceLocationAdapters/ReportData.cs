using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Gemstone.Configuration;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Diagnostics;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Model;
using OscillationDetection;
using OscillationSourceLocationAdapters;
using OscillationSourceLocationAdapters.Model;

namespace Tests.SourceLocationReports;

/// <summary>
/// A configuration database made from the program's schema, with alarm measurements, adapter rows and events in
/// EventDetails, and a run of the program's session in which a CSV replay raises the alarms of given events. The
/// adapters read the events through the program's settings, which point at this database.
/// </summary>
public sealed class ReportData : ConfigDatabase
{
    public static readonly DateTime AlarmTime = new(2024, 1, 1, 0, 3, 0, DateTimeKind.Utc);

    private static readonly JsonSerializerOptions s_json = new() { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
    private readonly List<(string tag, Guid id)> m_alarms = [];

    public ReportData() : base("osl") { }

    public ConcurrentBag<string> Log { get; } = [];

    public EventDetails[] Events { get; private set; } = [];

    public string WriteFile(string name, string text)
    {
        string path = Path.Combine(Folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    public void AddMeasurement(string pointTag)
    {
        using AdoDataConnection connection = new(ConnectionString);
        connection.ExecuteNonQuery("INSERT INTO Measurement(SignalID, PointTag, SignalTypeID) VALUES({0}, {1}, (SELECT ID FROM SignalType WHERE Acronym = 'ALRM'))", Guid.NewGuid(), pointTag);
    }

    /// <summary>Writes an event into EventDetails, as the session writes the events of alarms.</summary>
    public Guid AddEvent<T>(T details, DateTime? endTime = null) where T : IEventType
    {
        Guid id = Guid.NewGuid();
        using AdoDataConnection connection = new(ConnectionString);
        new TableOperations<EventDetails>(connection).AddNewRecord(new EventDetails { EventGuid = id, Type = AlarmMeasurementExtension.GetType<T>(), Details = JsonSerializer.Serialize(details, s_json), StartTime = AlarmTime, EndTime = endTime });
        return id;
    }

    /// <summary>Has the replay raise the alarm of event <paramref name="id"/> on the measurement <paramref name="pointTag"/>.</summary>
    public void RaiseAlarm(string pointTag, Guid id) => m_alarms.Add((pointTag, id));

    /// <summary>
    /// Runs the session with the adapter rows and a replay of the alarms (one row each) until
    /// <paramref name="done"/> holds for the log (or the files written) or <paramref name="seconds"/> have passed.
    /// </summary>
    public void Run(Func<IReadOnlyCollection<string>, bool> done, int seconds = 60)
    {
        string[] tags = m_alarms.Select(alarm => alarm.tag).Distinct().ToArray();
        StringBuilder csv = new("Timestamp," + string.Join(",", tags) + Environment.NewLine);

        for (int i = 0; i < m_alarms.Count; i++)
            csv.AppendLine(AlarmTime.AddSeconds(i).ToString("O", CultureInfo.InvariantCulture) + "," + string.Join(",", tags.Select(tag => tag == m_alarms[i].tag ? m_alarms[i].id.ToString() : "")));

        AddAdapter("CustomInputAdapter", "REPLAY", "PhasorProtocolAdapters.CsvReplayAdapter", $"FileName={WriteFile("alarms.csv", csv.ToString())}");
        Settings.Initialize([$"System:ConnectionString={ConnectionString}", "System:DefaultFrameRate=30"]);
        Logger.MessageLogged += OnLog;

        try
        {
            using AdapterSession session = new(ConnectionString);
            session.Start();
            for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); !done(Log) && DateTime.UtcNow < end;)
                Thread.Sleep(50);
        }
        finally
        {
            Logger.MessageLogged -= OnLog;
        }

        using AdoDataConnection reader = new(ConnectionString);
        Events = new TableOperations<EventDetails>(reader).QueryRecords().ToArray();
    }

    private void OnLog(MessageLevel level, string message) => Log.Add(message);

    public static OscillationAlarm Oscillation(double frequency = 0.8) => new()
    {
        Name = "OSC", Frequency = frequency, Magnitude = 30.0, AlarmTime = AlarmTime, DeviceLabel = "SUB1", PhasorLabel = "LINE1",
        CurrentTag = "SUB1:I1", Tags = ["SUB1:I1"], LatLong = [[30.0, -80.0]], Data = []
    };

    /// <summary>A DEF computation of an oscillation of 0.8 Hz seen on two lines, SUB1's the source by CDEF.</summary>
    public static ComputationDetails Computation(Guid oscillationID, double pMagnitude = 30.0, double qMagnitude = 5.0) => new()
    {
        LineNames = [new EMSName { Substation = "SUB1", Line = "LINE1" }, new EMSName { Substation = "SUB2", Line = "LINE2" }],
        MethodFlag = DEMethod.CDEF, PMUStatus = DataStatus.Success, TimeStatus = DataStatus.Success, TrippingStatus = DataStatus.Success,
        AlarmTime = AlarmTime, DataStart = AlarmTime.AddSeconds(-60), DataEnd = AlarmTime, StudyIntervalStart = -60, StudyIntervalEnd = 0,
        Frequency = 0.8, LatLong = [[30.0, -80.0]], CPSD_P_VPHA = [0.1, 0.3], CPSD_P_VPHM = [0.0, 0.0], CPSD_Q_VPHA = [0.0, 0.0], CPSD_Q_VPHM = [0.0, 0.0],
        PMagDesc = [new MagnitudeInfo { Substation = "SUB1", Line = "LINE1", Magnitude = pMagnitude }],
        QMagDesc = [new MagnitudeInfo { Substation = "SUB2", Line = "LINE2", Magnitude = qMagnitude }],
        CDEF_Normalizer = 1e6, CDEF_DECurve = [0.9, -0.1], CDEF_DECurvePF = [0.5, 0.0], CDEF_DECurvePV = [0.4, -0.1], CDEF_DECurveQF = [0.0, 0.0], CDEF_DECurveQV = [0.0, 0.0],
        SourceType = SourceType.MWControl, SpectraPeaks = new SpectraPeaks { Frequency_Hz = [0.8], Energy_pu = [1.0] },
        ActiveTriggerPower = Enumerable.Range(0, 600).Select(i => 100.0 + pMagnitude / 2 * Math.Sin(2 * Math.PI * 0.8 * i / 10.0)).ToArray(),
        TriggerEMSName = "SUB1__LINE1", OscillationID = oscillationID
    };
}
