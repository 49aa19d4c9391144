/*
 * Runs oscillation detection for one frequency band over many measurement points. Each Detect call
 * walks the devices and lazily creates one Detector per device, current label and P or Q
 * component. It feeds each detector the newest value or a held previous one, then runs the shared
 * FFT analysis over all detectors. Band-derived settings such as envelope resolution and buffer
 * length are fixed in the constructor. Start and end notifications are forwarded to the parent
 * under a GUID that links an event's start to its end.
 */
using OscillationDetection.ComLib;
namespace OscillationDetection
{
    /// <summary>
    /// Holds a pair of values that start as NaN; Detect reads Value1 as the P sample and Value2 as
    /// the Q sample.
    /// </summary>
    public class PairedData
    {
        public double Value1 = double.NaN;
        public double Value2 = double.NaN;
    }

    public class OscillationSubBandDetector
    {
        public string ReportFolder { get => ParentOscillationDetection.ReportFolder; }
        public OscillationSubBandDetector(
            OscillationDetection parentDetection,
            double freqBandLow, double freqBandHigh,
            double magThresholdP, double magThresholdQ,
            double durationThreshold, int fps, int maxNaNCount)
        {
            ParentOscillationDetection = parentDetection;

            //Thresholds
            OscillationMagThresholdP = magThresholdP;
            OscillationMagThresholdQ = magThresholdQ;
            FreqBandLow = freqBandLow;
            FreqBandHigh = freqBandHigh;
            DurationThresholdInSecond = durationThreshold;
            FramesPerSecond = fps;
            // Name shows the band with two decimals, e.g. 0.10-0.50.
            Name = $"{freqBandLow:F2}-{freqBandHigh:F2}";
            MaximumNaNCount = maxNaNCount;
            if (freqBandLow > 0)
            {
                // Envelope resolution is 1.3 periods of the lowest band frequency, clamped to 2–40
                // s. 0.1 Hz gives 13 s; 0.01 Hz would give 130 s and is cut to 40; 1 Hz gives 1.3
                // s and is raised to 2. With a non-positive low frequency it starts at 0 and ends
                // at 2.
                EnvelopeResolution = 1.3 / freqBandLow;
                // The DC-removal window covers 1.1 periods in samples, e.g. 1.1 / 0.1 Hz × 30 fps
                // = 330; otherwise it stays at its default of 150.
                m_fftAveWindowToRemoveDc = (int)(1.1 / freqBandLow * FramesPerSecond);
            }

            if (EnvelopeResolution > 40)
                EnvelopeResolution = 40;
            if (EnvelopeResolution < 2)
                EnvelopeResolution = 2;
            PostEventInSecond = durationThreshold * 1.2;
            // PreEventInSecond is already 30 here because field initializers run before the
            // constructor body. A 10 s duration threshold gives 12 + 30 + 20 = 62.
            BufferLen = (int)(PostEventInSecond + PreEventInSecond + 20);
            // Built last so it receives the final DC window and the AllDetectors dictionary that
            // Detect fills.
            m_fftAnalyzer = new FFTAnalysis(this, AllDetectors, m_fftAveWindowToRemoveDc);
        }

        public Dictionary<string, Detector> AllDetectors = new Dictionary<string, Detector>();

        /// <summary>
        /// A measure of MAX MAG's power
        /// </summary>
        public double OscillationMagThresholdP { get; set; }

        /// <summary>
        /// A measure of MAX MAG's power
        /// </summary>
        public double OscillationMagThresholdQ { get; set; }

        /// <summary>
        /// If during the oscillation event any PSD is MaxPowerThreshold times higher than OscillationPSDThreshold, the event will be regarded oscillation.
        /// </summary>
        public double MaxPSDRatioThreshold { get; set; }

        public double MaxMagDevRatioThreshold { get; set; }

        public int FramesPerSecond;
        /// <summary>
        /// 30 seconds
        /// </summary>
        public double PreEventInSecond = 30;

        public double PostEventInSecond;

        /// <summary>
        /// EventEnd is the point when the delta Mag == 5% of the maximum magnitude in the current event. Greater value results in earlier termination.
        /// </summary>
        public double OsciStopThresholdRatio { get; set; }

        /// <summary>
        /// larger value leads to later event start time.  normally 0.1
        /// </summary>
        public double OsciStartTimeSelection { get; set; }

        public double DurationThresholdInSecond;

        /// <summary>
        /// Interval between n and n+1 in Envelope Line
        /// </summary>
        public double EnvelopeResolution;

        public double FreqBandLow { get; set; }
        public double FreqBandHigh { get; set; }

        public string Name;
        public int BufferLen;

        public double ProbabilityThreshold = 0.05;
        public double ReTriggerSameEventInterval = 0;
        public int VoteCountThreshold = 1;
        public bool EventConfirmed = false;

        public DateTime CurrentTime = DateTime.UtcNow;

        public Guid OscillationGuid = Guid.Empty;

        public int MaximumNaNCount { get; set; }

        public void Detect(DateTime timeStamp, DeviceExtension[] devices)
        {
            try
            {
                string diagnosticsKey;
                foreach (var d in devices)
                {
                    diagnosticsKey = $"{d.DeviceLabel}_{d.CurrentLabel}_{OscillationDataType.P}";
                    // A detector is created the first time its key is seen, and its threshold is
                    // fixed at that point.
                    if (!AllDetectors.TryGetValue(diagnosticsKey, out var det))
                    {
                        double thresholdP = OscillationMagThresholdP;
                        string phasorKey = d.DeviceLabel + "_" + d.CurrentLabel;
                        // A positive per-phasor ratio at this band's SubBandIndex scales the base
                        // threshold, e.g. 2.0 × 1.5 = 3.0, and the change is logged.
                        if (OscillationDetection.PhasorThresholdRatio != null &&
                            OscillationDetection.PhasorThresholdRatio.ContainsKey(phasorKey) &&
                            OscillationDetection.PhasorThresholdRatio[phasorKey].Count > SubBandIndex &&
                            OscillationDetection.PhasorThresholdRatio[phasorKey][SubBandIndex] > 0)
                            thresholdP *= OscillationDetection.PhasorThresholdRatio[phasorKey][SubBandIndex];
                        if (thresholdP == 0)
                            thresholdP = OscillationMagThresholdP;
                        if (thresholdP != OscillationMagThresholdP)
                            ComFunc.WriteLog($"Threshold Change: {diagnosticsKey}, {OscillationMagThresholdP} --> {thresholdP}", null);
                        det = new Detector(diagnosticsKey, this, thresholdP)
                        {
                            MeasurementMetadata = d,
                            OscillationDataType = OscillationDataType.P
                        };
                        AllDetectors.Add(diagnosticsKey, det);
                    }
                    if (!double.IsNaN(d.PQ.Value1))
                    {
                        det.Detect(timeStamp, d.PQ.Value1);
                    }
                    else
                    {
                        // A NaN sample is replaced by the previous value while the NaN count is
                        // below MaximumNaNCount. Once the count reaches that limit the detector is
                        // reset. If the previous value is also NaN and the count is below the
                        // limit, nothing is fed.
                        if (!double.IsNaN(d.PreviousPQ.Value1) && d.NaNCount.P < MaximumNaNCount)
                        {
                            det.Detect(timeStamp, d.PreviousPQ.Value1);

                        }
                        else if (d.NaNCount.P >= MaximumNaNCount)
                        {
                            det.ResetAndClear();
                        }
                    }

                    // The Q component repeats the same creation, scaling and NaN rules, using
                    // Value2 and the Q threshold.
                    diagnosticsKey = $"{d.DeviceLabel}_{d.CurrentLabel}_{OscillationDataType.Q}";
                    if (!AllDetectors.TryGetValue(diagnosticsKey, out det))
                    {
                        double thresholdQ = OscillationMagThresholdQ;
                        string phasorKey = d.DeviceLabel + "_" + d.CurrentLabel;
                        if (OscillationDetection.PhasorThresholdRatio != null &&
                            OscillationDetection.PhasorThresholdRatio.ContainsKey(phasorKey) &&
                            OscillationDetection.PhasorThresholdRatio[phasorKey].Count > SubBandIndex &&
                            OscillationDetection.PhasorThresholdRatio[phasorKey][SubBandIndex] > 0)
                            thresholdQ *= OscillationDetection.PhasorThresholdRatio[phasorKey][SubBandIndex];
                        if (thresholdQ == 0)
                            thresholdQ = OscillationMagThresholdQ;
                        if (thresholdQ != OscillationMagThresholdQ)
                            ComFunc.WriteLog($"Threshold Change: {diagnosticsKey}, {OscillationMagThresholdQ} --> {thresholdQ}", null);
                        det = new Detector(diagnosticsKey, this, thresholdQ)
                        {
                            MeasurementMetadata = d,
                            OscillationDataType = OscillationDataType.Q
                        };
                        AllDetectors.Add(diagnosticsKey, det);
                    }
                    if (!double.IsNaN(d.PQ.Value2))
                    {
                        det.Detect(timeStamp, d.PQ.Value2);
                    }
                    else
                    {
                        if (!double.IsNaN(d.PreviousPQ.Value2) && d.NaNCount.Q < MaximumNaNCount)
                        {
                            det.Detect(timeStamp, d.PreviousPQ.Value2);
                        }
                        else if (d.NaNCount.Q >= MaximumNaNCount)
                        {
                            det.ResetAndClear();
                        }
                    }
                }

                // Runs once per call after every device is fed; an exception earlier in the loop
                // skips it and is only logged.
                m_fftAnalyzer.Analyze();
            }
            catch (Exception ex)
            {
                ComFunc.WriteException(ex, "ERROR. Something wrong inside the trigger algorithm.", null);
            }
        }

        private int m_fftAveWindowToRemoveDc = 150;

        private readonly FFTAnalysis m_fftAnalyzer;

        /// <summary>
        /// Index into each phasor's ratio list; it stays 0 unless set from outside.
        /// </summary>
        public int SubBandIndex = 0;

        /// <summary>
        /// Lags CurrentTime by two envelope resolutions, e.g. 26 s for a 13 s resolution.
        /// </summary>
        public DateTime CurrentDetectTime => CurrentTime.AddSeconds(-2*EnvelopeResolution);

        public OscillationDetection ParentOscillationDetection;

        public void Notify_OscillationStart(DateTime oscillationStartTime,
            double oscillationFrequency, double oscillationMagnitude, List<Detector> votedDetectors)
        {
            // Each start gets a fresh GUID that the matching end notification reuses.
            OscillationGuid = Guid.NewGuid();
            ParentOscillationDetection.Notify_OscillationStart(CurrentTime, OscillationGuid, oscillationStartTime, oscillationFrequency, oscillationMagnitude, votedDetectors);
        }

        public void Notify_UpdateOscillationEndTime(DateTime oscillationEndTime)
        {
            // Forwards an end only after a start, then clears the GUID, so later end calls are
            // ignored until the next start.
            if (OscillationGuid != Guid.Empty)
                ParentOscillationDetection.Notify_UpdateOscillationEnd(CurrentTime, OscillationGuid, oscillationEndTime);
            OscillationGuid = Guid.Empty;
        }
    }
}
