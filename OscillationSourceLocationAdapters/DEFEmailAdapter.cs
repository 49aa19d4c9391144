/*
 * Collects the separate database records that belong to one oscillation event and sends one email
 * about it, with a report, plots and one-line images attached. Each alarm measurement with value 1
 * names an event-details row. TryRetrieveEventDetails loads that row and follows its stored IDs
 * back to the computation and oscillation rows, and QueueMeasurementsForProcessing merges the
 * result into a pending Process keyed by the oscillation ID. A pending Process moves from the idle
 * queue to the process queue as soon as all five parts are present, or when SendAlarm reaches its
 * deadline, MaximumWaitTime seconds after its first row. ProcessEvent then drains the process
 * queue through SendEmail, which builds the body, writes the CSV report and PNG plots into
 * OutputDirectory and sends with retries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Gemstone;
using Gemstone.ComponentModel;
using Gemstone.ComponentModel.DataAnnotations;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Diagnostics;
using Gemstone.Numeric.EE;
using Gemstone.Net.Smtp;
using Gemstone.StringExtensions;
using Gemstone.Threading.SynchronizedOperations;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using Gemstone.Timeseries.Model;
using Gemstone.Timeseries.Model.DataAnnotations;
using Newtonsoft.Json;
using openHistorian.Adapters;
using OscillationDetection;
using OscillationSourceLocationAdapters.Model;
using PhasorProtocolAdapters;
using ScottPlot;
using static OscillationDetection.OscillationAlarmExtension;
using static OscillationSourceLocationAdapters.Model.ComputationDetailsExtension;
using static OscillationSourceLocationAdapters.Model.IdentificationDetailsExtensions;
using static OscillationSourceLocationAdapters.Model.SCADAIdentificationDetailsExtensions;
using ScottPlot.Plottables;
using MessageLevel = Gemstone.Diagnostics.MessageLevel;
using SignalType = Gemstone.Numeric.EE.SignalType;

namespace OscillationSourceLocationAdapters;
/// <summary>
/// Sends an email notification about an oscillation, including oscillation details and attached visualizations/reports.
/// </summary>
[Description("DEF Email Notifier: sends an email message including attachments about an oscillation.")]
public class DEFEmailAdapter : FacileActionAdapterBase
{
    #region [ Members ]

    /// <summary>
    /// Pending notification for one oscillation event, filled in as its records arrive.
    /// QueueMeasurementsForProcessing and SendAlarm both lock on the instance itself while they
    /// check and set Processed, so a Process is put on the process queue at most once.
    /// </summary>
    private class Process
    {
        /// <summary>
        /// Deadline in UTC ticks, set once when the first row of the event is queued. At this time
        /// SendAlarm moves the item on even if some parts are still missing.
        /// </summary>
        public Ticks ProcessBy;
        /// <summary>
        /// Set under the instance lock just before the item is put on the process queue. Once it is
        /// true, later rows of the same event are dropped, and SendAlarm discards the item when it
        /// reaches the head of the idle queue.
        /// </summary>
        public bool Processed;
        public IdentificationDetails Identification;
        public VisualInformation Visualization;
        public SCADAIdentificationDetails ScadaAnalysis;
        public ComputationDetails Computation;
        /// <summary>
        /// Key that ties rows of the same event together. It comes from the computation's
        /// OscillationID when a computation is known, and otherwise from the oscillation row's own
        /// GUID.
        /// </summary>
        public Guid OscillationEventID;
        public OscillationAlarm Oscillation;

        /// <summary>
        /// All five parts must be present. Only then does QueueMeasurementsForProcessing hand the
        /// event on before its deadline.
        /// </summary>
        public bool IsComplete => Identification is not null && Visualization is not null && ScadaAnalysis is not null
                                  && Computation is not null && Oscillation is not null;
    }

    /// <summary>
    /// Time zone option for timestamps written in reports.
    /// </summary>
    public enum ReportTimestampTimeZone
    {
        UTC,
        Eastern,
        Central,
        Mountain,
        Pacific
    }

    /// <summary>
    /// Options for which group is shown in SCADA analysis plots.
    /// </summary>
    public enum SCADASignalSelector
    {
        /// <summary>
        /// Chooses which analysis orders the SCADA rows. CDEF and CPSD pick stations by those
        /// results. SCADA leaves the report table in its stored order and, for plots, falls back to
        /// ordering by the CDEF curve.
        /// </summary>
        CDEF,
        CPSD,
        SCADA
    }

    /// <summary>
    /// Runs SendAlarm, which waits on idle-queue deadlines. Exceptions are reported through
    /// OnProcessException at error level.
    /// </summary>
    private readonly TaskSynchronizedOperation m_queueMessage;

    /// <summary>
    /// Runs ProcessEvent, which drains the process queue and does the slow work of writing files
    /// and sending mail.
    /// </summary>
    private readonly LongSynchronizedOperation m_createMessage;
    /// <summary>
    /// Events whose parts are all gathered or whose deadline has passed, waiting to be emailed.
    /// </summary>
    private ConcurrentQueue<Process> m_processQueue;
    /// <summary>
    /// Events still waiting for more rows. Entries are appended in arrival order, and each
    /// ProcessBy is the arrival time plus the same MaximumWaitTime. While that setting is
    /// unchanged, deadlines therefore rise along the queue, which lets SendAlarm wait only on the
    /// head.
    /// </summary>
    private ConcurrentQueue<Process> m_idleQueue;

    /// <summary>
    /// Single mail client shared by every send. Sender, recipients, server and credentials come
    /// from the connection-string properties below, and SendEmail overwrites Body and Attachments
    /// for each event.
    /// </summary>
    private readonly Mail m_mailClient;
    #endregion

    #region [ Properties ]

    /// <summary>
    /// Name pattern for the copied CDEF one-line image in OutputDirectory. The {Timestamp} field is
    /// filled with the alarm time converted to ReportTimeZone. An empty value skips the CDEF
    /// attachment.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Output visualization file name for CDEF. If empty CDEF will be sikped. For the oscillation start time use '{Timestamp:yyyyMMdd_HHmmss}'.")]
    [DefaultValue("DE_SYVENOR_{Timestamp:yyyyMMdd_HHmmss}.jpg")]
    [Label("CDEF File Name")]
    [Category("OneLine Settings")]
    public string CDEFFileName { get; set; } = "DE_SYVENOR_{Timestamp:yyyyMMdd_HHmmss}.jpg";


    /// <summary>
    /// Works like CDEFFileName but for the CPSD image. It is empty by default, so the CPSD one-line
    /// is not attached unless a name is set.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Output visualization file name for CPSD. If empty CPSD will be sikped. For the oscillation start time use '{Timestamp:yyyyMMdd_HHmmss}'.")]
    [DefaultValue("")]
    [Label("CPSD File Name")]
    [Category("OneLine Settings")]
    public string CPSDFileName { get; set; } = "";

    /// <summary>
    /// Applied by ConvertToReportTime to every timestamp in the body, the report, the plot axes and
    /// the file names.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Time zone used for all timestamps written in the report.")]
    [DefaultValue(ReportTimestampTimeZone.UTC)]
    [Label("Report Time Zone")]
    [Category("Report Settings")]
    public ReportTimestampTimeZone ReportTimeZone { get; set; } = ReportTimestampTimeZone.UTC;

    /// <summary>
    /// The mail client must exist before any SMTP or recipient property is set, because those
    /// properties read and write it directly instead of keeping their own fields.
    /// </summary>
    public DEFEmailAdapter()
    {
        m_createMessage = new LongSynchronizedOperation(ProcessEvent, ex => OnProcessException(MessageLevel.Error, ex));
        m_queueMessage = new TaskSynchronizedOperation(SendAlarm, ex => OnProcessException(MessageLevel.Error, ex));
        m_mailClient = new Mail();
    }
    /// <summary>
    /// Forwards to the mail client. Unlike CcRecipients and the properties after it, the getter
    /// returns the client's value without replacing null.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Define the e-mail address of the message sender.")]
    [Label("Sender Address")]
    [Category("SMTP Settings")]
    public string From
    {
        get
        {
            return m_mailClient.From;
        }
        set
        {
            m_mailClient.From = value;
        }
    }

    /// <summary>
    /// Passed to the mail client unchanged, and read back from it.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Define the comma-separated or semicolon-separated e-mail address list of the e-mail message recipients.")]
    [DefaultValue("")]
    [Category("Recipients Settings")]
    [Label("Recipient Addresses")]
    public string ToRecipients
    {
        get
        {
            return m_mailClient.ToRecipients;
        }
        set
        {
            m_mailClient.ToRecipients = value;
        }
    }

    /// <summary>
    /// The getter turns a null value on the client into an empty string. BccRecipients, Subject,
    /// UserName and Password below do the same.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Define the comma-separated or semicolon-separated e-mail address list of the e-mail message carbon copy (CC) recipients.")]
    [DefaultValue("")]
    [Label("CC Recipients Addresses")]
    [Category("Recipients Settings")]
    public string CcRecipients
    {
        get
        {
            return m_mailClient.CcRecipients ?? string.Empty;
        }
        set
        {
            m_mailClient.CcRecipients = value;
        }
    }

    [ConnectionStringParameter]
    [Description("Define the comma-separated or semicolon-separated e-mail address list of the e-mail message blank carbon copy (BCC) recipients.")]
    [DefaultValue("")]
    [Label("BCC Recipients Addresses")]
    [Category("Recipients Settings")]
    public string BccRecipients
    {
        get
        {
            return m_mailClient.BccRecipients ?? string.Empty;
        }
        set
        {
            m_mailClient.BccRecipients = value;
        }
    }

    /// <summary>
    /// Every email this adapter sends uses this one subject, whatever the event.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Define the subject of the e-mail message.")]
    [DefaultValue("DEF Identification Notification")]
    [Label("Email Subject")]
    [Category("Layout Settings")]
    public string Subject
    {
        get
        {
            return m_mailClient.Subject ?? string.Empty;
        }
        set
        {
            m_mailClient.Subject = value;
        }
    }

    [ConnectionStringParameter]
    [Description("Define the name or IP address of the SMTP server to be used for sending the e-mail message.")]
    [Label("SMTP Server")]
    [Category("SMTP Settings")]
    public string SmtpServer
    {
        get
        {
            return m_mailClient.SmtpServer;
        }
        set
        {
            m_mailClient.SmtpServer = value;
        }
    }

    [ConnectionStringParameter]
    [Description("Define the username used to authenticate to the SMTP server.")]
    [DefaultValue("")]
    [Label("SMTP Username")]
    [Category("SMTP Settings")]
    public string UserName
    {
        get
        {
            return m_mailClient.UserName ?? string.Empty;
        }
        set
        {
            m_mailClient.UserName = value;
        }
    }

    [ConnectionStringParameter]
    [Description("Define the password used to authenticate to the SMTP server.")]
    [DefaultValue("")]
    [Label("SMTP Password")]
    [Category("SMTP Settings")]
    public string Password
    {
        get
        {
            return m_mailClient.Password ?? string.Empty;
        }
        set
        {
            m_mailClient.Password = value;
        }
    }

    [ConnectionStringParameter]
    [Description("Define the flag that determines whether to use SSL when communicating with the SMTP server.")]
    [DefaultValue(false)]
    [Label("Enable SSL")]
    [Category("SMTP Settings")]
    public bool EnableSSL
    {
        get
        {
            return m_mailClient.EnableSSL;
        }
        set
        {
            m_mailClient.EnableSSL = value;
        }
    }

    /// <summary>
    /// Total number of send attempts, not extra tries. SendEmail's loop runs while the attempt
    /// count is below this value, so 1 means a single send with no retry.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Define the numebr of times the system will retry to send the email if it failed to send. A 1 means the adapter will not try again.")]
    [DefaultValue(1)]
    [Label("Retry Attempts")]
    [Category("SMTP Settings")]
    [Range(1, 100)]
    public int Retries { get; set; }

    /// <summary>
    /// Receives the report, the PNG plots and the copied one-line images. SendEmail, GenerateReport
    /// and GenerateAttachedPlots each create it when it does not exist.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Directory in which the reports are written.")]
    [DefaultValue(@"C:\DEF\Report")]
    [Label("Output Directory")]
    [Category("Layout Settings")]
    public string OutputDirectory { get; set; }

    /// <summary>
    /// Interpolated with the report-time alarm timestamp to the second. Two events whose alarms
    /// fall in the same second therefore share one report path, and the later write replaces the
    /// earlier file.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Name of the report file. For the oscillation start time use '{Timestamp:yyyyMMdd_HHmmss}'.")]
    [DefaultValue(@"Report_DE{Timestamp:yyyyMMdd_HHmmss}.csv")]
    [Label("Output File Name")]
    [Category("Report Settings")]
    public string OutputFileName { get; set; }

    /// <summary>
    /// Passed with the other thresholds, MinRows and MaxRows to ComputationDetails.WriteToFile,
    /// which does the filtering.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Threshold under which any potential source will be excluded from the CDEF table. This is in MW and applies to the CDEF tables in the report.")]
    [DefaultValue(0.1)]
    [Label("CDEF MW Threshold [MW]")]
    [Category("Report Settings")]
    public double CDEFMWThreshold { get; set; }


    [ConnectionStringParameter]
    [Description("Threshold under which any potential source will be excluded from the CPSD table. This is in MW and applies to the CPSD tables in the report.")]
    [DefaultValue(0.1)]
    [Label("CPSD MW Threshold [MW]")]
    [Category("Report Settings")]
    public double CPSDMWThreshold { get; set; }


    /// <summary>
    /// Passed to SCADAIdentificationDetails.WriteToFile together with MinRows and the row cap that
    /// GenerateReport works out.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Threshold under which any potential source will be excluded from the SCADA table. This is in MW/MVAR and applies to the SCADA tables in the report.")]
    [DefaultValue(0.1)]
    [Label("SCADA MVA Threshold [MVA]")]
    [Category("Report Settings")]
    public double SCADAMWThreshold { get; set; }

    /// <summary>
    /// Used only when SCADASignalSelection is CDEF or CPSD. GenerateReport then reorders the SCADA
    /// rows by station result and caps them at this count, or at MaxRows if that is smaller and
    /// non-zero.
    /// </summary>
    [ConnectionStringParameter]
    [Description("If non zero, Only the top N substations based on CDEF or CPSD Results are included in the SCADA Table. If 0 this setting will be ignored. Note that SCADA MVA Threshold and Maximum and Minimum num,ber of Rows still applies.")]
    [DefaultValue(15)]
    [Label("Top N SCADA results by CPSD or CDEF")]
    [Category("Report Settings")]
    public int MaxCDEFSCADAResults { get; set; }
    
    [ConnectionStringParameter]
    [Description("Threshold under which any spectrum peak will be excluded from the report. This is in pu and applies to the Peaks of Spectrum table.")]
    [DefaultValue(0.1)]
    [Label("Spectrum Peak Energy Threshold [pu]")]
    [Category("Report Settings")]
    public double SpectrumEnergyThreshold { get; set; }


    [ConnectionStringParameter]
    [Description("Threshold under which any pwak to peak MW output will be excluded from the report. This is in MW and applies to the peak-peak MW magnitude table.")]
    [DefaultValue(0.1)]
    [Label("Peak to Peak MW Threshold [MW]")]
    [Category("Report Settings")]
    public double PeakPeakMWThreshold { get; set; }


    [ConnectionStringParameter]
    [Description("Threshold under which any pwak to peak MVA output will be excluded from the report. This is in MVA and applies to the peak-peak MVA magnitude table.")]
    [DefaultValue(0.1)]
    [Label("Peak to Peak MVA Threshold [MVA]")]
    [Category("Report Settings")]
    public double PeakPeakMVAThreshold { get; set; }

    /// <summary>
    /// Handed to every table writer in the report.
    /// </summary>
    [ConnectionStringParameter]
    [Description("The minimum number of rows in the report. This applies to all tables in the report. 0 means 0 rows may be displayed.")]
    [DefaultValue(0)]
    [Label("Minimum number of Rows")]
    [Category("Report Settings")]
    public int MinRows { get; set; }

    /// <summary>
    /// Handed to every table writer. GenerateReport may lower it for the SCADA table only.
    /// </summary>
    [ConnectionStringParameter]
    [Description("The maximum number of rows in the report. This applies to all tables in the report. 0 means all rows may be displayed.")]
    [DefaultValue(60)]
    [Label("Maximum Number of Rows")]
    [Category("Report Settings")]
    public int MaxRows { get; set; }

    /// <summary>
    /// Read in Initialize through ParseInputMeasurementKeys rather than by the usual
    /// connection-string parsing, then copied into InputMeasurementKeys. These are the only inputs
    /// the adapter subscribes to.
    /// </summary>
    [ConnectionStringParameter(IgnoreWhenParsing = true)]
    [Description("Defines the alarm measurements to be used to trigger the email.")]
    [DefaultValue(null)]
    [Label("Alarm Measurements")]
    [FilterMeasurements(new[] { SignalType.ALRM })]
    [Range(1, int.MaxValue)]
    public MeasurementKey[] AlarmMeasurements { get; set; }

    /// <summary>
    /// Seconds from the first row of an event until SendAlarm moves it on, even if it is
    /// incomplete. With 30, an event whose first row arrives at time T is emailed starting about T
    /// + 30 s at the latest.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Maximum time for the system to wait before sending the email, even if some information is missing.")]
    [DefaultValue(30.0)]
    [Label("Maximum Wait Time (seconds)")]
    public double MaximumWaitTime { get; set; }

    /// <summary>
    /// Same interpolation as the other file names. The PMU plot is written here on every email.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Name of the PMU data image file. For the oscillation start time use '{Timestamp:yyyyMMdd_HHmmss}'.")]
    [DefaultValue(@"MW_{Timestamp:yyyyMMdd_HHmmss}.png")]
    [Label("PMU Plot File Name")]
    [Category("Layout Settings")]
    public string PMUDataFileName { get; set; }

    [ConnectionStringParameter]
    [Description("Name of the SCADA active power data image file. For the oscillation start time use '{Timestamp:yyyyMMdd_HHmmss}'.")]
    [DefaultValue(@"SCADA_MW_{Timestamp:yyyyMMdd_HHmmss}.png")]
    [Label("SCADA MW Plot File Name")]
    [Category("SCADA Plot Settings")]
    public string SCADAMWDataFileName { get; set; }

    [ConnectionStringParameter]
    [Description("Name of the SCADA reactive power data image file. For the oscillation start time use '{Timestamp:yyyyMMdd_HHmmss}'.")]
    [DefaultValue(@"SCADA_MVAR_{Timestamp:yyyyMMdd_HHmmss}.png")]
    [Label("SCADA MVAR Plot File Name")]
    [Category("SCADA Plot Settings")]
    public string SCADAMVARDataFileName { get; set; }

    /// <summary>
    /// GenerateReport also reads this value. With CDEF or CPSD and a non-zero MaxCDEFSCADAResults,
    /// the SCADA table is reordered and its indexes rescaled.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Determines which SCADA signals are plotted. options are based on SCADA analysis, CPSD analysis or CDEF analysis. Note that this only applies to the plot and nhas no impact on the report tables.")]
    [DefaultValue(SCADASignalSelector.SCADA)]
    [Label("SCADA Plot based on")]
    [Category("SCADA Plot Settings")]
    public SCADASignalSelector SCADASignalSelection { get; set; }

    /// <summary>
    /// Caps the number of SCADA subplots, not curves. GenerateMultiGraphs makes at most this many
    /// subplots, and GenerateAttachedPlots picks at most NperPlot times this many units. 0 turns
    /// both SCADA images off.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Number of MW/MVar curves to display on the SCADA plot. 0 means the SCADA plot is disabled.")]
    [DefaultValue(5)]
    [Label("Number of MW/MVar Curves on SCADA Plot")]
    [Category("SCADA Plot Settings")]
    [Range(0, int.MaxValue)]
    public int NSCADAPlot { get; set; }

    /// <summary>
    /// Curves per subplot. It is also a divisor in GenerateMultiGraphs, hence the minimum of 1.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Number of MW/MVar curves to display on a single SCADA Plot.")]
    [DefaultValue(2)]
    [Label("Number of MW/MVar Curves on single SCADA Plot")]
    [Category("SCADA Plot Settings")]
    [Range(1, int.MaxValue)]
    public int NperPlot { get; set; }

    /// <summary>
    /// Hidden from the editor. Nothing in this class writes output measurements.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public new IMeasurement[] OutputMeasurements
    {
        get => base.OutputMeasurements;
        set => base.OutputMeasurements = value;
    }

    /// <summary>
    /// Hidden from the editor because Initialize overwrites the input keys with AlarmMeasurements.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public new MeasurementKey[] InputMeasurementKeys
    {
        get => base.InputMeasurementKeys;
        set => base.InputMeasurementKeys = value;
    }

    /// <inheritdoc />
    public override bool SupportsTemporalProcessing => false;
    #endregion
    /// <summary>
    /// Input keys come only from AlarmMeasurements. An absent setting gives an empty key list, so
    /// no alarm reaches QueueMeasurementsForProcessing. Both queues are created fresh on each call,
    /// which drops any events that were still pending.
    /// </summary>
    public override void Initialize()
    {
        base.Initialize();
        Dictionary<string, string> settings = Settings;

        if (settings.TryGetValue("AlarmMeasurements", out string setting))
            AlarmMeasurements = ParseInputMeasurementKeys(DataSource, true, setting);

        InputMeasurementKeys = AlarmMeasurements ?? [];
        m_processQueue = new ConcurrentQueue<Process>();
        m_idleQueue = new ConcurrentQueue<Process>();
    }
    /// <summary>
    /// Walks the idle queue from its head, sleeping until each item's deadline and then moving it
    /// to the process queue. Items that QueueMeasurementsForProcessing already completed are
    /// discarded. The method returns when the queue is empty, and each new event starts it again
    /// through m_queueMessage.RunAsync.
    /// </summary>
    private async Task SendAlarm()
    {
        Ticks now = DateTime.UtcNow.Ticks;
        long nextRun = 0;

        while (m_idleQueue.TryPeek(out Process item))
        {
            // This item was completed early by QueueMeasurementsForProcessing and is already on
            // the process queue, so it only needs to be removed here.
            if (item.Processed)
            {
                m_idleQueue.TryDequeue(out _);
                continue;
            }

            now = DateTime.UtcNow.Ticks;

            // Only the head is waited on, which is enough because deadlines rise along the queue.
            // Example: a ProcessBy 30 s ahead gives nextRun = 300,000,000 ticks, a delay of 30,000
            // ms.
            if (item.ProcessBy > now && !item.Processed)
            {
                nextRun = item.ProcessBy - now;
                await Task.Delay((int)TimeSpan.FromTicks(nextRun).TotalMilliseconds);
            }

            // The item is dequeued even if it was completed during the wait, and the Processed
            // check below then skips it. Dequeuing removes the peeked item because only this
            // method takes items off the idle queue.
            m_idleQueue.TryDequeue(out item);

            // The lock and the Processed check stop a race with QueueMeasurementsForProcessing.
            // That method may already have marked this item complete and enqueued it, and without
            // the check the email would be sent twice. Marking it here stops a later row from
            // completing and enqueuing it again.
            lock (item)
            {
                if (!item.Processed)
                {
                    item.Processed = true;
                    m_processQueue.Enqueue(item);
                    m_createMessage.RunAsync(); // Trigger the email sender
                }
            }
        }
    }

    /// <summary>
    /// Empties the process queue in order, one SendEmail call per event. Items enqueued while it
    /// runs are picked up by the same loop.
    /// </summary>
    private void ProcessEvent()
    {
        while (m_processQueue.TryDequeue(out Process item))
            SendEmail(item);
    }
    /// <summary>
    /// Needs both the computation and the oscillation; without either, nothing is written or sent
    /// and only an error is logged. Otherwise the order is body, one-line copies, CSV report, PNG
    /// plots, then the send. The report comes before the plots because GenerateReport may reorder
    /// ScadaAnalysis.Rank, which the SCADA plot selection then reads.
    /// </summary>
    private void SendEmail(Process events)
    {
        if (events.Computation == null || events.Oscillation == null)
        {
            OnStatusMessage(MessageLevel.Error, $"Could not find computation details for event at {events.Oscillation?.AlarmTime}");
        }
        else
        {
            OnStatusMessage(MessageLevel.Info, "Email adapter found the event details and deserialize it.");
            // The identification may be null here, and GetBody checks for it.
            m_mailClient.Body = GetBody(events.Oscillation, events.Computation, events.Identification);
            m_mailClient.Attachments = "";
            List<string> attachedFiles = new();
            if (events.Visualization != null)
            {
                // Anonymous object whose Timestamp fills the '{Timestamp:...}' fields of the name
                // patterns. The alarm time is shifted to ReportTimeZone first, so file names
                // follow the report's time zone.
                var arg = new { Timestamp = ConvertToReportTime(events.Oscillation.AlarmTime) };
                string computedPath;

                // Needs both an image from the analysis and a configured name. Example: the
                // default pattern with a report time of 14:05:09 yields a name ending in
                // _140509.jpg inside OutputDirectory.
                if (!string.IsNullOrWhiteSpace(events.Visualization.CDEFFileName) && !string.IsNullOrWhiteSpace(CDEFFileName))
                {
                    string cdeffilename = CDEFFileName.Interpolate(arg);

                    computedPath = Path.Combine(OutputDirectory, cdeffilename);
                    OnStatusMessage(MessageLevel.Info, "Email adapter is generating oneline file: " + computedPath);
                    

                    try
                    {
                        if (!Directory.Exists(OutputDirectory)) Directory.CreateDirectory(OutputDirectory);
                        // Overwrites any earlier copy with the same name.
                        File.Copy(events.Visualization.CDEFFileName, computedPath, overwrite: true);
                    }
                    catch (Exception ex)
                    {
                        OnStatusMessage(MessageLevel.Error, "Failed to copy CDEF one-line file: " + ex.Message);
                        // If the copy fails, the original image path is attached instead, so the
                        // email still carries the one-line.
                        computedPath = events.Visualization.CDEFFileName;
                    }
                    attachedFiles.Add(computedPath);
                    OnStatusMessage(MessageLevel.Info, "Email will attach CDEF one-line, file path:" + events.Visualization.CDEFFileName + " as " + cdeffilename);
                }
                // Same steps as for CDEF. CPSDFileName is empty by default, so this branch is
                // skipped unless a name is configured.
                if (!string.IsNullOrWhiteSpace(events.Visualization.CPSDFileName) && !string.IsNullOrWhiteSpace(CPSDFileName))
                {
                    string cpsdfilename = CPSDFileName.Interpolate(arg);

                    computedPath = Path.Combine(OutputDirectory, cpsdfilename);
                    OnStatusMessage(MessageLevel.Info, "Email adapter is generating oneline file: " + computedPath);
                    

                    try
                    {
                        if (!Directory.Exists(OutputDirectory)) Directory.CreateDirectory(OutputDirectory);
                        File.Copy(events.Visualization.CPSDFileName, computedPath, overwrite: true);
                    }
                    catch (Exception ex)
                    {
                        OnStatusMessage(MessageLevel.Error, "Failed to copy CPSD one-line file: " + ex.Message);
                        computedPath = events.Visualization.CPSDFileName;
                    }
                    attachedFiles.Add(computedPath);
                    OnStatusMessage(MessageLevel.Info, "Email will attach CPSD one-line, file path:" + events.Visualization.CPSDFileName + " as " + cpsdfilename);
                }
                
            }

            // An empty result means the file could not be written, and the email is then sent
            // without a report.
            string reportFile = GenerateReport(events);

            if (!string.IsNullOrWhiteSpace(reportFile))
            {
                attachedFiles.Add(reportFile);
                OnStatusMessage(MessageLevel.Info, $"Email will attach report, file path:" + reportFile);
            }

            // Exceptions from plot generation are not caught here. They leave SendEmail before the
            // send and reach the operation's exception handler.
            attachedFiles.AddRange(GenerateAttachedPlots(events));

            OnStatusMessage(MessageLevel.Info, $"Email will attach {attachedFiles.Count} files.");

            // The mail client receives the attachments as one semicolon-separated string of paths.
            m_mailClient.Attachments = string.Join(";", attachedFiles);

            OnStatusMessage(MessageLevel.Info, "Email adapter is trying to send email.");


            int attempt = 0;

            // Example with Retries = 3: a failure on attempt 1 waits 2^1 * 100 = 200 ms, a failure
            // on attempt 2 waits 400 ms, and a failure on attempt 3 logs Critical and stops.
            // Thread.Sleep blocks the thread running ProcessEvent, so later queued events wait
            // behind the retries.
            while (attempt < Retries)
            {
                attempt++;

                try
                {
                    m_mailClient.Send();
                    OnStatusMessage(MessageLevel.Info, "Email was sent successfully.");
                    break; // Exit loop on success.
                }
                catch (Exception ex)
                {
                    OnStatusMessage(MessageLevel.Warning, $"Failed to send email on attempt {attempt} with error: {ex.Message}");
                    if (attempt >= Retries)
                    {
                        OnStatusMessage(MessageLevel.Critical, $"Failed to send email after {Retries} attempts. Giving up.");
                        break; // Exit loop after max retries.
                    }
                    int gap = (int)Math.Pow(2, attempt) * 100;
                    OnStatusMessage(MessageLevel.Info, $"Waiting for {gap} ms before next retry.");
                    Thread.Sleep(gap); // Wait before retrying.
                }
            }
        }
    }

    #region [ Body, Report and Plot Functions ]

    /// <summary>
    /// Starts with the oscillation's own text, its timestamps converted by ConvertToReportTime.
    /// Then comes one line about the CDEF source and a verdict taken from computation.SourceType.
    /// Any source type other than MWControl or VControl adds no verdict.
    /// </summary>
    private string GetBody(OscillationAlarm oscillation, ComputationDetails computation, IdentificationDetails identification)
    {
        StringBuilder content = new StringBuilder();
        
        content.Append(oscillation.WriteToFile(ConvertToReportTime));
        if (identification?.Rank_CDEF is not null)
        {
            // With no substations ranked, only the rank's Message is written. Otherwise the area
            // comes first and the probability prints as a whole percentage, so 0.87 becomes 87%
            // with spacing set by the current culture. Station, unit and message follow when they
            // are not blank.
            if (identification.Rank_CDEF.NumberOfSubstations > 0)
            {
                content.AppendFormat("Source: Area={0} (confidence={1:P0})",
                    identification.Rank_CDEF.Area,
                    identification.Rank_CDEF.Probability
                );

                if (!string.IsNullOrWhiteSpace(identification.Rank_CDEF.Station))
                    content.AppendFormat(" Station={0} ", identification.Rank_CDEF.Station);

                if (!string.IsNullOrWhiteSpace(identification.Rank_CDEF.Unit))
                    content.AppendFormat(" Unit={0} ", identification.Rank_CDEF.Unit);
                
                if (!string.IsNullOrWhiteSpace(identification.Rank_CDEF.Message))
                    content.AppendFormat(" {0} ", identification.Rank_CDEF.Message);
            }
            else
                content.Append(identification.Rank_CDEF.Message);
        }
        content.AppendLine();
        content.AppendLine();
        // Final result
        switch (computation.SourceType)
        {
            case SourceType.MWControl:
                content.Append("The source of oscillation is likely located in: Active power control loop");
                break;
            case SourceType.VControl:
                content.Append("The source of oscillation is likely located in: Voltage control loop");
                break;
            default:
                break;
        }

        return content.ToString();
    }

    /// <summary>
    /// Concatenates the computation, identification and SCADA sections, skipping any that are null,
    /// and writes them to OutputFileName in OutputDirectory. Returns the path, or an empty string
    /// if writing fails. The file name uses events.Oscillation.AlarmTime, so the oscillation must
    /// be set, as SendEmail ensures.
    /// </summary>
    private string GenerateReport(Process events)
    {
        StringBuilder content = new StringBuilder();

        if (events.Computation != null)
        {
            content.Append(events.Computation.WriteToFile(events.Oscillation, CPSDMWThreshold, CDEFMWThreshold, PeakPeakMVAThreshold, PeakPeakMWThreshold, SpectrumEnergyThreshold, MinRows, MaxRows, ConvertToReportTime));
            content.AppendLine();
        }

        if (events.Identification != null)
        {
            content.Append(events.Identification.WriteToFile());
            content.AppendLine();
        }

        if (events.ScadaAnalysis != null)
        {
            int scadaMaxRows = MaxRows;
            // The SCADA rows are reordered and rescaled only when a top-N limit is set and the
            // order comes from CDEF or CPSD. With SCADA selection the table keeps its stored order
            // and MaxRows. Example: MaxRows 60 and top N 15 give 15 rows.
            if (MaxCDEFSCADAResults > 0 && SCADASignalSelection != SCADASignalSelector.SCADA)
            {

                // A MaxRows of 0 sets no cap, so the top-N limit alone applies.
                scadaMaxRows = scadaMaxRows > 0 ? Math.Min(MaxCDEFSCADAResults, scadaMaxRows) : MaxCDEFSCADAResults;
                // Rows are sorted by the magnitude of their station's CDEF or CPSD value, and
                // stations with no value count as 0 and go last. The new order is written back
                // into ScadaAnalysis.Rank, so the plots built later see it too.
                var valuesByStation = GetSCADASortOrderByStation(events.Computation);
                events.ScadaAnalysis.Rank = events.ScadaAnalysis.Rank
                    .OrderByDescending(s => Math.Abs(valuesByStation.TryGetValue(s.Substation, out var v) ? v : 0.0)).ToArray();
                // Only the rows that will be shown set the scale, using the larger of each row's
                // MW and MVAR index. An empty list gives 0.
                double max = events.ScadaAnalysis.Rank.Take(scadaMaxRows).Select(r => Math.Max(r.MVARIndex, r.MWIndex)).DefaultIfEmpty().Max();
                // The indexes are rescaled so that the largest index among the shown rows becomes
                // 1. NormBase is scaled the other way to keep the absolute values. For example, if
                // max is 0.5, div is 2, the indexes double and NormBase halves. With no row or no
                // index above 0 they stay as they are.
                double div = max > 0 ? 1 / max : 1;
                foreach (var r in events.ScadaAnalysis.Rank)
                {
                    r.MWIndex *= div;
                    r.MVARIndex *= div;
                }
                events.ScadaAnalysis.NormBase /= div;
            }

            content.Append(events.ScadaAnalysis.WriteToFile(SCADAMWThreshold, MinRows, scadaMaxRows));
            content.AppendLine();
        }

        // Same timestamp argument as the attachments, so the report and images of one event share
        // the time part of their names.
        var arg = new { Timestamp = ConvertToReportTime(events.Oscillation.AlarmTime) };
        string reportPath = Path.Combine(OutputDirectory, OutputFileName.Interpolate(arg));

        OnStatusMessage(MessageLevel.Info, "Email adapter is generating report file:" + reportPath);

        StreamWriter sw = null;

        try
        {
            if (!Directory.Exists(OutputDirectory)) Directory.CreateDirectory(OutputDirectory);
            sw = new StreamWriter(reportPath);
            sw.Write(content.ToString());
            // The writer is closed here on success and disposed in the catch on an exception.
            sw.Close();
            OnStatusMessage(MessageLevel.Info, "Report content:\r\n" + content.ToString());
            return reportPath;
        }catch (Exception ex)
        {
            sw?.Dispose();
            OnStatusMessage(MessageLevel.Warning, "Could not write report file " + reportPath + ": " + ex.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// Maps each substation to one signed value from the computation. For CPSD that is the sum of
    /// the four CPSD arrays at each line index; otherwise it is the CDEF_DECurve value. Indexes map
    /// to stations through LineNames, so LineNames must be at least as long as these arrays. Within
    /// a station the value with the largest magnitude wins and keeps its sign: 0.2 and -0.5 on
    /// lines of station A give A -&gt; -0.5. A null computation gives an empty map.
    /// </summary>
    private Dictionary<string, double> GetSCADASortOrderByStation(ComputationDetails? computation)
    {
        double[] values;
        if (SCADASignalSelection == SCADASignalSelector.CPSD)
            values = computation?.CPSD_P_VPHA
                .Select((pa, i) => pa + computation.CPSD_P_VPHM[i] + computation.CPSD_Q_VPHA[i] + computation.CPSD_Q_VPHM[i])
                .ToArray() ?? Array.Empty<double>();
        else
            values = computation?.CDEF_DECurve ?? Array.Empty<double>();

        return values
            .Select((v, i) => new Tuple<double, int>(v, i))
            .GroupBy(t => computation?.LineNames[t.Item2].Substation ?? "")
            .ToDictionary(t => t.Key, t => t.MaxBy(v => Math.Abs(v.Item1))?.Item1 ?? 0.0);
    }
    // ConvertToReportTime function to apply the selected time zone for showing the output in reports and mails
    private DateTime ConvertToReportTime(DateTime timestamp)
    {
        // Normalize to UTC first
        DateTime utc = timestamp.Kind switch
        {
            DateTimeKind.Utc => timestamp,
            DateTimeKind.Local => timestamp.ToUniversalTime(),
            _ => DateTime.SpecifyKind(timestamp, DateTimeKind.Utc)
        };

        // Select target time zone (DST-aware on Windows/.NET)
        TimeZoneInfo tz = ReportTimeZone switch
        {
            ReportTimestampTimeZone.Eastern => TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"),
            ReportTimestampTimeZone.Central => TimeZoneInfo.FindSystemTimeZoneById("Central Standard Time"),
            ReportTimestampTimeZone.Mountain => TimeZoneInfo.FindSystemTimeZoneById("Mountain Standard Time"),
            ReportTimestampTimeZone.Pacific => TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time"),
            _ => TimeZoneInfo.Utc
        };
        
        // UTC skips conversion and returns the normalized value. The other choices convert it from
        // UTC, so an input of unspecified kind is read as UTC, not local time. Example: 18:00 UTC
        // in July with Eastern gives 14:00.
        return tz.Equals(TimeZoneInfo.Utc) ? utc : TimeZoneInfo.ConvertTimeFromUtc(utc, tz);
    }

    /// <summary>
    /// Splits the series into subplots of NperPlot curves, with at most NSCADAPlot subplots.
    /// Example: 5 series with NperPlot 2 need ceil(5/2) = 3 subplots; with NSCADAPlot 2 only 2 are
    /// made and the last series is left out. With more than one curve per subplot, series are first
    /// sorted by their first sample, largest first.
    /// </summary>
    private Multiplot GenerateMultiGraphs(string title, string yLabel, double duration, List<(string signal, double[] data)> data, DateTime? start = null)
    {
        int nplots = (int)Math.Ceiling((double)data.Count / NperPlot);
        if (nplots > NSCADAPlot) nplots = NSCADAPlot;

        Multiplot multiplot = new Multiplot();
        multiplot.AddPlots(nplots);
        if (NperPlot > 1)
            data = data.OrderByDescending(item => item.data.FirstOrDefault()).ToList();
        // Only the first subplot gets the title. The i * NperPlot check stops before a subplot
        // would start past the last series.
        for (int i = 0; i < nplots && (i * NperPlot) < data.Count; i++)
        {
            Plot plt = GenerateGraph(i == 0 ? title : string.Empty, yLabel, duration, data.Skip(i * NperPlot).Take(NperPlot).ToList(), start, multiplot.Subplots.GetPlot(i));
            // Bottom tick labels are hidden on every subplot except the last filled one, so only
            // the bottom subplot shows times.
            if (i < nplots - 1 && (i + 1) * NperPlot < data.Count) plt.Axes.Bottom.TickLabelStyle.IsVisible = false;
        }
        return multiplot;
    }

    /// <summary>
    /// Draws every series against one time axis built from the first series, so data must hold at
    /// least one series and all series should share its length. When a plot is passed in it is
    /// drawn into, which is how GenerateMultiGraphs fills its subplots.
    /// </summary>
    private Plot GenerateGraph(string title, string yLabel, double duration, List<(string signal, double[] data)> data, DateTime? start = null, Plot plot = null)
    {
        Plot output = plot ?? new Plot();

        // --- Initialize Time Axis ---
        double[] t = data.First().data.Select((_, index) => index * duration / data.First().data.Length).ToArray();

        // With a start time, the offsets become OLE Automation dates so the bottom axis can show
        // clock times.
        if (start != null)
        {
            DateTime startTime = start.Value;
            t = t.Select(item => (startTime + TimeSpan.FromSeconds(item)).ToOADate()).ToArray();
            output.Axes.DateTimeTicksBottom();
        }

        // --- Plot Signals ---
        int nlegend = 0;
        foreach (var (signal, values) in data)
        {
            Scatter scatter = output.Add.Scatter(t, values);
            scatter.LineWidth = 2;
            scatter.MarkerSize = 0;
            // Unnamed series get no legend entry, and the legend is shown only if at least one
            // series has a name.
            if (!string.IsNullOrEmpty(signal))
            {
                scatter.LegendText = signal;
                nlegend++;
            }
        }

        if (!string.IsNullOrEmpty(title))
            output.Title(title);

        output.Axes.Left.Label.Text = yLabel;
        if (nlegend > 0) output.ShowLegend();
        
        return output;
    }

    /// <summary>
    /// Writes up to three PNG files and returns their paths: the trigger element's PMU active
    /// power, then the MW and MVAR of candidate SCADA units. The PMU plot reads events.Computation,
    /// which SendEmail has checked is set.
    /// </summary>
    private List<string> GenerateAttachedPlots(Process events)
    {
        List<string> attached = new List<string>();
        var arg = new { Timestamp = ConvertToReportTime(events.Oscillation.AlarmTime) };

        if (!Directory.Exists(OutputDirectory)) Directory.CreateDirectory(OutputDirectory);

        // The oscillation data plot
        if (events.Oscillation != null)
        {
            string path = Path.Combine(OutputDirectory, PMUDataFileName.Interpolate(arg));
            // The title names the computation's TriggerEMSName, or the oscillation's first tag
            // when that is null.
            string title = "PMU data of the element " + (events.Computation.TriggerEMSName ?? events.Oscillation.Tags.First()) + " that caused the alarm";
            double duration = (events.Computation.DataEnd - events.Computation.DataStart).TotalSeconds;
            Plot plt = GenerateGraph(title, "Active power, MW", duration, new List<(string signal, double[] data)>() { ("", events.Computation.ActiveTriggerPower) }, ConvertToReportTime(events.Computation.DataStart));
            plt.SavePng(path, 800, 600);
            attached.Add(path);
        }

        // The potential candidates data plot
        if (events.ScadaAnalysis != null && events.ScadaAnalysis.Rank.Length > 0 && NSCADAPlot > 0)
        {
            // These images need a SCADA analysis with at least one ranked row and NSCADAPlot above
            // 0.
            string path = Path.Combine(OutputDirectory, SCADAMWDataFileName.Interpolate(arg));
            string title = "MW of units, which could contain the oscillation source";
            double duration = (events.ScadaAnalysis.AnalysisEnd - events.ScadaAnalysis.AnalysisStart).TotalSeconds;
            IEnumerable<SCADARankDetails> generatorsToPlot = new List<SCADARankDetails>();
            string station = string.Empty;
            // Units are first taken from the one station named by the chosen identification rank.
            // If that rank has no station, the first substation of PMagDesc (CDEF) or QMagDesc
            // (CPSD) is used. With SCADA selection no station is chosen.
            if (SCADASignalSelection == SCADASignalSelector.CDEF) station = events.Identification?.Rank_CDEF?.Station ?? "";
            if (SCADASignalSelection == SCADASignalSelector.CPSD) station = events.Identification?.Rank_CPSD?.Station ?? "";
            if (string.IsNullOrEmpty(station) && SCADASignalSelection == SCADASignalSelector.CDEF)
                station = events.Computation?.PMagDesc.FirstOrDefault()?.Substation ?? "";
            if (string.IsNullOrEmpty(station) && SCADASignalSelection == SCADASignalSelector.CPSD)
                station = events.Computation?.QMagDesc.FirstOrDefault()?.Substation ?? "";
            // Takes that station's units in Rank order, at most NperPlot * NSCADAPlot of them,
            // which is 2 * 5 = 10 with the defaults.
            if (!string.IsNullOrEmpty(station))
                generatorsToPlot = events.ScadaAnalysis.Rank.Where(s => s.Substation == station).Take(NperPlot * NSCADAPlot);
            // When no station was chosen, or it has no SCADA rows, all units are ordered by their
            // station's value, as in the report. That value is CDEF_DECurve when the selection is
            // SCADA.
            if (!generatorsToPlot.Any())
            {
                var valuesByStation = GetSCADASortOrderByStation(events.Computation);
                generatorsToPlot = events.ScadaAnalysis.Rank
                    .OrderByDescending(s => Math.Abs(valuesByStation.TryGetValue(s.Substation, out var v) ? v : 0.0)).Take(NperPlot * NSCADAPlot);
            }
            // Each curve is labeled with substation and line, and the image gets 300 pixels of
            // height per subplot.
            Multiplot plt = GenerateMultiGraphs(title, "Active power, MW", duration, generatorsToPlot.Select(gen => (gen.Substation + " " + gen.Line, gen.MWValues)).ToList(), ConvertToReportTime(events.ScadaAnalysis.AnalysisStart));
            plt.SavePng(path, 800, 300 * plt.Subplots.Count);
            attached.Add(path);

            path = Path.Combine(OutputDirectory, SCADAMVARDataFileName.Interpolate(arg));
            title = "MVAR of units, which could contain the oscillation source";
            // The MVAR image uses the same units in the same order as the MW image, because
            // generatorsToPlot is reused and Rank is not changed in between.
            plt = GenerateMultiGraphs(title, "Reactive power, MVAR", duration, generatorsToPlot.Select(gen => (gen.Substation + " " + gen.Line, gen.MVARValues)).ToList(), ConvertToReportTime(events.ScadaAnalysis.AnalysisStart));
            plt.SavePng(path, 800, 300 * plt.Subplots.Count);
            attached.Add(path);
        }

        return attached;
    }
    #endregion
    /// <summary>
    /// Loads the event-details row named by the alarm's AlarmID and fills whichever Process part
    /// its Type matches. It then follows stored IDs backwards: identification to computation, and
    /// computation to oscillation; SCADA and visualization rows also lead to their computation.
    /// Returns false only when the alarm's own row is missing. A missing linked row just leaves
    /// that part null, and JSON errors are not caught.
    /// </summary>
    private bool TryRetrieveEventDetails(AlarmMeasurement alarm, out Process process)
    {
        process = new Process() { Processed = false };
        using AdoDataConnection connection = new AdoDataConnection(Gemstone.Configuration.Settings.Instance);
        TableOperations<EventDetails> details = new TableOperations<EventDetails>(connection);
        EventDetails row = details.QueryRecordWhere("EventGuid = {0}", alarm.AlarmID);
        if (row is null) return false;
        // An empty GUID means no link is known, and the follow-up queries below skip it.
        Guid oscillationGuid = Guid.Empty, computedGuid = Guid.Empty, identificationGuid = Guid.Empty;

        // extract oscillation information form the database
        if (row.Type == AlarmMeasurementExtension.GetType<OscillationAlarm>())
        {
            process.Oscillation = JsonConvert.DeserializeObject<OscillationAlarm>(row.Details);
            oscillationGuid = row.EventGuid;
        }
        // extract oscillation computation information form the database
        if (row.Type == AlarmMeasurementExtension.GetType<ComputationDetails>())
        {
            process.Computation = JsonConvert.DeserializeObject<ComputationDetails>(row.Details);
            oscillationGuid = process.Computation?.OscillationID ?? Guid.Empty;
            computedGuid = row.EventGuid;
        }
        // extract oscillation source identification information form the database
        if (row.Type == AlarmMeasurementExtension.GetType<IdentificationDetails>())
        {
            process.Identification = JsonConvert.DeserializeObject<IdentificationDetails>(row.Details);
            identificationGuid = row.EventGuid;
            computedGuid = process.Identification?.ComputationID ?? Guid.Empty;
        }
        // extract SCADA-based source identification information form the database
        if (row.Type == AlarmMeasurementExtension.GetType<SCADAIdentificationDetails>())
        {
            process.ScadaAnalysis = JsonConvert.DeserializeObject<SCADAIdentificationDetails>(row.Details);
            computedGuid = process.ScadaAnalysis?.ComputationID ?? Guid.Empty;
        }
        // extract oscillation source visualizations information form the database
        if (row.Type == AlarmMeasurementExtension.GetType<VisualInformation>())
        {
            process.Visualization = JsonConvert.DeserializeObject<VisualInformation>(row.Details);
            computedGuid = process.Visualization?.ComputationID ?? Guid.Empty;
        }

        // when one of the had not available in database, extract from the database  
        if (process.Identification == null && identificationGuid != Guid.Empty)
        {
            row = details.QueryRecordWhere("EventGuid = {0}", identificationGuid);
            if (row is not null)
            {
                process.Identification = JsonConvert.DeserializeObject<IdentificationDetails>(row.Details);
                computedGuid = process.Identification?.ComputationID ?? Guid.Empty;
            }
        }
        // The lookups run in chain order, so an ID found by one step feeds the next. Example: a
        // visualization row sets computedGuid, its computation row supplies the OscillationID, and
        // that ID loads the oscillation.
        if (process.Computation == null && computedGuid != Guid.Empty)
        {
            row = details.QueryRecordWhere("EventGuid = {0}", computedGuid);
            if (row is not null)
            {
                process.Computation = JsonConvert.DeserializeObject<ComputationDetails>(row.Details);
                oscillationGuid = process.Computation?.OscillationID ?? Guid.Empty;
            }
        }
        if (process.Oscillation == null && oscillationGuid != Guid.Empty)
        {
            row = details.QueryRecordWhere("EventGuid = {0}", oscillationGuid);
            if (row is not null)
            {
                process.Oscillation = JsonConvert.DeserializeObject<OscillationAlarm>(row.Details);
            }
        }

        // Set the process.OscillationEventID
        process.OscillationEventID = process.Computation?.OscillationID ?? oscillationGuid;
        // One call never fills both ScadaAnalysis and Visualization, since each comes only from
        // its own row. Complete events are built by the merging in QueueMeasurementsForProcessing.
        return true;

    }
    
    /// <summary>
    /// Reports the sizes of both queues and the earliest idle deadline, cut to maxLength. With an
    /// empty idle queue MinBy yields null, and the deadline shows as N/A.
    /// </summary>
    public override string GetShortStatus(int maxLength)
    {
        StringBuilder status = new StringBuilder();

        status.AppendFormat("Currently waiting to process: {0} events", m_idleQueue.Count);
        status.AppendFormat("Currently processing: {0} events", m_processQueue.Count);
        // The earliest ProcessBy in the idle queue is the next deadline.
        status.AppendFormat("Next event will be processed at: {0}", m_idleQueue.ToArray()?.MinBy(item => item.ProcessBy)?.ProcessBy.ToString("HH:mm:ss.ffff") ?? "N/A");
        return status.ToString().TruncateRight(maxLength);
    }
    /// <summary>
    /// Handles only alarm measurements with value 1. Each one becomes a partial Process that is
    /// either merged into the idle item with the same OscillationEventID or queued as a new event
    /// with its own deadline.
    /// </summary>
    public override void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements)
    {
        foreach (IMeasurement measurement in measurements)
        {
            OnStatusMessage(MessageLevel.Info, "Email adapter received input measurements.");
            if (measurement is AlarmMeasurement alarm && alarm.Value == 1)
            {
                
                if (TryRetrieveEventDetails(alarm, out Process item))
                {
                    bool foundInQueue = false;
                    // Searches a snapshot of the idle queue. The lock on the matching item keeps
                    // this merge from interleaving with SendAlarm moving that item on.
                    foreach (Process oldItem in m_idleQueue.ToArray())
                    {
                        if (oldItem.OscillationEventID == item.OscillationEventID)
                        {
                            lock (oldItem)
                            {
                                // A row of an event already processed is dropped, not queued anew.
                                foundInQueue = true;

                                if (oldItem.Processed)
                                {
                                    OnStatusMessage(MessageLevel.Warning, $"Event {alarm.AlarmID} has already been processed.");
                                    break;
                                }

                                // Parts already present are kept, so a second row of the same type
                                // does not replace the first.
                                oldItem.Identification = oldItem.Identification ?? item.Identification;
                                oldItem.Visualization = oldItem.Visualization ?? item.Visualization;
                                oldItem.ScadaAnalysis = oldItem.ScadaAnalysis ?? item.ScadaAnalysis;
                                oldItem.Computation = oldItem.Computation ?? item.Computation;
                                oldItem.Oscillation = oldItem.Oscillation ?? item.Oscillation;
                                // Completion skips the deadline. The item is marked processed
                                // under the lock so that SendAlarm discards it when it reaches the
                                // head of the idle queue.
                                if (oldItem.IsComplete)
                                {
                                    oldItem.Processed = true;
                                    m_processQueue.Enqueue(oldItem);
                                    m_createMessage.RunAsync();
                                    OnStatusMessage(MessageLevel.Info, $"Event {alarm.AlarmID} is complete and enqueued for email sending.");
                                }

                                break;
                            }
                        }
                    }
                    // An event with no item left in the idle queue starts a new Process here.
                    if (!foundInQueue)
                    {
                        // Example: with MaximumWaitTime 30, a first row at time T is moved on by
                        // SendAlarm at T + 30 s at the latest.
                        item.ProcessBy = DateTime.UtcNow.AddSeconds(MaximumWaitTime).Ticks;
                        m_idleQueue.Enqueue(item);
                        // Wakes SendAlarm so it can wait on the new deadline.
                        m_queueMessage.RunAsync();
                        OnStatusMessage(MessageLevel.Info, $"event enqueued for identification at {item.ProcessBy}.");
                    }
                }
                else
                {
                    // Reached only when the alarm's own event-details row is not found.
                    OnStatusMessage(MessageLevel.Error, $"Could not deserialize event {alarm.AlarmID}");
                }
            }
        }
    }



}
