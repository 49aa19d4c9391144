using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Gemstone;
using Gemstone.ComponentModel.DataAnnotations;
using Gemstone.Configuration;
using Gemstone.Data;
using Gemstone.Data.Model;
using Gemstone.Diagnostics;
using Gemstone.Numeric;
using Gemstone.Numeric.Analysis;
using Gemstone.Threading.SynchronizedOperations;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using Gemstone.Timeseries.Model;
using Gemstone.Units;
using MathNet.Numerics.IntegralTransforms;
using MathNet.Numerics.LinearAlgebra.Complex32;
using MathNet.Numerics.Statistics;
using Newtonsoft.Json;
using OscillationDetection;
using OscillationSourceLocationAdapters.Functions;
using OscillationSourceLocationAdapters.Model;
using openHistorian.Adapters;
using PhasorProtocolAdapters;
using PowerCalculations;
using Complex32 = MathNet.Numerics.Complex32;
using Complex32Matrix = MathNet.Numerics.LinearAlgebra.Complex32.Matrix;
using ComplexNumber = Gemstone.Numeric.ComplexNumber;
using Fourier = MathNet.Numerics.IntegralTransforms.Fourier;
using Matrix = Gemstone.Numeric.Matrix<double>;
using Statistics = MathNet.Numerics.Statistics.Statistics;
using Ticks = Gemstone.Ticks;

namespace OscillationSourceLocationAdapters;

[Description("DEF Computation: Computes the Dissipating Energy Flow")]
public class DEFComputationAdapter : VIFCalculatedMeasurementBase
{
    #region [ Memebers ]

    // Fields
    private MeasurementKey m_eventMeasurement;
    private readonly ConcurrentQueue<(EventDetails, Ticks, Ticks)> m_oscillationQueue;
    private readonly LongSynchronizedOperation m_computeDEFOperation;
    private readonly HistorianBufferBase m_buffer;
    private Ticks m_perFrame;
    private PMUCleaning m_pmuCleaning;
    private ComputationDetails m_lastComputation = null;
    protected OSCVIFSet[] OSCVIFSets = null;

    #endregion

    #region [ Properties ]

    [ConnectionStringParameter]
    [Description("Measurement that contains oscillation event details (event measurement).")]
    [DefaultValue("")]
    public string OscillationEventMeasurement { get; set; } = string.Empty;

    /// <summary>
    /// Sliding window time step in seconds used for FFT scans
    /// </summary>
    [ConnectionStringParameter]
    [Description("Sliding window time step in seconds used for FFT scans.")]
    [DefaultValue(2.0)]
    public double Tstep { get; set; }

    /// <summary>
    /// Minimal MW threshold for a mode's magnitude; used for detecting (MW)
    /// </summary>
    [ConnectionStringParameter]
    [Description("Minimal MW threshold for a mode's magnitude used for detection (MW).")]
    [DefaultValue(1.5001)]
    public double MminP { get; set; }

    /// <summary>
    /// Minimal per-unit threshold of mode magnitude
    /// </summary>
    [ConnectionStringParameter]
    [Description("Minimal per-unit threshold of mode magnitude.")]
    [DefaultValue(0.4)]
    public double Mmin { get; set; }

    /// <summary>
    /// Parameter to separate low and high frequency bands (Hz)
    /// </summary>
    [ConnectionStringParameter]
    [Description("Relative width used to separate low and high frequency band selection (Hz).")]
    [DefaultValue(0.2)]
    public double BandThreshold { get; set; }

    /// <summary>
    /// Parameter to zero out the Band Pass filter at oscillation frequency +/- this amount (Hz fraction)
    /// </summary>
    [ConnectionStringParameter]
    [Description("Relative width of the Band Pass Filter (Hz fraction).")]
    [DefaultValue(0.05)]
    [Label("Pass Band Width (Hz fraction)")]
    public double BandPassWidth { get; set; }

    /// <summary>
    /// Number of oscillatory cycles to be used when choosing study interval for higher frequency band
    /// </summary>
    [ConnectionStringParameter]
    [Description("Number of oscillatory cycles used to choose study interval for higher-frequency band.")]
    [DefaultValue(8)]
    public double CMinH { get; set; }

    /// <summary>
    /// Number of oscillatory cycles to be used when choosing study interval for lower frequency band
    /// </summary>
    [ConnectionStringParameter]
    [Description("Number of oscillatory cycles used to choose study interval for lower-frequency band.")]
    [DefaultValue(8)]
    public double CMinL { get; set; }

    /// <summary>
    /// Number of oscillatory cycles to be used to define the length of FFT window
    /// </summary>
    [ConnectionStringParameter]
    [Description("Number of oscillatory cycles to define FFT window length.")]
    [DefaultValue(5)]
    public double CMinW { get; set; }

    /// <summary>
    /// Time duration for the time duration between alarm and TDataStart
    /// </summary>
    [ConnectionStringParameter]
    [DefaultValue(160)]
    [Description("Time margin (seconds) before the alarm timestamp to start data capture.")]
    public double TimeMargin { get; set; }

    /// <summary>
    /// A falg indicating if the input data are actual/real PMU data, if not except for simulated data
    /// </summary>
    [ConnectionStringParameter]
    [DefaultValue(true)]
    [Description("Flag that determines if input data are real PMU measurements; set to false for simulated signals.")]
    public bool IsRealData { get; set; }

    ///<summary>
    /// Fraction of the middle interval used for CDEF calculation
    ///</summary>
    [ConnectionStringParameter]
    [DefaultValue(0.5)]
    [Description("Fraction (0-1) of the middle interval used for CDEF after band-pass filtering.")]
    public double CdefTimeInterval { get; set; }

    /// <summary>
    /// Intial K-value
    /// </summary>
    [ConnectionStringParameter]
    [DefaultValue(-990.2)]
    [Description("Initial K-factor (related to network R/X ratio).")]
    public double IntialKFactor { get; set; } 

    /// <summary>
    /// The select flag to compute DE. CPSD (quasi steady state), CDEF (dynamics change).
    /// </summary>
    [ConnectionStringParameter]
    [DefaultValue(DEMethod.Both)]
    [Description("Method used for dissipating energy (DE) calculation. Allowed values: Both, CPSD, CDEF.")]
    public DEMethod DEMethodFlag { get; set; } 

    ///<summary>
    /// Different option to remove trend of PMU Data for DE Analysis
    ///</summary>
    [ConnectionStringParameter]
    [DefaultValue(TrendMethod.HighPassFilter)]
    [Description("Method used to remove trend from PMU data before analysis.")]
    public TrendMethod RemoveTrendFlag { get; set; } 
 
    /// <summary>
    /// Allowed ratio between the integral of PSD and the median to identify noisy signal
    /// </summary>
    [ConnectionStringParameter]
    [DefaultValue(200)]
    [Description("Allowed ratio of PSD integral to median used to identify and remove noisy signals (applies to P and Q only).")]
    public double AllowedNoiseRatio { get; set; }

    /// <summary>
    /// Signal with the peak lower than this frequency will not be selected and analyzed
    /// </summary>
    [ConnectionStringParameter]
    [DefaultValue(0.07)]
    [Description("Frequency threshold (Hz) below which signals are excluded from selection and analysis.")]
    public double FrequencyThreshold { get; set; }

    ///<summary>
    /// Specifies the number of highest energy spectral CPSD/PSD element to use for source type identification
    ///</summary>
    [ConnectionStringParameter]
    [DefaultValue(4)]
    [Description("Number of highest-energy spectral CPSD/PSD elements to use for sounrce-type identification.")]
    public int NumberOfElementsForSourceIdentification { get; set; }

    ///<summary>
    /// peak frequency spectrum cutoff values in per-unit
    ///</summary>
    [ConnectionStringParameter]
    [DefaultValue(0.09)]
    [Description("Peak frequency spectrum cutoff magnitude (per-unit) used to detect peaks.")]
    public double FrequencySpectraPeakCutoff { get; set; }

    /// <summary>
    /// Threshold determines the certain identification of source type (Sp/Sq) per CPSD
    /// </summary>
    [ConnectionStringParameter]
    [DefaultValue(1.5)]
    [Description("Threshold used for certain identification of source type (Sp/Sq) per CPSD.")]
    public double SourceTypeIdentificationThreshold { get; set; }

    ///<summary>
    /// Specifies the Folder where the Report files are being saved.
    ///</summary>
    [ConnectionStringParameter]
    [Description("Specifies the Folder where the Report files are being saved.")]
    [DefaultValue("Logs/defComputation/")]
    public string ReportFolder { get; set; }

    ///<summary>
    /// Retrieves a short one-line status of this action adapter.
    ///</summary>
    public override string Status
    {
        // Shows the last completed computation's report ahead of the base status, and nothing
        // extra before the first run.
        get
        {
            StringBuilder status = new StringBuilder();

            if (m_lastComputation != null)
            {
                status.Append(m_lastComputation.WriteToFile());
                status.AppendLine();
            }

            status.AppendLine();

            status.Append(base.Status);
            return status.ToString();
        }
    }

    #endregion

    #region [ Constructor ]
    public DEFComputationAdapter()
    {
        m_computeDEFOperation = new LongSynchronizedOperation(ComputeDEF, ex => OnProcessException(MessageLevel.Error, ex));
        m_oscillationQueue = new ConcurrentQueue<(EventDetails, Ticks, Ticks)>();
        m_buffer = new HistorianBufferBase(this);
        m_pmuCleaning = new PMUCleaning(str => OnStatusMessage(MessageLevel.Info, str), outputMatrix);
    }

    #endregion

    #region [ Methods ]

    public override void Initialize()
    {
        base.Initialize();

        this.InitializeParameters<VIFCalculatedMeasurementBase>();

        // Validate InputMeasurements
        Dictionary<string, string> settings = Settings;

        // Set event measurement
        OscillationEventMeasurement = (settings.TryGetValue(nameof(OscillationEventMeasurement), out string setting) ? setting : string.Empty);

        if (string.IsNullOrEmpty(OscillationEventMeasurement))
            throw new InvalidOperationException("At least 1 valid event measurement is required.");

        // Load input measurements for event measurements
        MeasurementKey[] eventMeasurements = ParseInputMeasurementKeys(DataSource, false, OscillationEventMeasurement);

        // Exactly one key must resolve, even though the message says "at least".
        if (eventMeasurements.Length != 1)
            throw new InvalidOperationException("At least 1 valid event measurement is required.");

        m_eventMeasurement = eventMeasurements.First();

        // Make sure all input measurements include event measurements
        if (InputMeasurementKeys is null || InputMeasurementKeys.Length == 0)
            InputMeasurementKeys = eventMeasurements;
        else
            InputMeasurementKeys = InputMeasurementKeys.Concat(eventMeasurements).ToArray();

        // Check if OutputMeasurements is properly set (can be null if QueueMeasurementsForProcessing is overridden)
        if (OutputMeasurements is not null && OutputMeasurements.Length > 1)
            throw new InvalidOperationException("Only up to 1 output measurement is allowed.");

        // Ticks per frame. At 30 fps this is 10,000,000 / 30 = 333,333.
        m_perFrame = Ticks.PerSecond / FramesPerSecond;

        // Parse the EMSLabels
        ParseEMSNames();

        // Initialize the buffer
        m_buffer.Initialize();
    }

    private void ParseEMSNames()
    {
        Func<DataRow, ActiveMeasurement> getActiveMeasurement = TableOperations<ActiveMeasurement>.LoadRecordFunction();
        Func<DataRow, Device> getDevice = TableOperations<Device>.LoadRecordFunction();
        Func<DataRow, PhasorValues> getPhasor = TableOperations<PhasorValues>.LoadRecordFunction();

        OSCVIFSets = VIFSets
            .Select(s => new OSCVIFSet()
            {
                CurrentAngle = s.CurrentAngle, 
                CurrentMagnitude = s.CurrentMagnitude,
                VoltageAngle = s.VoltageAngle,
                VoltageMagnitude = s.VoltageMagnitude,
                CurrentLabel = s.CurrentLabel,
                DeviceLabel = s.DeviceLabel,
                Frequencies = s.Frequencies
            })
            .ToArray();
        
        foreach (OSCVIFSet lineSet in OSCVIFSets)
        {
            // When any of the three lookups fails, EMSLabel stays null for that line. Later code
            // that reads Substation or Line requires every line to resolve.
            ActiveMeasurement active = getActiveMeasurement(DataSource?.Tables["ActiveMeasurements"]?.Select($"ID = '{lineSet.CurrentMagnitude}'").FirstOrDefault());
            Device device = getDevice(DataSource?.Tables["Device"]?.Select($"Acronym = '{active?.Device}'").FirstOrDefault());
            PhasorValues phasor = getPhasor(DataSource?.Tables["PhasorValues"]?.Select($"MagnitudeSignalID = '{active?.SignalID}'").FirstOrDefault());

            if (active is null || device is null || phasor is null)
                OnStatusMessage(MessageLevel.Error, $"Unable to find device or phasor for '{lineSet.CurrentMagnitude?.SignalID}'.");
            else
                lineSet.EMSLabel = new EMSName
                {
                    Lattitude = (double)device.Latitude!,
                    Longitude = (double)device.Longitude!,
                    Line = string.IsNullOrWhiteSpace(phasor.AlternateLabel) ? phasor.Label : phasor.AlternateLabel,
                    Substation = string.IsNullOrWhiteSpace(device.AlternateAcronym) ? device.Name : device.AlternateAcronym
                };
        }
    }

    private void ComputeDEF()
    {
        OnStatusMessage(MessageLevel.Info, $"Oscillation operation began for computation after frame: {m_buffer.LastIncomingTimestamp}. Osci Queue count={m_oscillationQueue.Count}");

        // Peek before dequeue so an event stays queued until the buffer has reached its end time.
        // Events run in FIFO order, so one event that is not yet ready holds back every event
        // queued after it.
        while (m_oscillationQueue.TryPeek(out (EventDetails event_alarm, Ticks start, Ticks end) item) && item.end <= m_buffer.LastIncomingTimestamp && m_oscillationQueue.TryDequeue(out item))
        {
            ComputeDEF(item.event_alarm, item.start, item.end);
        }
    }

    private void ComputeDEF(EventDetails oscillationEvent, Ticks Tstart, Ticks Tend)
    {
        Ticks computationTime = (Ticks)DateTime.UtcNow;
        OnStatusMessage(MessageLevel.Info, $"Oscillation information received: Start={Tstart}, details={oscillationEvent.Details}");

        OscillationAlarm osc;

        try
        {
            osc = JsonConvert.DeserializeObject<OscillationAlarm>(oscillationEvent.Details);

            if (osc is null)
                throw new InvalidDataException("Could not deserialize oscillation event details");
        }
        catch (Exception ex)
        {
            OnStatusMessage(MessageLevel.Error, "Could not deserialize oscillation event details: " + ex.Message);

            return;
        }

        // Alarm Time corresponds to oscillation starts
        Ticks Talarm = (Ticks)oscillationEvent.StartTime;

        (AlarmMeasurement alarm, ComputationDetails detail)? result = ComputeDEF(osc, oscillationEvent.EventGuid, Talarm, Tstart, Tend);

        if (result is null)
            return;

        (AlarmMeasurement alarm, ComputationDetails computation) = result.Value;

        AlarmMeasurement resultEnd = new AlarmMeasurement
        {
            Timestamp = alarm.Timestamp + Ticks.PerSecond / FramesPerSecond,
            AlarmTimestamp = Tend,
            Value = 0.0,
            AlarmID = alarm.AlarmID
        };

        // Exactly one output measurement is needed because both alarms take its metadata.
        if (OutputMeasurements is null || OutputMeasurements.Length != 1)
        {
            OnStatusMessage(MessageLevel.Error, "Unable to publish output measurement. Ensure sure exactly one output measurement is specified.");
            return;
        }

        alarm.Metadata = MeasurementKey.LookUpBySignalID(OutputMeasurements[0].ID).Metadata;
        resultEnd.Metadata = MeasurementKey.LookUpBySignalID(OutputMeasurements[0].ID).Metadata;

        alarm.SetAlarmDetails(computation);
        OnStatusMessage(MessageLevel.Info, "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] Computation alarm is sent out, timestamp=" + new DateTime(alarm.Timestamp).ToString("HH:mm:ss.fff"));

        resultEnd.SetAlarmDetails(computation);
        OnStatusMessage(MessageLevel.Info, "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] Computation alarm END is sent out, timestamp=" + new DateTime(resultEnd.Timestamp).ToString("HH:mm:ss.fff"));

        OnNewMeasurements(new List<IMeasurement> { alarm, resultEnd });
    }

    /// <summary>
    /// Writes one tab-separated line per row. Nothing is written when ReportFolder is empty.
    /// </summary>
    public void outputMatrix(Matrix data, string fileName)
    {
        if (string.IsNullOrEmpty(ReportFolder))
            return;

        if (!Directory.Exists(ReportFolder))
            Directory.CreateDirectory(ReportFolder);

        string path = Path.Combine(ReportFolder, fileName);
        StreamWriter file = new StreamWriter(path);

        StringBuilder str = new StringBuilder();

        // write the results to file
        for (int row = 0; row < data.NRows; row++)
        {
            str.Clear();

            for (int col = 0; col < data.NColumns; col++)
                str.Append(data[row][col].ToString() + "\t");

            file.WriteLine(str.ToString());
        }

        file.Close();
    }

    private void outputToFile(Ticks start, ComputationDetails detail)
    {
        if (string.IsNullOrEmpty(ReportFolder))
            return;

        if (!Directory.Exists(ReportFolder))
            Directory.CreateDirectory(ReportFolder);

        // One text file per event, named by its first data timestamp to the second.
        string path = Path.Combine(ReportFolder, start.ToString("yyyy-MM-ddTHH.mm.ss") + ".txt");

        try
        {
            StreamWriter file = new StreamWriter(path);

            // write the results to file
            file.Write(detail.WriteToFile());

            file.Close();
        }
        catch(Exception ex)
        {
            OnStatusMessage(MessageLevel.Warning, "Could not write report file " + path + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Adds display names (substation, line, position) for the reports. The value is null when
    /// metadata lookup failed.
    /// </summary>
    protected class OSCVIFSet : VIFSet
    {
        public EMSName EMSLabel { get; set; } = null;
    }

    ///<summary>
    /// Takes a matrix of angle measurements in degrees and unwraps them such that consecutive values do not have a distance greater than 180 degrees
    ///</summary>
    ///<param name="angleMeasurements">Matrix containing rows of angle measurements</param>
    public static void Unwrap(Matrix angleMeasurements)
    {
        // The unwrap runs down each column, one line over time. The correction accumulates in
        // steps of ±360 whenever a jump is shorter the other way round.
        Angle? previousAngle = null;
        double accumulateUnwrapCorrection;

        for (int angleTimestampIndex = 0; angleTimestampIndex < angleMeasurements.NColumns; angleTimestampIndex++)
        {
            accumulateUnwrapCorrection = 0.0;

            if (angleMeasurements.NRows > 0)
                previousAngle = Angle.FromDegrees(angleMeasurements[0][angleTimestampIndex]);

            for (int i = 1; i < angleMeasurements.NRows; i++)
            {
                // Check if previousAngle and current row are not NaN values
                Angle currentAngle = Angle.FromDegrees(angleMeasurements[i][angleTimestampIndex]);
                if (!double.IsNaN(previousAngle?.ToDegrees() ?? double.NaN) && !double.IsNaN(currentAngle.ToDegrees()))
                {
                    double smallestDifference = Math.Abs(currentAngle.ToDegrees() + accumulateUnwrapCorrection - (previousAngle?.ToDegrees() ?? 0));
                    double differenceUpOne = Math.Abs(currentAngle.ToDegrees() + accumulateUnwrapCorrection - (previousAngle?.ToDegrees() ?? 0) + 360);
                    double differenceDownOne = Math.Abs(currentAngle.ToDegrees() + accumulateUnwrapCorrection - (previousAngle?.ToDegrees() ?? 0) - 360);
                    if (differenceUpOne < smallestDifference && differenceUpOne < differenceDownOne)
                        accumulateUnwrapCorrection += 360;
                    else if (differenceDownOne < smallestDifference && differenceDownOne < differenceUpOne)
                        accumulateUnwrapCorrection -= 360;

                    angleMeasurements[i][angleTimestampIndex] = currentAngle.ToDegrees() + accumulateUnwrapCorrection;
                }

                // NaN samples are left unchanged and do not become the previous angle, so the next
                // valid sample is compared across the gap.
                if (!double.IsNaN(angleMeasurements[i][angleTimestampIndex]))
                    previousAngle = Angle.FromDegrees(angleMeasurements[i][angleTimestampIndex]);
            }
        }

    }

    private (AlarmMeasurement, ComputationDetails)? ComputeDEF(OscillationAlarm osc, Guid oscGuid, Ticks Talarm, Ticks TDataStart, Ticks TDataEnd)
    {
        Ticks Ts1;
        Ticks Te1;

        OnStatusMessage(MessageLevel.Info, "Start to get raw data (" + DateTime.Now.ToString("HH:mm:ss.fff") + ")");

        FrameLike[] frameQueues_raw = m_buffer.GetData(TDataStart, TDataEnd).ToArray();
        OnStatusMessage(MessageLevel.Info, "Raw data is retrieved. (" + DateTime.Now.ToString("HH:mm:ss.fff") + ")");

        // Whole seconds of span times the frame rate, plus one for the end point. For example, 60
        // s at 30 fps gives 60 * 30 + 1 = 1801 rows.
        int expectedNumberOfTimestamps = (int)((TDataEnd - TDataStart) / Ticks.PerSecond) * FramesPerSecond + 1;
        int PMUnum = OSCVIFSets.Length;
        int receivedNumberOfTimestamps = frameQueues_raw.Length;
        OnStatusMessage(MessageLevel.Info, $"FrameQueue 1st={frameQueues_raw.First().Timestamp}, last={frameQueues_raw.Last().Timestamp},total {receivedNumberOfTimestamps} frames.\r\n" +
            $"Expected data starts {TDataStart}, end {TDataEnd}, total {expectedNumberOfTimestamps} frames.");

        OscData info = new OscData
        {
            VoltageMag = new Matrix(expectedNumberOfTimestamps, PMUnum, 0.0),
            VoltageAngle = new Matrix(expectedNumberOfTimestamps, PMUnum, 0.0),
            CurrentMag = new Matrix(expectedNumberOfTimestamps, PMUnum, 0.0),
            CurrentAngle = new Matrix(expectedNumberOfTimestamps, PMUnum, 0.0),
            Frequency = new Matrix(expectedNumberOfTimestamps, PMUnum, 0.0),
            Timestamp = new List<Ticks>(expectedNumberOfTimestamps)
        };

        Ticks nextTimestampExpected = TDataStart;
        Ticks actualTimestamp = 0;
        int frameQueueNewTimestampShift = 0;
        for (int i = 0; i < expectedNumberOfTimestamps; i++)
        {
            int frameIndex = i - frameQueueNewTimestampShift;
            // When the buffer has fewer frames than expected, the last received frame is reused to
            // fill the remaining rows.
            FrameLike frame = frameIndex >= receivedNumberOfTimestamps ? frameQueues_raw.Last() : frameQueues_raw[frameIndex];
            actualTimestamp = frame.Timestamp;

            // A frame that arrives more than half a frame period after the expected time counts as
            // a gap. The frame index is held back one step so the same frame is read again for the
            // next slot, and the slot gets the expected timestamp. This keeps every matrix at
            // exactly expectedNumberOfTimestamps rows.
            if (actualTimestamp - nextTimestampExpected > m_perFrame / 2)
            {
                frameQueueNewTimestampShift++;
                actualTimestamp = nextTimestampExpected;
            }

            info.Timestamp.Add(actualTimestamp);
            nextTimestampExpected = actualTimestamp + m_perFrame;

            int z = 0;
            for (; z < PMUnum; z++)
            {
                // A missing key or a value of exactly 0 is stored as NaN, so later cleaning treats
                // it as a gap.
                if (frame.Measurements.TryGetValue(OSCVIFSets[z].VoltageMagnitude?.FirstOrDefault()?.ID ?? 0, out double measurement))
                    info.VoltageMag[i][z] = measurement == 0 ? double.NaN : measurement;
                else
                    info.VoltageMag[i][z] = double.NaN;

                if (frame.Measurements.TryGetValue(OSCVIFSets[z].VoltageAngle?.FirstOrDefault()?.ID ?? 0, out measurement))
                    info.VoltageAngle[i][z] = measurement == 0 ? double.NaN : measurement;
                else
                    info.VoltageAngle[i][z] = double.NaN;

                if (frame.Measurements.TryGetValue(OSCVIFSets[z].CurrentMagnitude.ID, out measurement))
                    info.CurrentMag[i][z] = measurement == 0 ? double.NaN : measurement;
                else
                    info.CurrentMag[i][z] = double.NaN;

                if (frame.Measurements.TryGetValue(OSCVIFSets[z].CurrentAngle.ID, out measurement))
                    info.CurrentAngle[i][z] = measurement == 0 ? double.NaN : measurement;
                else
                    info.CurrentAngle[i][z] = double.NaN;

                if (frame.Measurements.TryGetValue(OSCVIFSets[z].Frequencies?.FirstOrDefault()?.ID ?? 0, out measurement))
                    info.Frequency[i][z] = measurement == 0 ? double.NaN : measurement;
                else
                    info.Frequency[i][z] = double.NaN;

            }
        }

        ComputationDetails detail = new ComputationDetails
        {
            IntialKFactor = IntialKFactor, 
            OscillationID = oscGuid,
            DataStart = (DateTime)TDataStart,
            DataEnd = (DateTime)TDataEnd
        };

        // The alarm's SignalTag must match a line's current-magnitude signal, otherwise the alarm
        // cannot be tied to a line and the event is dropped.
        VIFSet alarmSet = OSCVIFSets.Where(lineInfo => lineInfo.CurrentMagnitude.SignalID == osc.SignalTag).FirstOrDefault();

        if (alarmSet is null)
        {
            OnStatusMessage(MessageLevel.Warning, "Oscillation Event not formated correctly - Cannot use \"SignalTag\" to identify location of alarm.");
            return null;
        }

        OnStatusMessage(MessageLevel.Info, $"Run SelTime() function. Input:Talarm={Talarm},Frequency={osc.Frequency}");
        OnStatusMessage(MessageLevel.Info, GetMatrixSizing(info));

        // *** Run SelTime function to find start and end times, timeCond and specCond which indicate the quality of data and signal

        // Find index of the line which has the oscillation event
        int alarmDataIndex = Array.FindIndex(OSCVIFSets, lineInfo => lineInfo.CurrentMagnitude == alarmSet.CurrentMagnitude);
        OnStatusMessage(MessageLevel.Info, $"SelTime(...) will use data of {alarmSet.CurrentLabel} (current magnitude)");

        if (alarmDataIndex < 0)
            throw new InvalidDataException("Oscillation Event not formated correctly - Cannot use \"alarmKey\" to filter data.");

        SelTime(
            Talarm, 
            osc.Frequency, 
            alarmDataIndex, 
            ref info, 
            out double Tstart, 
            out double Tend, 
            out Ts1, out Te1, 
            out DataStatus timeCond, 
            out DataStatus pmuCond, 
            out DataStatus trippingCond);
        
        detail.TimeStatus = timeCond;
        detail.PMUStatus = pmuCond;
        detail.TrippingStatus = trippingCond;

        OnStatusMessage(MessageLevel.Info, $"SelTime() return with: Tstart={Tstart}, Tend={Tend}, Ts1={Ts1},Te1={Te1}, timeCond={timeCond}, pmuCond={pmuCond}, tripCond={trippingCond}");

        // Bad time or PMU quality stops the computation. Suspect quality continues with a warning.
        if (timeCond == DataStatus.BadData || pmuCond == DataStatus.BadData)
        {
            OnStatusMessage(MessageLevel.Warning, "Unable to compute DEF, Possibly false Alarm");
            return null;
        }
        // Suspect data
        if (timeCond == DataStatus.SuspectData || pmuCond == DataStatus.SuspectData)
            OnStatusMessage(MessageLevel.Warning, "Data quality is suspect, proceed with caution");

        // *** PMU data cleaning ***
        OnStatusMessage(MessageLevel.Info, "PMUDataCleaning is started at " + DateTime.Now.ToString("HH:mm:ss"));
        // This cleaning modifies all five matrices in place and uses the final flag true, unlike
        // the single-line grading in SelTime.
        m_pmuCleaning.PMUDataCleaning(ref info.VoltageMag, ref info.VoltageAngle, ref info.CurrentMag, ref info.CurrentAngle, ref info.Frequency, FramesPerSecond, true);

        OnStatusMessage(MessageLevel.Info, "PMUDataCleaning is done at " + DateTime.Now.ToString("HH:mm:ss") + ".");

        // Get the all the data required for the three methods between TDataStart and TDataEnd
        int startDataInd = info.Timestamp.FindIndex(timestamp => timestamp >= Ts1);
        // The study window is Ts1..Te1 taken from the cleaned matrices. These indices are used for
        // every submatrix below.
        int numDataPoints = info.Timestamp.FindLastIndex(timestamp => timestamp <= Te1) - startDataInd + 1;

        Matrix timeData = info.VoltageMag.GetSubmatrix(startDataInd, 0, numDataPoints, info.VoltageMag.NColumns);

        Matrix timeDataPhase = info.VoltageAngle.GetSubmatrix(startDataInd, 0, numDataPoints, info.VoltageAngle.NColumns);
        Matrix bfreq = info.Frequency.GetSubmatrix(startDataInd, 0, numDataPoints, info.Frequency.NColumns);

        //'User can select which line and PMU to investigate SourceLocation

        detail.LineNames = OSCVIFSets.Select(v => v.EMSLabel).ToArray();
        detail.MethodFlag = DEMethodFlag;

        detail.AlarmTime = (DateTime)Talarm;
        detail.StudyIntervalStart = (Ts1 - Talarm).ToSeconds();   // Ticks to seconds
        detail.StudyIntervalEnd = (Te1 - Talarm).ToSeconds();
        detail.AlarmSignalID = osc.SignalTag;
        detail.Frequency = osc.Frequency;

        detail.LatLong = detail.LineNames.Select(l => new[] { l.Lattitude, l.Longitude }).ToArray();

        double sqrt3 = Math.Sqrt(3);

        // Stored magnitudes are per phase. The √3 factor gives the line-to-line value.
        timeData = timeData.TransformByValue(val => val * sqrt3);

        double[] voltageAverage = new double[timeData.NColumns];

        for (int i = 0; i < timeData.NColumns; i++)
            voltageAverage[i] = Statistics.Mean(timeData.GetColumnEnumerable(i));

        // ***** SourceLocation Calculation *****
        Matrix<ComplexNumber> power = info.VoltageMag.TransformByValue((vM, i, j) => 3.0 * new ComplexNumber(Angle.FromDegrees(info.VoltageAngle[i][j]), vM) * new ComplexNumber(Angle.FromDegrees(info.CurrentAngle[i][j]), info.CurrentMag[i][j]).Conjugate);

        // Trigger-line power in MW, taken from the uncut record.
        detail.ActiveTriggerPower = power.TransformByValue(v => v.Real / 1000000).GetColumn(alarmDataIndex);
        detail.ReactiveTriggerPower = power.TransformByValue(v => v.Imaginary / 1000000).GetColumn(alarmDataIndex);
        // Requires the alarm line to have an EMSLabel, which is only set when its device and
        // phasor were found.
        detail.TriggerEMSName = OSCVIFSets[alarmDataIndex].EMSLabel.Substation + " - " + OSCVIFSets[alarmDataIndex].EMSLabel.Line;

        // Get the power for the time between and comparision

        power = power.GetSubmatrix(startDataInd, 0, numDataPoints, power.NColumns);

        // unwrap angles, and comparison method does not work for real world data yet.
        Unwrap(timeDataPhase);

        //' Test if any lines are tripped out
        RemoveTrippedLines(ref power, 700000, 60);

        OnStatusMessage(MessageLevel.Info, "RemoveTrippedLines is done at " + DateTime.Now.ToString("HH:mm:ss") + ".");

        //' Test if noisy signals
        RemoveNoisySignals(ref power);

        OnStatusMessage(MessageLevel.Info, "RemoveNoisySignals is done at " + DateTime.Now.ToString("HH:mm:ss") + ".");
        
        // *** Select flag to call the DE functions ***
        // Compute baseline: PSD of each of the P & Q

        // *** this is the Trend removal function  '<<=== steady state removal DE method **
        Matrix realPowerTrendRemodeled = RemoveTrend(power.TransformByValue(v => v.Real), RemoveTrendFlag);
        Matrix reactivePowerTrendRemodeled = RemoveTrend(power.TransformByValue(v => v.Imaginary), RemoveTrendFlag);

        // '<<=== steady state removal DE method **
        // ' Run CPSD on P & Q
        detail.SpectraPeaks = CalculatedFrequencySpectraPeaks(realPowerTrendRemodeled, reactivePowerTrendRemodeled, FramesPerSecond, FrequencyThreshold, FrequencySpectraPeakCutoff);

        // Adding Station-Type identification
        (double cumulativePQRatio, double frequency) =
            CalculateCumulativePQRatio(realPowerTrendRemodeled, reactivePowerTrendRemodeled, osc.Frequency);

        detail.StudiedFrequency = frequency;
        detail.CumulativePQRatio = cumulativePQRatio;

        // A P/Q ratio above the threshold means MW control. A ratio of 1 or less means voltage
        // control, and anything in between is likely voltage control.
        if (cumulativePQRatio > SourceTypeIdentificationThreshold)
            detail.SourceType = SourceType.MWControl;
        else if (cumulativePQRatio <= 1)
            detail.SourceType = SourceType.VControl;
        else
            detail.SourceType = SourceType.LikelyVControl;

        // K depends on the P/Q ratio and the frequency unless IntialKFactor is -90 or above.
        double kFactor = SelectKFactor(cumulativePQRatio, IntialKFactor, osc.Frequency);

        detail.SelectedKFactor = kFactor;

        // to calculate cspd curve.
        if (DEMethodFlag == DEMethod.CPSD || DEMethodFlag == DEMethod.Both)
        {
            Matrix timeDataRemodeled = RemoveTrend(timeData, RemoveTrendFlag);
            Matrix timeDataPhaseRemodeled = RemoveTrend(timeDataPhase, RemoveTrendFlag);

            (Matrix cpsdResultData, double cpsdCoefficientSum, double cpsdUsingFrequency) = DE_CPSD(realPowerTrendRemodeled, reactivePowerTrendRemodeled, timeDataRemodeled, timeDataPhaseRemodeled, voltageAverage, kFactor, osc.Frequency);

            detail.CPSD_Normalizer = cpsdCoefficientSum;
            detail.CPSD_P_VPHA = cpsdResultData.GetColumn(0);
            detail.CPSD_Q_VPHM = cpsdResultData.GetColumn(1);
            detail.CPSD_Q_VPHA = cpsdResultData.GetColumn(2);
            detail.CPSD_P_VPHM = cpsdResultData.GetColumn(3);
            detail.CPSD_Frequency = cpsdUsingFrequency;
        }

        Matrix realTrigPowerFiltered = BandPassFilter(power.TransformByValue(v => v.Real), osc.Frequency);
        Matrix reactiveTrigPowerFiltered = BandPassFilter(power.TransformByValue(v => v.Imaginary), osc.Frequency);

        timeData = BandPassFilter(timeData, osc.Frequency);

        // Relative to specCond
        Matrix timeDataAngleFiltered = BandPassFilter(timeDataPhase, osc.Frequency);
        Matrix bfreqFiltered = BandPassFilter(bfreq, osc.Frequency);

        OnStatusMessage(MessageLevel.Info, "BandPassFilter is done.");

        // Find PMag and QMag
        detail.PMagDesc = DescribeAndRankMagnitudes(realTrigPowerFiltered);
        detail.QMagDesc = DescribeAndRankMagnitudes(reactiveTrigPowerFiltered);

        if (DEMethodFlag == DEMethod.CDEF || DEMethodFlag == DEMethod.Both)
        {
            double cdefCoefficientSum = CDEF(
                realTrigPowerFiltered, 
                reactiveTrigPowerFiltered, timeData, 
                timeDataAngleFiltered, 
                bfreqFiltered, 
                voltageAverage, kFactor, 
                out Matrix DE_ranked);
            
            detail.CDEF_Normalizer = cdefCoefficientSum;
            detail.CDEF_DECurve = DE_ranked.GetColumn(0);
            detail.CDEF_DECurvePF = DE_ranked.GetColumn(1);
            detail.CDEF_DECurveQV = DE_ranked.GetColumn(2);
            detail.CDEF_DECurveQF = DE_ranked.GetColumn(3);
            detail.CDEF_DECurvePV = DE_ranked.GetColumn(4);
        }

        // Create a source location alarm
        AlarmMeasurement sourceLocationAlarm = new AlarmMeasurement
        {
            Timestamp = ((Ticks)DateTime.UtcNow).RoundToSubsecondDistribution(FramesPerSecond),
            AlarmTimestamp = TDataStart,
            Value = 1.0,
            AlarmID = Guid.NewGuid()
        };

        // Save the detail calculation
        outputToFile(info.Timestamp.First(), detail);

        // Assign it for the UI update. 
        m_lastComputation = detail;
        
        return (sourceLocationAlarm, detail);
    }

    private void SelTime(Ticks Talarm, double freqAlarm, int alarmDataIndex, ref OscData data, out double Tstart, out double Tend, out Ticks Ts1, out Ticks Te1, out DataStatus timeCond, out DataStatus pmuCond, out DataStatus trippingCond)
    {
        // This function makes sure the only values in the preambles where the ss increases before every alarm are
        //  used. It takes in the full data buffer and calculates the
        // start and end time of every alarm preamble. 

        // FreqAlarm is critical for properly selecting the preamble for further analysis.

        double[] pmuFrequency = data.Frequency.GetColumn(alarmDataIndex);
        double[] vmbuf = data.VoltageMag.GetColumn(alarmDataIndex);
        double[] vabuf = data.VoltageAngle.GetColumn(alarmDataIndex);

        double[] imbuf = data.CurrentMag.GetColumn(alarmDataIndex);
        double[] iabuf = data.CurrentAngle.GetColumn(alarmDataIndex);

        // 'Determine several analysis time intervals
        double analysisWindow = CalculateFFTWindow(freqAlarm);
        double timeInterval_s = EstimateAnalysisTimeInterval(freqAlarm);

        // Initialize output
        Tstart = 0;
        Tend = 0;

        // Cleaning here only grades the alarm line (the final false argument). Full cleaning of
        // all lines happens later in the caller.
        pmuCond = m_pmuCleaning.PMUDataCleaning(ref vmbuf, ref vabuf, ref imbuf, ref iabuf, ref pmuFrequency, FramesPerSecond, false);

        timeCond = DataStatus.Success;
        trippingCond = DataStatus.Success;
        Ts1 = Talarm;
        Te1 = Talarm;

        if (pmuCond == DataStatus.BadData)
            return;

        // Assign variables used in nested functions here
        //   In vba the varaibles here are passed by reference into the functions
        //   Here we declare them now to achieve the same behavior
        double fs = FramesPerSecond;

        ComplexNumber[] voltagePhasor = vmbuf.Zip(vabuf, (m, a) => new ComplexNumber(Angle.FromDegrees(a), m)).ToArray();
        ComplexNumber[] currentPhasor = imbuf.Zip(iabuf, (m, a) => new ComplexNumber(Angle.FromDegrees(a), m)).ToArray();
        // Three-phase power in MW from per-phase phasors: 3 * V * conj(I) / 1e6.
        IEnumerable<double> power = voltagePhasor.Zip(currentPhasor, (v, i) => (v * i.Conjugate * 3.0 / 1e6).Real);

        power = DataCleaning.InterpolateNaN(DataCleaning.RemoveOutliers(power));

        double[] Pline = power.ToArray();

        // Amax is the alarm-band peak divided by the largest peak within ±2 Hz. Values below 0.699
        // mean another mode dominates, and the alarm is treated as false.
        if (!VerifyAlarm(Pline, freqAlarm, fs, out double Amax) || Amax < 0.7 - 0.001)
        {
            OnStatusMessage(MessageLevel.Warning, "Alarm is most likely false, Amax must be equal to 1.0 for dominant mode");
            pmuCond = DataStatus.BadData;

            // Exit if alarm is false
            return;
        }

        // Initializations
        double m_th;

        double[] time = Enumerable.Range(0, voltagePhasor.Length).Select(d => d / fs).ToArray();
        // Number of sliding FFT windows that fit in the record. For a 240 s record, a 10 s window
        // and Tstep 2, this is floor(230 / 2) = 115.
        int windowCount = (int)Math.Floor((time[^1] - analysisWindow) / Tstep);
        List<double> freqBest = new List<double>();
        List<double> mBest = new List<double>();

        // **** this is where the FFT algorithm is
        for (int k = 0; k < windowCount; k++)
        {
            // 'Fast Fourier Transform
            double t_start = k * Tstep;
            double t_end = k * Tstep + analysisWindow;

            double[] P_clip = DataCleaning.CutPeriod(t_start, t_end, Pline, fs).ToArray();

            int nfft = P_clip.Length;

            //'Compute|FFT| of the ideal
            Complex32[] Pspectrum = P_clip.Select(d => new Complex32((float)d, 0f)).ToArray();

            Fourier.Forward(Pspectrum, FourierOptions.Matlab);

            Complex32 factor = new Complex32(2f / nfft, 0f);

            // store FFT
            IEnumerable<Complex32> P = Pspectrum.Select(d => d * factor);

            // Half Fourier Transform and remove DC value.
            List<double> frequency = Enumerable.Range(0, (int)Math.Floor(nfft * 0.5) + 1).Select(d => d * fs / (nfft - 1)).ToList();
            List<double> bfreq = P.Select(d => (double)d.Magnitude).ToList();

            // Estimated value, this step is used to select freqAlarm instead of using fixed numbers.
            int windex = 0;
            // This picks the bin nearest the alarm frequency, so the tracked magnitude follows the
            // alarm mode rather than a fixed bin.
            for (int s = 1; s < frequency.Count; s++)
            {
                double freqerr_curr = Math.Abs(frequency[windex] - freqAlarm);
                double freqerr_next = Math.Abs(frequency[s] - freqAlarm);
                if (freqerr_next < freqerr_curr)
                    windex = s;
            }

            freqBest.Add(frequency[windex]);
            mBest.Add(bfreq[windex]);
        }

        // The threshold is the larger of the absolute MW floor and a fraction of the strongest
        // window. With MminP 1.5001, Mmin 0.4 and a peak of 10 MW, m_th = 4 MW.
        m_th = Math.Max(MminP, Mmin * mBest.Max());

        List<double> m_threshold = mBest.Select(d => d - m_th).ToList();

        double tripTime = 0;
        List<int> tstart = new List<int>(new int[windowCount]);
        List<int> tend = new List<int>(new int[windowCount]);

        int start = 0;

        // When the very first window is already above threshold, segment 0 opens at index 1.
        // Otherwise start stays -1 until the first rising crossing.
        if (m_threshold.First() > 0)
        {
            start = 0;
            tstart[0] = 1;
        }
        else
        {
            start = -1;
        }

        // start and end time is time index when the threshold becomes positive and negative
        for (int k = 1; k < windowCount; k++)
        {
            if (m_threshold[k] > 0)
            {
                if (m_threshold[k - 1] < 0)
                {
                    start++;
                    // Indices are stored one-based (k + 1). A zero in tstart/tend means "not set",
                    // and both are converted back with "- 1" when turned into seconds.
                    tstart[start] = k + 1;
                }
            }
            else
            {
                if (m_threshold[k - 1] > 0)
                    tend[start] = k + 1;
            }

            // A run still above threshold at the last window is closed there, so every opened
            // segment gets an end.
            if (k == windowCount - 1 && m_threshold[k] > 0)
                tend[start] = k + 1;
        }

        tstart = tstart.Take(start + 1).ToList(); // 'Time index-based starting time
        tend = tend.Take(start + 1).ToList(); // 'Time index-based ending time

        if (start > -1) // if nonzero length
        {

            // first time ascend and last descend set
            int longest = tstart.Select((_, i) => new { StartEnd = tstart[i] - tend[i], Index = i }).OrderBy(x => x.StartEnd).First().Index;

            Tstart = Tstep * (tstart[longest] - 1);
            Tend = Tstep * (tend[longest] - 1);

            // Start and end within 0.1 s of each other mean there is no usable segment, so both
            // are reset to zero.
            if (Math.Abs(Tstart - Tend) > 0.1) // '% if true condition fails
            {

                // %         'Actual start and end determination needs to consider the additional analysis window
                Tstart = Tstart + 0.5 * analysisWindow;
                Tend = Tend + 0.5 * analysisWindow;

                int nStep = (int)Math.Floor(fs * Tstep);
                int dataLen = (int)Math.Floor((double)Pline.Length / nStep);
                int BLnum = (int)Math.Floor((Tstart - 0.5 * analysisWindow) * fs / nStep);

                // ' work backwards thru power, truncate trailing settled preamble
                int i = dataLen;
                double threshold = Pline.Select(Math.Abs).Max();
                tripTime = i * Tstep;

                // This walks backward in Tstep blocks from the end of the record. Each block whose
                // median |P| is under 5 % of the peak |P| moves tripTime earlier. The first block
                // above that level stops the walk. This trims a trailing dead (tripped) section.
                while (i > BLnum)
                {
                    // ' 0-PF state has many 0 values and need to avoid this case
                    if (Math.Abs(Statistics.Median(Pline.Skip(nStep * (i - 1) - 1).Take(nStep + 1))) / threshold < 0.05)
                    {
                        i--;
                        tripTime = i * Tstep;
                    }
                    else
                    {
                        i = BLnum;
                    }
                }

                // Tend is cut at the trip, but never to less than one analysis window after
                // Tstart.
                if (Tend > tripTime)
                    Tend = Math.Max(tripTime, Tstart + analysisWindow);
            }
            else
            {
                Tstart = 0;
                Tend = 0;
            }
        }

        if (Tend > 0)
        {
            // Chech the magniute range of data, and data in pre-defined nIntervals secs if possable.  - Time Quality
            int[] rangeExist = new int[2];
            // There are two sub-intervals for the range test: a short one (1/16 of a cycle, at
            // least two samples) and a quarter cycle. At 0.5 Hz and 30 fps these are 0.125 s and
            // 0.5 s.
            double[] nIntervals = { Math.Max(1 / (freqAlarm * 16d), 2 / fs + 0.001), 1 / (freqAlarm * 4d) };

            List<double> range = new List<double>();
            double rangeThreshold = 0;
            Matrix timeMatrix;
            int n;

            for (int num = 0; num < 2; num++)
            {
                // solution for combined methods
                int n_iter = (int)Math.Floor(fs * nIntervals[num]);
                range = new List<double>();

                for (int i = (int)Math.Floor(Tstart * fs); i <= Math.Floor(Tend * fs - n_iter); i += n_iter)
                    range.Add(Pline.Skip(i - 1).Take(n_iter + 1).Max() - Pline.Skip(i - 1).Take(n_iter + 1).Min());
                
                // calculate statistical values
                double rangeMean = Statistics.Mean(range);

                // %         'Calculate a range threshold to identify spikes in range
                rangeThreshold = rangeMean + 3.5 * range.StandardDeviation();

                n = 0;

                int ind = 0;

                // FAR testing (count 1 big, 1 normal)
                for (int j = 0; j < range.Count; j++)
                {
                    if (Math.Abs(range[j]) > rangeThreshold)
                    {
                        // Only the first of a run of consecutive over-threshold ranges is counted.
                        // An isolated spike adds one, and a sustained run adds one in total.
                        if (ind == 0 & n == 0)
                        {
                            rangeExist[num] = rangeExist[num] + 1;
                            n = 1;
                        }
                        else
                        {
                            ind = 1;
                        }
                    }
                    else
                    {
                        n = 0;
                        ind = 0;
                    }
                }
            }

            // %     'select if the signal has double spikes, .99 second signal passes the range test
            // Peaks most likely intended to be between Talarm and the end of analysis window
            // Both signals have large peaks -> disturbances. Only one signal
            //   with large peak and a normal peak --> SuspectData
            if (rangeExist[0] > 2 & rangeExist[1] == 0)
                pmuCond = DataStatus.SuspectData;

            timeMatrix = new Matrix(Pline.ToArray(), 2);

            timeMatrix = RemoveTrend(timeMatrix, TrendMethod.SubtractAverage);

            // Sample rate recovered from the time axis, (samples - 1) / duration. For 7201 samples
            // over 240 s this is 30.
            double NT = Math.Round((Pline.Length - 1) / (time[time.Length - 1] - time[0]));

            // Spectrum Analysis
            (double[] freq, double[] Y_one) = SpectrumAnalysis(timeMatrix, NT);

            // Cumalitive Summation
            int NFFT = freq.Length;

            double[] Y_cum = new double[NFFT];

            // The cumulative sum starts at bin 2, so the DC and first bins contribute nothing.
            for (int i = 2; i < NFFT; i++)
                Y_cum[i] = Y_cum[i - 1] + Y_one[i];

            double Y_cumMax = Y_cum.Max();

            for (int i = 0; i < NFFT; i++)
                Y_cum[i] /= Y_cumMax;

            double[] Y_cum_diff = new double[NFFT];

            // Test if Y_cum if below a pre-defined linear curve, more trend like
            for (int i = 0; i < NFFT; i++)
                Y_cum_diff[i] = Math.Abs(Y_cum[i] - (i + 1) / (double)NFFT);

            // srt1 is the number of bins per hertz. Element srt1 * 2 is the cumulative energy
            // below about 2 Hz.
            int srt1 = (int)Math.Floor(NFFT / freq.Last());

            // the curve is close to 0 or straight lines at left end, most likely data solution
            if (Y_cum[srt1 * 2] / Y_cum.Max() < 0.5)
                pmuCond = Y_cum_diff.Mean() < 0.2 ? DataStatus.BadData : DataStatus.SuspectData;

            int nTripStep = (int)Math.Floor(fs * nIntervals.Last());
            List<double> rangesf = new List<double>();
            double rangeThresholdTrip;

            for (int k = 1; k < (int)Math.Floor(Tend * fs - nTripStep); k += nTripStep)
                rangesf.Add(Pline.Skip(k - 1).Take(nTripStep + 1).Max() - Pline.Skip(k - 1).Take(nTripStep + 1).Min());

            // The trip test uses a 5-sigma threshold, stricter than the 3.5-sigma range test, and
            // only ever downgrades to SuspectData.
            rangeThresholdTrip = rangesf.Mean() + 5 * rangesf.StandardDeviation();
            //     Note higher threshold for trip fail
            // because the trip is not anticipated or power decays quickly as hit peak --> BadData
            if (rangesf.Any(r => r > rangeThresholdTrip))
                trippingCond = DataStatus.SuspectData;

            // Verify the interval is consistent: avoiding including the preceeding possible trip that you want to exclude in the
            // time duration.
            //  Time adjustment to make interval consistent wit hlarger time duraiton
            if (rangeExist[0] > 0 & rangeExist[1] > 0)
            {
                int i = 0;
                int i1 = -1;
                
                // The loop stops at the first spike. range was just filled for num = 1, so it
                // holds the quarter-cycle ranges.
                while (i == 0 & i1 < range.Count)
                {
                    i1++;

                    if (Math.Abs(range[i1]) > rangeThreshold)
                        i = i1 + 1;
                }

                double onestep = Tend - Tstart;
                double ranStart = i * nIntervals[1] - 0.5/freqAlarm;  //'.5/ f_alarm compensate for the timestamp start

                // A spike later than one study interval only shortens Tend. An earlier spike moves
                // Tstart past it and caps Tend at the trip time.
                if (ranStart > timeInterval_s)
                {
                    Tend = Math.Min(Tstart + onestep, Tstart + ranStart);
                }
                else
                {
                    Tstart = Tstart + ranStart;
                    Tend = Math.Min(Tstart + onestep, tripTime);
                }
            }
        }

        // 'for protecting nonDefendedTripFailure
        Ts1 = (Talarm - (Ticks)(long)((TimeMargin - Tstart) * Ticks.PerSecond)).Truncate(Ticks.PerSecond);  // Truncate to time in seconds intervals
        Te1 = (Talarm - (Ticks)(long)((TimeMargin - Tend) * Ticks.PerSecond)).Truncate(Ticks.PerSecond); // Truncate to time in seconds intervals

        double meanValue = Statistics.Mean(freqBest);

        // The required interval is recomputed from the mean of the per-window best frequencies,
        // not from the alarm frequency.
        if (meanValue < BandThreshold)
            timeInterval_s = CMinL / meanValue;
        else
            timeInterval_s = CMinH / meanValue;

        // Equal bounds, including the 0/0 reset, mean no interval was found. Anything shorter than
        // the required cycles is suspect.
        if (Tstart == Tend)
            timeCond = DataStatus.BadData;
        else if (Tend - Tstart < timeInterval_s)
            timeCond = DataStatus.SuspectData;
    }

    private bool VerifyAlarm(double[] Pline, double AlarmFrequency, double fs, out double Amax)
    {
        double potentialPeakLowThreshold = 5000;
        double peakLocTol = 0.12;
        double freqLowOffset = 2.0;
        Amax = 0;

        // A mean power above 5000 rejects the alarm outright, before any spectrum is computed.
        if (Math.Abs(Statistics.Mean(Pline)) > potentialPeakLowThreshold)
            return false;

        double lowestFreqToLook;

        // The lower search bound drops with the alarm frequency. Values exactly on 0.2, 0.4 or 1.0
        // fall through to 0.02 Hz.
        if (AlarmFrequency > 1.0)
            lowestFreqToLook = 0.3;
        else if (AlarmFrequency > 0.4 & AlarmFrequency < 1)
            lowestFreqToLook = 0.2;
        else if (AlarmFrequency > 0.2 & AlarmFrequency < 0.4)
            lowestFreqToLook = 0.1;
        else if (AlarmFrequency > 0.12 & AlarmFrequency < 0.2)
            lowestFreqToLook = 0.06;
        else
            lowestFreqToLook = 0.02;

        int NFFT = Pline.Length;
        int halfNFFT = (int)(NFFT * 0.5) + 1;
        // Bin width is fs / NFFT. For 7200 samples at 30 fps this is about 0.00417 Hz, so the
        // ±0.12 Hz peak window is 28 bins.
        double frequencyPerHalfFFT = fs / NFFT;

        int avgFreqIndex = (int)Math.Floor(AlarmFrequency / frequencyPerHalfFFT);
        int highFreqIndex = (int)Math.Floor(lowestFreqToLook / frequencyPerHalfFFT);    // Min/max search frequency range, Hz

        // Both search windows are at least two bins on each side and are clipped to the half
        // spectrum and to the lowest frequency searched.
        int high_maxSearchFreqIndex = Math.Min(halfNFFT, avgFreqIndex + Math.Max(2, (int)Math.Floor(peakLocTol / frequencyPerHalfFFT)));
        int high_minSearchFreqIndex = Math.Max(highFreqIndex, avgFreqIndex - Math.Max(2, (int)Math.Floor(peakLocTol / frequencyPerHalfFFT)));

        int low_maxSearchFreqIndex = Math.Min(halfNFFT, avgFreqIndex + Math.Max(2, (int)Math.Floor(freqLowOffset / frequencyPerHalfFFT)));
        int low_minSearchFreqIndex = Math.Max(highFreqIndex, avgFreqIndex - Math.Max(2, (int)Math.Floor(freqLowOffset / frequencyPerHalfFFT)));

        // Signal pre-analysis
        Complex32[] P_spectrum = SteadyStateRemoval(Pline, 1e4).Select(d => new Complex32((float)d, 0f)).ToArray();

        // Remove steady state trend
        Fourier.Forward(P_spectrum, FourierOptions.Matlab);

        Complex32 factor32 = new Complex32(2f / NFFT, 0f);

        Complex32[] power = P_spectrum.Select(d => d * factor32).ToArray();

        // Take signal between off frequency out and find min and max
        double maxPowerInRange = power.Skip(low_minSearchFreqIndex).Take(low_maxSearchFreqIndex - low_minSearchFreqIndex).Select(d => d.Magnitude).Max();

        // 4 FFT's removed dominant signal with offsets of +/- .1, .15, .2, and .25 Hz
        double[] normalized = power.Select((_, i) => power[i].Magnitude / maxPowerInRange).Skip(high_minSearchFreqIndex).Take(high_maxSearchFreqIndex - high_minSearchFreqIndex).ToArray();

        Amax = normalized.Max();

        return true;
    }

    /// <summary>
    /// Applies a band-pass filter centered on the dominant frequency to each column of the data
    /// </summary>
    /// <param name="data">Matrix holding one signal per column</param>
    /// <param name="fDominant">Dominant oscillation frequency (Hz)</param>
    /// <returns>The filtered matrix</returns>
    private Matrix BandPassFilter(Matrix data, double fDominant)
    {
        // A band-pass filter around fDominant: the outer pair bounds the stopbands and the inner
        // pair bounds the passband. At 0.5 Hz with width 0.05: 0.45, 0.475, 0.525 and 0.55 Hz.
        double passBandStart = fDominant * (1 - 2*BandPassWidth);  // Default 5% width
        double transBandStart = fDominant * (1 - BandPassWidth);  // Default 2.5% width
        double passBandEnd  = fDominant * (1 + 2*BandPassWidth);  // Default 5% width
        double transBandEnd = fDominant * (1 + BandPassWidth);  // Default 2.5% width

        ButterworthFilter butterFilter = new ButterworthFilter(passBandStart, transBandStart, transBandEnd, passBandEnd, 10, 1, FramesPerSecond);

        // Matrix transforms are applied to a single column of data (i.e., a single phasor)
        return data.TransformByColumn((col, _) => butterFilter.FiltFilt(col));
    }

    private void RemoveNoisySignals(ref Matrix<ComplexNumber> power)
    {
        // Defaults based on Matlab code
        const double realValue = 0.00001;
        const double realThreshold = 1e-4;
        const double imagValue = 0.00001;
        const double imagThreshold = 1e-4;

        // Check the real part of the power
        RemoveNoisySignals(ref power, realValue, realThreshold, true);

        // Check the imaginary part of the power
        RemoveNoisySignals(ref power, imagValue, imagThreshold, false);                     
    }
    
    private void RemoveNoisySignals(ref Matrix<ComplexNumber> power, double value, double threshold, bool checkReal)
    {
        const int fftComplexAccumulationBinsUsed = 2;

        // This sums the first floor(N / 2) + 1 FFT magnitudes, the one-sided spectrum including
        // DC.
        int numElemFFTMagnitude = (int)(Math.Floor(power.NRows / 2.0) + fftComplexAccumulationBinsUsed - 1);

        List<double> dev_fft0 = new List<double>();
        List<int> atInd = new List<int>();

        for (int i = 0; i < power.NColumns; i++)
        {
            double[] temp = power.GetColumnEnumerable(i).Select(c => checkReal ? c.Real : c.Imaginary).ToArray();

            // Columns with a mean at or below the threshold are left out of the median. They are
            // also never added to keptColumns, so the loop below overwrites them too.
            if (Math.Abs(Statistics.Mean(temp)) <= threshold)
                continue;

            Complex32[] P_clip = temp.Select(d => new Complex32((float)d, 0f)).ToArray();

            Fourier.Forward(P_clip, FourierOptions.Matlab);

            dev_fft0.Add(P_clip.Select(c=>c.Magnitude).Take(numElemFFTMagnitude).Sum());
            atInd.Add(i);
        }

        if (dev_fft0.Count == 0)
            return;

        double med_dev_fft0 = Statistics.Median(dev_fft0);

        // A zero median would make every ratio infinite, so nothing is changed in that case.
        if (med_dev_fft0 <= 0) return;

        HashSet<int> keptColumns = new HashSet<int>();

        for(int Ind = 0; Ind < dev_fft0.Count && Ind< atInd.Count; Ind++)
        {
            double ratioToMeadian = dev_fft0[Ind]/ med_dev_fft0;
        
           // Columns whose spectral sum is within AllowedNoiseRatio times the median go into
           // keptColumns. The loop below keeps only those columns.
           if (ratioToMeadian <= AllowedNoiseRatio)
                keptColumns.Add(atInd[Ind]);
        }
        ComplexNumber replaceValue = new ComplexNumber(value, value);
        
        for (int i = 0; i < power.NColumns; i++)
        {
            // Every column not in keptColumns is overwritten with a small constant. The constant is
            // nonzero, which presumably keeps later divisions and logs finite.
            if (keptColumns.Contains(i))
                continue;

            for (int j = 0; j < power.NRows; j++)
                power[j][i] = replaceValue;
        }
    }

    private (double, double) CalculateCumulativePQRatio(Matrix realPower, Matrix reactivePower, double? frequency = null)
    {
        int window = realPower.NRows - 1;
        int overlap = window - 1;

        (Matrix<ComplexNumber> cpsd_P, double[] frequencies) = CPSD(realPower, realPower, window, overlap);

        // Convert NormalizedFrequency from [rad/sample] to [Hz]
        frequencies = frequencies.Select(val => val * FramesPerSecond / Math.PI / 2.0).ToArray();

        Matrix<ComplexNumber> cpsd_Q = CPSD(reactivePower, reactivePower, window, overlap).Item1;

        // Calculate the frequency of the alarm.  This isn't reported in the OscData type for some reason
        int alarmFrequencyIndex = frequencies.Select((freq, ind) => new { freq, ind }).OrderBy(o => Math.Abs(o.freq - (frequency ?? FrequencyThreshold))).First().ind;

        if (!frequency.HasValue)
        {
            int peakFreqInd = -1;
            double maxFreqSum = double.MinValue;

            for(int i = alarmFrequencyIndex; i < cpsd_P.NRows; i++)
            {
                double realTotal = cpsd_P.GetRow(i).Select(c => c.Magnitude).Sum();
                double imagTotal = cpsd_Q.GetRow(i).Select(c => c.Magnitude).Sum();

                if (realTotal > maxFreqSum)
                {
                    peakFreqInd = i;
                    maxFreqSum = realTotal;
                }

                if (imagTotal > maxFreqSum)
                {
                    peakFreqInd = i;
                    maxFreqSum = imagTotal;
                }
            }

            alarmFrequencyIndex = peakFreqInd;
        }

        double frequencyToReport = frequencies[alarmFrequencyIndex];

        // Select the frequency with the highest energy per CPSD
        double[] descSortedPPSD = cpsd_P.GetRow(alarmFrequencyIndex).Select(c => c.Magnitude).OrderByDescending(c => c).ToArray();
        double[] descSortedQPSD = cpsd_Q.GetRow(alarmFrequencyIndex).Select(c => c.Magnitude).OrderByDescending(c => c).ToArray();

        for (int i = 1; i < descSortedPPSD.Length; i++)
        {
            descSortedPPSD[i] += descSortedPPSD[i - 1];
            descSortedQPSD[i] += descSortedQPSD[i - 1];
        }

        double[] sumRatio = descSortedPPSD.Zip(descSortedQPSD, (p, q) => p / q).ToArray();

        double cumalativePQRatio = sumRatio[Math.Min(NumberOfElementsForSourceIdentification - 1, sumRatio.Length - 1)];

        return (cumalativePQRatio, frequencyToReport);
    }

    private (Matrix<ComplexNumber>, double[]) CPSD(Matrix x, Matrix y, int window, int overlap)
    {
        // x and y must have the same number of columns because the cross spectrum is taken column
        // against column.
        if (x.NColumns != y.NColumns)
            throw new InvalidOperationException("CPSD of matrices of different dimensions not supported.");

        double[] f = Array.Empty<double>();
        Matrix<ComplexNumber> cpsd = null;

        for (int col = 0; col < x.NColumns; col++)
        {
            Complex32[] xReal = x.GetColumn(col).Select(v => new Complex32((float)v, 0.0F)).ToArray();
            Complex32[] yReal = y.GetColumn(col).Select(v => new Complex32((float)v, 0.0F)).ToArray();

            if (col == 0)
            {
                (Complex32[] resultArray, f) = CPSD(xReal, yReal, window, overlap);
                // Column 0 creates the result matrix. Every later column is copied into it row by
                // row, so all columns share the frequency grid of column 0.
                cpsd = new Matrix<ComplexNumber>(resultArray.Select(c => new ComplexNumber(c.Real, c.Imaginary)).ToArray(), x.NColumns);
            }
            else
            {
                (Complex32[] resultArray, _) = CPSD(xReal, yReal, window, overlap);

                // Copy complex values to CPSD columns
                for (int colIndex = 0; colIndex < resultArray.Length; colIndex++)
                    cpsd[colIndex][col] = new ComplexNumber(resultArray[colIndex].Real, resultArray[colIndex].Imaginary);
            }
        }

        return (cpsd, f);
    }

    ///<summary>
    /// Calculates normalized DE for P&Q per CPSD
    ///</summary>
    ///<param name="realPower">Ideal real component of trigger line power, vector</param>
    ///<param name="reactivePower">Ideal reactive component of trigger line power, vector</param>
    ///<param name="voltageMagnitude">Voltage magnitude at every point of time, n by m matrix: n is the number of rows, represents the number of PMU, m the number of columns, c)</param>
    ///<param name="voltageAngle">Phase Angle at every point of time, n by m matrix: n is the number of rows, represents the number of PMU, m the number of columns, c)</param>
    ///<param name="voltageAverage">Vector of the voltage mean magnitude over the complete vector</param>
    ///<param name="kFactor">K factor</param>
    ///<param name="frequency">The frequency in Hz specified by the oscillation</param>
    ///<returns>Normalized ranked DE values for P&Q per CPSD</returns>
    private (Matrix, double, double) DE_CPSD(Matrix realPower, Matrix reactivePower, Matrix voltageMagnitude, Matrix voltageAngle, double[] voltageAverage, double kFactor, double frequency)
    {
        // Convert to rectangular (complex) coordinate system from polar coordinates
        voltageAngle = voltageAngle.TransformByValue(v => v * Math.PI / 180);

        // Normalized for more stable DE calculation
        realPower = realPower.TransformByValue(v => v / 300000000d);
        // Dividing power by 3e8 keeps the cross-spectra magnitudes near unit scale.
        reactivePower = reactivePower.TransformByValue(v => v / 300000000d);
        // Voltage magnitude is divided by each line's own mean, so the voltage-related terms are
        // per-unit.
        voltageMagnitude = voltageMagnitude.TransformByColumn((col, colIndex) => col.Select(v => v / voltageAverage[colIndex]).ToArray());

        // Find CPSD of each DE component
        int window = realPower.NRows - 1;
        int overlap = window - 1;

        // Combine real and reactive power columns into a single matrix
        Matrix powerMatrix = new Matrix(realPower.NRows, 2 * realPower.NColumns, 0.0);

        for (int col = 0; col < powerMatrix.NColumns; col++)
        {
            // Columns 0..n-1 take real power and columns n..2n-1 take reactive power, so P and Q
            // spectra of every line share one CPSD run.
            int sourceCol = col % realPower.NColumns;
            Matrix source = sourceCol == col ? realPower : reactivePower;

            for (int row = 0; row < powerMatrix.NRows; row++)
                powerMatrix[row][col] = source[row][sourceCol];
        }

        (Matrix<ComplexNumber> cpsd, double[] f) = CPSD(powerMatrix, powerMatrix, window, overlap);

        // Convert NormalizedFrequency from [rad/sample] to [Hz]
        f = f.Select(val => val * FramesPerSecond / Math.PI / 2.0).ToArray();

        // Calculate the frequency of the alarm
        int alarmFrequencyIndex = f.Select((freq, ind) => new { freq, ind }).OrderBy(o => Math.Abs(o.freq - frequency)).First().ind;

        int peakFreqInd = -1;
        double maxFreqSum = -1;

        // The search starts at the bin nearest the alarm frequency and moves upward. The bin with
        // the largest summed magnitude across all P and Q columns is the one used.
        for (int i = alarmFrequencyIndex; i < cpsd.NRows; i++)
        {
            double colSums = cpsd.GetRow(i).Select(v => v.Magnitude).Sum();

            if (colSums <= maxFreqSum)
                continue;

            peakFreqInd = i;
            maxFreqSum = colSums;
        }

        double frequencyToReport = f[peakFreqInd];

        int numColumns = realPower.NColumns;
        Matrix DE_CPSD0 = new Matrix(numColumns, 4, 0.0);
        // The P terms are weighted by 1/sqrt(1 + K²) and the Q terms by K/sqrt(1 + K²), so the
        // weights form a unit vector.
        double realScale = 1.0 / Math.Sqrt(1.0 + Math.Pow(kFactor, 2));
        double reactiveScale = realScale * kFactor;

        // Calculate CPSD based DE using f[peakFreqInd]
        Matrix<ComplexNumber> cpsdPA = CPSD(realPower, voltageAngle, window, overlap).Item1;
        Matrix<ComplexNumber> cpsdQM = CPSD(reactivePower, voltageMagnitude, window, overlap).Item1;
        Matrix<ComplexNumber> cpsdPM = CPSD(realPower, voltageMagnitude, window, overlap).Item1;
        // The Q-to-angle cross-spectrum is negated to match the sign of the -Q·dθ term in the
        // time-domain method.
        Matrix<ComplexNumber> cpsdQA = CPSD(reactivePower, voltageAngle, window, overlap).Item1.TransformByValue(v => -v);

        double[] mPVaRow = cpsdPA.GetRow(peakFreqInd).Select(v => (v * realScale).Imaginary).ToArray();
        double[] mQVRow = cpsdQM.GetRow(peakFreqInd).Select(v => (v * realScale).Imaginary).ToArray();
        double[] mQVaRow = cpsdQA.GetRow(peakFreqInd).Select(v => (v * reactiveScale).Imaginary).ToArray();
        double[] mPVRow = cpsdPM.GetRow(peakFreqInd).Select(v => (v * reactiveScale).Imaginary).ToArray();

        // Normalize relative to Max for plotting and ranking all lines
        double DE_normalizer = Enumerable.Range(0, numColumns).Select(i => Math.Abs(mPVaRow[i] + mQVRow[i] + mQVaRow[i] + mPVRow[i])).Max();

        for (int i = 0; i < DE_CPSD0.NRows; i++)
        {
            DE_CPSD0[i][0] = mPVaRow[i] / DE_normalizer;
            DE_CPSD0[i][1] = mQVRow[i] / DE_normalizer;
            DE_CPSD0[i][2] = mQVaRow[i] / DE_normalizer;
            DE_CPSD0[i][3] = mPVRow[i] / DE_normalizer;
        }

        return (DE_CPSD0, DE_normalizer, frequencyToReport);
    }

    ///<summary>
    /// Calculate time integral of all 4 variations of P and Q DE components
    ///</summary>
    ///<param name="realPower">Normalized Real Power component of triggered oscillation</param>
    ///<param name="reactivePower">Normalized Reactive Power component of triggered oscillation</param>
    ///<param name="voltageMagnitude">Voltage magnitude component</param>
    ///<param name="voltageAngle">Voltage angle component</param>
    ///<param name="fBus">Frequency vector</param>
    ///<param name="voltageMean">Mean voltage over a time window</param>
    ///<param name="kFactor">Assumed k-factor</param>
    ///<param name="DE_ranked">Normalized curve in order of magnitude</param>
    ///<returns>Normalizer number of DE curves</returns>
    private double CDEF(Matrix realPower, Matrix reactivePower, Matrix voltageMagnitude, Matrix voltageAngle, Matrix fBus, double[] voltageMean, double kFactor, out Matrix DE_ranked)
    {
        List<double> time = Enumerable.Range(0, voltageMagnitude.NRows).Select(n => (double)n / FramesPerSecond).ToList();

        // This keeps the middle CdefTimeInterval fraction of the record. For 100 s and 0.5, that
        // is from the first sample after 25 s to the first sample after 75 s, with index1 stepped
        // back one sample.
        int index1 = time.FindIndex(t => t > time.First() + Math.Floor((time[^1] - time.First()) * (1 - CdefTimeInterval) / 2d));

        if (index1 > 0) index1--;

        int index2 = time.FindIndex(t => t > time.First() + Math.Floor((time[^1] - time.First()) * (1 + CdefTimeInterval) / 2d));

        // When no sample lies past the upper bound, the interval runs to the last sample.
        if (index2 == -1)
            index2 = time.Count - 1;

        time = time.Skip(index1).Take(index2 - index1 + 1).ToList();
        realPower = realPower.GetSubmatrix(index1, 0, index2 - index1 + 1, realPower.NColumns);
        reactivePower = reactivePower.GetSubmatrix(index1, 0, index2 - index1 + 1, reactivePower.NColumns);
        voltageMagnitude = voltageMagnitude.GetSubmatrix(index1, 0, index2 - index1 + 1, voltageMagnitude.NColumns);
        // Real data takes bus frequency directly. Simulated data differentiates the voltage angle
        // instead.
        Matrix critBus = IsRealData ? fBus.GetSubmatrix(index1, 0, index2 - index1 + 1, fBus.NColumns) : voltageAngle.GetSubmatrix(index1, 0, index2 - index1 + 1, voltageAngle.NColumns);

        int a_nn = 2;  // Highest FD method based on Gear Differentiation Formulas
        (int n1, int n2) = GetStartEndNumericalDerivative(voltageMagnitude.NRows, a_nn);

        Matrix DE_curve = new Matrix(n2 - n1 + 1, realPower.NColumns, 0.0); // total
        Matrix pA = new Matrix(n2 - n1 + 1, realPower.NColumns, 0.0);    // total active power DE
        Matrix qM = new Matrix(n2 - n1 + 1, realPower.NColumns, 0.0);    // total reactive power DE (from Q to M)
        Matrix pM = new Matrix(n2 - n1 + 1, realPower.NColumns, 0.0);    // total active power DE
        Matrix qA = new Matrix(n2 - n1 + 1, realPower.NColumns, 0.0);    // total reactive power DE (from Q to theta)

        double dt = 1 / (double)FramesPerSecond;

        for (int col = 0; col < realPower.NColumns; col++)
        {
            // Use 3rd order finite difference formula as powerflow data has some bad data
            double[] deltaV = NumericalDerivative(voltageMagnitude.GetColumn(col).ToArray(), a_nn);
            // Frequency deviation times 2π·dt gives the angle change per sample. Angle derivatives
            // are converted from degrees to radians.
            double[] deltaF = IsRealData ? critBus.GetColumn(col).Skip(n1).Take(n2 - n1 + 1).Select(v => v * 2d * Math.PI * dt).ToArray() : NumericalDerivative(critBus.GetColumn(col).ToArray(), a_nn).Select(v => v * Math.PI / 180).ToArray();

            //Instaneous DE calculation
            double[] tempP = realPower.GetColumn(col).Skip(n1).Take(n2 - n1 + 1).ToArray();
            double[] tempQ = reactivePower.GetColumn(col).Skip(n1).Take(n2 - n1 + 1).ToArray();
            double[] p1 = voltageMagnitude.GetColumn(col).Skip(n1).Take(n2 - n1 + 1).ToArray();
            double[] DE_instP = tempP.Zip(deltaF, (p, m) => p * m).ToArray();
            // The voltage increment is divided by the line mean plus the instantaneous value.
            double[] DE_instP_F = tempQ.Zip(deltaV, (p, m) => p * m).Zip(p1, (val, vm) => val / ( voltageMean[col] + vm)).ToArray();

            double[] DE_instQ_F = tempP.Zip(deltaV, (p, m) => p * m).Zip(p1, (val, vm) => val / ( voltageMean[col] + vm)).ToArray();
            double[] DE_instQ = tempQ.Zip(deltaF, (p, m) => -p * m).ToArray();

            //Integral of DE over time section.
            double[] DE_instPA = new double[n2 - n1 + 1];
            double[] DE_instPV = new double[n2 - n1 + 1];
            double[] DE_instQM = new double[n2 - n1 + 1];
            double[] DE_instQA = new double[n2 - n1 + 1];

            DE_instPA[0] = DE_instP[0];
            DE_instPV[0] = DE_instP_F[0];
            DE_instQM[0] = DE_instQ[0];
            DE_instQA[0] = DE_instQ_F[0];

            // A running sum gives the cumulative energy curve for each component.
            for (int i = 1; i < DE_instPA.Length; i++)
            {
                DE_instPA[i] = DE_instPA[i - 1] + DE_instP[i];
                DE_instPV[i] = DE_instPV[i - 1] + DE_instP_F[i];
                DE_instQM[i] = DE_instQM[i - 1] + DE_instQ[i];
                DE_instQA[i] = DE_instQA[i - 1] + DE_instQ_F[i];
            }

            //For Kron Reduced system; need to consider all 4 elements
            double nFactor = Math.Sqrt(1 + kFactor * kFactor);

            for (int i = 0; i < DE_curve.NRows; i++)
            {
                double v1 = DE_instPA[i] + DE_instPV[i];
                double v2 = DE_instQM[i] + DE_instQA[i];
                // P terms and K-weighted Q terms are combined with the same unit-vector
                // normalisation as the CPSD method.
                DE_curve[i][col] = (v1 + v2 * kFactor) / nFactor;

                pA[i][col] = DE_instPA[i] / nFactor;
                pM[i][col] = DE_instPV[i] / nFactor;
                qM[i][col] = DE_instQM[i] * kFactor / nFactor;
                qA[i][col] = DE_instQA[i] * kFactor / nFactor;
            }
        }

        // Time plus a column of ones, so the least-squares fit returns [slope; intercept]. The
        // slope of each energy curve is its DEF value.
        Matrix Amatrix = new Matrix(time.Skip(n1).Take(n2 - n1 + 1).ToArray(), 2);

        for (int i = 0; i < Amatrix.NRows; i++)
            Amatrix[i][1] = 1;    // Adding constant term

        // Calculate the slope for Kron Reduced system
        DE_ranked = new Matrix(DE_curve.NColumns, 5, 0.0);

        double[] k_rat = Enumerable.Range(0, DE_ranked.NRows).Select(ind => getSlopeCurve(Amatrix, DE_curve.GetColumn(ind))).ToArray();
        // Slopes are divided by the largest absolute total slope, so the dominant line is ±1 and
        // the components share that scale.
        double DE_ranked_normalizer = k_rat.Max(x => Math.Abs(x));

        for (int i = 0; i < DE_ranked.NRows; i++)
        {
            DE_ranked[i][0] = k_rat[i] / DE_ranked_normalizer;
            DE_ranked[i][1] = getSlopeCurve(Amatrix, pA.GetColumn(i)) / DE_ranked_normalizer;
            DE_ranked[i][2] = getSlopeCurve(Amatrix, pM.GetColumn(i)) / DE_ranked_normalizer;
            DE_ranked[i][3] = getSlopeCurve(Amatrix, qM.GetColumn(i)) / DE_ranked_normalizer;
            DE_ranked[i][4] = getSlopeCurve(Amatrix, qA.GetColumn(i)) / DE_ranked_normalizer;
        }

        return DE_ranked_normalizer;
    }

    private MagnitudeInfo[] DescribeAndRankMagnitudes(Matrix values)
    {
        // return mean of absolution across time for each column (i.e., for each phasor),
        // this gives one phasor per column and calulated in matlab and divided by 1e6/1.5 for MVA alarms
        List<double> mag = new List<double>(values.NColumns);

        // This takes the mean of |x|, scales it by 1.5 / 1e6, and then doubles it in the result.
        // For a mean of 1e6, the magnitude is 3.
        for (int i = 0; i < values.NColumns; i++)
            mag.Add(Statistics.Mean(values.GetColumn(i).Select(Math.Abs).ToArray()) * 1.5 / 1e6);

        // Need to further populate data structure and sort for HMI
        return mag.Select((magnitude, index) => new MagnitudeInfo
        {
            Substation = OSCVIFSets[index].EMSLabel.Substation,
            Line = OSCVIFSets[index].EMSLabel.Line,
            Magnitude = 2 * magnitude
        }).OrderByDescending(v => v.Magnitude).ToArray();
    }

    private double CalculateFFTWindow(double alarmFreq)
    {
        return CMinW / alarmFreq;
    }

    private double EstimateAnalysisTimeInterval(double alarmFreq)
    {
        return (alarmFreq < BandThreshold ? CMinL : CMinH) / alarmFreq;
    }

    protected override void PublishFrame(IFrame frame, int index)
    {
        // Buffer the published frame so that it can be used in oscillation computation
        m_buffer.PublishFrame(frame);

        // Return if no oscillation is queued for computation
        if (!m_oscillationQueue.TryPeek(out (EventDetails, Ticks, Ticks) item) || item.Item3 > frame.Timestamp)
            return;

        // Compute oscillation after enough data is buffered
        m_computeDEFOperation.RunAsync();
    }

    public override void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements)
    {
        if (!Enabled)
            return;

        foreach (IMeasurement measurement in measurements)
        {
            // Skip measurement if it's not the event measurement
            if (measurement.ID != m_eventMeasurement.SignalID)
                continue;

            // Retrieve event measurement value which is the event ID
            if (measurement is AlarmMeasurement alarm && alarm.Value == 1.0D)
            {
                if (TryRetrieveEventDetails(alarm, out EventDetails details))
                {
                    OscillationAlarm osc;

                    try
                    {
                        osc = JsonConvert.DeserializeObject<OscillationAlarm>(details.Details);

                        if (osc is null)
                            throw new InvalidDataException("Could not deserialize oscillation event details");
                    }
                    catch (Exception ex)
                    {
                        OnStatusMessage(MessageLevel.Error, "Could not deserialize oscillation event details: " + ex.Message);
                        continue;
                    }

                    // A zero frequency is skipped because the window and interval lengths below
                    // divide by it.
                    if(osc.Frequency == 0)
                        continue;

                    Ticks startTime = (Ticks)details.StartTime;
                    double fftWindow = CalculateFFTWindow(osc.Frequency);
                    double analysisTimeInterval = EstimateAnalysisTimeInterval(osc.Frequency);
                    // Capture starts TimeMargin seconds before the alarm and ends after one study
                    // interval plus three FFT windows. At 0.5 Hz with defaults: interval 8 / 0.5 =
                    // 16 s and window 5 / 0.5 = 10 s, so Tend = start + 46 s, truncated to whole
                    // seconds.
                    Ticks Tstart = (startTime - (Ticks)(long)(TimeMargin * Ticks.PerSecond)).Truncate(Ticks.PerSecond);
                    Ticks Tend = (startTime + (Ticks)(long)((analysisTimeInterval + 3 * fftWindow) * Ticks.PerSecond)).Truncate(Ticks.PerSecond);
                    m_oscillationQueue.Enqueue((details, Tstart, Tend));
                    OnStatusMessage(MessageLevel.Info, "--------Oscillation alarm is received---------.");
                    OnStatusMessage(MessageLevel.Info, $"Oscillation enqueued for computation at {measurement.Timestamp}. Computation should start at or after {Tend}.");
                }
            }
        }

        // The base call still receives all measurements, including the event ones, after queueing.
        base.QueueMeasurementsForProcessing(measurements);
    }

    private static string GetMatrixSizing(OscData info)
    {
        StringBuilder output = new StringBuilder();

        output.AppendFormat("VMag: {0}x{1}".PadLeft(25), info.VoltageMag.NRows, info.VoltageMag.NColumns);
        output.AppendLine();
        output.AppendFormat("VAng: {0}x{1}".PadLeft(25), info.VoltageAngle.NRows, info.VoltageAngle.NColumns);
        output.AppendLine();
        output.AppendFormat("IMag: {0}x{1}".PadLeft(25), info.CurrentMag.NRows, info.CurrentMag.NColumns);
        output.AppendLine();
        output.AppendFormat("IAng: {0}x{1}".PadLeft(25), info.CurrentAngle.NRows, info.CurrentAngle.NColumns);
        output.AppendLine();
        output.AppendFormat("Freq: {0}x{1}".PadLeft(25), info.Frequency.NRows, info.Frequency.NColumns);

        return output.ToString();
    }

    private static bool TryRetrieveEventDetails(AlarmMeasurement alarm, out EventDetails details)
    {
        using (AdoDataConnection connection = new AdoDataConnection(Gemstone.Configuration.Settings.Instance))
        {
            TableOperations<EventDetails> detailsTable = new TableOperations<EventDetails>(connection);
            details = detailsTable.QueryRecordWhere("EventGuid = {0}", alarm.AlarmID);

            // Only events of type "oscillation" are accepted. Any other event with the same GUID
            // is ignored.
            return details is not null && details.Type == "oscillation";
        }
    }

    // *** **************************** ***
    // ***  Private utility functions  ***
    // *** **************************** ***

    // extended SSR using VMD
    private static double[] SteadyStateRemoval(IEnumerable<double> x, double penalityFactor)
    {
        // VMD with 5 modes. The last column is dropped and the remaining columns are summed to
        // give the signal used.
        Matrix result = Gemstone.Numeric.Analysis.VariableModeDecomposition.vmd(x, 500, 5, penalityFactor);

        return result.GetSubmatrix(0, 0, result.NRows, result.NColumns - 1).RowSums;
    }

    ///<summary>
    /// Calculates the Frequency Spectra using a CPSD of real and reactive signals while calculating the peaks in the CPSD using the freqThreshold and peakCutoff parameters
    ///</summary>
    ///<param name="power">Real power element of power matrix</param>
    ///<param name="reactivePower">Reactive power element of power matrix</param>
    ///<param name="fs">Sampling rate of signal data</param>
    ///<param name="freqThreshold">Minimum frequency to consider as a peak</param>
    ///<param name="peakCutoff">Minimum magnitude to consider as a peak</param>
    private SpectraPeaks CalculatedFrequencySpectraPeaks(Matrix power, Matrix reactivePower, double fs, double freqThreshold, double peakCutoff)
    {
        Matrix dataMatrix = new Matrix(power.NRows, power.NColumns + reactivePower.NColumns, 0.0);

        dataMatrix.ReplaceSubmatrix(power, 0, 0);
        dataMatrix.ReplaceSubmatrix(reactivePower, 0, power.NColumns);

        (double[] X, double[] Y_one) = SpectrumAnalysis(dataMatrix, fs);

        // The nearest bin to freqThreshold becomes bin 0, and everything lower is dropped.
        // Magnitudes are then scaled so the largest remaining peak is 1.
        int freqIndex = X.Select((value, index) => (Math.Abs(value - freqThreshold), index)).MinBy(pair => pair.Item1).index;
        double maxSum = Y_one.Skip(freqIndex).Take(X.Length - freqIndex).Max();

        Y_one = Y_one.Skip(freqIndex).Take(X.Length - freqIndex).Select(sum => sum / maxSum).ToArray();
        X = X.Skip(freqIndex).ToArray();

        // Cutoffs outside 0.01–1 fall back to 0.01.
        double freqYMax = peakCutoff > 1 | peakCutoff < 0.01 ? 0.01 : peakCutoff; // '% fraction used to detect peaks

        double[][] y1 = X.Zip(Y_one, (freq, sum) => new[] { freq, sum }).ToArray();

        for (int i = 0; i < Y_one.Length; i++)
            y1[i][1] = Y_one[i];

        // Find Peaks
        List<double> peakFrequencies = new List<double>();
        List<double> peakTotal = new List<double>();

        while (y1.GetLength(0) > 0)
        {
            int ind = y1.Select((val, index) => (val[1], index)).Max().Item2;

            if (y1[ind][1] < freqYMax) break;

            peakFrequencies.Add(y1[ind][0]);
            peakTotal.Add(y1[ind][1]);

            int indd1 = ind;
            int indd2 = ind;

            // This walks down both slopes of the peak until the values rise again. The peak and
            // its skirts are then removed so the next pass finds a separate peak.
            while (indd1 != y1.Length - 1 && y1[indd1 + 1][1] <= y1[indd1][1])
                indd1++;

            // At either edge the bound steps past the end so the edge sample is removed too.
            if (indd1 == y1.Length - 1)
                indd1++;

            while (indd2 != 0 && y1[indd2 - 1][1] <= y1[indd2][1])
                indd2--;

            if (indd2 == 0)
                indd2--;

            // Only indices strictly between the two bounds are removed.
            y1 = y1.Where((_, index) => !(indd2 < index && index < indd1)).ToArray();
        }

        return new SpectraPeaks() { Energy_pu = peakTotal.ToArray(), Frequency_Hz = peakFrequencies.ToArray() };
    }

    private static (double[], double[]) SpectrumAnalysis(Matrix data, double fs)
    {
        int nfft = data.NRows; 
        Complex32 factor = new Complex32(2f/nfft, 0F);
        // Bin i sits at i·fs / (nfft - 1), matching the spacing used in SelTime. Only the first
        // half plus one bins get a frequency.
        double[] freq = Enumerable.Range(0, (int)Math.Floor(nfft * 0.5) + 1).Select(d => d * fs / (nfft - 1)).ToArray(); 

        double[] Y_one = new double[data.NRows];

        // This loop adds each column to the spectrum
        for (int i = 0; i < data.NColumns; i++)
        {
            Complex32[] temp = data.GetColumn(i).Select(d => new Complex32((float)d, 0f)).ToArray();

            Fourier.Forward(temp, FourierOptions.Matlab);

            Complex32[] Y = temp.Select(c => c * factor).ToArray();
            // Magnitudes from every column are added per bin, so Y_one is the total spectrum
            // across all lines. Its length is the full nfft.
            for (int k = 0; k < data.NRows; k++)
                Y_one[k] += Y[k].Magnitude;
        }

        return (freq, Y_one);
    }

    ///<summary>
    ///Forces data to a different DC component with no effect to TrendCol2Rows
    ///</summary>
    ///<param name="series">Response data to select methodology</param>
    ///<param name="flag">Flag to select methodology to use</param>
    ///<returns>Returns new series with the proper DC component</returns>
    private static Matrix RemoveTrend(Matrix series, TrendMethod flag)
    {
        return flag switch
        {
            TrendMethod.SubtractAverage => series.TransformByColumn((col, _) => 
            {
                double averageValue = col.Average();
                return col.Select(val => val - averageValue).ToArray();
            }),
            TrendMethod.SteadyStateRemoval => series.TransformByColumn((col, _) => SteadyStateRemoval(col, 10000)),
            TrendMethod.HighPassFilter => HighPassFilter(series),
            _ => throw new MissingMethodException($"Method flag type {flag} not yet implemented.")
        };
    }

    ///<summary>
    /// Remove transistent state of unsuccessful tripped lines
    ///</summary>
    ///<param name="power">Complex number representing power</param>
    ///<param name="threshold">Threshold of complex matrix values to remove rows below</param>
    ///<param name="allowedLowContiguous">Number of sequential rows below threshold allowed before data is removed</param>
    private static void RemoveTrippedLines(ref Matrix<ComplexNumber> power, double threshold, int allowedLowContiguous)
    {
        Matrix realPart = power.TransformByValue(value => Math.Abs(value.Real));

        for (int j = 0; j < power.NColumns; j++)
        {
            // Track how many contiguous values of real power are below threshold, indicating a tripping.
            int numberOfContiguousRowsBelowThreshold = 0;  

            for (int i = 0; i < power.NRows; i++)
            {
                // If value is below threshold, record it as a contiguous below-threshold value
                if (realPart[i][j] < threshold)
                {
                    numberOfContiguousRowsBelowThreshold++;

                    // A column is replaced only after more than allowedLowContiguous consecutive
                    // samples under the threshold. Callers pass 700000 W and 60 samples, which is
                    // 2 s at 30 fps.
                    if (numberOfContiguousRowsBelowThreshold <= allowedLowContiguous)
                        continue;

                    // The whole column, not just the low section, becomes a small nonzero
                    // constant. The scan then moves to the next column.
                    power.ReplaceSubmatrix(new Matrix<ComplexNumber>(power.NRows, new[] { new ComplexNumber(.00001, .00001) }), 0, j);
                    i = power.NRows;    // Break inner loop
                }
                else
                {
                    // Reset box counter to zero because a sufficiently large value was detected (i.e., we're looking for
                    // contiguous values in the same box).
                    numberOfContiguousRowsBelowThreshold = 0;
                }
            }
        }
    }

    private static Matrix HighPassFilter(Matrix series)
    {
        return series.TransformByColumn((col, _) =>
        {
            double[] temp = col;

            // Four second-order sections are applied in sequence, each forward and backward, so
            // the cascade adds no phase shift. Each numerator is scaled by its section gain.
            for (int i = 0; i < s_filtNum.GetLength(0); i++)
                temp = DigitalFilter.FiltFilt(s_filtNum[i].Select(n => n * s_gain[i]).ToArray(), s_filtDem[i], temp);

            return temp;
        });
    }

    private static (Complex32[], double[]) CPSD(Complex32[] xVector, Complex32[] yVector, int window, int overlap)
    {
        if (xVector.Length != yVector.Length)
            throw new InvalidOperationException("Cannot calculate CSPD for series of different legnths.");

        if (xVector.Length < window)
            throw new InvalidOperationException("Window is larger than series length.");

        // Equivalent to matlab hamming window, used to normalize result
        Complex32[] windowFunction = Enumerable.Range(0, window).Select(n => new Complex32((float)(.54 - .46 * Math.Cos(2 * Math.PI * n / (window - 1))), 0)).ToArray();
        double averageValue = windowFunction.Sum(d => (float)Math.Pow(d.Real, 2));
        // The FFT length is the next power of two of the window, at least 256. A window of 899
        // gives 1024.
        int fftSize = (int)Math.Max(256, Math.Pow(2, Math.Ceiling(Math.Log(window, 2))));

        Complex32[] paddedZeros = Enumerable.Repeat(Complex32.Zero, fftSize - window).ToArray();

        // Welch segment count. Callers pass window = N - 1 and overlap = window - 1, so round((N -
        // window + 1) / 1) = 2 segments, one sample apart.
        int segments = (int)Math.Round((double)(xVector.Length - overlap) / (window - overlap));
        IEnumerable<int> indices = Enumerable.Range(0, segments).Select(n => n * (window - overlap));
        IEnumerable<Complex32> cpsd = Enumerable.Repeat(Complex32.Zero, fftSize);

        // Calculate CPSD using FFT
        foreach (int dataIndex in indices)
        {
            // Multiple each explicit value in window in both datasets and fill the remaining part of the window with zeros.  This data is reconfigured into a complex matrix using the conjugate
            Complex32[] xWindow = xVector.Skip(dataIndex).Take(window).Zip(windowFunction, (yVal, winVal) => yVal * winVal).Concat(paddedZeros).ToArray();
            Complex32[] yWindow = yVector.Skip(dataIndex).Take(window).Zip(windowFunction, (yVal, winVal) => yVal * winVal).Concat(paddedZeros).ToArray();

            // Forward Fourier transform on each matrix
            Fourier.Forward(xWindow, FourierOptions.Matlab);
            Fourier.Forward(yWindow, FourierOptions.Matlab);

            // Multiply first and conjugate of second, adding to running total
            IEnumerable<Complex32> result = xWindow.Zip(yWindow, (x, y) => x * y.Conjugate());

            cpsd = cpsd.Zip(result, (sum, newVal) => sum + newVal);
        }

        int numOutput = fftSize / 2 + 1;
        // The scale is segments times π times the window energy. The DC bin is halved further so
        // it is not counted twice by the one-sided result.
        Complex32 scale = new Complex32((float)(segments * Math.PI * averageValue), 0);

        // Normalize result. Power data is reflected about the x axis and has a DC component where the normalized frequency = 0. As such, this data needs to be scaled accordingly
        cpsd = cpsd.Take(numOutput).Select((val, ind) => {

            Complex32 num = ind == 0 ? new Complex32(2, 0) : Complex32.One;

            return val / scale / num;
        });

        // The frequencies are normalized between 0 and pi
        double fstep = Math.PI / (numOutput - 1);
        return (cpsd.ToArray(), Enumerable.Range(0, numOutput).Select(n => n * fstep).ToArray());
    }

    ///<summary>
    /// Select K-factor based on cumulative P/Q ratio of DE
    /// Pick frequency index to cumulate DE based on Cyclic-DE
    ///</summary>
    ///<param name="cumulativePQRatio">Cumulative P/Q ratio of DE</param>
    ///<param name="initialKFactor">Initial k-factor determined from the type of oscillation</param>
    ///<param name="frequency">Frequency that the DE trigger happened (Hz)</param>
    ///<returns>Selected k-factor</returns>
    private static double SelectKFactor(double cumulativePQRatio, double initialKFactor, double frequency)
    {
        // Any initial K at or above -90 is used as given. The default -990.2 falls below this and
        // selects the table lookup.
        if (initialKFactor >= -90)
            return initialKFactor;

        //--------------------- Formula for Real Kfactor ---------------------- begin-----
        // cp_x = sum|S_P| / sum|S_Q|, 50% largest elements
        double[][] ratio = {
                new[] { 0, .4, .8, 1, 1.2, 1.5, 2, 3, 4, 999999999999999999 },
                new[] { .4, .35, .21, .2, .19, .15, .08, .02, 0, 0 }
            };

        int index = Array.FindIndex(ratio[0], v => v > cumulativePQRatio);
        // Linear interpolation between the table points on either side of the ratio. FindIndex
        // returns the first point strictly above the ratio, so the ratio must be non-negative for
        // index - 1 to exist. For a ratio of 1.1: 0.19 + (-0.05) * (1.1 - 1.2) = 0.195.
        double temp = (ratio[1][index - 1] - ratio[1][index]) / (ratio[0][index - 1] - ratio[0][index]);
        double slope = ratio[1][index] + temp * (cumulativePQRatio - ratio[0][index]);

        double[][] freq = {
                new double[] { 0, 2, 4, 6, 10, 20, 40, 999999999999999999 },
                new double[] { 1, 1, .85, .6, .25, .12, .07, .05 }
            };

        index = Array.FindIndex(freq[0], v => v > frequency);
        // Same interpolation against frequency. For any frequency under 2 Hz, k2 = 1, so the
        // result equals the ratio-based slope.
        temp = (freq[1][index - 1] - freq[1][index]) / (freq[0][index - 1] - freq[0][index]);
        double k2 = freq[1][index] + temp * (frequency - freq[0][index]);

        return slope * k2;
    }

    ///<summary>
    /// Simple linear regression, least squares slope
    ///</summary>
    ///<param name="timeMatrix">Matrix of time values with a constant term column</param>
    ///<param name="vector">Values to fit</param>
    ///<returns>Least squares slope of the values over time</returns>
    private static double getSlopeCurve(Matrix timeMatrix, double[] vector)
    {
        return timeMatrix.GetLeastSquares(vector)[0][0];
    }

    ///<summary>
    /// NCA method to calculate PMU derivatives [frequency sensitive] as PMU rotates things do get wonky with just mag and angles
    ///</summary>
    ///<param name="values">Column of data values</param>
    ///<param name="nn">The highest FD method based on Gear Differentiation Formulas</param>
    ///<returns>Processed values</returns>
    private static double[] NumericalDerivative(double[] values, int nn)
    {
        (int n1, int n2) = GetStartEndNumericalDerivative(values.Length, nn);

        double[] der = new double[n2 - n1 + 1];

        for (int t = n1; t <= n2; t++)
        {
            double[] tempy = new double[nn];

            for (int kk = 0; kk < nn; kk++)
            {
                int m = (int)Math.Pow(2, kk);   // this is h in Adams 6.1.4
                double t2 = Math.Pow(2, kk + 1);    // equivalent to 2*j-1 in Adams eq 6.3.3
                // kk = 0 gives (v[t+1] - v[t-1]) / 2 and kk = 1 gives (v[t+2] - v[t-2]) / 4. Both
                // are central differences over different step sizes.
                tempy[kk] = (values[t + m] - values[t - m]) / t2;
            }

            while (tempy.Length > 1)
            {
                // split into a interval smaller and for loop where runs apply for kk=nn down to 1
                double[] temp2 = new double[tempy.Length - 1];
                double t2 = Math.Pow(4, nn - temp2.Length) - 1;   // 3 for 1st pass, 15 for 2nd, smallest pass is nn=2 so 15 is highest number here
                for (int i = 0; i < temp2.Length; i++)
                    temp2[i] = tempy[i] + (tempy[i] - tempy[i + 1]) / t2;    // Eq 6.3.8
                tempy = temp2;
            }

            der[t - n1] = tempy[0];
        }

        return der;
    }

    ///<summary>
    /// Get start and stop of data
    ///</summary>
    ///<param name="length">Total length of data</param>
    ///<param name="nn">The highest FD method based on Gear Differentiation Formulas</param>
    ///<returns>Processed values</returns>
    private static (int, int) GetStartEndNumericalDerivative(int length, int nn)
    {
        // With nn = 2 the outer stencil reaches ±2 samples, so the derivatives cover indices 2
        // through length - 3.
        int n1 = (int)Math.Pow(2, nn - 1);
        int n2 = length - n1 - 1;

        return (n1, n2);
    }

    #endregion

    #region [ Static ]

    // Static Fields
    private static readonly double[] s_gain = { 1.354515052398850000000000000, 2.592717453405760000000000000, 14.548837654194800000000000000, .017777167465169600000000000 };

    private static readonly double[][] s_filtNum = {
                new double[] { 1, -1.999091205343730000000000000, 1 },
                new double[] { 1, -1.999493406502230000000000000, 1 },
                new double[] { 1, -1.999925507448880000000000000, 1 },
                new double[] { 1, -1.998902083206540000000000000, 1 }
            };

    private static readonly double[][] s_filtDem = {
                new double[] { 1, -1.988439621619280000000000000, .990144977377360000000000000 },
                new double[] { 1, -1.964912939749260000000000000, .967390343219020000000000000 },
                new double[] { 1, -1.878300201554310000000000000, .883690790979502000000000000 },
                new double[] { 1, -1.996191389783760000000000000, .997693111810405000000000000 }
            };

    #endregion
 
    #region [ Internal Types ]

    /// <summary>
    /// One row per captured frame and one column per line, in OSCVIFSets order. Timestamp has one
    /// entry per row.
    /// </summary>
    protected class OscData
    {
        public Matrix VoltageMag;
        public Matrix VoltageAngle;
        public Matrix CurrentMag;
        public Matrix CurrentAngle;
        public Matrix Frequency;
        public List<Ticks> Timestamp;
    }

    #endregion
}
