/*
 * Ranks generators by how much their SCADA MW and MVAR output moves around each computation alarm,
 * and sends the ranking out as a pair of alarm measurements. QueueMeasurementsForProcessing keeps
 * only AlarmMeasurement inputs whose Value is 1. It puts their ComputationDetails on a concurrent
 * queue and starts a synchronized operation that drains the queue on another thread. For each
 * drained item, the tags named in the mapping file are read from the PI buffer over the study
 * window, and columns that stay inside the threshold are dropped. What remains is detrended and
 * scored by its summed absolute step changes, and the MW and MVAR scores are merged per mapping
 * row. Initialize must run first, because it validates the inputs and outputs, loads both files
 * and creates the queue the other methods share.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using Gemstone;
using Gemstone.Diagnostics;
using Gemstone.Expressions.Model;
using Gemstone.IO;
using Gemstone.Numeric.Analysis;
using Gemstone.StringExtensions;
using Gemstone.Threading.SynchronizedOperations;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using Gemstone.Configuration;
using OscillationDetection;
using OscillationSourceLocationAdapters.Model;
using PhasorProtocolAdapters;
using PIAdapters;
using Gemstone.Numeric;
using DataAnnotations = Gemstone.ComponentModel.DataAnnotations;

namespace OscillationSourceLocationAdapters;
// uses SCADA data to attmpt to compare oscillation source localization to PMU results
[Description("DEF SCADA Computation: uses SCADA data to attempt to compare Oscillation Source Localization to PMU results.")]
public class SCADAComputationAdapter : FacileActionAdapterBase
{
    /// <summary>
    /// One row of the mapping file: a station, a generator ID and the MW and MVAR tag names read
    /// for it. Either tag name may be empty.
    /// </summary>
    protected class SCADATag
    {
        public string MVARTagName { get; set; } = null!;
        public string GeneratorID { get; set; } = null!;
        public string Station { get; set; } = null!;
        public string MWTagName { get; set; }=null!;
    }
    /// <summary>
    /// Four filter stages: row i of s_filtNum is scaled by s_gain[i] and paired with row i of
    /// s_filtDem. HighPassFilter walks all three arrays with one index over s_filtNum, so they must
    /// keep the same number of rows.
    /// </summary>
    private static readonly double[] s_gain = new double[] { 1.354515052398850,2.592717453405762,14.548837654194801,0.0177771674651696 };
    /// <summary>
    /// Numerator coefficients, three per stage, before the matching gain is applied.
    /// </summary>
    private static readonly double[][] s_filtNum = [[1.000000000000000,-1.999091205343729,1.000000000000000],[1.000000000000000,-1.999493406502230,1.000000000000000],[1.000000000000000,-1.999925507448876,1.000000000000000],[1.000000000000000,-1.998902083206543,1.000000000000000]];
    /// <summary>
    /// Denominator coefficients, three per stage, in the same stage order as the numerators.
    /// </summary>
    private static readonly double[][] s_filtDem = [[1.000000000000000,-1.988439621619278,0.99014497737736],[1.000000000000000,-1.964912939749258,0.96739034321902],[1.000000000000000,-1.878300201554313,0.883690790979502],[1.000000000000000,-1.996191389783756,0.997693111810405]];

    private MeasurementKey m_eventMeasurement;
    /// <summary>
    /// Wraps the parameterless Analyze, which drains m_identificationQueue; it is started from
    /// QueueMeasurementsForProcessing.
    /// </summary>
    private readonly LongSynchronizedOperation m_compute;
    /// <summary>
    /// Shared by QueueMeasurementsForProcessing (producer) and Analyze (consumer); the Guid is the
    /// input alarm's AlarmID and becomes the result's ComputationID.
    /// </summary>
    private ConcurrentQueue<(ComputationDetails, Guid)> m_identificationQueue;
    private List<DELabel> m_deLabels;
    private Matrix<double> m_deNum;
    /// <summary>
    /// Column j of the MW and MVAR matrices built in Analyze belongs to m_scadaTags[j], and the
    /// index arrays from RemoveColumnByThreshold map back to positions in this list.
    /// </summary>
    private List<SCADATag> m_scadaTags;

    /// <summary>
    /// Exceptions thrown while Analyze runs on the operation's thread are reported through
    /// OnProcessException at Error level.
    /// </summary>
    public SCADAComputationAdapter()  
    {
        m_compute = new LongSynchronizedOperation(Analyze, ex => OnProcessException(MessageLevel.Error, ex));
    }

    #region [ Properties ]

    /// <summary>
    /// Used for MW and MVAR columns alike: RemoveColumnByThreshold keeps a column only if some
    /// checked value is above this value or below its negative.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Threshold to ignore unit outputs. (in MW/MVar)")]
    [DefaultValue(50)]
    [DataAnnotations.Label("MW/MVar Threshold")]
    public double MWThreshold { get; set; }

    [ConnectionStringParameter]
    [DefaultValue(15)]
    [Description("Number of transmission elements to be used in classifier (5...15)")]
    [DataAnnotations.Label("Number of DE Components")]
    public int NumDEComponents { get; set; }

    [ConnectionStringParameter]
    [Description("Defines the classification file used for DE labels")]
    [DefaultValue("")]
    [DataAnnotations.Label("Classification File")]
    public string ClassificationFile { get; set; } = null!;


    /// <summary>
    /// Read once by LoadSCADAMappingFile during Initialize; after the header, each line is station,
    /// generator ID, MW tag, MVAR tag.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the file containing the SCADA Tags")]
    [DefaultValue("")]
    [DataAnnotations.Label("SCADA Tag File")]
    public string SCADAMappingFile { get; set; } = null!;

    /// <summary>
    /// Only pulls the window start earlier. For example, with StudyIntervalStart of -30 and 60
    /// here, reading starts 90 s before AlarmTime, while the end stays at StudyIntervalEnd.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the additional timneframe used for SCADA over the PMU study Intervall in seconds.")]
    [DefaultValue(60.0)]
    [DataAnnotations.Label("SCADA Additional TimeFrame")]
    public double AdditionalTime { get; set; }

    /// <summary>
    /// Passed unchanged to PIBufferAdapter.ReadBuffer as its sampling argument.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the interpolated sampling intervall for SCADA data in seconds. A 0 means no interpolation is used.")]
    [DefaultValue(1)]
    [DataAnnotations.Label("SCADA Sampling Intervall (s)")]
    public int SCADASamplingRate { get; set; }

    /// <summary>
    /// A null or empty value turns off report writing in outputToFile; a missing folder is created
    /// on first use.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Specifies the Folder where the Report files are being saved.")]
    [DefaultValue("Logs\\scadaAnalysis\\")]
    public string? ReportFolder { get; set; }

    /// <summary>
    /// Picks the branch in RemoveTrend; a value with no branch there throws MissingMethodException
    /// only when an analysis runs.
    /// </summary>
    [ConnectionStringParameter]
    [DefaultValue(TrendMethod.HighPassFilter)]
    [Description("Method used to remove trend from SCADA data before analysis.")]
    public TrendMethod RemoveTrendFlag { get; set; }

    /// <summary>
    /// Gets or sets number of frames per second expected by device.
    /// </summary>
    [ConnectionStringParameter]
    [DefaultValueExpression("Settings.Instance[\"System\"][\"DefaultFrameRate\"]")]
    [Category("Frame Timing")]
    [Description("Defines the number of frames per second expected by the adapter.")]
    [DataAnnotations.Label("Frames Per Second")]
    public override int FramesPerSecond { get; set; }

    /// <summary>
    /// Gets flag indicating if this adapter supports temporal processing.
    /// </summary>
    public override bool SupportsTemporalProcessing => false;

    #endregion

    #region [ Methods ]
    /// <summary>
    /// Initializes the SCADAComputationAdapter
    /// </summary>
    public override void Initialize()
    {

        base.Initialize();

        // The single input is the alarm stream that QueueMeasurementsForProcessing filters; the
        // single output is where both result alarms are published.
        if ((InputMeasurementKeys == null) || !(InputMeasurementKeys.Length == 1))
            throw new InvalidOperationException("Exactly 1 valid event measurement is required.");

        if ((OutputMeasurements == null) || !(OutputMeasurements.Length == 1))
            throw new InvalidOperationException("Exactly 1 valid outputmeasurement measurement is required.");

        // Relative paths are made absolute before the existence checks, so the error messages show
        // the full path that was tried.
        ClassificationFile = FilePath.GetAbsolutePath(ClassificationFile);
        SCADAMappingFile = FilePath.GetAbsolutePath(SCADAMappingFile);

        if (!File.Exists(ClassificationFile))
            throw new InvalidOperationException($"Classification file '{ClassificationFile}' does not exist.");
        if (!File.Exists(SCADAMappingFile))
            throw new InvalidOperationException($"SCADA mapping file '{SCADAMappingFile}' does not exist.");

        // GetShortStatus and QueueMeasurementsForProcessing both use this queue, so neither can
        // work before Initialize.
        m_identificationQueue = new ConcurrentQueue<(ComputationDetails, Guid)>();

        (m_deLabels, m_deNum) = DELabel.LoadFromClassificationFile(ClassificationFile);
        // The mapping is read once here; later changes to the file are not seen until the adapter
        // is initialized again.
        LoadSCADAMappingFile();

    }

    private void LoadSCADAMappingFile()
    {
        m_scadaTags = [];

        using StreamReader sr = new(SCADAMappingFile);

        // Skipping the header only when data is present means an empty file gives an empty tag
        // list instead of an error.
        if (!sr.EndOfStream)
            sr.ReadLine(); // read header

        while (!sr.EndOfStream)
        {
            string? line = sr.ReadLine();

            if (string.IsNullOrWhiteSpace(line))
                continue;

            string[] parts = line.Split(',');

            // Lines split into fewer than four fields are skipped. Fields after the fourth are
            // ignored, and a comma inside a field moves the split points.
            if (parts.Length is < 4)
            {
                continue;
            }

            // Field order in a line is station, generator ID, MW tag, MVAR tag.
            m_scadaTags.Add(new SCADATag()
            {
                MWTagName = parts[2],
                MVARTagName = parts[3],
                Station = parts[0],
                GeneratorID = parts[1]
            });
        }
    }

    private void Analyze()
    {
        // Keeps taking items until TryDequeue fails, so one run handles everything queued by then,
        // one computation at a time in arrival order.
        while (true)
        {
            // Attempt to dequeue next item
            if (!m_identificationQueue.TryDequeue(out (ComputationDetails details, Guid computationID) results))
                break;

            Analyze(results.details, results.computationID);
        }
    }


    /// <summary>
    /// Does one computation: read, filter, score, rank, report, then emit the two alarms. Every
    /// early return logs a status message and sends no measurement.
    /// </summary>
    private void Analyze(ComputationDetails computation, Guid computationID)
    {

        SCADAIdentificationDetails identificationResult = new()
        {
            LatLong = [],
            AlarmTime = computation.AlarmTime,
            Frequency = computation.Frequency,
            ComputationID = computationID
        };
        // Without a PI buffer nothing can be read, so the computation is dropped, not re-queued.
        if (PIBufferAdapter.Default is null)
        {
            OnStatusMessage(MessageLevel.Error,"PI Buffer Adapter is not available." );
            return;
        }

        // StudyIntervalStart and StudyIntervalEnd are offsets in seconds from AlarmTime.
        DateTime start = computation.AlarmTime.AddSeconds(computation.StudyIntervalStart - AdditionalTime);
        DateTime end = computation.AlarmTime.AddSeconds(computation.StudyIntervalEnd);

        identificationResult.AnalysisStart = start;
        identificationResult.AnalysisEnd = end;


        // read from pi buffer
        string[] scadaTagNames = m_scadaTags.SelectMany<SCADATag, string>(tag =>
        {
            // A tag adds zero, one or two names; empty names are never requested from the buffer.
            if (!string.IsNullOrEmpty(tag.MWTagName) && !string.IsNullOrEmpty(tag.MVARTagName))
                return
                [
                    tag.MWTagName, tag.MVARTagName
                ];

            if (!string.IsNullOrEmpty(tag.MWTagName))
                return [tag.MWTagName];

            if (!string.IsNullOrEmpty(tag.MVARTagName))
                return [tag.MVARTagName];

            return [];
        }).ToArray();

        OnStatusMessage(MessageLevel.Warning, $"{DateTime.Now:HH:mm:ss.fff} Read from PIBuffer, start={start}, end={end},tag number={scadaTagNames.Length}, SampleRate={SCADASamplingRate} ************");
        // The result is keyed by tag name, and each sample's second item is used as its value
        // below.
        var vData = PIBufferAdapter.Default.ReadBuffer(start, end, scadaTagNames, SCADASamplingRate);
        OnStatusMessage(MessageLevel.Warning, $"***********{DateTime.Now:HH:mm:ss.fff} Reading from PI is done. Data count={vData.Count} ************");

        if (vData.Count == 0)
        {
            OnStatusMessage(MessageLevel.Warning,"SCADA Tags not found");
            return;
        }

        // The buffer can return keys with no samples, so an empty key set and empty series are
        // checked separately.
        if (!vData.Any(item => item.Value.Count > 0))
        {
            OnStatusMessage(MessageLevel.Warning,$"No SCADA data found for the specified interval. ({start.ToString()} to {end.ToString()})");
            return;
        }

        // Rows equal the longest series. A shorter series fills only its first rows, and the rest
        // keep the initial 0.
        int m = vData.Select(item => item.Value.Count).Max();
        Matrix<double> mW = new Matrix<double>(m, m_scadaTags.Count, 0);
        Matrix<double> mVAR = new Matrix<double>(m, m_scadaTags.Count, 0);

        //load matrix from the variable data
        int iCol = 0;
        foreach (SCADATag tag in m_scadaTags)
        {
            // A tag whose name is not in the result leaves its column all zeros, which the first
            // threshold pass then drops.
            if (vData.ContainsKey(tag.MWTagName))
                mW.ReplaceSubmatrix(new Matrix<double>(vData[tag.MWTagName].Select(pt => pt.Item2).ToArray(), 1), 0, iCol);
            if (vData.ContainsKey(tag.MVARTagName))
                mVAR.ReplaceSubmatrix(new Matrix<double>(vData[tag.MVARTagName].Select(pt => pt.Item2).ToArray(), 1), 0, iCol);
            iCol++;
        }

        //remove the column having low data and not changing.
        (mW, int[] idMW) = RemoveColumnByThreshold(mW, 1);
        (mVAR, int[] idMVAR) = RemoveColumnByThreshold(mVAR, 1);

        // The first pass used percentage 1, so the whole column was tested. idMW and idMVAR give,
        // for each kept column, its position in m_scadaTags.
        if (idMW.Length is 0 && idMVAR.Length is 0)
        {
            OnStatusMessage(MessageLevel.Error,"All SCADA data found for the specified interval is below the threshold.");
            return;
        }

        //remove the most low 20% data from W and var.
        (mW, int[] idLeftMW) = RemoveColumnByThreshold(mW, 0.2);
        (mVAR, int[] idLeftMVAR) = RemoveColumnByThreshold(mVAR, 0.2);

        // The second pass tests only the last 20% of rows; with 100 rows that is rows 80 to 99.
        // idLeftMW holds positions in the first-filtered matrix, so the tag for final column k is
        // m_scadaTags[idMW[idLeftMW[k]]].
        if (idLeftMW.Length is 0 && idLeftMVAR.Length is 0)
        {
            OnStatusMessage(MessageLevel.Error,"All SCADA data found for the specified interval is from generators that have been switched off.");
            return;
        }

        //get the mileage.
        double[] MWMileage = GetMileage(mW);
        // Mileage index k lines up with column k of the twice-filtered matrix.
        double[] MVARMileage = GetMileage(mVAR);
        // DefaultIfEmpty makes the maximum 0 when one side has no columns left, instead of
        // throwing.
        double MWMaxMileage = MWMileage.DefaultIfEmpty().Max();
        double MVARMaxMileage = MVARMileage.DefaultIfEmpty().Max();
        // One base for both kinds, so MW and MVAR scores can be compared. For example, maxima of
        // 40 and 25 give base 40, so the top MW entry becomes 1.0 and the top MVAR entry 0.625.
        double maxMileage = Math.Max(MWMaxMileage, MVARMaxMileage);
        identificationResult.NormBase = maxMileage;
        MWMileage = MWMileage.Select(d => d / maxMileage).ToArray();
        MVARMileage = MVARMileage.Select(d => d / maxMileage).ToArray();

        List<SCADARankDetails> result = [];

        List<(int index, double mileage)> mwa = MWMileage.Select((mileage, id) => (id, mileage)).OrderByDescending(item => item.mileage).ToList();
        // Pairs of (column index, normalized mileage), sorted from the largest mileage down.
        List<(int index, double mileage)> mvars = MVARMileage.Select((mileage, id) => (id, mileage)).OrderByDescending(item => item.mileage).ToList();

        // The kind with the larger peak mileage sets the order of the leading list; on a tie the
        // MVAR branch is taken.
        if (MWMaxMileage > MVARMaxMileage)
        {
            result = mwa.Select(ranked => new SCADARankDetails
            {
                Lattitude = 0,
                Longitude = 0,
                Line = m_scadaTags[idMW[idLeftMW[ranked.index]]].GeneratorID,
                Substation = m_scadaTags[idMW[idLeftMW[ranked.index]]].Station,
                MVARIndex = 0,
                MWIndex = ranked.mileage,
                MWValues = mW.GetColumnEnumerable(ranked.index).ToArray(),
                MVARValues = []
            }).ToList();

            //add remaining 
            foreach (var ranked in mvars)
            {
                // result was built from mwa in the same order, so a position found in mwa is also
                // the position of that entry in result. The columns of the two filtered matrices are
                // matched by the mapping row they come from. Entries with no match are appended after
                // the leading list.
                int i = mwa.FindIndex(item => idMW[idLeftMW[item.index]] == idMVAR[idLeftMVAR[ranked.index]]);
                // A match fills in the MVAR half of an existing MW entry; its position in the
                // ranking does not change.
                if (i >= 0)
                {
                    result[i].MVARIndex = ranked.mileage;
                    result[i].MVARValues = mVAR.GetColumnEnumerable(ranked.index).ToArray();
                }
                else
                {
                    result.Add(new SCADARankDetails
                    {
                        Lattitude = 0,
                        Longitude = 0,
                        Line = m_scadaTags[idMVAR[idLeftMVAR[ranked.index]]].GeneratorID,
                        Substation = m_scadaTags[idMVAR[idLeftMVAR[ranked.index]]].Station,
                        MVARIndex = ranked.mileage,
                        MWIndex = 0,
                        MWValues = [],
                        MVARValues = mVAR.GetColumnEnumerable(ranked.index).ToArray()
                    });
                }
            }
        }
        else
        {
            // Mirror of the MW-led branch, with MVAR entries leading and MW scores merged in by
            // mapping row.
            result = mvars.Select(ranked => new SCADARankDetails
            {
                Lattitude = 0,
                Longitude = 0,
                Line = m_scadaTags[idMVAR[idLeftMVAR[ranked.index]]].GeneratorID,
                Substation = m_scadaTags[idMVAR[idLeftMVAR[ranked.index]]].Station,
                MVARIndex = ranked.mileage,
                MWIndex = 0,
                MWValues = [],
                MVARValues = mVAR.GetColumnEnumerable(ranked.index).ToArray(),
            }).ToList();

            //add remaining 
            foreach (var ranked in mwa)
            {
                // Matches on the m_scadaTags position, the same way the MW-led branch does.
                int i = mvars.FindIndex(item => idMVAR[idLeftMVAR[item.index]] == idMW[idLeftMW[ranked.index]]);
                if (i >= 0)
                {
                    result[i].MWIndex = ranked.mileage;
                    result[i].MWValues = mW.GetColumnEnumerable(ranked.index).ToArray();
                }
                else
                {
                    result.Add(new SCADARankDetails
                    {
                        Lattitude = 0,
                        Longitude = 0,
                        Line = m_scadaTags[idMW[idLeftMW[ranked.index]]].GeneratorID,
                        Substation = m_scadaTags[idMW[idLeftMW[ranked.index]]].Station,
                        MWIndex = ranked.mileage,
                        MWValues = mW.GetColumnEnumerable(ranked.index).ToArray(),
                        MVARIndex = 0,
                        MVARValues = [],
                    });
                }
            }
        }

        // Leading-kind entries keep descending mileage order, and entries with no match follow in
        // the other kind's order.
        identificationResult.Rank = result.ToArray();

        //**** save SCADA analysis result into a file if reportFolder exists
        outputToFile(start, identificationResult);

        // Logged after outputToFile returns, whether the report was written, skipped because no
        // folder is set, or failed with a warning.
        OnStatusMessage(MessageLevel.Info,"SCADA analysis result is saved to file.");

        //***** Send the DEF result out
        AlarmMeasurement measurement = new AlarmMeasurement
        {
            Timestamp = Ticks.RoundToSubsecondDistribution((Ticks)start, FramesPerSecond),
            AlarmTimestamp = (Ticks)identificationResult.AlarmTime,
            Value = 1, // SCADA analysis is being done.
            AlarmID = Guid.NewGuid()
        };

        // Shares AlarmID with the first alarm so they can be paired. The first is stamped at the
        // window start and the second at the window end, both rounded to the frame rate.
        AlarmMeasurement measurement2 = new()
        {
            Timestamp = Ticks.RoundToSubsecondDistribution((Ticks)end, FramesPerSecond),
            AlarmTimestamp = Ticks.RoundToSubsecondDistribution((Ticks)end, FramesPerSecond),
            Value = 1, // Analysis result is available
            AlarmID = measurement.AlarmID
        };

        // **** Set the alarm details as an extension to the measurement (results serialized as JSON)
        measurement.Metadata = MeasurementKey.LookUpBySignalID(OutputMeasurements[0].ID).Metadata;
        // The details are stored on the measurement; the second alarm copies them back from the
        // first and uses the in-memory result if that read returns null.
        measurement.SetAlarmDetails(identificationResult);

        measurement2.Metadata = MeasurementKey.LookUpBySignalID(OutputMeasurements[0].ID).Metadata;
        measurement2.SetAlarmDetails(measurement.GetAlarmDetails<SCADAIdentificationDetails>() ?? identificationResult);

        // Both alarms are published in one call, start alarm first.
        OnNewMeasurements([measurement, measurement2]);

        OnStatusMessage(MessageLevel.Info,"SCADA output alarm was sent. ");
    }


    /// <summary>
    /// Writes the formatted details as one text file per analysis, named by the window start.
    /// </summary>
    void outputToFile(Ticks start, SCADAIdentificationDetails detail)
    {
        if (string.IsNullOrEmpty(ReportFolder))
            return;

        if (!Directory.Exists(ReportFolder))
            Directory.CreateDirectory(ReportFolder);

        // The name has second resolution, and StreamWriter overwrites an existing file, so two
        // analyses starting in the same second keep only the later report.
        string fn = Path.Combine(ReportFolder, $"{start:yyyy-MM-ddTHH.mm.ss}.txt");

        try
        {
            using StreamWriter file = new StreamWriter(fn);
            file.Write(detail.WriteToFile(0, 0, 20));
            file.Close();
        }
        catch (Exception e)
        {
            OnStatusMessage(MessageLevel.Warning, "Could not write report file " + fn + ": "
                + e.Message);
        }
    }

    /// <summary>
    /// accumulated mileage, to be used in SCADA analysis.
    /// By referencing deVariance method used in ieeeResouceLocating_customSys.m
    /// Note input is non-stationary component of the time series
    /// </summary>
    /// <param name="x">non-stationary component of the time series</param>
    /// <returns></returns>
    public double[] GetMileage(Matrix<double> x)
    {
        // Mileage per column is the sum of absolute differences between consecutive detrended
        // rows. For example, the column [1, 3, 2] gives |1-3| + |3-2| = 3. An n-row matrix yields
        // n-1 differences per column.
        Matrix<double> detrendResult = RemoveTrend(x);
        Matrix<double> diffMW = detrendResult.GetSubmatrix(0, 0, detrendResult.NRows - 1, detrendResult.NColumns) -
                                detrendResult.GetSubmatrix(1, 0, detrendResult.NRows - 1, detrendResult.NColumns);

        diffMW = diffMW.TransformByValue(Math.Abs);
        return diffMW.ColumnSums;
    }
    private Matrix<double> RemoveTrend(Matrix<double> x)
    {
        // Every branch transforms each column independently, so the column order that the index
        // arrays rely on is kept.
        return RemoveTrendFlag switch
        {
            TrendMethod.SubtractAverage => x.TransformByColumn((col, _) =>
            {
                // Each column is centered on its own mean.
                double averageValue = col.Average();
                return col.Select(val => val - averageValue).ToArray();
            }),
            TrendMethod.SteadyStateRemoval => x.TransformByColumn((col, _) =>
                SteadyStateRemoval(col, penalityFactor: 10 * 1000)),
            TrendMethod.HighPassFilter => HighPassFilter(x),
            _ => throw new MissingMethodException($"Method flag type {RemoveTrendFlag} not yet implemented.")
        };
    }

    /// <summary>
    /// Each column goes through the four stages in turn; the output of one stage is the input to
    /// the next.
    /// </summary>
    private static Matrix<double> HighPassFilter(Matrix<double> series)
    {
        return series.TransformByColumn((col, _) =>
        {
            double[] data = col;

            // Apply zero-phase filtering to every defined filter
            for (int i = 0; i < s_filtNum.GetLength(0); i++)
            {
                // FiltFilt runs each stage forward and then backward, so the filtered series is
                // not shifted in time against the raw data.
                data = DigitalFilter.FiltFilt(s_filtNum[i].Select(n => n * s_gain[i]).ToArray(), s_filtDem[i], data);
            }

            return data;
        });
    }

    // steady state removal is done by VMD as  used in ieeeResouceLocating_customSys, since TSA functionality is not avaialble in OM.
    //The first returned element after comes from VMD decomposition is average which represent the steady state of the signal. 
    private static double[] SteadyStateRemoval(IEnumerable<double> x, double penalityFactor)
    {
        // Decomposes the column into 5 modes with 500 as the second argument; the penalty comes
        // from the caller (10000 in RemoveTrend).
        Matrix<double> result = VariableModeDecomposition.vmd(x, 500, 5, penalityFactor);
        // Each row sums every mode column except the last, giving one value per sample.
        return result.GetSubmatrix(0, 0, result.NRows, result.NColumns - 1).RowSums;
    }

    //remove the column which max is smaller than the input percentage. 
    private (Matrix<double> matrixAfterRemoval, int[] remainingId) RemoveColumnByThreshold(Matrix<double> inputMatrix, double percentage)
    {

        // An empty matrix passes through with no kept indices, which Analyze reads as everything
        // removed.
        if (inputMatrix.NRows == 0 || inputMatrix.NColumns == 0)
            return (inputMatrix, []);

        //remove ignored
        int windowStart = (int)Math.Floor(inputMatrix.NRows * (1 - percentage));
        List<int> remainingId = [];

        for (int i = 0; i < inputMatrix.NColumns; i++)
        {
            double[] column = inputMatrix.GetColumnEnumerable(i).Skip(windowStart).ToArray();
            // Tests magnitude in both directions, so a column with large negative output is kept
            // too.
            if (column.Max() > MWThreshold || column.Min() < -MWThreshold)
                remainingId.Add(i);
        }
        // Kept columns are copied in their original relative order, so result column k is input
        // column remainingId[k].
        Matrix<double> result = new(inputMatrix.NRows, remainingId.Count, 0);
        int index = 0;
        foreach (int id in remainingId)
        {
            for (int i = 0; i < result.NRows; i++)
                result[i][index] = inputMatrix[i][id];
            index++;
        }
        return (result, remainingId.ToArray());
    }

    /// <summary>
    /// Gets a short one-line status of this adapter.
    /// </summary>
    /// <param name="maxLength">Maximum number of available characters for display.</param>
    /// <returns>A short one-line summary of the current status of this adapter.</returns>
    public override string GetShortStatus(int maxLength)
    {
        // Reports only the queue length, which includes items waiting behind a running analysis.
        StringBuilder status = new StringBuilder();
        status.AppendFormat("Currently waiting to process: {0} events", m_identificationQueue.Count);
        return status.ToString().TruncateRight(maxLength);
    }
    /// <summary>
    /// Will be queue the measurements for processing from the measurement collection task. 
    /// </summary>
    /// <param name="measurements"></param>
    public override void QueueMeasurementsForProcessing(IEnumerable<IMeasurement> measurements)
    {
        // Attempt to process any input measurements
        if (!Enabled) return;
        // Inputs are ignored while the adapter is disabled; they are dropped, not held for later.
        foreach (IMeasurement measurement in measurements)
        {
            OnStatusMessage(MessageLevel.Info, "received input measurements.");
            // Only alarm measurements with Value 1 trigger an analysis; other values and other
            // measurement types are skipped without a message.
            if (measurement is AlarmMeasurement defResult)
            {
                //Metadata is the object type define for the detail and need to be handled.
                //In this case, we are able to analysis the result.
                if (defResult.Value == 1)
                {
                    ComputationDetails? computation = defResult.GetAlarmDetails<ComputationDetails>();

                    // Details that fail to deserialize are logged and skipped, and the rest of the
                    // batch is still processed.
                    if (computation is null)
                    {
                        OnStatusMessage(MessageLevel.Error, "Could not deserialize DEF computation details");
                        continue;
                    }

                    // The item is queued before the operation is started, so the drain loop in
                    // Analyze can already see it.
                    m_identificationQueue.Enqueue((computation, defResult.AlarmID));
                    m_compute.TryRunAsync();
                    OnStatusMessage(MessageLevel.Info, $"DEF SCADA computation enqueued at {measurement.Timestamp}.");

                }
            }
        }
    }

    #endregion
}
#pragma warning restore CA1416
