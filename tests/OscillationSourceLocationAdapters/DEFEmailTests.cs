/*
 * Checks the DEF e-mail adapter's messages against an in-process SMTP sink. MailRun seeds, for
 * each of seven names, four alarm measurements and the events they point at: an oscillation, a
 * computation, a SCADA ranking and, for some names, an identification and a visualization. It
 * raises those alarms and adds one e-mail row per name. It then runs until five mails are sent,
 * DOWN has given up and ORPHAN has logged its missing computation. Captured SMTP data is parsed
 * with MimeKit, and DEFEmailTests finds each message by its subject, which is the row's name.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using MimeKit;
using netDumbster.smtp;
using OscillationSourceLocationAdapters.Model;
using SkiaSharp;

namespace Tests.SourceLocationReports;

/// <summary>
/// The session run once with e-mail adapters taking the alarms of DEF computations and SCADA identifications,
/// sending to an SMTP sink on loopback: MAIL gets a computation and a SCADA identification (the job); FULL also
/// gets an identification and a visualization, so its oscillation is complete; CPSD gets an identification by
/// CPSD alone, with MaxRows=0 and the SCADA table limited by CDEF; ORPHAN gets a SCADA identification of a
/// computation that is not in EventDetails; DOWN sends to a port where no server listens; EMPTY and ZERO get a SCADA
/// identification with no ranked generator and with generators of no swing, their SCADA tables limited by CDEF.
/// </summary>
public sealed class MailRun : IDisposable
{
    /// <summary>
    /// Listens on loopback on a random port; every row except DOWN sends to it.
    /// </summary>
    private readonly SimpleSmtpServer m_server = Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();

    public MailRun()
    {
        // Binding to port 0 takes a free port from the OS, and stopping at once leaves a port
        // where nothing listens, for DOWN to fail against.
        TcpListener closed = new(IPAddress.Loopback, 0);
        closed.Start();
        int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        // FULL's visualization event names this file, which its mail attaches as the CDEF image.
        string image = Data.WriteFile("oneline.jpg", "one-line image");
        // Each row gets its own subject and output folder from its name, and the text ends in "; "
        // so extra keys can be appended.
        string Settings(string name, string alarms, int port) =>
            $"AlarmMeasurements={{{alarms}}}; From=osl@localhost; ToRecipients=ops@localhost; Subject={name}; SmtpServer=127.0.0.1:{port}; MaximumWaitTime=1; OutputDirectory={Path.Combine(Data.Folder, name)}; ";

        // Every name gets the same event chain, and the branches below vary it per name.
        foreach (string name in new[] { "MAIL", "FULL", "CPSD", "ORPHAN", "DOWN", "EMPTY", "ZERO" })
        {
            // NAME-DEF, NAME-SCADA, NAME-ID and NAME-VIS exist for every name, though each row
            // subscribes to only some of them.
            foreach (string alarm in new[] { "DEF", "SCADA", "ID", "VIS" })
                Data.AddMeasurement($"{name}-{alarm}");

            Guid oscillation = Data.AddEvent(ReportData.Oscillation());
            // ORPHAN's computation ID is a new GUID that is never stored and its DEF alarm is not
            // raised, so its SCADA event refers to a computation absent from EventDetails.
            Guid computation = name == "ORPHAN" ? Guid.NewGuid() : Data.AddEvent(ReportData.Computation(oscillation));
            if (name != "ORPHAN")
                Data.RaiseAlarm($"{name}-DEF", computation);

            SCADAIdentificationDetails scada = ScadaIdentification(computation);
            if (name == "EMPTY")
                scada.Rank = [];
            if (name == "ZERO")
                Array.ForEach(scada.Rank!, rank => rank.MWIndex = rank.MVARIndex = 0.0);
            Data.RaiseAlarm($"{name}-SCADA", Data.AddEvent(scada));

            if (name is "FULL" or "CPSD")
                Data.RaiseAlarm($"{name}-ID", Data.AddEvent(Identification(computation, name == "FULL")));

            if (name == "FULL")
                Data.RaiseAlarm($"{name}-VIS", Data.AddEvent(new VisualInformation { CDEFFileName = image, CPSDFileName = "", ComputationID = computation }));
        }

        Data.AddAdapter("CustomActionAdapter", "MAIL", "OscillationSourceLocationAdapters.DEFEmailAdapter", Settings("MAIL", "MAIL-DEF;MAIL-SCADA", m_server.Configuration.Port));
        Data.AddAdapter("CustomActionAdapter", "FULL", "OscillationSourceLocationAdapters.DEFEmailAdapter", Settings("FULL", "FULL-DEF;FULL-SCADA;FULL-ID;FULL-VIS", m_server.Configuration.Port) + "MaximumWaitTime=60");
        // MaxRows=0 and a SCADA table limited by CDEF.
        Data.AddAdapter("CustomActionAdapter", "CPSD", "OscillationSourceLocationAdapters.DEFEmailAdapter", Settings("CPSD", "CPSD-DEF;CPSD-SCADA;CPSD-ID", m_server.Configuration.Port) + "MaxRows=0; SCADASignalSelection=CDEF");
        Data.AddAdapter("CustomActionAdapter", "ORPHAN", "OscillationSourceLocationAdapters.DEFEmailAdapter", Settings("ORPHAN", "ORPHAN-SCADA", m_server.Configuration.Port));
        // Sends to the closed port with Retries=3.
        Data.AddAdapter("CustomActionAdapter", "DOWN", "OscillationSourceLocationAdapters.DEFEmailAdapter", Settings("DOWN", "DOWN-DEF;DOWN-SCADA", closedPort) + "Retries=3");
        foreach (string name in new[] { "EMPTY", "ZERO" })
            Data.AddAdapter("CustomActionAdapter", name, "OscillationSourceLocationAdapters.DEFEmailAdapter", Settings(name, $"{name}-DEF;{name}-SCADA", m_server.Configuration.Port) + "SCADASignalSelection=CDEF");

        // The condition Run is given: five successes (MAIL, FULL, CPSD, EMPTY, ZERO), DOWN's
        // give-up line and ORPHAN's missing-computation line.
        Data.Run(log => log.Count(message => message.EndsWith("Email was sent successfully.")) == 5 && log.Contains("[DOWN] Failed to send email after 3 attempts. Giving up.") &&
            log.Any(message => message.StartsWith("[ORPHAN] Could not find computation details")));

        // Latin1 maps each char from U+0000 to U+00FF back to one byte, so MimeKit parses the
        // bytes as they were received.
        Mails = m_server.ReceivedEmail.Select(mail => MimeMessage.Load(new MemoryStream(Encoding.Latin1.GetBytes(mail.Data)))).ToArray();
    }

    public ReportData Data { get; } = new();

    public MimeMessage[] Mails { get; }

    /// <summary>
    /// Subjects equal row names, so Assert.Single fails if a row sent no mail or more than one.
    /// </summary>
    public MimeMessage Mail(string subject) => Assert.Single(Mails, mail => mail.Subject == subject);

    /// <summary>
    /// Decodes the attachment's transfer encoding and reads the result as UTF-8; the cast throws
    /// for a multipart entity.
    /// </summary>
    public static string Text(MimeEntity attachment)
    {
        using MemoryStream stream = new();
        ((MimePart)attachment).Content.DecodeTo(stream);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>A SCADA ranking of two generators, ST2's G2 swinging 20 MW and 10 MVAR over 121 s.</summary>
    private static SCADAIdentificationDetails ScadaIdentification(Guid computation) => new()
    {
        AnalysisStart = ReportData.AlarmTime.AddSeconds(-120), AnalysisEnd = ReportData.AlarmTime, Frequency = 0.8, AlarmTime = ReportData.AlarmTime, LatLong = [], NormBase = 250.0, ComputationID = computation,
        Rank =
        [
            new SCADARankDetails { Substation = "SUB2", Line = "G2", MWIndex = 1.0, MVARIndex = 0.5, MWValues = Wave(200.0, 20.0), MVARValues = Wave(60.0, 10.0) },
            new SCADARankDetails { Substation = "SUB1", Line = "G1", MWIndex = 0.2, MVARIndex = 0.0, MWValues = Wave(100.0, 1.0), MVARValues = [] }
        ]
    };

    /// <summary>
    /// With byCDEF false, Rank_CDEF stays null; both ranks share one RankDetails instance.
    /// </summary>
    private static IdentificationDetails Identification(Guid computation, bool byCDEF)
    {
        RankDetails rank = new() { Probability = 0.834, Area = "A1", Station = "ST2", Unit = "G2", Message = "", NumberOfSubstations = 1, MaxRank = 1.0, Correlation = 0.95 };
        return new IdentificationDetails { Rank_CDEF = byCDEF ? rank : null!, Rank_CPSD = rank, Frequency = 0.8, AlarmTime = ReportData.AlarmTime, LatLong = [], ComputationID = computation };
    }

    /// <summary>
    /// 121 samples, one per second, of a sine at 0.1 cycles per sample (a 10-sample period) around
    /// level.
    /// </summary>
    private static double[] Wave(double level, double swing) => Enumerable.Range(0, 121).Select(t => level + swing * Math.Sin(2 * Math.PI * 0.1 * t)).ToArray();

    public void Dispose()
    {
        m_server.Dispose();
        Data.Dispose();
    }
}

/// <summary>
/// Shares the Settings collection, so it runs apart from the other fixtures that use the program's
/// settings.
/// </summary>
[Collection("Settings")]
public class DEFEmailTests(MailRun run) : IClassFixture<MailRun>
{
    [Fact]
    public void OneMailPerOscillationCarriesTheReportAndThePlots()
    {
        MimeMessage mail = run.Mail("MAIL");

        Assert.Equal("ops@localhost", Assert.Single(mail.To.Mailboxes).Address);
        Assert.Contains("Alarm location: SUB1__LINE1", mail.TextBody);
        Assert.Contains("The source of oscillation is likely located in: Active power control loop", mail.TextBody);
        // Attachment order is the report CSV, then the MW plot, then the SCADA MW and MVAR plots,
        // each named with the alarm time as yyyyMMdd_HHmmss.
        Assert.Equal(["Report_DE20240101_000300.csv", "MW_20240101_000300.png", "SCADA_MW_20240101_000300.png", "SCADA_MVAR_20240101_000300.png"], mail.Attachments.Select(attachment => ((MimePart)attachment).FileName));

        string report = MailRun.Text(mail.Attachments.First());
        Assert.StartsWith("~~~~~~~~~~ Oscillation Analysis Report ~~~~~~~~~~~", report);
        Assert.Contains("SUB1__LINE1,0.900,0.500,0.000,0.000,0.400,0.900", report);
        // Rank 1 is SUB2's G2 with the seeded MWIndex 1.000 and MVARIndex 0.500.
        Assert.Contains("1,SUB2,G2,1.000,0.500", report);

        // Zip pairs the three images with the heights expected for them: 600 for the MW plot and
        // 300 for each SCADA plot.
        foreach ((MimeEntity attachment, int height) in mail.Attachments.Skip(1).Zip([600, 300, 300]))
        {
            using MemoryStream png = new();
            ((MimePart)attachment).Content.DecodeTo(png);
            using SKBitmap image = SKBitmap.Decode(png.ToArray());

            Assert.Equal((800, height), (image.Width, image.Height));
            // The curves are drawn in colour; axes, labels and background are grey.
            Assert.True(image.Pixels.Count(pixel => Math.Abs(pixel.Red - pixel.Blue) > 60) > 300, $"{((MimePart)attachment).FileName} shows no curve.");
        }
    }

    [Fact]
    public void ACompleteOscillationIsSentWithoutWaitingAndWithItsSource()
    {
        MimeMessage mail = run.Mail("FULL");

        // P0 rounds 0.834 to 83 and uses the current culture's percent pattern.
        Assert.Contains($"Source: Area=A1 (confidence={0.834:P0}) Station=ST2  Unit=G2", mail.TextBody);
        Assert.Contains("DE_SYVENOR_20240101_000300.jpg", mail.Attachments.Select(attachment => ((MimePart)attachment).FileName));
        Assert.Contains("~~~DE pattern recognition results ~~~", MailRun.Text(mail.Attachments.Single(attachment => ((MimePart)attachment).FileName.StartsWith("Report"))));
    }

    [Fact]
    public void AnIdentificationWithoutCDEFAndNoRowCapStillSendTheMail()
    {
        MimeMessage mail = run.Mail("CPSD");
        string report = MailRun.Text(mail.Attachments.Single(attachment => ((MimePart)attachment).FileName.StartsWith("Report")));

        // Without a CDEF rank the body has no Source line; the CPSD result appears only in the
        // report.
        Assert.DoesNotContain("Source:", mail.TextBody);
        Assert.Contains("CPSD method: Source: Area=A1", report);
        // Ordered by the CDEF value of the generators' stations: SUB1 (0.9) before SUB2 (-0.1).
        Assert.Contains("1,SUB1,G1,0.200,0.000" + Environment.NewLine + "2,SUB2,G2,1.000,0.500", report);
    }

    [Theory]
    [InlineData("EMPTY", "No,Station,Unit,MW_index,MVAR_index")]
    [InlineData("ZERO", "1,SUB1,G1,0.000,0.000")]
    public void ASCADARankingWithoutSwingsIsReportedWhenLimitedByCDEF(string name, string row)
    {
        string report = MailRun.Text(run.Mail(name).Attachments.Single(attachment => ((MimePart)attachment).FileName.StartsWith("Report")));

        // EMPTY leaves only the header row; ZERO lists G1 with both indices at zero.
        Assert.Contains(row, report);
        // Ensures that no NaN appears when there is nothing or only zero to scale by.
        Assert.DoesNotContain("NaN", report);
    }

    [Fact]
    public void NothingIsSentWithoutTheComputation()
    {
        Assert.DoesNotContain(run.Mails, mail => mail.Subject == "ORPHAN");
        Assert.Contains(run.Data.Log, message => message.StartsWith("[ORPHAN] Could not find computation details"));
    }

    [Fact]
    public void AnUnreachableServerIsTriedRetriesTimes()
    {
        // Retries=3 gives three logged attempt failures and no mail.
        Assert.Equal(3, run.Data.Log.Count(message => message.StartsWith("[DOWN] Failed to send email on attempt")));
        Assert.DoesNotContain(run.Mails, mail => mail.Subject == "DOWN");
    }
}
