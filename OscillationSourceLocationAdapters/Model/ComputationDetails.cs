/*
 * Holds the results of one oscillation source computation (per-line dissipating energy from the
 * CDEF and CPSD methods, peak-to-peak magnitudes, spectrum peaks and data-quality flags) and turns
 * them into a plain-text report. WriteToFile is the public entry point. It adds an optional alarm
 * section, then the data condition, study interval, spectrum peaks, the MW and MVAR magnitude
 * tables and the source type, and last the CDEF and/or CPSD tables that MethodFlag selects. Each
 * private writer fills its own StringBuilder and returns a string, which WriteToFile joins. The
 * tables share one rule: rows are sorted largest first and stop at maxRows, or at the first small
 * row after minRows.
 */
using Gemstone.Data.Model;
using OscillationDetection;
using System;
using System.Linq;
using System.Text;

namespace OscillationSourceLocationAdapters.Model;

/// <summary>
/// The report reads the per-line arrays (LineNames, CDEF_DECurve and its four components, and the
/// CPSD arrays) with one shared index, so each must be at least as long as the array that drives
/// its table.
/// </summary>
[EventType("DEFComputation")]
public class ComputationDetails: IEventType
{
    /// <summary>
    /// Gives the line identity for each index of the DE arrays; the report prints entry i as
    /// Substation__Line next to the values at i.
    /// </summary>
    public EMSName[] LineNames { get; set; }
    /// <summary>
    /// Decides which result tables WriteToFile adds: CDEF, CPSD or Both.
    /// </summary>
    public DEMethod MethodFlag { get; set; }
    /// <summary>
    /// WriteDataConditionMessage turns PMUStatus and TimeStatus into warning lines; a value other
    /// than Success, SuspectData or BadData gives an "unable to resolve" line.
    /// </summary>
    public DataStatus PMUStatus { get; set; }
    public DataStatus TimeStatus { get; set; }
    public DataStatus TrippingStatus { get; set; }
    /// <summary>
    /// Printed in scientific form (E4) in the study information, while SelectedKFactor is printed
    /// with F4 in the source type section.
    /// </summary>
    public double IntialKFactor { get; set; }
    public double SelectedKFactor { get; set; }

    // Time Information
    public DateTime AlarmTime { get; set; }
    public DateTime DataStart { get; set; }
    public DateTime DataEnd { get; set; }
    /// <summary>
    /// Both bounds are offsets in seconds from AlarmTime; the report adds them to AlarmTime, so a
    /// negative start places the interval's beginning before the alarm.
    /// </summary>
    public double StudyIntervalStart { get; set; }
    public double StudyIntervalEnd { get; set; }
    public Guid AlarmSignalID { get; set; }

    public double Frequency { get; set; }
    //Geometry
    public double[][] LatLong { get; set; }
    // CPSD
    public double CPSD_Normalizer { get; set; }
    /// <summary>
    /// The CPSD table adds the four CPSD arrays at each index to get that line's DE, and sorts
    /// lines by the absolute sum.
    /// </summary>
    public double[] CPSD_P_VPHA { get; set; }
    public double[] CPSD_Q_VPHM { get; set; }
    public double[] CPSD_Q_VPHA { get; set; }
    public double[] CPSD_P_VPHM { get; set; }
    // Magnitude info
    public MagnitudeInfo[] PMagDesc { get; set; }
    /// <summary>
    /// The MW table is built from PMagDesc and the MVAR table from this array; each is sorted by
    /// magnitude, largest first.
    /// </summary>
    public MagnitudeInfo[] QMagDesc { get; set; }
    // CDEF
    public double CDEF_Normalizer { get; set; }
    //These vectors are the flow of dissipating energy in the system elements using the CDEF method and computed in the studied interval for a specific generator.
    public double[] CDEF_DECurve { get; set; }
    /// <summary>
    /// These components are printed beside CDEF_DECurve, but the table orders lines by the absolute
    /// CDEF_DECurve value only.
    /// </summary>
    public double[] CDEF_DECurvePF { get; set; }
    public double[] CDEF_DECurveQV { get; set; }
    public double[] CDEF_DECurveQF { get; set; }
    public double[] CDEF_DECurvePV { get; set; }

    /// <summary>
    /// Printed as the studied frequency of the CPSD table; the CDEF table and the magnitude headers
    /// print Frequency instead.
    /// </summary>
    public double CPSD_Frequency { get; set; }
    /// <summary>
    /// WriteSourceType maps this to a text; values other than MWControl, VControl and
    /// LikelyVControl print an "unable to resolve" line.
    /// </summary>
    public SourceType SourceType { get; set; }
    // CDEF generated data

    public double CumulativePQRatio { get; set; }
        
    // CPSD generated data

    public double StudiedFrequency { get; set; }

    //Extra data structure

    public SpectraPeaks SpectraPeaks { get; set; }

    // Active Power Dissipating Energy Curves
    public double[]? ActiveTriggerPower { get; set; }

    // Reactive Power Dissipating Energy Curves
    public double[]? ReactiveTriggerPower { get; set; }

    // The EMS Name of the line that is computed to be the source of the triggering oscillation, if least one
    // threhsold was crossed
    public string? TriggerEMSName { get; set; }

    public Guid OscillationID { get; set; }
}

public static class ComputationDetailsExtension
{
    /// <summary>
    /// Each table has its own limit: spectrumLimit for the peaks, PtPMWLimit for MW magnitudes,
    /// PtPMVALimit for MVAR magnitudes, and CDEFMVALimit and CPSDMVALimit for DE in MW. minRows and
    /// maxRows apply to every table, and a maxRows of 0 means no cap. When given,
    /// reportTimeConverter maps times before they are printed.
    /// </summary>
    public static string WriteToFile(this ComputationDetails details, OscillationAlarm? oscillation = null, double CPSDMVALimit = 0, double CDEFMVALimit = 0, double PtPMVALimit = 0, double PtPMWLimit = 0, double spectrumLimit = 0, int minRows = 0, int maxRows = 0, Func<DateTime,DateTime>? reportTimeConverter = null)
    {
        StringBuilder output = new();

        output.Append("~~~~~~~~~~ Oscillation Analysis Report ~~~~~~~~~~~");
        output.AppendLine();

        if (oscillation != null) // Allow us to ignore this component for offline studies
            output.AppendLine(OscillationAlarmExtension.WriteToFile(oscillation, reportTimeConverter));

        output.Append(details.WriteDataConditionMessage());
        output.AppendLine();

        output.Append(details.WriteStudyInformation(reportTimeConverter));
        output.AppendLine();

        output.Append(details.WriteSpectrumPeaks(spectrumLimit,minRows,maxRows));
        output.AppendLine();

        // F3 rounds to three decimals, so 0.2468 Hz prints as 0.247.
        output.AppendFormat("~~~ Peak-to-peak MW magnitude for {0:F3} Hz oscillation ~~~~",details.Frequency);
        output.AppendLine();        
        output.Append(MagnitudeInfoExtension.WriteToFile(details.PMagDesc, "MW", PtPMWLimit, minRows, maxRows));
        output.AppendLine();

        output.AppendFormat("~~~ Peak-to-peak MVAR magnitude for {0:F3} Hz oscillation ~~~~", details.Frequency);
        output.AppendLine();        
        output.Append(MagnitudeInfoExtension.WriteToFile(details.QMagDesc, "MVAR", PtPMVALimit, minRows, maxRows));
        output.AppendLine();

        output.Append(details.WriteSourceType());

        // With Both, the CDEF table comes first and the CPSD table follows.
        if (details.MethodFlag == DEMethod.Both || details.MethodFlag == DEMethod.CDEF)
            output.Append(details.WriteCDEFResults(CDEFMVALimit, minRows, maxRows));

        if (details.MethodFlag == DEMethod.Both || details.MethodFlag == DEMethod.CPSD)
            output.Append(details.WriteCPSDResults(CPSDMVALimit, minRows, maxRows));
        
        
        return output.ToString();
    }

    /// <summary>
    /// Writes three lines, for time, PMU and tripping status; a line starts with *** when it raises
    /// a doubt.
    /// </summary>
    static string WriteDataConditionMessage(this ComputationDetails details)
    {
        StringBuilder output = new();
        string timeMessage = "Unable to resolve time condition flag to a status.";
        switch (details.TimeStatus)
        {
            case DataStatus.Success:
                timeMessage = "Sufficient time interval for the DEF method was identified";
                break;
            case DataStatus.SuspectData:
                timeMessage = "*** Time interval is too short for reliable application of the DEF method";
                break;
            case DataStatus.BadData:
                timeMessage = "*** Magnitude of oscillations is too small. Alarm could be false.";
                break;
            default:
                break;
        }
        output.Append(timeMessage);
        output.AppendLine();

        string pmuMessage = "Unable to resolve pmu condition flag to a status.";
        switch (details.PMUStatus)
        {
            case DataStatus.Success:
                pmuMessage = "PMU data can be used for the DEF method";
                break;
            case DataStatus.SuspectData:
                pmuMessage = "*** Suspect bad PMU data. Alarm could be false";
                break;
            case DataStatus.BadData:
                pmuMessage = "*** Bad PMU data. Alarm is false";
                break;
            default: break;
        }
        output.Append(pmuMessage);
        output.AppendLine();

        // The tripping line starts as the ring down warning. A successful tripping status replaces
        // it with "No tripping"; otherwise a successful time status switches it to the "suspect"
        // wording. The default text stays only when neither status is Success.
        string tripMessage = "*** Ring down event. Alarm could be false";
        if (details.TrippingStatus == DataStatus.Success)
            tripMessage = "No tripping was detected";
        else if (details.TimeStatus == DataStatus.Success)
            tripMessage = "*** Suspect that a ring down event is causing alarm/oscillations";

        output.Append(tripMessage);
        output.AppendLine();

        return output.ToString();
    }

    static string WriteStudyInformation(this ComputationDetails details, Func<DateTime,DateTime>? reportTimeConverter = null)
    {
        StringBuilder output = new();

        output.Append($"Kfactor= {details.IntialKFactor.ToString("E4")}");
        output.AppendLine();
        // Example: AlarmTime 12:00:00 with StudyIntervalStart -10 and StudyIntervalEnd 20 gives
        // 11:59:50 to 12:00:20, before any conversion.
        DateTime start = details.AlarmTime.AddSeconds(details.StudyIntervalStart);
        DateTime end = details.AlarmTime.AddSeconds(details.StudyIntervalEnd);

        // The converter runs after the offsets are added, so it receives the final interval
        // bounds.
        if(reportTimeConverter != null)
        {
            start = reportTimeConverter(start);
            end = reportTimeConverter(end);
        }

        // DateTime.ToString() uses the current culture, so the printed format depends on the
        // host's settings.
        output.Append($"Selected study interval from {start.ToString()} to {end.ToString()}");
        output.AppendLine();
        return output.ToString();
    }

    static string WriteSpectrumPeaks(this ComputationDetails details, double maxPeak = 0, int minRows = 0, int maxRows = 0)
    {
        StringBuilder output = new();
        output.Append("~~~ Peaks of spectrum sorted by decrease of energy ~~~~");
        output.AppendLine();
        output.Append("Frequency[Hz],Energy[pu]");
        output.AppendLine();
        // Zip pairs frequencies with energies by index and stops at the shorter array; the pairs
        // are then sorted by energy, highest first.
        var pairs = details.SpectraPeaks.Frequency_Hz.Zip(details.SpectraPeaks.Energy_pu, (f, e) => (f, e))
            .OrderByDescending(peak => peak.e);
        int line = 0;
        foreach (var item in pairs)
        {            
            output.AppendFormat("{0:F3},{1:F3}", item.f, item.e);
            output.AppendLine();
            line++;
            // The check comes after the row is written, so with maxRows 3 the fourth row is
            // printed and then the loop stops; 0 turns the cap off.
            if (maxRows > 0 && line > maxRows)
            {
                break;
            }
            // A row below maxPeak is still written, and the loop stops after it only once more
            // than minRows rows exist. Example: with maxPeak 5, minRows 2 and energies 10, 4, 3,
            // all three rows print and the loop stops after 3.
            if (item.e < maxPeak && line > minRows)
            {
                break;
            }
        }

        return output.ToString();
    }

    static string WriteSourceType(this ComputationDetails details)
    {
        StringBuilder output = new();
        output.Append("=== Results of the Oscillation Source Type identification ===");
        output.AppendLine();

        string sourceMessage = "Unable to resolve source type flag to message.";
        switch(details.SourceType)
        {
            case SourceType.MWControl:
                sourceMessage = "Active power control loop";
                break;
            case SourceType.VControl:
                sourceMessage = "Voltage control loop";
                break;
            case SourceType.LikelyVControl:
                sourceMessage = "No certain identification";
                break;
            default:
                break;
        }
        output.Append("The source of oscillation is likely located in: " + sourceMessage);
        output.AppendLine();
        // E4 writes scientific notation with four decimals, so 0.012345 prints as 1.2345E-002.
        output.Append($"PQratio = {details.CumulativePQRatio.ToString("E4")}");
        output.AppendLine();

        output.Append($"Studied frequency = {details.StudiedFrequency.ToString("F4")} Hz");
        output.AppendLine();

        output.Append($"Kfactor = {details.SelectedKFactor.ToString("F4")}\n");
        output.AppendLine();

        return output.ToString();
    }

    static string WriteCDEFResults(this ComputationDetails details, double MWLimit = 0, int minRows = 0, int maxRows=0)
    {
        StringBuilder output = new();

        output.Append("==== Results of the Complex Dissipating Energy Flow (CDEF) method");
        output.AppendLine();

        output.Append($"Studied Frequency = {details.Frequency.ToString("F3")}");
        output.AppendLine();
        output.AppendLine();

        output.Append("~~~ Dissipating Energy (DE) flow in transmission elements by CDEF");
        output.AppendLine();

        output.Append("Line,DE,DE_PF,DE_QV,DE_QF,DE_PV,DE(MW)");
        output.AppendLine();

        // Lines are ordered by absolute DE, so large negative flows rank with large positive ones;
        // idx keeps the original position for reading the matching name and component arrays.
        var pairs = details.CDEF_DECurve.Select((de, idx) => (de, idx)).OrderByDescending(obj => Math.Abs(obj.de));

        int line = 0;
        double DE_MW;
        foreach (var item in pairs)
        {
            // DE in MW is DE times CDEF_Normalizer divided by 1,000,000; for example, DE 0.5 with
            // a normalizer of 2,000,000 gives 1.000.
            DE_MW = details.CDEF_DECurve[item.idx] * details.CDEF_Normalizer / 1000000;
            output.AppendLine(details.LineNames[item.idx].Substation + "__" + details.LineNames[item.idx].Line + "," +
                details.CDEF_DECurve[item.idx].ToString("F3") + "," +
                details.CDEF_DECurvePF[item.idx].ToString("F3") + "," +
                details.CDEF_DECurveQV[item.idx].ToString("F3") + "," +
                details.CDEF_DECurveQF[item.idx].ToString("F3") + "," +
                details.CDEF_DECurvePV[item.idx].ToString("F3") + "," +
                DE_MW.ToString("F3"));
            line++;
            if (maxRows > 0 && line > maxRows)
            {
                break;
            }
            // The same cut as in the other tables, but it compares the absolute MW value with
            // MWLimit.
            if (Math.Abs(DE_MW) < MWLimit && line > minRows)
            {
                break;
            }
        }

        return output.ToString();
    }

    static string WriteCPSDResults(this ComputationDetails details, double MWLimit = 0, int minRows = 0, int maxRows = 0)
    {
        StringBuilder output = new();

        output.Append("==== Results of the Cross Power Spectra Density (CPSD) method");
        output.AppendLine();

        output.Append($"Studied Frequency = {details.CPSD_Frequency.ToString("F3")}");
        output.AppendLine();
        output.AppendLine();

        output.Append("~~~ Dissipating Energy (DE) flow in transmission elements by CPSD");
        output.AppendLine();

        output.Append("Line,DE,DE_PVa,DE_QV,DE_QVa,DE_PV");
        output.AppendLine();

        // Each line's DE is the sum of its four CPSD components; lines are sorted by its absolute
        // value, and idx is kept for the lookups.
        var pairs = details.CPSD_P_VPHA.Select((val, idx) => (val + details.CPSD_P_VPHM[idx] + details.CPSD_Q_VPHA[idx] + details.CPSD_Q_VPHM[idx],idx)).OrderByDescending(obj => Math.Abs(obj.Item1));
        int line = 0;
        double DE_MW;
        foreach ((double DE, int idx) item in pairs)
        {
            // Used only for the cut-off, since the row prints DE and its components but not this
            // value. Example: DE 0.3 with a normalizer of 10,000,000 gives 3 MW.
            DE_MW = item.DE * details.CPSD_Normalizer / 1000000;
            output.AppendLine(details.LineNames[item.idx].Substation + "__" + details.LineNames[item.idx].Line + "," +
                item.DE.ToString("F3") + "," +
                details.CPSD_P_VPHA[item.idx].ToString("F3") + "," +
                details.CPSD_Q_VPHM[item.idx].ToString("F3") + "," +
                details.CPSD_Q_VPHA[item.idx].ToString("F3") + "," +
                details.CPSD_P_VPHM[item.idx].ToString("F3"));
            line++;
            if (maxRows > 0 && line > maxRows)
            {
                break;
            }
            if (Math.Abs(DE_MW) < MWLimit && line > minRows)
            {
                break;
            }
        }

        return output.ToString();
    }
}
