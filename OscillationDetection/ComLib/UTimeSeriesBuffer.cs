namespace OscillationDetection.ComLib;

public class UTimeSeriesBuffer<T> : UQueue<T> where T : TimeStamped
{
    public int BufferID;
    public string BufferName;
    public double ValuePerSecond { get; set; }
    private readonly GetValue<T> m_getValue;
    private double m_totalValue;
    private readonly Lock m_lock = new();
    public double BuffLenInSecond { get; }
    private readonly double m_maxTimeInterval;
    public double TotalValue => m_getValue == null ? 0 : m_totalValue;
    public double AverageValue => m_getValue != null && Count > 0 ? m_totalValue / Count : 0;

    /// <summary>
    /// Buffer length and the gap limit are in seconds. A maxTimeInterval of 0 or less disables the
    /// gap reset, and no getValue handler means TotalValue and AverageValue stay 0.
    /// </summary>
    public UTimeSeriesBuffer(double valuePerSec, double bufferLenInSecond, double maxTimeInterval = 0)
    {
        BuffLenInSecond = bufferLenInSecond;
        m_maxTimeInterval = maxTimeInterval; 
        ValuePerSecond = valuePerSec;
    }

    public UTimeSeriesBuffer(double valuePerSec, double bufferLenInSecond, GetValue<T> getValueHandler, double maxTimeInterval = 0)
    {
        BuffLenInSecond = bufferLenInSecond;
        m_maxTimeInterval = maxTimeInterval;
        ValuePerSecond = valuePerSec;
        m_getValue = getValueHandler;
    }

    public override void Clear()
    {
        lock (m_lock)
        {
            base.Clear();
            m_totalValue = 0;
        }
    }

    public override void Pop()
    {
        lock (m_lock)
        {
            if (m_getValue != null && Tail != null) m_totalValue -= m_getValue(Tail);
            base.Pop();
        }
    }
    public override bool Push(T item)
    {
        lock (m_lock)
        {
            // Null or out-of-order items (older than Head) are rejected without changing the
            // buffer. Equal timestamps are accepted.
            if (item == null || Count > 0 && item.TimeStamp.CompareTo(Head?.TimeStamp) < 0) return false;
            // A gap larger than m_maxTimeInterval since the newest sample empties the buffer
            // first. For example, with a limit of 2 s, a sample 3 s after Head starts a fresh
            // series.
            if (m_maxTimeInterval > 0 &&
                Count > 0 &&
                item.TimeStamp.Subtract(Head?.TimeStamp ?? DateTime.MinValue).TotalSeconds > m_maxTimeInterval)
                Clear();

            base.Push(item);
            // The running total has to track every Push and Pop so that AverageValue stays equal
            // to the mean of the stored items.
            if (m_getValue != null) m_totalValue += m_getValue(item);
            if (Head == null) throw new Exception("Buffer head is null!");
            RemoveExpired();
        }
        return true;
    }

    private void RemoveExpired()
    {
        if (Count == 0 || Head == null) return;
        // Lengths that are negative or longer than a day disable expiry, so the buffer grows
        // without bound.
        if (BuffLenInSecond is > 24 * 3600 or < 0) return;
        // Samples older than Head minus the length are dropped. With a 10 s length and Head at
        // 12:00:10, anything before 12:00:00 goes, while 12:00:00 itself is kept.
        var timeThreshold = Head.TimeStamp.AddSeconds(-1 * BuffLenInSecond);
        while (Count > 0 && Tail != null && Tail.TimeStamp.CompareTo(timeThreshold) < 0) Pop();
    }

    /// <summary>
    /// Check if given time is inside this buffer or not.
    /// </summary>
    /// <param name="time">Time to check</param>
    /// <returns>
    /// 1: is inside, between head and tail <br/>
    /// 0: is at or near head or tail, <br/>
    /// -1: is outside the buffer or the buffer is empty. <br/>
    /// For Max batch, the tail is (head - buffLen).
    /// </returns> 
    public virtual int IsInside(DateTime time)
    {
        if (Count <= 0) return -1;

        //handle 2 special case: start and end of buffer
        var bigInterval = 0.5 / ValuePerSecond;
        var intervalWithHead = time.Subtract(Head?.TimeStamp ?? DateTime.MinValue).TotalSeconds;
        if (intervalWithHead <= 0 && intervalWithHead > -1 * bigInterval) return 0; //near head
        var intervalWithTail = time.Subtract(Tail?.TimeStamp ?? DateTime.MinValue).TotalSeconds;
        if (intervalWithTail >= 0 && intervalWithTail < bigInterval) return 0; //near tail

        // The sign of the product is +1 only when time lies strictly between Tail and Head.
        // Outside or exactly equal gives -1 or 0.
        return -1 * time.CompareTo(Head?.TimeStamp ?? DateTime.MinValue) * time.CompareTo(Tail?.TimeStamp ?? DateTime.MinValue);
    }


    /// <summary>
    /// Get all values in this time series that has exact this time.
    /// If this time is not in, we will return 2 range values that is around this time.
    /// </summary>
    /// <param name="time"></param>
    /// <returns></returns>
    private List<T> GetItemByTime(DateTime time)
    {
        // The binary search relies on timestamps rising from index 0 to Count - 1, which Push
        // keeps.
        if (Count == 0 || IsInside(time) < 0) return null;
        if (Count == 1)
            return Head?.TimeStamp == time ? [Head] : null;

        var startId = 0;
        var endId = Count - 1;

        // The loop stops with startId and endId adjacent so that they bracket the time when there
        // is no exact match.
        while (endId - startId > 1)
        {
            var midId = (endId + startId) / 2;
            switch (time.CompareTo(this[midId]?.TimeStamp))
            {
                case 0:
                    return [this[midId]];
                case > 0:
                    startId = midId;
                    break;
                default:
                    endId = midId;
                    break;
            }
        }

        if (time.CompareTo(this[startId]?.TimeStamp) == 0)
            return [this[startId]];
        
        if (time.CompareTo(this[endId]?.TimeStamp) == 0)
            return [this[endId]];
        
        // Two items mean the time falls between neighbours, and the caller interpolates.
        return [this[startId], this[endId]];
    }

    public T GetExactItemByTime(DateTime time)
    {
        var ret = GetItemByTime(time);
        // An interpolation pair or a miss both yield default.
        return ret is { Count: 1 } ? ret[0] : default;
    }

    /// <summary>
    /// Remove oldTimeThreshold data. This will remove all data that has timestamp less than or equal to oldTimeThreshold.
    /// </summary>
    /// <param name="oldTimeThreshold"></param>
    public void RemoveOldData(DateTime oldTimeThreshold)
    {
        while (Count > 0 && Tail?.TimeStamp.CompareTo(oldTimeThreshold) <= 0) Pop();
    }

    /// <summary>
    /// Get value at given time. If value at given time does not exists, return interpolation value between min and max value. In case time is out of Buffer time range, return -1 instead.
    /// </summary>
    /// <param name="time"></param>
    /// <param name="getValueHandler"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public FindValueResult GetValueByTime(DateTime time, GetValue<T> getValueHandler, out double value)
    {
        // -1 is also a valid measured value, so callers should check the returned FindValueResult
        // rather than the value.
        value = -1;
        var tmp = GetItemByTime(time);
        if (tmp == null || tmp.Count == 0) return FindValueResult.TimeOutOfRange;

        switch (tmp.Count)
        {
            case 1:
                value = getValueHandler(tmp[0]);
                return FindValueResult.Original;
            case 2:
                value = GetInterpolationByTime(tmp[0], tmp[1], time, getValueHandler);
                return FindValueResult.Interpolation;
            default:
                return FindValueResult.Error;
        }
    }

    public double GetInterpolationByTime(T a, T b, DateTime timeInBetween, GetValue<T> getValueHandler)
    {
        if(a is null || b is null || getValueHandler is null) return -1;
        // Linear interpolation. For a = 1.0 at t = 0 s, b = 3.0 at t = 2 s, and time at 0.5 s: 2 /
        // 2 × 0.5 + 1 = 1.5. Equal timestamps in a and b divide by zero.
        return (getValueHandler(b) - getValueHandler(a)) /
               b.TimeStamp.Subtract(a.TimeStamp).TotalSeconds *
               timeInBetween.Subtract(a.TimeStamp).TotalSeconds + getValueHandler(a);
    }
}
