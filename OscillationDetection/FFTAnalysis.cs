/*
 * Detects sustained forced oscillations across a set of per-unit detectors and confirms them by
 * spectrum analysis. Analyze is called repeatedly. While idle it waits until enough detectors have
 * voted, then schedules a further analysis one post-event span after the latest vote. When that
 * time comes, FurtherAnalysis runs an FFT on each voted detector's recent buffer and keeps units
 * whose in-band energy sits in one peak and whose sliding-DFT magnitude is steady
 * (DFTGetMagDevRatio); the first success fixes a dominant mode and notifies the start. Later
 * analyses repeat with lowered thresholds until the spectrum fades, the detectors stay quiet long
 * enough, or the re-trigger interval passes; then the end time is reported and all state,
 * detectors included, is reset.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using OscillationDetection.ComLib;
using System.IO;
using System;
using System.Numerics;

namespace OscillationDetection;

/// <summary>
/// Holds the detection state machine for one trigger. The detector dictionary is shared with the
/// caller, and its detectors are reset here whenever an event ends or is dropped.
/// </summary>
public class FFTAnalysis
{
    /// <summary>
    /// True from the moment enough detectors vote until Reset; it selects which branch of Analyze
    /// runs.
    /// </summary>
    private bool m_forcedOsciDetected;
    /// <summary>
    /// Latest vote time among the voting detectors; DateTime.MaxValue means unset.
    /// </summary>
    private DateTime m_forcedOsciStartTime = DateTime.MaxValue;
    private DateTime m_forcedOsciEndTime = DateTime.MaxValue;
    /// <summary>
    /// Number of consecutive Analyze calls in which no detector exceeded its forced threshold; any
    /// exceeding detector sets it back to 0.
    /// </summary>
    private int m_forcedOsciIsStopping;
    private readonly int m_forcedOsciIsStoppingCntTh = 100; //0-> 2 second
    /// <summary>
    /// Time at which the next FurtherAnalysis is due; DateTime.MaxValue disables it, since the
    /// current time never reaches that value.
    /// </summary>
    private DateTime m_furtherAnalysisTime = DateTime.MaxValue;
    /// <summary>
    /// Set after the first dominant-mode determination; from then on FurtherAnalysis accepts units
    /// at thresholds scaled by OsciStopThresholdRatio.
    /// </summary>
    private bool m_furtherAnalyzed;
    private bool m_hasConcentratedSpectrum;
    private readonly OscillationSubBandDetector triggerObj;
    private readonly Dictionary<string, Detector> pmuDetectorList;
    /// <summary>
    /// True once an analysis found a concentrated spectrum; only confirmed events report an end
    /// time, while unconfirmed ones are reset without notification.
    /// </summary>
    private bool m_forcedOsciConfirmed;
    /// <summary>
    /// Mode frequency rounded to 0.01 Hz; once determined, later peak searches only consider bins
    /// within 0.02 Hz of it.
    /// </summary>
    private double m_dominantModeFrequency;
    private bool m_dominantModeFrequencyIsDetermined;
    /// <summary>
    /// Averaging window handed both to the FFT and to DFTGetMagDevRatio for removing the DC
    /// component.
    /// </summary>
    private readonly int fftAvgWindowToRemoveDc;
    private string m_reportFolder = string.Empty;
    private ModeInformation? m_dominantModeInfo = null;
    /// <summary>
    /// Largest single-unit peak magnitude near the dominant frequency, reported with the start
    /// notification.
    /// </summary>
    private double m_dominantModeMaxMag;
    /// <summary>
    /// Keeps references to the trigger and the detector dictionary; the report folder is read once
    /// here, so later changes to it on the trigger are not seen.
    /// </summary>
    public FFTAnalysis(OscillationSubBandDetector trigger, Dictionary<string, Detector> detectors, int fftWindow)   
    {
        triggerObj = trigger;
        pmuDetectorList = detectors;
        fftAvgWindowToRemoveDc = fftWindow;
        m_reportFolder = trigger.ReportFolder;
    }
    /// <summary>
    /// Advances the state machine by one step using the trigger's current times. The stopping
    /// countdown counts calls, so its length in seconds depends on how often this is called.
    /// </summary>
    public void Analyze()
    {
        if (m_forcedOsciDetected)
        {
            // A call counts as quiet only when not one detector exceeds its forced threshold.
            var isStopping = pmuDetectorList.Count(x => x.Value.ExceedForcedTh) == 0;
            m_forcedOsciIsStopping = isStopping ? m_forcedOsciIsStopping + 1 : 0;
            // Needs 101 quiet calls in a row, because the test is strictly greater than 100.
            if (m_forcedOsciIsStopping > m_forcedOsciIsStoppingCntTh)
            {
                m_forcedOsciIsStopping = 0;
                if (m_forcedOsciConfirmed)
                {
                    // Backdates the end by the quiet span: at 30 frames per second that is 100/30
                    // ≈ 3.33 s before the current detect time.
                    m_forcedOsciEndTime = triggerObj.CurrentDetectTime.AddSeconds(-m_forcedOsciIsStoppingCntTh / (double)triggerObj.FramesPerSecond); //To make the end time align with fo start time, 20cyc -> 3.3sec
                    m_furtherAnalysisTime = triggerObj.CurrentTime;
                    ComFunc.WriteLog($"\tExecuting FINAL FFT analysis, time is {m_furtherAnalysisTime:yyyy-MM-dd HH:mm:ss}", ComFunc.LogCfgForcedOscillationNewDetails);
                    // A final analysis runs before ending. ForcedOsciEnds then resets everything,
                    // so the scheduled-analysis check below no longer fires on this call.
                    var(hasConcentratedFreq, analysisData) = FurtherAnalysis();
                    ForcedOsciEnds("No Perturbed PMU.", analysisData);
                }
                else
                {
                    ComFunc.WriteLog($"\tDisturbance stops before executing FFT analysis. ", ComFunc.LogCfgForcedOscillationNewDetails);
                    Reset();
                }
            }
            
            // Runs once the scheduled analysis time is reached; after a reset the time is
            // DateTime.MaxValue, so this is skipped.
            if(triggerObj.CurrentTime.CompareTo(m_furtherAnalysisTime) >= 0)
            {
                ComFunc.WriteLog($"\tFurther analysis and FFT, time is {m_furtherAnalysisTime:yyyy-MM-dd HH:mm:ss}", ComFunc.LogCfgForcedOscillationNewDetails);
                var (hasConcentratedFreq, analysisData) = FurtherAnalysis();
                ComFunc.WriteLog($"\tFFT analysis result is {hasConcentratedFreq}", ComFunc.LogCfgForcedOscillationNewDetails);
                // A confirmed event is closed for re-triggering once ReTriggerSameEventInterval
                // seconds have passed since its start; an interval of 0 or less turns this off.
                bool isSameEvent = triggerObj.ReTriggerSameEventInterval > 0 && m_forcedOsciConfirmed && (triggerObj.CurrentTime.Subtract(m_forcedOsciStartTime)).TotalSeconds >= triggerObj.ReTriggerSameEventInterval;
                
                // step 1:  Analyze if a forced oscillation is confirmed
                if (hasConcentratedFreq && !isSameEvent)                {
                    m_forcedOsciConfirmed = true;
                    // While the spectrum stays concentrated, analysis repeats every half
                    // post-event span; for example, a 20 s span gives a new analysis every 10 s.
                    m_furtherAnalysisTime = triggerObj.CurrentTime.AddSeconds(triggerObj.PostEventInSecond / 2);
                    ComFunc.WriteLog($"\tNext FFT analysis time is {m_furtherAnalysisTime:yyyy-MM-dd HH:mm:ss}", ComFunc.LogCfgForcedOscillationNewDetails);
                }
                else
                {
                    m_furtherAnalysisTime = DateTime.MaxValue;
                    if (!m_forcedOsciConfirmed)
                    {
                        ComFunc.WriteLog($"\tNot a forced oscillation, no concentrated spectrum.", ComFunc.LogCfgForcedOscillationNewDetails);
                    }
                    else
                    {
                        // Unlike the quiet-countdown path, the end time here is the current detect
                        // time without backdating.
                        m_forcedOsciEndTime = triggerObj.CurrentDetectTime;
                        if (isSameEvent)
                            ForcedOsciEnds("Forced oscillation is marked stopped for re-triggering.", analysisData);
                        else
                            ForcedOsciEnds("Forced oscillation stopped, No Concentrated Spectrum.", analysisData);
                    }
                    // Reset runs for every outcome of this branch, so a fresh vote is needed to
                    // start again.
                    Reset();
                }
            }

        }
        else
        {
            // Cleared so the loop below always takes the first voter and then keeps the latest
            // vote time.
            m_forcedOsciStartTime = DateTime.MaxValue;
            
            var votedDetectors = pmuDetectorList.Where(x => x.Value.IsForcedOsciVoted).Select(y => y.Value).ToList();
            // Fewer voters than VoteCountThreshold keeps the machine idle.
            if (votedDetectors.Count < triggerObj.VoteCountThreshold) return;
            
            m_forcedOsciDetected = true;
            // The Where filter is evaluated lazily against the field as it changes, so each voter
            // replaces the start only if its vote is later; the result is the latest vote time.
            foreach (var f in votedDetectors.Where(f => m_forcedOsciStartTime == DateTime.MaxValue || f.ForcedOsciVoteTime.CompareTo(m_forcedOsciStartTime) > 0))
                m_forcedOsciStartTime = f.ForcedOsciVoteTime; 
            m_forcedOsciIsStopping = 0;
            // Analysis waits a full post-event span after the latest vote so that the window holds
            // post-event data; for example, a vote at 10:00:00 with a 20 s span gives 10:00:20.
            m_furtherAnalysisTime = m_forcedOsciStartTime.AddSeconds(triggerObj.PostEventInSecond);
            // If that moment is less than 1 s ahead or already past, analysis is pushed to 1 s
            // from now.
            if (m_furtherAnalysisTime.Subtract(triggerObj.CurrentTime).TotalSeconds < 1) m_furtherAnalysisTime= triggerObj.CurrentTime.AddSeconds(1);    // 检测到的事件太突兀

            ComFunc.WriteLog($"ForcedOsci detected = true, FO start time:{m_forcedOsciStartTime:HH:mm:ss.fff}, Further Analysis time:{m_furtherAnalysisTime:HH:mm:ss.fff}");
            // A new event starts unconfirmed and uses the full, not the reduced, acceptance
            // thresholds.
            m_furtherAnalyzed = false;
            m_forcedOsciConfirmed = false;
            var sb = new StringBuilder();
            sb.AppendLine($"====== [{triggerObj.Name}] Sustained disturbance detected======");
            sb.AppendLine($"\t{votedDetectors.Count} PMU voted:");
            foreach (var idVoted in votedDetectors)
                sb.AppendLine($"\t\t{idVoted.DetectorKey},");
            sb.AppendLine($"\tVoted Time:{m_forcedOsciStartTime:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"\tCurrent Frame Time:{triggerObj.CurrentTime:yyyy-MM-dd HH:mm:ss}");
            sb.Append($"\tFFT Analysis Time will be:{m_furtherAnalysisTime:yyyy-MM-dd HH:mm:ss}");

            ComFunc.WriteLog(sb.ToString(), ComFunc.LogCfgForcedOscillationNewDetails);
        }
    }
    /// <summary>
    /// Logs the end to both log channels, passes m_forcedOsciEndTime to the trigger, then resets.
    /// Callers must set the end time before calling.
    /// </summary>
    private void ForcedOsciEnds(string reason, DataPoint[] data)
    {
        ComFunc.WriteLog($"\tEnd time:{m_forcedOsciEndTime:yyyy-MM-dd HH:mm:ss.fff}, reason:{reason}, GUID:{triggerObj.OscillationGuid}", ComFunc.LogCfgForcedOscillationNew);
        ComFunc.WriteLog($"\tEnd time:{m_forcedOsciEndTime:yyyy-MM-dd HH:mm:ss.fff}, reason:{reason}, GUID:{triggerObj.OscillationGuid}", ComFunc.LogCfgForcedOscillationNewDetails);
        triggerObj.Notify_UpdateOscillationEndTime(m_forcedOsciEndTime);
        Reset();
    }
    /// <summary>
    /// Returns to idle: resets every detector in the shared dictionary and clears the event state,
    /// including the dominant frequency, so the next event searches the whole band again.
    /// </summary>
    private void Reset()
    {
        foreach (var d in pmuDetectorList)
            d.Value.Reset();

        m_forcedOsciDetected = false;
        m_forcedOsciStartTime = DateTime.MaxValue;
        m_forcedOsciIsStopping = 0;
        m_furtherAnalysisTime = DateTime.MaxValue;
        m_furtherAnalyzed = false;
        m_hasConcentratedSpectrum = false;
        m_forcedOsciConfirmed = false;

        m_dominantModeFrequencyIsDetermined = false;
        m_dominantModeFrequency = 0;

        ComFunc.WriteLog("----Reset.", ComFunc.LogCfgForcedOscillationNewDetails);
    }
    /// <summary>
    /// Returns whether at least VoteCountThreshold voted units show a concentrated, steady
    /// spectrum, plus the buffer data of the last unit that passed the energy test (empty if none).
    /// Along the way it trims and detrends detector buffers, stores DFT and oscillation magnitudes
    /// on detectors, may fix the dominant mode and notify the start, and writes an HTML report.
    /// </summary>
    private (bool newHasConcentratedSpectrum, DataPoint[] retData) FurtherAnalysis()
    {
        var message = new StringBuilder();
        message.AppendLine($"==={'[' + triggerObj.Name + ']'}FFT further analysis===");
        m_hasConcentratedSpectrum = false;
        var data = Array.Empty<DataPoint>();
        var dataForPlotting = new List<Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>>();
        var detrendForPlotting = new List<Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>>();
        var dftForPlotting = new List<Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>>();
        var specForPlotting = new List<Tuple<IEnumerable<(double Freq, double Mag)>, string>>();

        var spectrumWorthMark = new List<SpectrumAndMaxMag>();
        var counter = 0;
        var votedPMUList = "";
        var maxMag = 0.0;

        var votedPMUObjects = new HashSet<Detector>();

        message.AppendLine($"\tThe units count is {pmuDetectorList.Count}");
        message.AppendLine($"\tFFT result:");

        foreach (var (spectrumKey, detector) in pmuDetectorList)
        {
            if (!detector.IsForcedOsciVoted)
                continue;
            // The buffer is trimmed to pre-event plus post-event seconds ending at the analysis
            // time, and units under 70% of the expected samples are skipped; for example, a 10 s
            // pre-event span, a 20 s post-event span, a 60 s buffer and 30 frames per second give
            // 30×30×0.7 = 630.
            try
            {
                //Extract analysis window
                detector.RemoveOldData(m_furtherAnalysisTime.AddSeconds(-1 * triggerObj.PreEventInSecond - triggerObj.PostEventInSecond));
                //Quality check
                if (detector.Buffer.Count < Math.Min(triggerObj.PreEventInSecond + triggerObj.PostEventInSecond, triggerObj.BufferLen) * triggerObj.FramesPerSecond * 0.7)
                {
                    ComFunc.WriteLog($"\t\t\tUnit {detector.DetectorKey} was skipped due to lack of data. Buffer count: " + detector.Buffer.Count + ", expected count=0.7 x " + Math.Min(triggerObj.PreEventInSecond + triggerObj.PostEventInSecond, triggerObj.BufferLen) * triggerObj.FramesPerSecond, ComFunc.LogCfgForcedOscillationNewDetails);
                    continue;
                }
                //De-trend
                detector.ReDetrendValue();

                var vList = new List<double>();
                var dataForCalculation = new List<DataForDetection>();
                // Only the last post-event span before the analysis time is transformed, with both
                // bounds exclusive; the earlier samples stay in the buffer for detrending and
                // plots.
                var dataStartTime = m_furtherAnalysisTime.AddSeconds(-triggerObj.PostEventInSecond);
                vList.AddRange(detector.Buffer.Where(detection => detection != null && detection.TimeStamp.CompareTo(dataStartTime) > 0 && detection.TimeStamp.CompareTo(m_furtherAnalysisTime) < 0).Select(detection => detection.Value));
                dataForCalculation.AddRange(detector.Buffer.Where(detection => detection != null && detection.TimeStamp.CompareTo(dataStartTime) > 0 && detection.TimeStamp.CompareTo(m_furtherAnalysisTime) < 0));

                // A fixed minimum of 100 samples, regardless of frame rate.
                if (vList.Count < 100)
                {
                    ComFunc.WriteLog("\t\t\tUnit " + detector.DetectorKey + " was skipped due to lack of data.", ComFunc.LogCfgForcedOscillationNewDetails);
                    continue;
                }
                //-Regular FFT calc based on Value
                var spectrum = FFT.FFTAnalyzeComplex(vList, triggerObj.FramesPerSecond, fftAvgWindowToRemoveDc, 0, false);

                if (spectrum == null)
                {
                    ComFunc.WriteLog("\t\t\tUnit " + detector.DetectorKey + " was skipped due to NULL spectrum returned.", ComFunc.LogCfgForcedOscillationNewDetails);
                    continue;
                }

                //Energy concentrating index
                double tmpFreq = 0;
                // The loop below tracks the in-band peak bin and sums the energy of every bin at
                // or above 0.02 Hz.
                double tmpPhase = 0;
                var tempEngerySquare = 0.0;
                var totalEnergyForConcentrationIndex = 0.0;
                var freqToEnergyRatios = 0.0;
                var validFreqCount = 0.0;
                double energyConcentrateRatio = 0;
                maxMag = 0.0;

                // Bins below 0.02 Hz are left out of both the peak search and the energy total.
                foreach (var t in spectrum.Where(t => t.Freq >= 0.02))
                {
                    //Add 0.02 to help ignore the DC part;
                    if (t.Value.Magnitude > maxMag)
                    {
                        // The peak must lie in the band and, once a dominant mode exists, within
                        // 0.02 Hz of it. A larger out-of-band bin still counts toward the total
                        // energy but never becomes the peak.
                        if (t.Freq >= triggerObj.FreqBandLow && t.Freq <= triggerObj.FreqBandHigh)
                        {
                            if(!m_dominantModeFrequencyIsDetermined || Math.Abs(t.Freq - m_dominantModeFrequency) < 0.02)
                            {
                                tmpFreq = t.Freq;
                                maxMag = t.Value.Magnitude;
                                tmpPhase = t.Value.Phase;
                                tempEngerySquare = t.Value.Magnitude * t.Value.Magnitude;
                            }
                        }
                    }
                    totalEnergyForConcentrationIndex += t.Value.Magnitude * t.Value.Magnitude;
                    validFreqCount++;
                }
                // The ratio is peak energy over mean bin energy: a peak magnitude of 2 (energy 4),
                // 100 bins and a total energy of 40 give 4×100/40 = 10, while a flat spectrum
                // gives about 1.
                if (validFreqCount > 0)
                    energyConcentrateRatio = tempEngerySquare * validFreqCount / totalEnergyForConcentrationIndex;

                var spectrumDesp = spectrum.Select(x => (x.Freq, x.Value.Magnitude));
                var plotComment = $"{detector.DetectorKey}A[F{tmpFreq:0.00},M{maxMag:0.00},E{energyConcentrateRatio:0}]";
                // Full thresholds apply until the dominant mode is fixed. After that, both
                // thresholds are scaled by OsciStopThresholdRatio, so an ongoing event holds at
                // lower levels than were needed to start it.
                if ((energyConcentrateRatio >= triggerObj.MaxPSDRatioThreshold && maxMag >= detector.OsciMagThreshold) ||
                    (m_furtherAnalyzed && energyConcentrateRatio >= triggerObj.MaxPSDRatioThreshold * triggerObj.OsciStopThresholdRatio &&
                    maxMag >= detector.OsciMagThreshold * triggerObj.OsciStopThresholdRatio))
                { 
                    //PMU has a concentrated spectrum
                    double magDevRatio = DFTGetMagDevRatio(dataForCalculation, triggerObj.FramesPerSecond, tmpFreq,
                        m_furtherAnalyzed? detector.OsciMagThreshold * triggerObj.OsciStopThresholdRatio :detector.OsciMagThreshold,
                        fftAvgWindowToRemoveDc, out var remark);
                    // Accepts the unit only if its sliding-DFT magnitude varies little relative to
                    // its mean. A threshold of 0 disables this test, and a NaN ratio fails it.
                    if (triggerObj.MaxMagDevRatioThreshold == 0 || Math.Abs(magDevRatio) < triggerObj.MaxMagDevRatioThreshold)
                    {
                        spectrumWorthMark.Add(new SpectrumAndMaxMag((spectrumDesp, plotComment), maxMag, tmpFreq, tmpPhase) { EnergyConcentrateIndex = energyConcentrateRatio, SpectrumKey = spectrumKey });
                        message.AppendLine($"\t-->\t{plotComment},{magDevRatio:F2}");
                        if (detector.IsForcedOsciVoted)
                        {
                            counter++;
                            votedPMUList += detector.DetectorKey + ",";
                            votedPMUObjects.Add(detector);
                            detector.OsciMagnitude = maxMag;
                        }
                    }
                    else
                        message.AppendLine($"\tX->\t{plotComment},{magDevRatio:F2}");

                    // Zip stops at the shortest of the buffer and the two envelopes. Because data
                    // is overwritten here, the returned series comes from the last unit that
                    // passed the energy test, even one rejected by the deviation test.
                    data = detector.Buffer.Zip(detector.EnvelopLow, detector.EnvelopUp).Select(t => new DataPoint() { Value = t.First.Value, DeTrendValue = t.First.DetrendedValue, DeTrendMax = t.Third.Value, DeTrendMin = t.Second.Value, DftMag = t.First.DFTMag }).ToArray();
                    // Time-series plot entries are added for each unit that passes the energy
                    // test, whether or not the deviation test accepted it.
                    dataForPlotting.Add(new Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>(detector.Buffer, DataForDetection.GetValueGen, detector.DetectorKey + "_Data*"));
                    detrendForPlotting.Add(new Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>(detector.Buffer, DataForDetection.GetDetrendGen, detector.DetectorKey + "_DataD*"));
                    dftForPlotting.Add(new Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>(detector.Buffer, DataForDetection.GetDFTMagGen, $"{tmpFreq:F2}Hz_{remark}_{detector.DetectorKey}"));
                }
                else
                {
                    message.AppendLine($"\t   \t{plotComment}");
                }
            }
            catch (Exception e)
            {
                ComFunc.WriteLog("\t\t\tException was caught. Unit ID is " + detector.DetectorKey + ", Exception:" + e.Message, ComFunc.LogCfgForcedOscillationNewDetails);
            }
        }
        ComFunc.WriteLog(message.ToString(), ComFunc.LogCfgForcedOscillationNewDetails);
        ComFunc.WriteLog($"\t{spectrumWorthMark.Count} units with concentrated spectrum.", ComFunc.LogCfgForcedOscillationNewDetails);
        // Confirmation needs at least as many accepted units as the vote threshold.
        m_hasConcentratedSpectrum = spectrumWorthMark.Count >= triggerObj.VoteCountThreshold;
        // Sorting by peak magnitude, largest first, lets the loop further down pick the strongest
        // unit near the dominant frequency.
        spectrumWorthMark.Sort((x, y) => y.MaxMag.CompareTo(x.MaxMag));
        // The dominant mode is chosen only once per event; later calls skip the grouping, the
        // start notification and the report.
        if (m_hasConcentratedSpectrum && !m_dominantModeFrequencyIsDetermined)
        {
            var mostFrequentModes = new Dictionary<double, ModeInformation>();
            foreach (var spec in spectrumWorthMark)
            {
                if (spec.SpectrumKey == null) continue;
                // Units are grouped by peak frequency rounded to 0.01 Hz, so 0.494 and 0.496 land
                // in separate groups (0.49 and 0.50).
                var keyFreq = Math.Round(spec.MaxFreq, 2);
                var comment = $"{spec.SpectrumKey}(M{spec.MaxMag:F5} E{spec.EnergyConcentrateIndex:F0}";
                if (mostFrequentModes.TryGetValue(keyFreq, out var modeInformation))
                {
                    modeInformation.AddMagnitude(spec.MaxMag, spec.SpectrumKey);
                    modeInformation.Comment += "\r\n" + comment;
                }
                else
                    mostFrequentModes.Add(keyFreq, new ModeInformation(keyFreq, spec.MaxMag, comment, spec.SpectrumKey));
            }
            maxMag = 0.0;
            // The lazy filter compares against the running maximum, so this ends on the group with
            // the largest summed magnitude; on ties, the first group enumerated stays.
            foreach (var kvp in mostFrequentModes.Where(kvp => kvp.Value.TotalMagnitude > maxMag))
            {
                maxMag = kvp.Value.TotalMagnitude;
                m_dominantModeFrequency = kvp.Key;
                m_dominantModeInfo = kvp.Value;
                m_dominantModeFrequencyIsDetermined = true;
            }

            // Only the first match is needed: since the list is sorted, it has the largest
            // magnitude within 0.02 Hz of the dominant frequency.
            foreach (var spec in spectrumWorthMark.Where(spec => Math.Abs(spec.MaxFreq - m_dominantModeFrequency) < 0.02))
            {
                m_dominantModeMaxMag = spec.MaxMag;
                break;
            }
            
            // The start is notified at most once per event, and setting m_furtherAnalyzed switches
            // later analyses to the reduced thresholds.
            if (!m_furtherAnalyzed && m_dominantModeInfo != null)
            {
                m_furtherAnalyzed = true;

                // The dominant group itself, not just the total of accepted units, must reach the
                // vote threshold.
                if (m_dominantModeInfo.Count >= triggerObj.VoteCountThreshold)
                {
                    var votedPMUSortedList = votedPMUObjects.ToList();
                    votedPMUSortedList.Sort((a, b) => b.OsciMagnitude.CompareTo(a.OsciMagnitude));
                    // The reported start is the latest vote time moved by
                    // DurationThresholdInSecond × OsciStartTimeSelection seconds; for example, 10
                    // and 0.5 move it 5 s later, and a negative factor moves it earlier.
                    var tminStartTime = m_forcedOsciStartTime.AddSeconds(triggerObj.DurationThresholdInSecond * triggerObj.OsciStartTimeSelection);
                    triggerObj.Notify_OscillationStart(tminStartTime, m_dominantModeFrequency, m_dominantModeMaxMag, votedPMUSortedList);
                    ComFunc.WriteLog($"-------------------------\r\nForced oscillation is detected. \r\n\tStart time:{tminStartTime:yyyy-MM-dd HH:mm:ss.fff}\r\n\tDominant mode: {m_dominantModeFrequency:F2}Hz\r\n\tMaximum Freq Amplitude:{m_dominantModeMaxMag:F4}Hz\r\nGUID: {triggerObj.OscillationGuid}", ComFunc.LogCfgForcedOscillationNew);
                    ComFunc.WriteLog($"\tVoted PMUs ({counter}): {votedPMUList}", ComFunc.LogCfgForcedOscillationNew);
                }
                else
                {
                    if (m_dominantModeInfo.Count < triggerObj.VoteCountThreshold)
                        ComFunc.WriteLog($"\t\tInsufficient units ({m_dominantModeInfo.Count.ToString(CultureInfo.InvariantCulture)}) with the dominant mode {m_dominantModeInfo.Frequency:F2} Hz.", ComFunc.LogCfgForcedOscillationNewDetails);
                    if (m_dominantModeInfo.MaxMagnitude < triggerObj.OscillationMagThresholdP)
                        ComFunc.WriteLog($"\t\tMax oscillation magnitude {m_dominantModeInfo.MaxMagnitude:F6} < threshold {triggerObj.OscillationMagThresholdP:F5}.", ComFunc.LogCfgForcedOscillationNewDetails);

                    m_hasConcentratedSpectrum = false;  //If dominantModeInfo is null or not further analysis yet, this means the current window is not worth marking.
                    // But m_hasConcentratedSpectrum was passed to next time, so it should be set as false.
                    return (false, data);
                }
            }

            // The spectrum plot holds only accepted units, while the time-series plots hold every
            // unit that passed the energy test.
            if (m_hasConcentratedSpectrum)
            {
                foreach (var tmpSpec in spectrumWorthMark)
                    specForPlotting.Add(new Tuple<IEnumerable<(double Freq, double Mag)>, string>(tmpSpec.Series.Spectrum, tmpSpec.Series.Comment));
                if (!string.IsNullOrEmpty(m_reportFolder))
                {
                    // Report failures are swallowed, so plotting problems never interrupt
                    // detection.
                    try
                    {
                        ComFunc.WriteLog("\t\tPlotting...", ComFunc.LogCfgForcedOscillationNewDetails);
                        
                        var tempData = new List<Tuple<string, List<Tuple<IEnumerable<TimeStamped>, GetValue<TimeStamped>, string>>>> (3)
                        {
                            new("Power(MW/MVAR)", dataForPlotting),
                            new("Detrend Power(MW/MVAR)", detrendForPlotting),
                            new("Osci magnitude", dftForPlotting)
                        };
                        var tempData2 = new List<Tuple<string, List<Tuple<IEnumerable<(double Freq, double Mag)>, string>>>>(1)
                        {
                            new("FFT Spectrum", specForPlotting)
                        };
                        var spectrumTitle = "Sustained Oscillation @ " + m_forcedOsciStartTime.ToString("yyyy-MM-dd HH.mm.ss");
                        if (!Directory.Exists(m_reportFolder)) Directory.CreateDirectory(m_reportFolder);
                        // The report file name combines the trigger name and the start time.
                        var reportName = Path.Combine(m_reportFolder, $"[{triggerObj.Name}]{m_forcedOsciStartTime.ToString("yyyy-MM-dd HH.mm.ss")}.html");
                        
                        ChartPlotter.CreateReport(reportName, spectrumTitle, tempData, 1600, 500, m_forcedOsciStartTime, m_forcedOsciStartTime.AddSeconds(-triggerObj.PreEventInSecond), tempData2);
                    }
                    catch (Exception)
                    {
                        //ignored
                    }
                }
            }
        }
        
        // When the dominant mode was already known, the result rests on the accepted-unit count
        // alone.
        return (m_hasConcentratedSpectrum, data);
    }
    /// <summary>
    /// DFT算法求取频率随时间的变化情况, AveWindowToRemoveDC 去除DC分量的窗口尺寸
    /// </summary>
    public static double DFTGetMagDevRatio(List<DataForDetection> data, double ValuePerSecond, double OsciFreq, double threshold, int AveWindowToRemoveDC, out string remark)
    {
        // Returns the coefficient of variation (standard deviation over mean) of a sliding
        // single-frequency DFT magnitude, where a value near 0 means a steady oscillation
        // amplitude. It also writes FilteredV for every sample and DFTMag from the first full
        // window on.
        remark = "";
        // Uses round(3 × frequency) whole cycles, at least 1, so the window spans about 3 s; 0.95
        // Hz gives 3 cycles, and 0.1 Hz rounds to 0, which is raised to 1.
        var WindowOfFO = (int)Math.Max(Math.Round(OsciFreq * 3), 1);   //震荡频率的窗口尺寸，取3个周波, 0.95->1,
        // Samples per window; for example, 3 cycles at 0.95 Hz and 30 frames per second give
        // 3×30/0.95 ≈ 94.7, rounded to 95.
        var WindowToDFT = (int)Math.Round(WindowOfFO * ValuePerSecond / OsciFreq);    //进行DFT的窗口尺寸

        // Too little data for one window returns 0, which the caller's deviation test accepts.
        if (data == null || data.Count < WindowToDFT) return 0;
        var cosList = new List<double>();
        var sinList = new List<double>();
        var x = 0.0;
        for (var i = 0; i < WindowToDFT; i++)
        {
            // The basis spans exactly WindowOfFO cycles over the window, so it repeats every
            // WindowToDFT samples, and i % WindowToDFT indexes it for any sample.
            x = 2 * Math.PI * WindowOfFO / WindowToDFT * i;
            cosList.Add(Math.Cos(x));
            sinList.Add(Math.Sin(x));
        }

        var resValue = new List<double>();
        var tmpReal = 0.0;
        var tmpImag = 0.0;
        var tmpIndex = 0;

        //计算去直流后的
        var avgCnt = 0.0;
        var valueForCalc = data.Select(X => X.Value).ToList();
        // DC removal uses the caller's averaging window, and the result is also stored on each
        // sample as FilteredV.
        valueForCalc = FFT.RemoveAvg(valueForCalc, AveWindowToRemoveDC);   //去除直流分量

        for (var i = 0; i < data.Count; i++)
        {
            data[i].FilteredV = valueForCalc[i];
            tmpIndex = i % WindowToDFT;

            tmpReal += valueForCalc[i] * cosList[tmpIndex];
            tmpImag += valueForCalc[i] * sinList[tmpIndex];

            //滑窗
            if (i < WindowToDFT) continue;
            // Outputs start at index WindowToDFT; subtracting the sample one window back, with the
            // same basis index, keeps the sums over exactly the last WindowToDFT samples.
            tmpReal -= valueForCalc[i - WindowToDFT] * cosList[tmpIndex];
            tmpImag -= valueForCalc[i - WindowToDFT] * sinList[tmpIndex];
            // Twice the normalised magnitude gives the sinusoid amplitude, so a pure tone of
            // amplitude A at the basis frequency yields A.
            var tmpMag = 2.0 * Math.Sqrt((tmpReal / WindowToDFT) * (tmpReal / WindowToDFT) + (tmpImag / WindowToDFT) * (tmpImag / WindowToDFT));
            data[i].DFTMag = tmpMag;  // Save the DFT result
            resValue.Add(tmpMag);
            if (tmpMag >= threshold)
                avgCnt++;
        }

        double tmpDuration = 0;
        // When the data is exactly one window long, no magnitudes are produced and 0 is returned.
        if (resValue.Count == 0)
            return 0;
        tmpDuration = avgCnt / resValue.Count;

        var average = resValue.Average();
        var sumOfSquares = 0.0;
        foreach (var d in resValue)
        {
            sumOfSquares += (d - average) * (d - average);
        }

        var stdDev = Math.Sqrt(sumOfSquares / resValue.Count);
        // Population standard deviation divided by the mean; all-zero magnitudes give 0/0, which
        // is NaN.
        tmpDuration = stdDev / average;
        // The remark shows the percentage, mean, deviation and mean minus deviation; for example,
        // a mean of 2.0 and a deviation of 0.3 give "15%(2.0-0.3=1.7)".
        remark = $"{(tmpDuration * 100).ToString("F0")}%({average.ToString("F1")}-{stdDev.ToString("F1")}={(average - stdDev).ToString("F1")})";
        return tmpDuration;
    }
}
