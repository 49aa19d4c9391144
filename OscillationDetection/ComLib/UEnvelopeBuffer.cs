/*
 * Tracks an upper and a lower envelope of a timestamped series so their gap can be read as an
 * amplitude. UEnvelopeBuffer feeds each pushed item to two UEnvelopeLineBuffer instances that
 * differ only in their priority rule: larger values win for the upper line and smaller ones for
 * the lower. Each line first passes items through a sliding window that picks the prior item. It
 * then keeps only points that stay on the hull, dropping a stored point when the line through its
 * neighbours passes beyond it. Heights are read by time from both lines.
 */
namespace OscillationDetection.ComLib
{
    public class UEnvelopeBuffer<T> where T : TimeStamped
    {
        public UEnvelopeBuffer(double valuePerSec, double bufferLenInSecond, double resolutionInSecond,
            GetValue<T> getValueHandler)
        {
            m_getValueHandler = getValueHandler;
            UpperEnvelopeLine = new UEnvelopeLineBuffer<T>(valuePerSec, bufferLenInSecond, resolutionInSecond, m_largerIsPrior,
                getValueHandler);
            LowerEnvelopeLine = new UEnvelopeLineBuffer<T>(valuePerSec, bufferLenInSecond, resolutionInSecond, m_smallerIsPrior,
                getValueHandler);
        }

        /// <summary>
        /// envelope above given points
        /// </summary>
        public UEnvelopeLineBuffer<T> UpperEnvelopeLine { get; set; }

        /// <summary>
        /// envelope below given points
        /// </summary>
        public UEnvelopeLineBuffer<T> LowerEnvelopeLine { get; set; }


        public void Clear()
        {
            UpperEnvelopeLine.Clear();
            LowerEnvelopeLine.Clear();
        }

        public void Push(T item)
        {
            UpperEnvelopeLine.Push(item);
            LowerEnvelopeLine.Push(item);
        }

        public void RemoveOldData(DateTime oldTimeThreshold)
        {
            UpperEnvelopeLine.RemoveOldData(oldTimeThreshold);
            LowerEnvelopeLine.RemoveOldData(oldTimeThreshold);
        }

        /// <summary>
        /// The height is nonzero only when both lines return an original or an interpolated value.
        /// The lower line is queried only after the upper one succeeds.
        /// </summary>
        public double GetEnvelopeHeight(DateTime time)
        {
            if ((UpperEnvelopeLine.GetValueByTime(time, m_getValueHandler, out var upperValue) & (FindValueResult.Original | FindValueResult.Interpolation)) > 0 &&
                (LowerEnvelopeLine.GetValueByTime(time, m_getValueHandler, out var lowerValue) & (FindValueResult.Original | FindValueResult.Interpolation)) > 0)
                return Math.Abs(upperValue - lowerValue);
            return 0.0;
        }

        /// <summary>
        /// Works like the other overload but also returns the midpoint. With upper 3 and lower -1
        /// the height is 4 and the center 1; both are 0 when either lookup fails.
        /// </summary>
        public double GetEnvelopeHeight(DateTime time, out double center)
        {
            if ((UpperEnvelopeLine.GetValueByTime(time, m_getValueHandler, out var upperValue) & (FindValueResult.Original | FindValueResult.Interpolation)) > 0 &&
                (LowerEnvelopeLine.GetValueByTime(time, m_getValueHandler, out var lowerValue) & (FindValueResult.Original | FindValueResult.Interpolation)) > 0)
            {
                center = (upperValue + lowerValue) / 2;
                return Math.Abs(upperValue - lowerValue);
            }
            center = 0;
            return 0.0;
        }

        private readonly GetValue<T> m_getValueHandler;
        /// <summary>
        /// These rules decide which value wins, both in the sliding window and in hull pruning.
        /// </summary>
        private readonly IsAPriorToB<double> m_largerIsPrior = (a, b) => a > b;
        private readonly IsAPriorToB<double> m_smallerIsPrior = (a, b) => a < b;

        public int GetMemoryObjCount()
        {
            return UpperEnvelopeLine.GetMemoryObjCount() + LowerEnvelopeLine.GetMemoryObjCount();
        }
    }

    public class UEnvelopeLineBuffer<T> : UTimeSeriesBuffer<T> where T : TimeStamped
    {
        public UEnvelopeLineBuffer(double valuePerSec, double bufferLenInSecond, double resolutionInSecond,
            IsAPriorToB<double> compareHandler, GetValue<T> getValueHandler)
            : base(valuePerSec, bufferLenInSecond, 0)
        {
            m_isAPriorToB = compareHandler;
            m_getValue = getValueHandler;
            m_resolutionInSecond = resolutionInSecond;
            // The sliding window spans WindowRatioForMax of the resolution, e.g. 1.5 s for a 3 s
            // resolution.
            m_slideWindowForMax = new USlideWindowForMax<T>(valuePerSec, WindowRatioForMax * resolutionInSecond, compareHandler,
                getValueHandler);
        }


        public override bool Push(T item)
        {
            m_slideWindowForMax.Push(item);
            var maxItem = m_slideWindowForMax.Max;
            if (maxItem == null) // invalid input
                return false;
            // Drops the window's prior item when IsInside reports 0 for it and it lies less than a
            // third of the resolution after Head, e.g. within 1 s at a 3 s resolution.
            var ret = m_slideWindowForMax.IsInside(maxItem.TimeStamp);
            if (ret == 0 && Head != null && maxItem.TimeStamp.Subtract(Head.TimeStamp).TotalSeconds < m_resolutionInSecond / 3)
                //ignore the item if it is close to the last point but it's not the max
                return false;
            if (Count > 0 && maxItem.TimeStamp.CompareTo(Head?.TimeStamp) <= 0) //ignore older values
                return false;

            // Pruning: if the new item is within one resolution of the second-to-last point, the
            // value interpolated at Head's time between those two is compared with Head's value.
            // For the upper line, points (0 s, 5), Head (1 s, 2) and a new item (2 s, 5) give 5 at
            // 1 s, which beats 2, so Head is popped and the check repeats.
            while (Count >= 2) //Remove useless old points
            {
                var secondToLastItem = this[Count - 2];
                if (maxItem.TimeStamp.Subtract(secondToLastItem?.TimeStamp ?? DateTime.MinValue).TotalSeconds >
                    m_resolutionInSecond)
                    break;

                var v = GetInterpolationByTime(secondToLastItem, maxItem, Head?.TimeStamp ?? DateTime.MinValue,
                    m_getValue);
                if (m_isAPriorToB(v, m_getValue(Head)))
                    PopHead();
                else
                    break;
            }

            // Stores the window's prior item rather than the pushed item.
            return base.Push(maxItem);
        }

        public override void Clear()
        {
            base.Clear();
            m_slideWindowForMax.Clear();
        }

        public override int GetMemoryObjCount()
        {
            return base.GetMemoryObjCount() + m_slideWindowForMax.GetMemoryObjCount();
        }

        private readonly GetValue<T> m_getValue;
        private readonly IsAPriorToB<double> m_isAPriorToB;
        private readonly double m_resolutionInSecond;
        private readonly USlideWindowForMax<T> m_slideWindowForMax;
        private const double WindowRatioForMax = 0.5;
    }
}
