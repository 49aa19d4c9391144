/*
 * Base for samples that time-series buffers keep ordered by TimeStamp, oldest at the tail.
 */
namespace OscillationDetection.ComLib;

public abstract class TimeStamped
{
    public DateTime TimeStamp;
}

public class TimeStampedValue : TimeStamped
{
    public double Value;

    public TimeStampedValue(DateTime timeStamp, double value)
    {
        TimeStamp = timeStamp;
        Value = value;
    }
}
