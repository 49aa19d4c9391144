using Gemstone;
using Gemstone.ComponentModel.DataAnnotations;
using Gemstone.Data.DataExtensions;
using Gemstone.Data.Model;
using Gemstone.Diagnostics;
using Gemstone.Numeric.Analysis;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using Gemstone.Timeseries.Model;
using PhasorProtocolAdapters;
using PowerCalculations;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;

namespace OscillationDetection
{
    /// <summary>
    /// Detects power oscillations in PMU data and publishes oscillation alarms.
    /// </summary>
    [Description("Osci-Detection: Detect oscillation with PMU Data, and notify OSL.")]
    public class OscillationDetection : VIFCalculatedMeasurementBase
    {
        private Ticks m_lastOscillation = Ticks.MinValue;
        private OscillationAlarm m_lastDetails = null;
        private Ticks m_lastFrame = Ticks.MinValue;
        private MeasurementKey m_oscillationAlarmKey;
        protected DeviceExtension[] deviceSet = null;

        private readonly List<OscillationSubBandDetector> m_subBandDetectors = new List<OscillationSubBandDetector>();

        public static Dictionary<string, List<double>> PhasorThresholdRatio;

        #region [parameters]

        // Oscillation detection parameters

        /// <summary>
        /// Sub-band of oscillation frequency
        /// </summary>
        [ConnectionStringParameter]
        [Description("Sub-band of oscillation frequency. Format: low1,high1|low2,high2|low3,high3|...")]
        [DefaultValue("0.2,15")]
        [Category("Sub Bands")]
        [Label("Frequencies")]
        public string SubBandOscillationFrequency { get; set; }

        /// <summary>
        /// P and Q oscillation magnitude threshold (MW or MVar) for each sub-band.
        /// </summary>
        [ConnectionStringParameter]
        [Description("P and Q oscillation magnitude threshold (MW or MVar) for each sub-band. Format: p1,q1|p2,q2|p3,q3|...")]
        [DefaultValue("")]
        [Category("Sub Bands")]
        [Label("Magnitude Thresholds")]
        public string SubBandOscillationMagnitudeThreshold { get; set; }

        /// <summary>
        /// Some phasor may require higher PQ threshold to avoid frequent triggering
        /// Note that if PQ thresholds are provided in SubBandOsciMagThreshold, SpecificPhasorThresholdRatio will apply to that threshold level.
        /// In case of Default PQ threshold, SpecificPhasorThresholdRatio will apply to both P and Q.
        /// Format: DeviceLabel_PhasorLable,Ratio-4-Band1,Ratio-4-Band2,Ratio-4-Band3...|DeviceLabel_PhasorLable,Ratio-4-Band1,Ratio-4-Band2,Ratio-4-Band3...|...
        /// </summary>
        [ConnectionStringParameter]
        [Description("Some phasor may require higher PQ threshold to avoid frequent triggering. Format: DeviceLabel_PhasorLable,Ratio-4-Band1,Ratio-4-Band2,Ratio-4-Band3...|DeviceLabel_PhasorLable,Ratio-4-Band1,Ratio-4-Band2,Ratio-4-Band3...|...")]
        [DefaultValue("")]
        public string SpecificPhasorThresholdRatio { get; set; }

        /// <summary>
        /// Oscillation duration threshold (in second) for each sub-band.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Oscillation duration threshold for each sub-band. Format: t1|t2|t3|... In second")]
        [DefaultValue("")]
        [Category("Sub Bands")]
        [Label("Duration Thresholds")]
        public string SubBandOscillationDurationThreshold { get; set; }

        /// <summary>
        /// The default active power magnitude threshold used in the case of non-specified SubBandOsci thresholds
        /// </summary>
        [ConnectionStringParameter]
        [Description("Default threshold of active power oscillation threshold for all sub-band if SubBandOsciMagThreshold is not specified.")]
        [DefaultValue(2.0)]
        [Label("Active Power Threshold")]
        public double OscillationMagnitudeThresholdP { get; set; }

        /// <summary>
        /// The default reactive threshold in the case of non-specified SubBandOsci thresholds
        /// </summary>
        [ConnectionStringParameter]
        [Description("Default threshold of reactive power oscillation threshold for all sub-band if SubBandOsciMagThreshold is not specified.")]
        [DefaultValue(2.0)]
        [Label("Reactive Power Threshold")]
        public double OscillationMagnitudeThresholdQ { get; set; }

        /// <summary>
        /// The default duration threshold in the case of non-specified SubBandOsci thresholds
        /// </summary>
        [ConnectionStringParameter]
        [Description("In second. Default threshold of oscillation duration for all sub-band if SubBandOsciDurationThreshold is not specified.")]
        [DefaultValue(120.0)]
        [Label("Duration Threshold")]
        public double OscillationDurationThreshold { get; set; }

        /// <summary>
        /// The default psd max/mean ratio threshold in the case of non-specified SubBandOsci thresholds
        /// </summary>
        [ConnectionStringParameter]
        [Description("Default threshold of the ratio of maxPSD/averagePSD.")]
        [DefaultValue(150.0)]
        [Label("Max PSD Ratio Threshold")]
        public double MaxPSDRatioThreshold { get; set; }

        /// <summary>
        /// The magnitude deviation ratio threshold
        /// </summary>
        [ConnectionStringParameter]
        [Description("Threshold of the dev(osci mag)/mean(osci mag). range 0.0 - 1.0. 0:disabled")]
        [DefaultValue(0.0)]
        [Label("Osci mage deviation ratio threshold")]
        public double MaxMagDevRatioThreshold { get; set; }

        /// <summary>
        /// If 0 values should be NaN. 
        /// Some values are calculated fail and show very high P (in MW) or Q (in MVar) values. 
        /// Setting valuses to NaN can be an efficient way to determine bad quality.
        /// They will here be turned to NaN (not-a-number) which should be ignored in calculation.
        /// </summary>
        [ConnectionStringParameter]
        [DefaultValue(false)]
        [Description("Flag that determines if use NaN to replay value 0.0, so that the data quality checking mechanism can step in. Zero may cause issues, and exact 0 usually means no data other than a real zero.")]
        public bool DropValueZero { get; set; }

        /// <summary>
        /// If only some threshold value have fallen below the threshold, wait untill they are very low.
        /// (oscimag - ossithreshold)/(oscithreshold) <= parameter
        /// </summary>
        [ConnectionStringParameter]
        [Description("The ratio of thresholds (comparing to detection) to determine if oscillation stops. range 0.5 - 0.9")]
        [DefaultValue(0.7)]
        [Label("Osci stop threshold ratio")]
        public double OsciStopThresholdRatio { get;  set; }

        /// <summary>
        /// The base value used to determine P and Q per unit values.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Power base used to calculate per unit values of MVAR and MW.")]
        [DefaultValue(1000000)]
        [Label("System Power Base")]
        public double Sbase { get; set; }

        /// <summary>
        /// Duration of missing data after which the detector is reset.
        /// </summary>
        [ConnectionStringParameter]
        [Description("Duration of missing data after which the detector is reset.")]
        [DefaultValue(15.0)]
        [Label("Missing data reset threshold (s)")]
        public double MissingDataThreshold { get; set; }

        /// <summary>
        /// The interval on which the same detected osci will trigger another alarm/notification. (second)
        /// </summary>
        [ConnectionStringParameter]
        [Description("The interval for re-triggerring OSL if an oscillation's duration is very long in seconds. 0 means no retriggering ")]
        [DefaultValue(0.0)]
        public double ReTriggerSameEventInterval { get; set; }

        /// <summary>
        /// the output folder into which the report is deployed 
        /// </summary>
        [ConnectionStringParameter]
        [Description("Specifies the Folder where the html Reporst are being saved.")]
        [DefaultValue("")]
        public string ReportFolder { get; set; }

        /// <summary>
        /// The ratio between oscillation duration and start point, which determinates the start timestamp
        /// </summary>
        [ConnectionStringParameter]
        [Description("Adjusts the oscillation start time by a fraction of the duration. if this is 1 the duration is added to the start time resulting in the end time. If this is 0 the start time itself is used.")]
        [DefaultValue(1.0)]
        [Label("Start time adjustment ratio")]
        public double OsciStartTimeSelection { get; set; }

        #endregion

        // Configuration Parameters

		/// <summary>
		/// Defines the Active Power to be used. If not supplied the system will calculate active power based on V and I.
		/// </summary>
		[ConnectionStringParameter(IgnoreWhenParsing = true)]
		[Description("Defines the Active Power to be used. If not supplied the system will calculate active power based on V and I.")]
        [DefaultValue("")]
        [Category("Power Measurements")]
        public MeasurementKey[] ActivePower { get; set; }

        /// <summary>
        /// Defines the Reactive Power to be used. If not supplied the system will calculate reactive power based on V and I.
        /// </summary>
        [ConnectionStringParameter(IgnoreWhenParsing = true)]
        [Description("Defines the Reactive Power to be used. If not supplied the system will calculate reactive power based on V and I.")]
        [DefaultValue("")]
        [Category("Power Measurements")]
        public MeasurementKey[] ReactivePower { get; set; }

        /// <summary>
        /// Indicates whether the adapter supports temporal processing and therefore expects
        /// a time constraint on its data query; otherwise, adapter will expect a single set 
        /// of data output for each iteration.
        /// </summary>
        public override bool SupportsTemporalProcessing
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a short one-line status of this <see cref="OscillationDetection"/>.
        /// </summary>
        /// <remarks>
        /// Derived classes should provide descriptive status information about the adapter, if available.
        /// </remarks>
        public override string Status
        {
            get
            {
                var builder = new StringBuilder();
                // Ticks.MinValue means no oscillation has been reported yet.
                if (m_lastOscillation > Ticks.MinValue)
                {
                    builder.AppendFormat("Last Oscillation Detected at: {0}", m_lastOscillation);
                    builder.AppendLine();
                    if (!(m_lastDetails is null))
                        builder.Append(m_lastDetails.WriteToFile(null));                    
                }

                builder.AppendLine();
                builder.Append(base.Status);

                return builder.ToString();
            }
        }

        /// <summary>
        /// Initializes <see cref="OscillationDetection"/>.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            // This is a static setting, so it applies to every instance in the process.
            DataQualityCheck.RecordBadData = false;

            InitializeParameters();

            UpdateVISets();

            // Both the start and end alarms are published under this single key.
            if (OutputMeasurements == null || OutputMeasurements.Length != 1)
                throw new InvalidOperationException("Exactly one output measurement must be specified for the detected oscillation detection");

            // Initialize detected oscillation key.                  
            m_oscillationAlarmKey = OutputMeasurements[0].Key;
            // Resetting this makes the first frame after a re-initialize start a new timeline
            // instead of filling a gap.
            m_lastFrame = Ticks.MinValue;
        }

        private void UpdateVISets()
        {
            Func<DataRow, ActiveMeasurement> loadMeasurement = TableOperations<ActiveMeasurement>.LoadRecordFunction();
            Func<DataRow, PhasorValues> loadPhasor = TableOperations<PhasorValues>.LoadRecordFunction();

            // One entry is built per VIF set. Power keys start empty so that devices without
            // configured power keep empty arrays.
            deviceSet = VIFSets.Select(s => new DeviceExtension()
            {
                CurrentAngle = s.CurrentAngle,
                CurrentMagnitude = s.CurrentMagnitude,
                VoltageAngle = s.VoltageAngle,
                VoltageMagnitude = s.VoltageMagnitude,
                CurrentLabel = s.CurrentLabel,
                DeviceLabel = s.DeviceLabel,
                Frequencies = s.Frequencies,
                ActivePower = Array.Empty<MeasurementKey>(),
                ReactivePower = Array.Empty<MeasurementKey>(),
            }).ToArray();

            foreach (DeviceExtension set in deviceSet)
            {
                // The phasor lookup only confirms that the current magnitude is a phasor
                // magnitude. If either row is missing, the set is logged and keeps no quality
                // flags or location.
                ActiveMeasurement measurement = loadMeasurement(DataSource?.Tables["ActiveMeasurements"]?.Select($"ID = '{set.CurrentMagnitude}'").FirstOrDefault());
                PhasorValues phasor = loadPhasor(DataSource?.Tables["PhasorValues"].Select($"MagnitudeSignalID = '{measurement?.SignalID}'").FirstOrDefault());

                if (measurement is null || phasor is null)
                    OnStatusMessage(MessageLevel.Error, $"Unable to find current measurement with ID '{set.CurrentMagnitude}'.");
                else
                {
                    set.BaseKV = measurement.BaseKV;
                    set.Latitude = (double)measurement.Latitude;
                    set.Longitude = (double)measurement.Longitude;
                    // When no phase is recorded, "+" is used.
                    set.Phase = measurement.Phase?.ToString() ?? "+";

                    set.CurrentDataQualityFlag = new DataQualityFlag(set);
                    // There is one quality flag per voltage, aligned with VoltageMagnitude.
                    set.VoltageDataQualityFlag = set.VoltageMagnitude.Select(i => new DataQualityFlag(set)).ToArray();

                    set.VoltagePhasorLabel = set.VoltageMagnitude.Select(var =>
                    {
                        ActiveMeasurement m = loadMeasurement(DataSource?.Tables["ActiveMeasurements"]?.Select($"ID = '{var}'").FirstOrDefault());
                        PhasorValues p = loadPhasor(DataSource?.Tables["PhasorValues"].Select($"MagnitudeSignalID = '{m?.SignalID}'").FirstOrDefault());
                        // An empty label stands for a voltage with no matching phasor row.
                        return p?.Label ?? "";
                    }).ToArray();


                    // Get the associated active and reactive powers
                    if ((ActivePower?.Length ?? 0) > 0 || (ReactivePower?.Length ?? 0) > 0)
                    {
                        MeasurementKey[] associatedPMUPowerInputMeasurements = ParseInputMeasurementKeys(DataSource, false, $"FILTER ActiveMeasurements WHERE Device = '{measurement.Device}'", "ActiveMeasurements");
                        set.ActivePower = associatedPMUPowerInputMeasurements.Where(m => (ActivePower ?? Array.Empty<MeasurementKey>()).Any(ap => ap.SignalID == m.SignalID)).ToArray();
                        set.ReactivePower = associatedPMUPowerInputMeasurements.Where(m => (ReactivePower ?? Array.Empty<MeasurementKey>()).Any(ap => ap.SignalID == m.SignalID)).ToArray();
                    }


                    // NaN marks that no P or Q has been seen yet for this device.
                    set.PreviousPQ = new PairedData() { Value1 = double.NaN, Value2 = double.NaN };
                    set.NaNCount = (0, 0);
                    set.ClearValues();
                }
            }
        }

        private void InitializeParameters()
        {
            Dictionary<string, string> settings = Settings;
            // These keys are marked IgnoreWhenParsing, so they are parsed here against the data
            // source. When absent, they default to empty arrays.
            ActivePower = settings.TryGetValue(nameof(ActivePower), out string setting) ? ParseInputMeasurementKeys(DataSource, true, setting, "ActiveMeasurements") : Array.Empty<MeasurementKey>();
            ReactivePower = settings.TryGetValue(nameof(ReactivePower), out setting) ? ParseInputMeasurementKeys(DataSource, true, setting, "ActiveMeasurements") : Array.Empty<MeasurementKey>();

            // These are static, so they are shared by all instances and the last one initialized
            // wins.
            DataQualityFlag.FramesPerSecond = FramesPerSecond;
            DataQualityFlag.NominalFrequency = GlobalSettings.Default.NominalFrequency;

            List<(double BandLow, double BandHigh, double MagnitudeThresholdP, double MagnitudeThresholdQ, double DurationThreshold)> parameters = ParseSubBandParameters();
            // The ratio table is static and shared across instances. It is null when the setting
            // is missing or too short.
            PhasorThresholdRatio = GetPhasorThresholdRatio(SpecificPhasorThresholdRatio);

            // Create a detector for each sub-band, in place of those of an earlier initialization
            m_subBandDetectors.Clear();
            foreach ((double BandLow, double BandHigh, double MagnitudeThresholdP, double MagnitudeThresholdQ, double DurationThreshold) in parameters)
            {
                // The missing-data limit is given in frames, rounded up. At 30 fps with 15 s this
                // is 450 frames.
                m_subBandDetectors.Add(new OscillationSubBandDetector(this, BandLow, BandHigh, MagnitudeThresholdP, MagnitudeThresholdQ, DurationThreshold, FramesPerSecond, (int)Math.Ceiling(FramesPerSecond * MissingDataThreshold))
                {
                    SubBandIndex = m_subBandDetectors.Count,
                    MaxPSDRatioThreshold = MaxPSDRatioThreshold,
                    MaxMagDevRatioThreshold = MaxMagDevRatioThreshold,
                    OsciStopThresholdRatio = OsciStopThresholdRatio,
                    ReTriggerSameEventInterval = ReTriggerSameEventInterval,
                    OsciStartTimeSelection = OsciStartTimeSelection,
                });
            }
        }

        /// <summary>
        /// Each sub-band is matched by index to the pipe-separated P,Q and duration entries.
        /// Missing entries fall back to the defaults, and extra entries are dropped.
        /// </summary>
        private List<(double BandLow, double BandHigh, double MagnitudeThresholdP, double MagnitudeThresholdQ, double DurationThreshold)> ParseSubBandParameters()
        {
            // Set defaults
            if (string.IsNullOrWhiteSpace(SubBandOscillationFrequency))
                SubBandOscillationFrequency = "0.2,15";
            // When no sub-band magnitudes are given, a single P,Q pair is built from the default
            // thresholds.
            if(string.IsNullOrWhiteSpace(SubBandOscillationMagnitudeThreshold))
                SubBandOscillationMagnitudeThreshold = FormattableString.Invariant($"{OscillationMagnitudeThresholdP},{OscillationMagnitudeThresholdQ}");
            // When the whole setting is empty, the literal 120 is used. Bands that are only
            // missing an entry use OscillationDurationThreshold instead.
            if(string.IsNullOrWhiteSpace(SubBandOscillationDurationThreshold))
                SubBandOscillationDurationThreshold = $"120";

            string[] subBands = SubBandOscillationFrequency.Split('|');
            string[] durations = SubBandOscillationDurationThreshold.Split('|');
            string[] magnitudes = SubBandOscillationMagnitudeThreshold.Split('|');


            // Warnings
            if(durations.Length < subBands.Length)
                OnStatusMessage(MessageLevel.Warning, "The number of sub-band duration thresholds is less than the number of frequency bands. Default duration thresholds will be used for the missing bands.");

            if (magnitudes.Length < subBands.Length)
                OnStatusMessage(MessageLevel.Warning, "The number of sub-band magnitude thresholds is less than the number of frequency bands. Default duration thresholds will be used for the missing bands.");

            if (subBands.Length < magnitudes.Length)
                OnStatusMessage(MessageLevel.Warning, "The number of sub-band frequency bands is less than the number of magnitude thresholds. The extra magnitude thresholds will be ignored.");

            if (subBands.Length < durations.Length)
                OnStatusMessage(MessageLevel.Warning, "The number of sub-band frequency bands is less than the number of duration thresholds. The extra duration thresholds will be ignored.");


            var parameters = new List<(double BandLow, double BandHigh, double MagnitudeThresholdP, double MagnitudeThresholdQ, double DurationThreshold)>();

            for (int i = 0; i < subBands.Length; i++)
            {
                string[] magnitudeThreshold, frequency;
                if (i < magnitudes.Length)
                    magnitudeThreshold = magnitudes[i].Split(",");
                else
                    magnitudeThreshold = new[] { OscillationMagnitudeThresholdP.ToString(CultureInfo.InvariantCulture), OscillationMagnitudeThresholdQ.ToString(CultureInfo.InvariantCulture) }; // Use defaults

                string durationThreshold;
                if (i < durations.Length)
                    durationThreshold = durations[i];
                else
                    durationThreshold = OscillationDurationThreshold.ToString(CultureInfo.InvariantCulture); // Use default

                // A malformed pair is replaced in full by the defaults, not just the bad half.
                if(magnitudeThreshold.Length != 2)
                {
                    OnStatusMessage(MessageLevel.Error, $"Invalid magnitude threshold format for sub-band {i + 1} magnitude thresholds. Expected format: p,q");
                    magnitudeThreshold = new[] { OscillationMagnitudeThresholdP.ToString(CultureInfo.InvariantCulture), OscillationMagnitudeThresholdQ.ToString(CultureInfo.InvariantCulture) };
                }

                frequency = subBands[i].Split(",");
                if (frequency.Length != 2)
                {
                    OnStatusMessage(MessageLevel.Error, $"Invalid magnitude threshold format for sub-band {i + 1} frequencies. Expected format: f1,f2");
                    frequency = new[] { "0.2", "15" };
                }

                double freqLow, freqHig, magP, magQ, duration;
                // Each field that fails to parse falls back on its own, so one bad value does not
                // discard the rest of the band.
                if (!double.TryParse(frequency[0], CultureInfo.InvariantCulture, out freqLow))
                {
                    OnStatusMessage(MessageLevel.Error, $"Invalid sub-band {i + 1} parameter frequency 1 unable to parse \"{frequency[0]}\".");
                    freqLow = 0.2;
                }
                if (!double.TryParse(frequency[1], CultureInfo.InvariantCulture, out freqHig))
                {
                    OnStatusMessage(MessageLevel.Error, $"Invalid sub-band {i + 1} parameter frequency 2 unable to parse \"{frequency[1]}\".");
                    freqHig = 15.0;
                }
                if (!double.TryParse(magnitudeThreshold[0], CultureInfo.InvariantCulture, out magP))
                {
                    OnStatusMessage(MessageLevel.Error, $"Invalid sub-band {i + 1} parameter P magnitude threshold unable to parse \"{magnitudeThreshold[0]}\".");
                    magP = OscillationMagnitudeThresholdP;
                }
                if (!double.TryParse(magnitudeThreshold[1], CultureInfo.InvariantCulture, out magQ))
                {
                    OnStatusMessage(MessageLevel.Error, $"Invalid sub-band {i + 1} parameter Q magnitude threshold unable to parse \"{magnitudeThreshold[1]}\".");
                    magQ = OscillationMagnitudeThresholdQ;
                }
                if (!double.TryParse(durationThreshold, CultureInfo.InvariantCulture, out duration))
                {
                    OnStatusMessage(MessageLevel.Error, $"Invalid sub-band {i + 1} parameter duration threshold unable to parse \"{durationThreshold}\".");
                    duration = OscillationDurationThreshold;
                }

                OnStatusMessage(MessageLevel.Info, $"Sub-band {i + 1}: {freqLow}Hz to {freqHig}Hz with thresholds duration: {duration},P: {magP}, Q: {magQ}");
                parameters.Add((freqLow, freqHig, magP, magQ, duration));
            }

            return parameters;
        }

        /// <summary>
        /// Parses the threshold ratio per phasor.  
        /// Some phasor may require higher PQ threshold to avoid frequent triggering
        /// Note that if PQ thresholds are provided in SubBandOsciMagThreshold, SpecificPhasorThresholdRatio will apply to that threshold level.
        /// In case of Default PQ threshold, SpecificPhasorThresholdRatio will apply to both P and Q.
        /// Format: DeviceLabel_PhasorLable,Ratio-4-Band1,Ratio-4-Band2,Ratio-4-Band3...|DeviceLabel_PhasorLable,Ratio-4-Band1,Ratio-4-Band2,Ratio-4-Band3...|...
        /// </summary>
        private static Dictionary<string, List<double>> GetPhasorThresholdRatio(string parameterStr)
        {
            // Settings shorter than 10 characters are ignored, and each entry is held to the same
            // length limit.
            if (parameterStr == null || parameterStr.Length < 10)
                return null;

            Dictionary<string, List<double>> dict = new Dictionary<string, List<double>>();
            string[] settings = parameterStr.Split('|');

            foreach (string s in settings)
            {
                try
                {
                    if (s == null || s.Length < 10)
                    {
                        continue;
                    }
                    string[] fields = s.Split(",");
                    if (fields.Length < 2)
                    {
                        continue;
                    }
                    // On a duplicate label the first entry wins.
                    if (dict.ContainsKey(fields[0].Trim()))
                    {
                        continue;
                    }
                    List<double> ratios = new List<double>();
                    for (int i = 1; i < fields.Length; i++)
                    {
                        // A ratio that fails to parse becomes 1.0, so the band's positions stay
                        // aligned.
                        if (double.TryParse(fields[i], CultureInfo.InvariantCulture, out var ret))
                            ratios.Add(ret);
                        else
                            ratios.Add(1.0);
                    }
                    dict.Add(fields[0].Trim(), ratios);
                }
                catch
                {

                }
            }

            return dict;
        }

        /// <summary>
        /// Publishes the <see cref="IFrame"/> of time-aligned collection of <see cref="IMeasurement"/> values that arrived within the concentrator's defined lag time.
        /// </summary>
        /// <param name="frame"><see cref="IFrame"/> of measurements with the same timestamp that arrived within lag time that are ready for publication.</param>
        /// <param name="index">Index of <see cref="IFrame"/> within a second ranging from zero to <c><see cref="Adapters.IAdapter.FramesPerSecond"/> - 1</c>.</param>
        protected override void PublishFrame(IFrame frame, int index)
        {
            if (m_lastFrame == Ticks.MinValue)
            {
                // Ticks are 100 ns, so Ticks.PerSecond / FramesPerSecond is one frame period in
                // ticks. At 30 fps that is 333333 ticks. Starting one period back makes the first
                // frame land exactly on the expected time, so it is treated as in range.
                m_lastFrame = (frame.Timestamp - (Ticks.PerSecond / FramesPerSecond)); // Backup one frame to start the processing and provide continuity
            }

            // This is the time the next frame should carry if no frames were lost since
            // m_lastFrame.
            Ticks nextFrameTicks = m_lastFrame + (Ticks.PerSecond / FramesPerSecond);
            Ticks currentTicks = frame.Timestamp;
            MeasurementDictionary measurements = frame.Measurements;

            // A frame counts as the expected one when it is within half a period of it. At 30 fps
            // the tolerance is 166666 ticks.
            var within_range = Math.Abs((long)(frame.Timestamp - nextFrameTicks)) < Ticks.PerSecond / FramesPerSecond / 2;
            if (!within_range)
                OnStatusMessage(MessageLevel.Warning, $"Received frame with timestamp {frame.Timestamp} which is not within expected range of {nextFrameTicks}. This may indicate a gap in data.");

            // Each pass handles one frame period. When the received frame is not the expected one,
            // an empty measurement set stands in for each missing step. The detectors then see
            // every step as NaN input and can count missing data. The loop ends on the pass that
            // reaches the received frame.
            while (true)
            {
                if (within_range)
                {
                    currentTicks = frame.Timestamp;
                    measurements = frame.Measurements;
                }
                else
                {
                    currentTicks = nextFrameTicks;
                    measurements = new MeasurementDictionary();
                }

                // Apply to all sets, as median frequency shared.
                double medianFreq = (from s in deviceSet from freqMeasurement in s.Frequencies select measurements.TryGetValue(freqMeasurement, out IMeasurement? measurement) ? measurement.AdjustedValue : double.NaN).NaNAwareMedian(true);

                foreach (DeviceExtension set in deviceSet)
                {
                    // PreviousPQ keeps the last non-NaN P and Q. It must be copied before
                    // ClearValues resets the current values for this step.
                    if (!(double.IsNaN(set.PQ.Value1)))
                        set.PreviousPQ.Value1 = set.PQ.Value1;
                    if (!(double.IsNaN(set.PQ.Value2)))
                        set.PreviousPQ.Value2 = set.PQ.Value2;

                    set.ClearValues();

                    // Angles go into Value1 and magnitudes into Value2 for both current and
                    // voltages. The P and Q formulas below rely on that order.
                    if (measurements.TryGetValue(set.CurrentMagnitude, out IMeasurement? value))
                        set.Current.Value2 = value.AdjustedValue;

                    if (measurements.TryGetValue(set.CurrentAngle, out value))
                        set.Current.Value1 = value.AdjustedValue;

                    // VoltageAngle and VoltageMagnitude are parallel arrays indexed by v.
                    for (int v = 0; v < set.VoltageAngle.Length; v++)
                    {
                        if (measurements.TryGetValue(set.VoltageMagnitude[v], out value))
                            set.Voltages[v].Value2 = value.AdjustedValue;

                        if (measurements.TryGetValue(set.VoltageAngle[v], out value))
                            set.Voltages[v].Value1 = value.AdjustedValue;
                    }
                }

                // Check Data Quality
                DataQualityCheck.CheckDataQuality(frame.Timestamp, medianFreq, deviceSet);

                // Calculate P & Q if data quality check apply.
                foreach (DeviceExtension set in deviceSet)
                {
                    if (!set.CurrentDataQualityFlag.IsValid)
                    {
                        continue;
                    }

                    bool find_valid_voltage = false;
                    int v_index = 0;
                    // The first voltage, in configured order, whose quality flag is valid is used.
                    // If none is valid, P and Q stay as cleared for this step.
                    while (v_index < set.VoltageMagnitude.Length)
                    {
                        if (set.VoltageDataQualityFlag[v_index].IsValid)
                        {
                            find_valid_voltage = true;
                            break;
                        }
                        else
                        {
                            v_index++;
                        }
                    }
                    if (!find_valid_voltage)
                    {
                        continue;
                    }

                    // Calculate P and Q with current and first valid voltage
                    set.PQ.Value1 = set.Current.Value2 * set.Voltages[v_index].Value2 * Math.Cos((set.Current.Value1 - set.Voltages[v_index].Value1) / 180.0f * Math.PI) * 3 / Sbase;
                    set.PQ.Value2 = set.Current.Value2 * set.Voltages[v_index].Value2 * Math.Sin((set.Current.Value1 - set.Voltages[v_index].Value1) / 180.0f * Math.PI) * 3 / Sbase;

                    // Some PQ values are recognized as soon as they reach 0. However, exactly 0 can be caused by faulty data reception etc.
                    // These cases will be dropped, making way for interpolation through the data quality recovery process.
                    if (DropValueZero && set.PQ.Value1 == 0.0)
                        set.PQ.Value1 = set.PQ.Value2 = double.NaN;

                    // Keep track of consecutive NaN values in either sequence.
                    if (double.IsNaN(set.PQ.Value1))
                        set.NaNCount.P++; 
                    else 
                        set.NaNCount.P = 0;

                    if (double.IsNaN(set.PQ.Value2))
                        set.NaNCount.Q++;
                    else
                        set.NaNCount.Q = 0;
                }
                

                // Run detection for each sub-band
                foreach (OscillationSubBandDetector detector in m_subBandDetectors)
                {
                    // CurrentTime is set before Detect, so any notification raised inside Detect
                    // sees this step's time, including synthesized steps.
                    detector.CurrentTime = currentTicks;
                    detector.Detect(currentTicks, deviceSet);
                }

                // Routine notify every minute
                if (new DateTime(currentTicks).Second == 0 && index == 0)
                {
                    StringBuilder sb = new StringBuilder();

                    foreach (OscillationSubBandDetector subBandDetector in m_subBandDetectors)
                    {
                        int totalCountOfBufferObj = 0;
                        int totalCountOfEnvObj = 0;

                        foreach (KeyValuePair<string, Detector> kvp in subBandDetector.AllDetectors)
                        {
                            totalCountOfBufferObj += kvp.Value.GetMemoryObjCount_buf();
                            totalCountOfEnvObj += kvp.Value.GetMemoryObjCount_env();
                        }

                        sb.Clear();
                        sb.Append($"***SubBandDetection:[{subBandDetector.FreqBandLow}--{subBandDetector.FreqBandHigh}]. Detectors:{subBandDetector.AllDetectors.Count}, total data object count in buffer:{totalCountOfBufferObj}/{totalCountOfEnvObj}");
                        ComFunc.WriteLog(sb.ToString(), null);
                    }
                }

                if (within_range)
                {
                    break;
                }


                // Prepare for next loop
                nextFrameTicks = currentTicks + (Ticks.PerSecond / FramesPerSecond);
                // This compares against the received frame again, so the loop keeps stepping
                // forward by one period until it is within half a period of that frame.
                within_range = Math.Abs((long)(frame.Timestamp - nextFrameTicks)) < Ticks.PerSecond / FramesPerSecond / 2;
            }
            // The time of the last processed step becomes the base for the next frame's expected
            // time.
            m_lastFrame = currentTicks;
        }

        /// <summary>
        /// Notify the host to generate an alarm or message
        /// </summary>
        public void Notify_OscillationStart(DateTime timestampNow, Guid oscillationGuid, DateTime oscillationStartTime, double oscillationFrequency, double oscillationMagnitude, List<Detector> votedDetectors)
        {
            // This is recorded even when no alarm can be published, so Status still reports it.
            m_lastOscillation = oscillationStartTime;

            if (m_oscillationAlarmKey is null)
                return;

            try
            {
                AlarmMeasurement alarmMeasurement = new()
                {
                    Timestamp = timestampNow.Ticks,
                    AlarmTimestamp = oscillationStartTime.Ticks,
                    Value = 1.0D,
                    AlarmID = oscillationGuid,
                    Metadata = m_oscillationAlarmKey.Metadata
                };

                string loggingId = "";
                List<Guid> votedPhasorSignalIDs = [];
                foreach (Detector item in votedDetectors)
                {
                    if (item.MeasurementMetadata is null)
                        continue;
                    // Labels are appended without a separator and only go to the log.
                    loggingId += item.MeasurementMetadata.DeviceLabel + "_" + item.MeasurementMetadata.CurrentLabel;
                    votedPhasorSignalIDs.Add(item.MeasurementMetadata.CurrentMagnitude.SignalID);
                }
                ComFunc.WriteLog($"***Notify Start: GUID={oscillationGuid}; Start Time={oscillationStartTime:yyyy-MM-dd HH:mm:ss.fff}; Freq={oscillationFrequency}", ComFunc.LogCfgNotification);
                ComFunc.WriteLog($"\t Voted Measurements Tag: {loggingId}", ComFunc.LogCfgNotification);

                // First() throws when votedDetectors is empty. The catch below logs the exception
                // and no alarm is published.
                OscillationAlarm oscillationAlarm = new()
                {
                    SignalTag = votedDetectors.First().MeasurementMetadata.CurrentMagnitude.SignalID,
                    AlarmTime = oscillationStartTime,
                    Name = $"Oscillation {m_oscillationAlarmKey}",
                    VoltageSignalID = votedDetectors.First().MeasurementMetadata.VoltageMagnitude.FirstOrDefault()?.SignalID ?? Guid.Empty,
                    Frequency = oscillationFrequency,
                    Magnitude = oscillationMagnitude,
                    Tags = votedDetectors.Select(item => item.MeasurementMetadata.CurrentLabel).ToArray(),
                    LatLong = votedDetectors.Select(d => new double[] { d.MeasurementMetadata.Latitude, d.MeasurementMetadata.Longitude }).ToArray(),
                };

                // The signal, device and phasor rows are looked up by the first voted current
                // magnitude. Missing rows leave the labels empty.
                DataRow? signalRow = DataSource.Tables["ActiveMeasurements"]?.Select($"SignalID = '{oscillationAlarm.SignalTag}'").FirstOrDefault();
                DataRow? deviceRow = DataSource.Tables["Device"]?.Select($"Acronym = '{signalRow?.ConvertField<string>("Device")}'").FirstOrDefault();
                DataRow? phasorRow = DataSource.Tables["PhasorValues"]?.Select($"MagnitudeSignalID = '{oscillationAlarm.SignalTag}'").FirstOrDefault();

                // If no phasor association was found for device, create dynamic phasor label
                oscillationAlarm.PhasorLabel = phasorRow?.ConvertField<string>("AlternateLabel") ?? "";
                if (string.IsNullOrWhiteSpace(oscillationAlarm.PhasorLabel))
                    oscillationAlarm.PhasorLabel = phasorRow?.ConvertField<string>("Label") ?? "";

                oscillationAlarm.DeviceLabel = deviceRow?.ConvertField<string>("AlternateAcronym") ?? "";
                if (string.IsNullOrWhiteSpace(oscillationAlarm.DeviceLabel))
                    oscillationAlarm.DeviceLabel = deviceRow?.ConvertField<string>("Name") ?? "";

                oscillationAlarm.CurrentTag = signalRow?.ConvertField<string>("PointTag") ?? "";

                // Load details into alarm measurement
                alarmMeasurement.SetAlarmDetails(oscillationAlarm);
                m_lastDetails = oscillationAlarm;

                // Value 1.0 marks the start. The end alarm reuses the same AlarmID with Value 0.0,
                // so the two pair up.
                OnNewMeasurements(new List<IMeasurement>(1) { alarmMeasurement });
            }
            catch (Exception ex)
            {
                ComFunc.WriteLog($"\t Exception during osci notification. Msg: {ex.Message}\r\n Stack:{ex.StackTrace}", ComFunc.LogCfgNotification);
            }
        }

        public void Notify_UpdateOscillationEnd(DateTime timestampNow, Guid oscillationGuid, DateTime oscillationEndTime)
        {
            // The end is logged even when there is no alarm key.
            ComFunc.WriteLog($"***Notify End: GUID={oscillationGuid}; End Time={oscillationEndTime:yyyy-MM-dd HH:mm:ss.fff};", ComFunc.LogCfgNotification);
            
            if (m_oscillationAlarmKey is null)
                return;

            // The end alarm carries only the ID, the end time and Value 0.0. No frequency,
            // magnitude or location is set.
            AlarmMeasurement alarmMeasurement = new()
            {
                Timestamp = timestampNow,
                AlarmTimestamp = oscillationEndTime.Ticks,
                Value = 0.0D,
                AlarmID = oscillationGuid,
                Metadata = m_oscillationAlarmKey.Metadata
            };

            OscillationAlarm oscillationAlarm = alarmMeasurement.GetAlarmDetails<OscillationAlarm>();
            alarmMeasurement.SetAlarmDetails(oscillationAlarm);

            OnNewMeasurements(new List<IMeasurement>(1) { alarmMeasurement });
        }

    }
}
