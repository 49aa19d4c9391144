namespace OscillationDetection.ComLib;

/// <summary>
/// This is a monotonic queue. Values from Tail to Head stay ordered by compareHandler, so Tail
/// always holds the best value still in the window.
/// </summary>
public class USlideWindowForMax<T> : UTimeSeriesBuffer<T> where T : TimeStamped
{
    private readonly IsAPriorToB<double> m_compareHandler;
    private readonly GetValue<T> m_getValueHandler;
    public USlideWindowForMax(double valuePerSec, double windowLenInSecond, IsAPriorToB<double> compareHandler,
        GetValue<T> getValueHandler) : base(valuePerSec, windowLenInSecond)
    {
        m_compareHandler = compareHandler;
        m_getValueHandler = getValueHandler;
    }

    public T Max => Tail;
    public double MaxValue => Max == null ? 0 : m_getValueHandler(Max);

    public override bool Push(T item)
    {
        // A sample older than Head pops nothing: the base push rejects it.
        while (Count > 0 && item.TimeStamp.CompareTo(Head.TimeStamp) >= 0 && m_compareHandler(m_getValueHandler(item), m_getValueHandler(Head))) PopHead();
        return base.Push(item);
    }

    /// <summary>
    /// Check if given time is inside this window or not.
    /// </summary>
    /// <param name="time">Time to check</param>
    /// <returns>
    /// 1: is inside, between head and (head - window length) <br/>
    /// 0: is at or near head or (head - window length), <br/>
    /// -1: is outside the window or the window is empty.
    /// </returns>
    public override int IsInside(DateTime time)
    {
        if (Count <= 0) return -1;

        var bigInterval = 0.5 / ValuePerSecond;
        var intervalWithHead = time.Subtract(Head?.TimeStamp ?? DateTime.MinValue).TotalSeconds;
        if (intervalWithHead <= 0 && intervalWithHead > -1 * bigInterval) return 0; // near head
        // The window's far edge is Head minus the window length, not Tail, because Tail may be
        // newer once dominated items were popped.
        var intervalWithTail = time.Subtract((Head?.TimeStamp ?? DateTime.MinValue).AddSeconds(-1 * BuffLenInSecond)).TotalSeconds;
        if (intervalWithTail >= 0 && intervalWithTail < bigInterval) return 0; // near tail

        return -1 * time.CompareTo(Head?.TimeStamp ?? DateTime.MinValue) * time.CompareTo((Head?.TimeStamp ?? DateTime.MinValue).AddSeconds(-1 * BuffLenInSecond));
    }
}
