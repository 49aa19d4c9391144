namespace OscillationDetection;

/// <summary>
/// Sets the quality flags of every current and voltage for one step.
/// </summary>
public static class DataQualityCheck
{
    /// <summary>
    /// Whether each bad value is written to the log.
    /// </summary>
    public static bool RecordBadData { get; set; }

    public static void CheckDataQuality(DateTime timestamp, double medianFrequency, DeviceExtension[] sets)
    {
        foreach (DeviceExtension set in sets)
        {
            if (set.CurrentDataQualityFlag is null)
                continue;

            set.CurrentDataQualityFlag.Check(set.Current, medianFrequency, false);
            Record(timestamp, set, set.CurrentLabel, set.CurrentDataQualityFlag);

            for (int i = 0; i < set.VoltageDataQualityFlag.Length && i < set.Voltages.Length; i++)
            {
                set.VoltageDataQualityFlag[i].Check(set.Voltages[i], medianFrequency, true);
                Record(timestamp, set, set.VoltagePhasorLabel.ElementAtOrDefault(i) ?? $"V{i + 1}", set.VoltageDataQualityFlag[i]);
            }
        }
    }

    private static void Record(DateTime timestamp, DeviceExtension set, string label, DataQualityFlag flag)
    {
        if (RecordBadData && !flag.IsValid)
            ComFunc.WriteLog($"Bad data at {timestamp:yyyy-MM-dd HH:mm:ss.fff}: {set.DeviceLabel}_{label}, {flag.Reason}");
    }
}
