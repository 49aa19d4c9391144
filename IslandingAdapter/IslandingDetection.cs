/*
 * Detects islanding among groups of PMU voltage phasors and frequencies, and emits alarm
 * measurements when devices split from the main island. Initialize turns the configured voltage
 * and frequency keys, or the typed input keys as a fallback, into one VFSet per device and wraps
 * each set in an IslandingPMU checker. Each PublishFrame feeds the frame to every checker and adds
 * the median valid frequency to a rolling reference window. It then runs up to MaxIslands passes
 * that push devices failing both the frequency and angle tests into higher island numbers. Every
 * group outside the largest becomes an island key: new keys open alarms and vanished keys close
 * them, tracked in a dictionary of open alarm IDs.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Gemstone.ComponentModel.DataAnnotations;
using Gemstone.Data.Model;
using Gemstone.Diagnostics;
using Gemstone.Collections.CollectionExtensions;
using Gemstone.Numeric.EE;
using Gemstone.Timeseries;
using Gemstone.Timeseries.Adapters;
using System.Data;
using System.Linq;
using System.Text;
using Gemstone.IO.Collections;
using Gemstone.Timeseries.Model.DataAnnotations;
using Gemstone.Timeseries.Model;
using PhasorProtocolAdapters;
using Gemstone;
using SignalType = Gemstone.Numeric.EE.SignalType;

#pragma warning disable CS8618 // Adapters are configured via Reflection

namespace IslandingAdapter;

/// <summary>
/// Represents a specific action adapter for determining islanding status within a power system.
/// </summary>
/// <remarks>
/// This class encapsulates the functionality required to process input measurements, parse PMUs, and handle frames of data.
/// </remarks>
[Description("Islanding Detector: Determines if islanding is occurring.")]
public class IslandingDetection : CalculatedMeasurementBase
{
    #region [ Members ]

    private const double DefaultDeltaFrequencyThreshold = 0.02;
    /// <summary>
    /// Degrees.
    /// </summary>
    private const double DefaultDeltaAngleThreshold = 30;
    /// <summary>
    /// Seconds; shared default for both the frequency and the angle threshold times.
    /// </summary>
    private const double DefaultThresholdTime = 3;
    /// <summary>
    /// Seconds of history used for the angle-difference change.
    /// </summary>
    private const double DefaultAngleLookback = 3;
    private const int DefaultMaxIslands = 3;
    
    /// <summary>
    /// One checker per device. Order matters: on a size tie the group holding the earliest checker
    /// stays the main island, and Status shows only the first ten.
    /// </summary>
    private List<IslandingPMU> m_islandingChecks = [];
    /// <summary>
    /// Maps each open island key (comma-joined sorted device names) to the AlarmID of its open
    /// alarm. It is created in Initialize, so PublishFrame depends on Initialize having run.
    /// </summary>
    private Dictionary<string, Guid> m_currentIslands;

    /// <summary>
    /// Holds recent median frequencies. This one-slot window is replaced in Initialize with one
    /// sized from the frame rate and the frequency threshold time.
    /// </summary>
    private RollingWindow<double> m_referenceFrequency = new(1);
    /// <summary>
    /// Most recent median frequency, shown in Status. It stays NaN until a frame yields a valid
    /// frequency.
    /// </summary>
    private double m_lastReferenceFrequency = double.NaN;
    private bool m_disposed;

    #endregion

    #region [ Properties ]


    /// <summary>
    /// Gets or sets a collection of frequency input measurement keys.
    /// </summary>
    /// <remarks>
    /// This property defines the set of frequencies defined in the PDC.
    /// </remarks>
    [ConnectionStringParameter(IgnoreWhenParsing = true)]
    [Description("Defines the Frequencies to be used. If not supplied the system will use the first frequency attached to the same PMU as the voltage phasor.")]
    [DefaultValue("")]
    [FilterMeasurements(SignalType.FREQ)]
    [Display(Order = 0)]
    public MeasurementKey[] Frequencies { get; set; } = [];

    /// <summary>
    /// Gets or sets a collection of voltage phasors defined in the PDC.
    /// </summary>
    [ConnectionStringParameter(IgnoreWhenParsing = true)]
    [Description("Defines the Voltage Phasors to be used. If multiple Voltage phasors from the same device are specified the first one within the thresholds is used.")]
    [DefaultValue("")]
    [FilterMeasurements(SignalType.VPHA, SignalType.VPHM)]
    [Display(Order = 1)]
    public MeasurementKey[] Voltages { get; set; } = [];

    /// <summary>
    /// Gets the frequency threshold that a pair of PMUs can differ by before islanding is identified.
    /// </summary>
    /// <remarks>
    /// The units are Hz
    /// </remarks>
    [ConnectionStringParameter]
    [Description("The frequency difference threshold (in Hz).")]
    [DefaultValue(DefaultDeltaFrequencyThreshold)]
    [Label("Delta Frequency Threshold (Hz)")]
    [Display(Order=2)]
    public double DeltaFrequencyThreshold { get; set; }

    /// <summary>
    /// Gets the angle threshold that a pair of PMU voltages can differ by before islanding is identified.
    /// </summary>
    /// <remarks>
    /// The units are degrees.
    /// </remarks>
    [ConnectionStringParameter]
    [Description("The angle difference threshold.")]
    [DefaultValue(DefaultDeltaAngleThreshold)]
    [Label("Delta Angle Threshold (deg)")]
    [Display(Order = 2)]
    public double DeltaAngleThreshold { get; set; }

    /// <summary>
    /// Gets the delta frequency threshold time.
    /// </summary>
    /// <remarks>
    /// This property represents the time period in which the frequency threshold is measured. The units are seconds.
    /// </remarks>
    [ConnectionStringParameter]
    [Description("Allowable Time for exceeding the frequency threshold (sec).")]
    [DefaultValue(DefaultThresholdTime)]
    [Label("Delta Frequency Threshold Time (s)")]
    [Display(Order=3)]
    public double DeltaFrequencyThresholdTime { get; set; }

    /// <summary>
    /// Gets the delta angle threshold time.
    /// </summary>
    /// <remarks>
    /// This property represents the time period in which the angle threshold is measured. The units are seconds.
    /// </remarks>
    [ConnectionStringParameter]
    [Description("Allowable Time for exceeding the angle difference threshold (sec).")]
    [DefaultValue(DefaultThresholdTime)]
    [Label("Delta Angle Threshold Time (s)")]
    [Display(Order = 3)]
    public double DeltaAngleThresholdTime { get; set; }

    /// <summary>
    /// Gets the time span for angle difference.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Time for calculating angle difference change (sec).")]
    [DefaultValue(DefaultAngleLookback)]
    [Label("Angle Difference Time Span (s)")]
    [Display(Order = 4)]
    public double AngleDifferenceTimeSpan { get; set; }

    /// <summary>
    /// Bounds the number of island-splitting passes in PublishFrame, so a device's island number
    /// can reach at most this value. With zero or less no pass runs and island numbers are not
    /// reset.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Maxmum Number of Islands to be identified.")]
    [DefaultValue(DefaultMaxIslands)]
    [Label("Max Number of Islands")]
    [Display(Order = 5)]
    public int MaxIslands { get; set; }

    /// <summary>
    /// Applied in PublishFrame when picking each device's frequency for the reference median, and
    /// also handed to each IslandingPMU checker.
    /// </summary>
    [ConnectionStringParameter]
    [Description("The mimimum frequency required for a device to be included (in Hz).")]
    [DefaultValue(1.0)]
    [Label("Minimum Frequency (Hz)")]
    [Display(Order = 6)]
    public double MinimumFrequency { get; set; }

    /// <summary>
    /// Upper bound paired with MinimumFrequency; a reading equal to either bound still counts as
    /// valid.
    /// </summary>
    [ConnectionStringParameter]
    [Description("The maximum frequency required for a device to be included (in Hz).")]
    [DefaultValue(100.0)]
    [Label("Maximum Frequency (Hz)")]
    [Display(Order = 6)]
    public double MaximumFrequency { get; set; }

    /// <summary>
    /// Handed to each IslandingPMU checker as MinVoltage; this class does not read it otherwise.
    /// </summary>
    [ConnectionStringParameter]
    [Description("The mimimum Voltage required for a device to be included (in Volts).")]
    [DefaultValue(100.0)]
    [Label("Minimum Voltage (V)")]
    [Display(Order = 7)]
    public double MinimumVoltage { get; set; }

    [ConnectionStringParameter]
    [Description("The maximum Voltage required for a device to be included (in Volts).")]
    [DefaultValue(1000000.0)]
    [Label("Maximum Voltage (V)")]
    [Display(Order = 7)]
    public double MaximumVoltage { get; set; }

    /// <summary>
    /// When false, each PMU outside the main island gets its own island key and alarm, so a
    /// three-device island raises three alarms instead of one.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Indicates if one event should be produced for a whole island. If false, an event will be produced for each PMU not on the main island.")]
    [DefaultValue(false)]
    [Label("Aggregate Events")]
    public bool AggregateEvents { get; set; }

    /// <summary>
    /// Gets or sets the output measurement collection.
    /// </summary>
    /// <value>An array of <see cref="IMeasurement"/> instances.</value>
    [ConnectionStringParameter(IgnoreWhenParsing = true)]
    [Label("Output Measurement")]
    [Description("Defines the output measurement used to produce islanding events")]
    [Range(1,1)]
    public override IMeasurement[] OutputMeasurements
    {
        // The metadata of the single output measurement is copied onto every alarm this adapter
        // opens or closes.
        get => base.OutputMeasurements;
        set => base.OutputMeasurements = value;
    }

    

    /// <summary>
    /// Gets or sets the input measurement keys that this <see cref="IslandingDetection"/> requires in order to calculate outputs.
    /// </summary>
    /// <remarks>
    /// Value is resolved at runtime based on the configured <see cref="Frequencies"/> and <see cref="Voltages"/>.
    /// Users should not provide a value via connection string; this member therefore remains non-browsable.
    /// </remarks>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public override MeasurementKey[] InputMeasurementKeys { get; set; }

    /// <summary>
    /// Gets the status of this <see cref="IslandingDetection"/>.
    /// </summary>
    public override string Status
    {
        get
        {
            // Lists the thresholds, the last reference frequency and at most ten device sets, then
            // appends the base status.
            StringBuilder builder = new StringBuilder();

            builder.AppendFormat("   Frequency Difference Threshold: {0:N3} Hz",
                DeltaFrequencyThreshold);
            builder.AppendLine();

            builder.AppendFormat("   Angle Difference Threshold: {0:N3}°",
                DeltaAngleThreshold);
            builder.AppendLine();

            builder.AppendFormat("   Frequency Difference Time Threshold: {0:N3} seconds",
                DeltaFrequencyThresholdTime);
            builder.AppendLine();

            builder.AppendFormat("   Angle Difference Time Threshold: {0:N3} seconds",
                DeltaAngleThresholdTime);
            builder.AppendLine();

            builder.AppendFormat("   Last Reference Frequency: {0:N3} Hz",
                m_lastReferenceFrequency);
            builder.AppendLine();

            if (m_islandingChecks != null)
            {
                builder.AppendLine("Devices:");
                builder.AppendLine($"       Devices: {m_islandingChecks.Count:N0} defined Pairs");
                builder.AppendLine();

                // Caps the listing; for example, 25 checkers show the first 10 followed by an
                // ellipsis line.
                int itemsToShow = Math.Min(m_islandingChecks.Count, 10);

                for (int i = 0; i < itemsToShow; i++)
                {
                    builder.Append(DisplaySet(m_islandingChecks[i].Measurements, m_islandingChecks[i].Island));
                }

            if (m_islandingChecks.Count > 10)
                builder.AppendLine("...".PadLeft(26));
            }

            builder.AppendLine();

            builder.Append(base.Status);

            return builder.ToString();
        }
    }

    #endregion

    #region [methods]

    /// <summary>
    /// Releases the unmanaged resources used by the <see cref="IslandingDetection"/> object and optionally releases
    /// the managed resources. Releases unmanaged and - optionally - managed resources
    /// </summary>
    /// <param name="disposing">
    /// <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.
    /// </param>
    protected override void Dispose(bool disposing)
    {
        // Repeated calls return here, so base.Dispose runs only once.
        if (m_disposed)
            return;

        try
        {

        }
        finally
        {
            // Placed in finally so the flag is set and base disposal still runs even if cleanup
            // above throws.
            m_disposed = true;
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Must run before PublishFrame. It builds the checkers, sizes the reference window and creates
    /// the open-alarm dictionary, and it throws if no device set results or there is not exactly
    /// one output measurement.
    /// </summary>
    public override void Initialize()
    {
        base.Initialize();

        Dictionary<string, string> settings = Settings;
        m_currentIslands = new Dictionary<string, Guid>();

        // Frequencies and Voltages are marked IgnoreWhenParsing, so they are read from the raw
        // settings here and resolved against DataSource; an absent key leaves an empty array.
        if (!settings.TryGetValue(nameof(Frequencies), out string? setting))
            Frequencies = [];
        else
        {
            Frequencies = ParseInputMeasurementKeys(DataSource, true, setting);
        }

        if (!settings.TryGetValue(nameof(Voltages), out setting))
            Voltages = [];
        else
        {
            Voltages = ParseInputMeasurementKeys(DataSource, true, setting);
        }

        IEnumerable<VFSet> sets;

        // A non-empty Voltages list takes precedence; otherwise keys are taken from
        // InputMeasurementKeys by their signal types.
        if (Voltages.Length != 0)
        {
            sets = ParsePMUs(Voltages, Frequencies);
        }
        else
        {
            OnStatusMessage(MessageLevel.Warning, "No voltage phasors were specified - attempting to use InputMeasurementKeys instead.");

            // The fallback needs the signal type of each input key, since InputMeasurementKeyTypes
            // is indexed in step with InputMeasurementKeys.
            if (InputMeasurementKeys == null || InputMeasurementKeyTypes == null)
                throw new InvalidOperationException("No input measurements were specified.");

            // Each filter keeps the relative order of the input keys, so the i-th angle, i-th
            // magnitude and i-th frequency are later paired by position.
            MeasurementKey[]? voltageAngles = InputMeasurementKeys.Where((_, index) => InputMeasurementKeyTypes[index] == SignalType.VPHA).ToArray();
            MeasurementKey[]? voltageMagnitudes = InputMeasurementKeys.Where((_, index) => InputMeasurementKeyTypes[index] == SignalType.VPHM).ToArray();
            MeasurementKey[]? frequencies = InputMeasurementKeys.Where((_, index) => InputMeasurementKeyTypes[index] == SignalType.FREQ).ToArray();

            // The counts must match exactly because pairing is by index; for example, 3 angles
            // with 2 magnitudes throws.
            if (voltageAngles.Length != voltageMagnitudes.Length)
                throw new InvalidOperationException("A different number of voltage magnitude and angle input measurement keys were supplied - the angles and magnitudes must be supplied in pairs, i.e., one voltage magnitude input measurement must be supplied for each voltage angle input measurement in a consecutive sequence (e.g., VA1;VM1; VA2;VM2)");

            if (voltageAngles.Length != frequencies.Length)
                throw new InvalidOperationException("A different number of voltage magnitude and frequency measurement keys were supplied - the coltage angles, magnitudes and frequencies must be supplied in pairs, i.e., one voltage magnitude input measurement must be supplied for each frequecy input measurement in a consecutive sequence (e.g., VM1;VA1; FREQ)");


            // Builds one single-key set per angle index and takes the device label and coordinates
            // from the angle key's ActiveMeasurements row. A missing row or field gives an empty
            // label and NaN coordinates.
            sets = voltageAngles.Select((angV, i) => new VFSet
            {
                VoltageAngle = voltageAngles[i..(i+1)],
                VoltageMagnitude = voltageMagnitudes[i..(i+1)],
                Frequencies = frequencies[i..(i+1)],
                DeviceLabel = DataSource?.Tables["ActiveMeasurements"]?.Select($"SignalID = '{angV.SignalID}'")
                    .FirstOrDefault()?.Field<string>("Device") ?? string.Empty,
                Latitude = DataSource?.Tables["ActiveMeasurements"]?.Select($"SignalID = '{angV.SignalID}'")
                    .FirstOrDefault()?.Field<double?>("Latitude") ?? double.NaN,
                Longitude = DataSource?.Tables["ActiveMeasurements"]?.Select($"SignalID = '{angV.SignalID}'").FirstOrDefault()
                    ?.Field<double?>("Longitude") ?? double.NaN

            }).ToArray();

            // Input keys are rewritten as magnitude, angle, then frequency for each set, before
            // grouping. Sets that share a device label are then merged, keeping the first non-NaN
            // coordinate, so several phasors of one device become one checker.
            InputMeasurementKeys = sets.SelectMany(s => s.VoltageMagnitude.Concat(s.VoltageAngle).Concat(s.Frequencies)).ToArray();

            //Parsing based on CommonDevice name
            sets = sets.GroupBy(s => s.DeviceLabel).Select(g => new VFSet
            {
                DeviceLabel = g.Key,
                VoltageAngle = g.SelectMany(v => v.VoltageAngle).ToArray(),
                VoltageMagnitude = g.SelectMany(v => v.VoltageMagnitude).ToArray(),
                Frequencies = g.SelectMany(v => v.Frequencies).ToArray(),
                Latitude = g.Select(v => v.Latitude).FirstOrDefault(v => !double.IsNaN(v), double.NaN),
                Longitude = g.Select(v => v.Longitude).FirstOrDefault(v => !double.IsNaN(v), double.NaN)
            }).ToArray();
        }

        // Every checker gets the same thresholds and limits, along with the frame rate and the
        // three time settings passed to its constructor.
        m_islandingChecks = sets.Select(set => new IslandingPMU(FramesPerSecond, AngleDifferenceTimeSpan, DeltaFrequencyThresholdTime, DeltaAngleThresholdTime) { Measurements = set, DeltaFrequencyThreshold = DeltaFrequencyThreshold, DeltaPhaseThreshold = DeltaAngleThreshold, MinFrequency = MinimumFrequency, MaxFrequency = MaximumFrequency, MinVoltage = MinimumVoltage, MaxVoltage = MaximumVoltage }).ToList();

        // Empty results throw, for example when none of the Voltages match a PhasorValues row.
        if (m_islandingChecks.Count == 0)
        {
            throw new InvalidOperationException("No valid sets of voltages and frequencies were specified.");
        }

        // Sized to hold the frequency threshold time plus ten spare frames; for example, 30 frames
        // per second and 3 seconds give 90 + 10 = 100 entries.
        m_referenceFrequency = new RollingWindow<double>((int)Math.Ceiling(FramesPerSecond * DeltaFrequencyThresholdTime) + 10);

        if (OutputMeasurements == null || OutputMeasurements.Length != 1)
            throw new InvalidOperationException("Exaclty one Output Measurement must be specified.");
    }

    #region[Parsing functions]
    /// <summary>
    /// Parses voltage measurement keys into a collection of PMUs (Phasor Measurement Units), grouping them by device
    /// and assigning frequency measurement keys to each device.
    /// </summary>
    /// <param name="voltages">The input voltage measurement keys.</param>
    /// <param name="frequencies">The frequency input measurement keys.</param>
    protected IEnumerable<VFSet> ParsePMUs(MeasurementKey[] voltages, MeasurementKey[] frequencies)
    {
        // Converts a PhasorValues row into its model record through the Gemstone table operations
        // loader.
        static PhasorValues LoadPhasor(DataRow row) => TableOperations<PhasorValues>.LoadRecordFunction()(row);

        // The phasor-to-device mapping comes only from this table, so its absence is fatal.
        if (DataSource?.Tables["PhasorValues"] is null)
            throw new InvalidOperationException("PhasorValues table is not available in the data source. Ensure that ConfigurationEntity is properly configured.");

        // Set up frequency to voltage key pairs, if they were defined
        Dictionary<MeasurementKey, MeasurementKey> freqMapping = new Dictionary<MeasurementKey, MeasurementKey>();

        // Frequencies pair with voltages by position and wrap around when fewer are given. For
        // example, five voltages and two frequencies map to F1, F2, F1, F2, F1, and any extra
        // frequencies are never reached.
        if (frequencies.Length != 0)
        {
            if (frequencies.Length > voltages.Length)
            {
                OnStatusMessage(MessageLevel.Warning,
                    $"There are more frequencies supplied than necessary. The Adapter will ignore the last {frequencies.Length - voltages.Length} frequencies.");
            }

            if (frequencies.Length < voltages.Length)
            {
                OnStatusMessage(MessageLevel.Warning,
                    $"There are fewer frequencies supplied than voltage/current pairs. The Adapter will repeat {voltages.Length - frequencies.Length} frequencies.");
            }

            int i = 0;
            foreach (MeasurementKey voltage in voltages)
            {
                // AddOrUpdate means a voltage listed twice keeps the frequency from its last
                // position.
                freqMapping.AddOrUpdate(voltage, frequencies[i % frequencies.Length]);
                i++;
            }
        }

        DataTable phasorValuesTable = DataSource.Tables["PhasorValues"]!;

        // A voltage key may be a phasor's angle or its magnitude, so the query matches either.
        // DistinctBy drops the repeated row when both halves of one phasor were listed.
        PhasorValues[] phasors = voltages
            .SelectMany(meas => phasorValuesTable
                .Select($"AngleSignalID = '{meas.SignalID}' OR MagnitudeSignalID = '{meas.SignalID}'")
                .Select(LoadPhasor))
            .DistinctBy(phasor => phasor.SignalID)
            .ToArray();

        // Groups phasors by device so each device yields one set holding all of its angle and
        // magnitude keys.
        IEnumerable<VFSet> sets = phasors.GroupBy(v => v.Device).Select(grouping =>
        {
            string deviceName = grouping.Key;

            PhasorValues[] voltagePairs = grouping.ToArray();

            // FirstOrDefault without a fallback yields 0, not NaN, for latitude or longitude when
            // every value in the group is NaN.
            VFSet set = new VFSet
            {
                VoltageAngle = voltagePairs.Select(v => MeasurementKey.LookUpBySignalID(v.AngleSignalID ?? Guid.Empty)).ToArray(),
                VoltageMagnitude = voltagePairs.Select(v => MeasurementKey.LookUpBySignalID(v.MagnitudeSignalID ?? Guid.Empty)).ToArray(),
                DeviceLabel = deviceName,

                Latitude = grouping.Select(v => (double)v.Latitude).FirstOrDefault(v => !double.IsNaN(v)),
                Longitude = grouping.Select(v => (double)v.Longitude).FirstOrDefault(v => !double.IsNaN(v))
            };

            // With no configured frequencies, every FREQ measurement of the same device is used;
            // single quotes in the device name are doubled so the filter expression stays valid.
            if (frequencies.Length == 0)
            {
                set.Frequencies = AdapterBase
                    .ParseInputMeasurementKeys(DataSource, false, $"FILTER ActiveMeasurements WHERE Device = '{deviceName?.Replace("'", "''")}' AND SignalTYPE LIKE 'FREQ'")
                    .ToArray();
            }
            else
            {
                // Otherwise each phasor takes the frequency mapped to its angle key, or failing
                // that its magnitude key. Phasors with neither are dropped, and repeated
                // frequencies are kept once.
                set.Frequencies = voltagePairs
                    .Select(p => freqMapping.TryGetValue(MeasurementKey.LookUpBySignalID(p.AngleSignalID ?? Guid.Empty), out MeasurementKey frequency) ? frequency : freqMapping.TryGetValue(MeasurementKey.LookUpBySignalID(p.MagnitudeSignalID ?? Guid.Empty), out frequency) ? frequency : MeasurementKey.Undefined)
                    .Where(k => k != MeasurementKey.Undefined)
                    .DistinctBy(k => k.SignalID)
                    .ToArray();
            }

            return set;
        }).ToArray();

        // Replaces the input keys with exactly the keys the sets use, in magnitude, angle,
        // frequency order per device.
        InputMeasurementKeys = sets.SelectMany(s => s.VoltageMagnitude.Concat(s.VoltageAngle).Concat(s.Frequencies)).ToArray();
        return sets;
    }
    #endregion

    /// <summary>
    /// Publishes a processed frame of measurement data.
    /// </summary>
    /// <param name="frame">The measurement data to publish.</param>
    /// <param name="index">The index of the frame in the sequence.</param>
    protected override void PublishFrame(IFrame frame, int index)
    {
        // Collects at most one valid frequency per device for this frame's reference median.
        List<double> frequencies = new List<double>();

        foreach (IslandingPMU check in m_islandingChecks)
        {
            // Every checker receives the frame, even one that contributes no frequency below.
            check.AddMeasurements(frame.Measurements, frame.Timestamp);

            double currentFrequency = double.NaN;

            // Takes the first of the device's frequency keys that is present in the frame with a
            // non-NaN value inside [MinimumFrequency, MaximumFrequency]. For example, with limits
            // of 1 and 100 Hz a 0 Hz reading is skipped and the next key is tried.
            for (int i = 0; i < check.Measurements.Frequencies.Length; i++)
            {
                MeasurementKey key = check.Measurements.Frequencies[i];

                if (frame.Measurements.ContainsKey(key))
                {
                    currentFrequency = frame.Measurements[key].AdjustedValue;

                    if (!double.IsNaN(currentFrequency) && currentFrequency >= MinimumFrequency && currentFrequency <= MaximumFrequency)
                    {
                        frequencies.Add(currentFrequency);
                        // Break here
                        break;
                    }
                }
            }
        }

        // With no valid frequency at all, 60 is pushed so the reference window keeps advancing.
        // The frame then ends without island updates or alarm changes, and open alarms stay open.
        if (!frequencies.Any())
        {
            OnStatusMessage(MessageLevel.Warning, "No valid frequency measurements were found in the current frame.");
            m_referenceFrequency.Add(60); //arbitrarily setting the reference frequency to 60.
            return;
        }

        bool isFreqIslanding = false;
        bool isAngleIslanding = false;

        // The reference is the median across devices, so one drifting device does not drag it:
        // 59.98, 60.00 and 60.05 Hz give 60.00.
        double computedFrequency = frequencies.Median().First();

        m_referenceFrequency.Add(computedFrequency);
        m_lastReferenceFrequency = computedFrequency;

        //This is done a second time to impact only PMUs not part of the main island in that frame.
        //Note the next time on an empty rolling window
        double[] referenceFrequencies = m_referenceFrequency.ToArray();

        // Each pass splits off one more island. Pass 0 compares all devices against the overall
        // reference history, and pass k compares devices already pushed to island k against a
        // reference built from island k's own members.
        for (int identify = 0; identify < MaxIslands; identify++)
        {
            if (identify > 0)
            {
                // Element-wise median over the frequency histories of the island's members; if no
                // device is in that island the result is empty.
                referenceFrequencies = GetMedian(m_islandingChecks.Where(item => item.Island == identify).Select(v => v.Frequency)).ToArray();
            }

            foreach (IslandingPMU device in m_islandingChecks)
            {
                bool freqIsland = false;
                bool phaseIsland = false;

                double[]? lastAngleDifferences = null;

                // Pass 0 resets every island number and gives each device a NaN-filled buffer, one
                // slot per checker, for ComputeIsland to use; later passes pass null.
                if (identify == 0)
                {
                    device.Island = 0;
                    lastAngleDifferences = new double[m_islandingChecks.Count];

                    for (int i = 0; i < m_islandingChecks.Count; i++)
                    {
                        lastAngleDifferences[i] = double.NaN;
                    }
                }

                // Only devices that reached this island in earlier passes are tested again;
                // devices left behind keep their number.
                if (identify <= device.Island)
                {
                    // This query is deferred, so it reflects Island values as they are when
                    // ComputeIsland enumerates it, including increments made earlier in this pass.
                    IEnumerable<IslandingPMU> islandOnly = m_islandingChecks.Where(item => item.Island >= identify);

                    device.IsValidResult = device.ComputeIsland(referenceFrequencies, islandOnly, lastAngleDifferences,
                        out double lastDeltaFreq, out freqIsland, out phaseIsland);

                    if (device.IsValidResult)
                    {
                        // A device moves up one island only when the frequency and angle tests
                        // both fail. For example, with MaxIslands 3 a device that fails in every
                        // pass ends at island 3. Invalid results leave the number unchanged.
                        device.Island += (freqIsland && phaseIsland) ? 1 : 0;

                        isFreqIslanding |= freqIsland;
                        isAngleIslanding |= phaseIsland;
                    }
                    // The per-device diagnostics keep only the pass-0 comparison against the
                    // overall reference.
                    if (identify == 0)
                    {
                        //These fields have no meaning to the following iterations
                        device.LastDeltaFrequency = lastDeltaFreq;
                        device.LastAngleDifferences = lastAngleDifferences;

                        device.IsFrequencyIslanding = freqIsland;
                        device.IsAngleIslanding = phaseIsland;
                    }
                }
            }
        }

        if (OutputMeasurements == null || OutputMeasurements.Length != 1)
            throw new InvalidOperationException("Exaclty one Output Measurement must be specified.");
        
        // Groups devices by island number and drops the largest group as the main island.
        // OrderByDescending is stable, so on a tie the group whose first device comes earliest in
        // the checker list stays main.
        List<IEnumerable<IslandingPMU>> overallGroupings = m_islandingChecks
            .GroupBy(pmu => pmu.Island)
            .OrderByDescending(d => d.Count())
            .Skip(1)
            .Select(item => (IEnumerable<IslandingPMU>)item)
            .ToList();

        if (!AggregateEvents)
        {
            // Splits each island into one-device groups, so each PMU gets its own key and alarm.
            overallGroupings = overallGroupings.SelectMany(island =>
                island.Select(pmu => (IEnumerable<IslandingPMU>) new List<IslandingPMU> { pmu })).ToList();
        }

        List<IMeasurement> measurements = new List<IMeasurement>();
        HashSet<string> currentIslands = new HashSet<string>();

        //Raising new Events.
        Ticks t = frame.Timestamp;
        foreach (IEnumerable<IslandingPMU> island in overallGroupings)
        {
            // The key is the sorted, comma-joined device names, so the same members always give
            // the same key and any change in membership gives a new key.
            string islandName = string.Join(",", island.Select(pmu => pmu.Name).OrderBy(name => name));

            currentIslands.Add(islandName);

            // Keys already open raise no new alarm; only newly seen keys do.
            if (m_currentIslands.ContainsKey(islandName))
                continue;

            measurements.Add(GenerateIslandAlarm(island, islandName, t));
            // Each new alarm is offset by one tick so alarms created in the same frame carry
            // distinct timestamps.
            t += 1;
            
        }

        //Closing events that have ended.
        t = frame.Timestamp; //Moving time back so it does not advance too far.
        // Each open key absent from this frame is closed under its stored AlarmID and dropped from
        // the dictionary. Close timestamps restart at the frame time and also step by one tick.
        foreach (KeyValuePair<string, Guid> isle in m_currentIslands)
        {
            if (currentIslands.Contains(isle.Key))
                continue;

            measurements.Add(CloseIslandAlarm(isle.Value, t));
            t += 1;
            m_currentIslands.Remove(isle.Key);
        }
        
        // Published even when empty, that is, when no island opened or closed in this frame.
        OnNewMeasurements(measurements);
    }

    /// <summary>
    /// Yields one median per position across all sequences and stops at the shortest; for example,
    /// sequences of lengths 2 and 3 give two values. An empty outer sequence becomes a single empty
    /// array, so nothing is yielded.
    /// </summary>
    private IEnumerable<double> GetMedian(IEnumerable<IEnumerable<double>> values)
    {
        //There is a built-in Median function, however it only finds the median of a single set.
        List<IEnumerator<double>> enumerators = values.DefaultIfEmpty(Array.Empty<double>()).Select(item => item.GetEnumerator()).ToList();

        // Advances the enumerators in lockstep; All stops the loop at the first enumerator that
        // runs out.
        while (enumerators.All(item => item.MoveNext()))
        {
            yield return enumerators.Select(item => item.Current).Median().First();
        }
    }

    /// <summary>
    /// Formats one device set for Status, listing the signal IDs of its keys and its current island
    /// number.
    /// </summary>
    private String DisplaySet(VFSet set, int island)
    {
        StringBuilder builder = new StringBuilder();

        builder.AppendLine($"   Device Acronym: {set.DeviceLabel}");
        builder.AppendLine($"   Voltage Magnitudes: {string.Join(", ", set.VoltageMagnitude.Select(key => key.SignalID))}");
        builder.AppendLine($"   Voltage Angles: {string.Join(", ", set.VoltageAngle.Select(key => key.SignalID))}");
        builder.AppendLine($"   Frequencies: {string.Join(", ", set.Frequencies.Select(key => key.SignalID))}");


        builder.AppendLine($"   Current Island: {island}");
        builder.AppendLine();

        return builder.ToString();
    }

    /// <summary>
    /// Opens an alarm with value 1 and a new AlarmID and records the key in the open-island
    /// dictionary. Add throws on a duplicate key, which PublishFrame avoids by skipping keys
    /// already open.
    /// </summary>
    private IMeasurement GenerateIslandAlarm(IEnumerable<IslandingPMU> island, string islandKey, Ticks time)
    {
        AlarmMeasurement measurement = new AlarmMeasurement
        {
            Timestamp = time,
            Value = 1,
            AlarmID = Guid.NewGuid(),
            Metadata = OutputMeasurements[0].Metadata
        };

        m_currentIslands.Add(islandKey, measurement.AlarmID);
        

        // The details carry device names, every frequency signal ID and one latitude/longitude
        // pair per device, in the island's device order.
        IslandingAlarm alarm = new IslandingAlarm
        {
            Devices = island.Select(dev => dev.Name).ToArray(),
            Frequencies = island.SelectMany(dev => dev.Measurements.Frequencies.Select(f => f.SignalID)).ToArray(),
            LatLong = island.Select(d => new[] { d.Measurements.Latitude, d.Measurements.Longitude }).ToArray()
        };
            
        measurement.SetAlarmDetails(alarm);
        
        return measurement;
    }

    /// <summary>
    /// Closes an alarm with value 0 under the AlarmID stored when it was opened, so the open and
    /// close refer to the same event.
    /// </summary>
    private IMeasurement CloseIslandAlarm(Guid alarmID, Ticks ticks)
    {
        AlarmMeasurement measurement = new AlarmMeasurement
        {
            Timestamp = ticks,
            Value = 0,
            AlarmID = alarmID,
            Metadata = OutputMeasurements[0].Metadata
        };

        IslandingAlarm details = measurement.GetAlarmDetails<IslandingAlarm>();
        measurement.SetAlarmDetails(details);

        return measurement;
    }
    #endregion

    #region [nested classes]
    /// <summary>
    /// Represents a set of voltage magnitude, voltage angle, and frequency values.
    /// </summary>
    public class VFSet
    {
        /// <summary>
        /// Holds one device's keys; the arrays are filled in Initialize or ParsePMUs and may hold
        /// several entries after grouping.
        /// </summary>
        public string DeviceLabel { get; set; }
        public MeasurementKey[] VoltageAngle { get; set; }
        public MeasurementKey[] VoltageMagnitude { get; set; }
        public MeasurementKey[] Frequencies { get; set; } = [];
        /// <summary>
        /// NaN marks an unknown coordinate; the grouping in Initialize keeps the first non-NaN
        /// value.
        /// </summary>
        public double Latitude { get; set; } = double.NaN;
        public double Longitude { get; set; } = double.NaN;
    }
    #endregion
}
