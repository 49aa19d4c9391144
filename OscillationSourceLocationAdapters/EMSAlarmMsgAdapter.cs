/*
 * Turns oscillation-source identification alarms into one-line text files, then optionally runs an
 * external script after each one. QueueMeasurementsForProcessing filters the incoming alarm
 * measurements. It puts their identification details on a concurrent queue and triggers a
 * synchronized operation, which drains that queue on another thread one alarm at a time. For each
 * alarm, two event records are read: first the computation record named by the identification,
 * then the oscillation record named by the computation. Their details are combined into a message
 * that is written to a file in OutputDirectory, after which the configured script runs. Initialize
 * must run first because it creates the shared queue.
 */
using Gemstone.ComponentModel.DataAnnotations;
using Gemstone.Configuration;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Diagnostics;
using Gemstone.StringExtensions;
using Gemstone.Threading.SynchronizedOperations;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using Gemstone.Timeseries.Model;
using Newtonsoft.Json;
using OscillationDetection;
using OscillationSourceLocationAdapters.Model;
using PhasorProtocolAdapters;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace OscillationSourceLocationAdapters
{
    /// <summary>
    /// DEF EMS Alarm: generates a message for EMS containing information about an oscillation.
    /// </summary>
    [Description("DEF EMS Alarm: generates a message for EMS containing information about an oscillation.")]
    public class EMSAlarmMsgAdapter : FacileActionAdapterBase
    {
        #region [ Members ]

        // Fields
        private MeasurementKey m_eventMeasurement;
        /// <summary>
        /// Only one run of the drain loop is active at a time, so alarms are written in queue
        /// order.
        /// </summary>
        private readonly LongSynchronizedOperation m_createMessage;

        #endregion

        #region [ Constructors ]

        /// <summary>
        /// Creates a new <see cref="EMSAlarmMsgAdapter"/> instance.
        /// </summary>
        public EMSAlarmMsgAdapter()
        {
            // Exceptions thrown while draining, such as from an empty magnitude list, end the
            // current run and are reported as errors; items still queued wait for the next
            // trigger.
            m_createMessage = new LongSynchronizedOperation(SendAlarm, ex => OnProcessException(MessageLevel.Error, ex));
        }
        #endregion

        #region [ Properties ]

        /// <summary>
        /// Gets or sets the directory to export output files to.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Directory in which outputfiles are written.")]
        [DefaultValue(@"C:\EMS\Alarms")]
        [Label("Output Directory")]
        public string OutputDirectory { get; set; } = default!;

        /// <summary>
        /// Gets or sets the path and name of the batch script that is executed after the output file is written.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Path to a batch script that is run after the EMS Alarm file is written. If empty, the adapter will skip this step and just generate the output file")]
        [DefaultValue("")]
        [Label("Bat Script")]
        public string PowershellAction { get; set; } = default!;
        
        /// <summary>
        /// Gets or sets the name pattern of the output file.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Name of the output file. For the oscillation start time use '{Timestamp:yyyyMMdd_HHmmss}'.")]
        [DefaultValue(@"OscillationAlarm_{Timestamp:yyyyMMdd_HHmmss}")]
        [Label("Output File Name")]
        public string OutputFileName { get; set; } = default!;
        
        /// <summary>
        /// Gets or sets output measurements that the action adapter will produce, if any.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public new IMeasurement[]? OutputMeasurements
        {
            // Passes straight through to the base; the new declaration only hides the property
            // from editors.
            get => base.OutputMeasurements;
            set => base.OutputMeasurements = value;
        }

        /// <inheritdoc />
        public override bool SupportsTemporalProcessing => false;

        /// <summary>
        /// Filled by QueueMeasurementsForProcessing and emptied by the drain loop on another
        /// thread, hence the concurrent queue.
        /// </summary>
        private ConcurrentQueue<IdentificationDetails> m_identificationQueue = default!;

#endregion

        #region [ Methods ]

        /// <summary>
        /// Initializes <see cref="EMSAlarmMsgAdapter"/>.
        /// </summary>
        public override void Initialize()
        {
            // The base parses the connection string, which sets InputMeasurementKeys and the
            // connection string parameters above.
            base.Initialize();

            // A null key list and a list of two keys are both rejected here.
            if (InputMeasurementKeys == null || InputMeasurementKeys.Length != 1)
                throw new InvalidOperationException("Exactly 1 valid event measurement is required.");

            // Created here rather than in the constructor, so queuing or asking for status before
            // Initialize would find no queue.
            m_identificationQueue = new ConcurrentQueue<IdentificationDetails>();
            

        }

        /// <summary>
        /// Keeps dequeuing until the queue is empty, so alarms enqueued while a run is in progress
        /// are handled in the same run.
        /// </summary>
        private void SendAlarm()
        {
            while (true)
            {
                if (!m_identificationQueue.TryDequeue(out IdentificationDetails identification))
                {
                    // Queue is empty
                    break;
                }

                // Runs synchronously, including any script wait, before the next item is dequeued.
                SendAlarm(identification);
            }
        }

        /// <summary>
        /// Each failed lookup or deserialization logs an error and drops this alarm; nothing is
        /// requeued.
        /// </summary>
        private void SendAlarm(IdentificationDetails identification)
        {
            // A new connection is opened for each alarm and disposed when the alarm is done.
            using (AdoDataConnection connection = new(Gemstone.Configuration.Settings.Instance))
            {
                TableOperations<EventDetails> eventRecordTable = new(connection);

                // Get the computation details
                EventDetails? eventRecord = eventRecordTable.QueryRecordWhere("EventGuid = {0}", identification.ComputationID);
                // First lookup: the identification's ComputationID must match an EventGuid whose
                // Details hold JSON computation results.
                if (eventRecord is null)
                {
                    OnStatusMessage(MessageLevel.Error, $"Could not find computation details using eventID {identification.ComputationID}");
                    return;
                }
                // A Details value of the JSON literal null yields null here; malformed JSON throws
                // out to the drain loop's exception handler.
                ComputationDetails? computation = JsonConvert.DeserializeObject<ComputationDetails>(eventRecord.Details);
                if (computation is null)
                {
                    OnStatusMessage(MessageLevel.Error, "Could not deserialize computation details");
                    return;
                }

                // Get the oscillation alarm details
                eventRecord = eventRecordTable.QueryRecordWhere("EventGuid = {0}", computation.OscillationID);
                // Second lookup: the computation's OscillationID points to the oscillation event,
                // which is read into the same variable.
                if (eventRecord is null)
                {
                    OnStatusMessage(MessageLevel.Error, $"Could not find oscillation alarm details using eventID {computation.OscillationID}");
                    return;
                }

                OnStatusMessage(MessageLevel.Info, "EMS_Alarm adapter found oscillation details.");

                // EndTime is read from the oscillation record, not the computation record; a null
                // value means the message reports the oscillation as ongoing.
                DateTime? oscEnd = eventRecord.EndTime;

                OscillationAlarm? oscillation = JsonConvert.DeserializeObject<OscillationAlarm>(eventRecord.Details);
                if (oscillation is null)
                {
                    OnStatusMessage(MessageLevel.Error, "Could not deserialize oscillation alarm details");
                    return;
                }

                // Write EMS output file
                string outputFile = Path.Combine(OutputDirectory, OutputFileName.Interpolate(new { Timestamp = identification.AlarmTime }));

                // The file name comes from identification.AlarmTime substituted into the
                // {Timestamp:...} pattern of OutputFileName.
                try
                {
                    // CreateDirectory also creates missing parent folders.
                    if (!Directory.Exists(OutputDirectory))
                        Directory.CreateDirectory(OutputDirectory);

                    using StreamWriter output = new StreamWriter(outputFile);
                    // An existing file with the same name is overwritten, because StreamWriter
                    // opens the path for writing from the start.
                    output.Write(FormAlarmMessage(oscillation, computation, identification, oscEnd));
                    output.Close();
                }
                catch (Exception ex)
                {
                    // The failure is only logged, and the script step below still runs.
                    OnStatusMessage(MessageLevel.Warning, "Could not write report file " + outputFile + ": " + ex.Message);
                }

                // Run powershell script, if any
                RunPowershellScript();
            }

        }

        // EMS message has the following format:
        // OSL <alarm time> 300MW 0.414Hz SUBSTATION@LINE; Source:AREA,STATION,UNIT; Ongoing
        private string FormAlarmMessage(OscillationAlarm oscillation, ComputationDetails computation, IdentificationDetails identification, DateTime? oscEnd)
        {
            // Oscillation information
            string freq = oscillation.Frequency.ToString((oscillation.Frequency >= 1) ? "F2" : "F3");
            // Frequencies of 1 Hz and above use two decimals and lower ones use three, e.g. 1.5
            // gives "1.50" and 0.414 gives "0.414".
            string oscDesc;
            MagnitudeInfo influentialMeasurementInfo;
            // Only the first entries of the two lists are compared, so both must be non-empty;
            // ties go to reactive power.
            if (computation.PMagDesc[0].Magnitude > computation.QMagDesc[0].Magnitude)
            {
                // F0 rounds to whole units, e.g. a magnitude of 300.4 becomes "300MW".
                oscDesc = computation.PMagDesc[0].Magnitude.ToString("F0") + "MW";
                influentialMeasurementInfo = computation.PMagDesc[0];
            }
            else
            {
                oscDesc = computation.QMagDesc[0].Magnitude.ToString("F0") + "MVar";
                influentialMeasurementInfo = computation.QMagDesc[0];
            }
            // Substation and line come from whichever of the two entries won the comparison.
            oscDesc += $" {freq}Hz {influentialMeasurementInfo.Substation}@{influentialMeasurementInfo.Line}";

            string oscStatus = oscEnd.HasValue ? "Ceased" : "Ongoing";

            // Identification information
            string sourceInfo = "No source identified";
            // A null Rank_CDEF makes the comparison false, just like a count of zero, so both give
            // "No source identified".
            if (identification.Rank_CDEF?.NumberOfSubstations > 0)
            {
                sourceInfo = "Source:" + identification.Rank_CDEF.Area;
                // Station and unit are appended only when present, giving "Source:AREA",
                // "Source:AREA,STATION" or all three parts.
                if (!string.IsNullOrWhiteSpace(identification.Rank_CDEF.Station))
                    sourceInfo += "," + identification.Rank_CDEF.Station;
                if (!string.IsNullOrWhiteSpace(identification.Rank_CDEF.Unit))
                    sourceInfo += "," + identification.Rank_CDEF.Unit;
            }

            // The time shown is the computation's AlarmTime in default format, while the file name
            // uses the identification's AlarmTime.
            return $"OSL {computation.AlarmTime} {oscDesc}; {sourceInfo}; {oscStatus}";
        }

        /// <summary>
        /// Gets a short one-line status of this <see cref="EMSAlarmMsgAdapter"/>.
        /// </summary>
        /// <param name="maxLength">Maximum number of available characters for display.</param>
        /// <returns>A <see cref="string" /> containing a short one-line summary of current status.</returns>
        public override string GetShortStatus(int maxLength)
        {
            StringBuilder status = new StringBuilder();
            // The count can change while it is read, because the drain thread dequeues
            // concurrently.
            status.AppendFormat("Currently waiting to process: {0} events", m_identificationQueue.Count);
            return status.ToString().TruncateRight(maxLength);
        }

        /// <summary>
        /// Queues a collection of measurements for routing.
        /// </summary>
        /// <param name="measurements">Measurements to queue for routing.</param>
        public override void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements)
        {
            foreach (IMeasurement measurement in measurements)
            {
                // Logged once for every measurement, before any filtering.
                OnStatusMessage(MessageLevel.Info, "EMS_Alarm adapter received input measurements.");

                // Only alarm measurements whose value is exactly 1 are handled; a value of 0 or a
                // plain measurement is skipped.
                if (measurement is AlarmMeasurement alarm && alarm.Value == 1)
                {
                    // The identification details travel as JSON on the alarm measurement itself.
                    IdentificationDetails? identification = alarm.GetAlarmDetails<IdentificationDetails>();
                    if (identification is null)
                    {
                        OnStatusMessage(MessageLevel.Error, "Could not deserialize DEF identification details");
                        continue;
                    }

                    m_identificationQueue.Enqueue(identification);
                    // Starts the drain on another thread unless it is already running; a running
                    // drain picks up this item through its loop.
                    m_createMessage.TryRunAsync();
                    OnStatusMessage(MessageLevel.Info, $"DEF identification enqueued for identification at {measurement.Timestamp}.");
                }

            }
        }
        /// <summary>
        /// Called once per alarm, after the file write attempt.
        /// </summary>
        private void RunPowershellScript()
        {
            // An empty or whitespace setting turns the script step off without logging anything.
            if (string.IsNullOrWhiteSpace(PowershellAction))
                return;

            OnStatusMessage(MessageLevel.Info, "Running Powershell script " + PowershellAction);
            try
            {
                // A path that does not exist is reported as a warning and skipped rather than
                // thrown.
                if (!File.Exists(PowershellAction))
                {
                    OnStatusMessage(MessageLevel.Warning, "Powershell script " + PowershellAction + " does not exist");
                    return;
                }

                using Process process = Process.Start(PowershellAction)!;
                // Blocks the drain thread until the script exits, so later alarms wait for it.
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                // Start or wait failures are logged as warnings, and the alarm still counts as
                // processed.
                OnStatusMessage(MessageLevel.Warning, "Could not run Powershell script " + PowershellAction + ": " + ex.Message);
            }
        }
    }
}
#endregion
