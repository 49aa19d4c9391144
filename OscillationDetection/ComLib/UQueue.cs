using System;
using System.Collections;
using System.Collections.Generic;

namespace OscillationDetection.ComLib;

/// <summary>
/// Simple circular queue with no memory management.  
/// For example: realtime process such as sound
/// and signal process. It works well for that kind
/// of programs, no memory management needed. For every
/// signal system, it is running periodically. FFT, 
/// filter, speech or video compression. 
/// It does not matter what type of signal.
/// The advantage of this Q is no list reallocation, no garbage.
/// </summary>
/// <typeparam name="T">Queue element type</typeparam>
public class UQueue<T>: IEnumerable<T> {
    /// <summary>
    /// How many Objs are in the queue
    /// </summary>
    int m_count;

    /// <summary>
    /// This is where we will store all the data we need
    /// </summary>
    List<T> m_data;
    private int m_dataCap;

    /// <summary>
    /// Guards Push; it outlives the lists that Resize puts in place of m_data.
    /// </summary>
    private readonly Lock m_pushLock = new();

    /// <summary>
    /// Starting position of the logical data in "data".
    /// </summary>
    int m_tailIndex;

    /// <summary>
    /// Dynamically maintained internal representation of the number of chandges in this queue. Used by enumerators for validation.
    /// </summary>
    int m_version = 0;

    /// <summary>
    /// Constructor, with default capacity of 7.
    /// </summary>
    public UQueue() {
        m_tailIndex = 0;
        m_dataCap = 7;
        m_data = new List<T>(m_dataCap);
        m_count = 0;
        m_version = 0;
        // The next line is needed for List.
        for (int i = 0; i < m_dataCap; i++)
            m_data.Add(default(T));
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="capacity">Initial capacity of the queue</param>
    public UQueue(int capacity) {
        m_tailIndex = 0;
        m_dataCap = capacity;
        m_count = 0;
        m_version = 0;
        m_data = new List<T>(m_dataCap);
        // A List constructed with a capacity still has Count 0 and its indexer would throw, so
        // every slot is filled with a default.
        for (int i = 0; i < m_dataCap; i++)
            m_data.Add(default(T));
    }

    /// <summary>
    /// Get number of objects in Q.
    /// </summary>
    public int Count
    {
        get { return (m_count); }
        // Every change of the count bumps the version, and the enumerator compares against it. The
        // version wraps to 0 before reaching Int32.MaxValue, so the increment never overflows.
        // Writes through the indexer do not change it.
        private set {
            m_count = value;
            m_version++;
            if (m_version > Int32.MaxValue - 2)
                m_version = 0;
        }
    }
    
    /// <summary>
    /// Get the first inserted item. 
    /// This object is not removed from the queue, just 
    /// a reference.
    /// </summary>
    public T Tail
    {
        get {
            // An empty queue returns default, so callers cannot tell empty apart from a stored
            // default.
            if (Count <= 0) return default(T);
            return m_data[m_tailIndex];
        }
    }

    /// <summary>
    /// Get the last inserted item.
    /// This object is not removed from the queue.
    /// </summary>
    public T Head
    {
        get {
            if (Count <= 0) return default(T);
            // With capacity 7, tail 5 and count 3, the head is at (5+3-1)%7 = 0.
            return m_data[(m_tailIndex + Count - 1) % m_dataCap];
        }
    }

    /// <summary>
    /// Access data on index of [0, count-1]
    /// </summary>
    public T this[int index]
    {
        get {
            // Out-of-range reads return default, while the setter throws.
            if (index < 0 || index >= Count) return default(T);
            return m_data[(m_tailIndex + index) % m_dataCap];
        }
        private set {
            if (index < 0 || index >= Count) throw new IndexOutOfRangeException();
            m_data[(m_tailIndex + index) % m_dataCap] = value;
        }
    }

    /// <summary>
    /// Return the enumerator object. Used by foreach statement.
    /// </summary>
    /// <returns>Enumerator</returns>
    public IEnumerator<T> GetEnumerator() {
        // This iterator re-reads Count on each step and does no version check.
        for(int i = 0; i < Count; i++)
            yield return this[i];
    }

    /// <summary>
    /// Return the enumerator obkect.
    /// </summary>
    /// <returns>Enumerator</returns>
    IEnumerator IEnumerable.GetEnumerator() {
        return GetEnumerator();
    }

    /// <summary>
    /// Push one item into the Q as head. Resize as needed
    /// </summary>
    /// <param name="oneItem">One item to push</param>
    /// <returns>Returns true if successful</returns>
    public virtual bool Push(T oneItem) {
        lock (m_pushLock) {
            // Resize runs first so the slot written below is free. It grows when at most one slot
            // is free, so after a push at least one slot stays empty (but after the first push
            // into a queue made with capacity 0).
            Resize();
            // The new item goes just past the head. With capacity 7, tail 5 and count 3, it lands
            // at (5+3)%7 = 1.
            m_data[(m_tailIndex + Count) % m_dataCap] = oneItem;
            Count++;
            T head = Head;
            if(head == null)
                Count = Count;
        }
        return (true);
    }

    /// <summary>
    /// State of memory. A count on number of elements in data container.
    /// </summary>
    /// <returns>The number of element in internal data container.</returns>
    public virtual int GetMemoryObjCount() { return (m_data.Count); }

    /// <summary>
    /// Pop the tail (first enqueued item) off the Q.
    /// </summary>
    public virtual void Pop() {
        if (Count <= 0)
            return;
        // The slot is cleared so the storage does not keep the removed item.
        m_data[m_tailIndex] = default(T);          // clear this spot.
        // The tail wraps around, so with capacity 7 a tail at 6 moves to 0.
        m_tailIndex = (m_tailIndex + 1) % m_dataCap;
        Count--;
        return;
    }

    /// <summary>
    /// remove the head (last enqueued item) from the queue
    /// </summary>
    public virtual void PopHead() {
        if(Count <= 0)
            return;
        // The tail stays where it is; only the count shrinks.
        m_data[(m_tailIndex + Count - 1) % m_dataCap] = default(T);        // clear this spot
        Count--;
    }

    /// <summary>
    /// Clean up everything, same as constructor.
    /// </summary>
    public virtual void Clear() {
        // Slots are cleared while Count still holds the old value, because the setter rejects
        // indices at or beyond Count.
        for (int i = 0; i < Count; i++)
            this[i] = default(T);
        m_tailIndex = 0;
        Count= 0;
    }
    
    /// <summary>
    /// Private resize, called before each push.
    /// </summary>
    private void Resize() {
            // allocate a new list only when needed
            if (m_dataCap-Count <=1) {
                // The copy must happen before m_tailIndex and m_dataCap change, because it
                // enumerates through the indexer using the old tail and capacity.
                var newData = new List<T>(m_dataCap*2+1);
                newData.AddRange(this);
                // This pads with defaults. With capacity 7 and count 6, it adds 9 defaults to 6
                // items, giving 15 elements, and m_dataCap becomes 15 (1 from a capacity of 0).
                for(int i = m_dataCap*2-newData.Count;i >= 0; i--)
                    newData.Add(default(T));
                // The copy starts with the tail item, so the tail now sits at index 0.
                m_tailIndex = 0;
                m_data.Clear();
                m_data = newData;
                m_dataCap = m_dataCap * 2 + 1;
            }
    }

    /// <summary>
    /// Enumerator is a helper that allows external code 
    /// to iterate only over non empty elements in the array
    /// </summary>
    public struct Enumerator : IEnumerator<T> {
        
        /// <summary>
        /// The version is captured once here, so any count change afterwards makes MoveNext and
        /// Current throw.
        /// </summary>
        private readonly int m_localVersion;
        private readonly UQueue<T> m_queue;
        private int m_localIndex;
        // internal object reference
        private T m_current;

        /// <summary>
        /// Constructor of the enumerator- only intialize reference to the queue.
        /// There is no reset on the list.
        /// </summary>
        /// <param name="q">Queue</param>
        internal Enumerator(UQueue<T> q) {
            m_queue = q;
            m_localVersion = q.m_version;
            // The index starts before the first element, so the first MoveNext reads index 0.
            m_localIndex = -1;
            m_current = default(T);
        }

        /// <summary>
        /// Iterates to the next element in the underlying collection.
        /// </summary>
        /// <returns>true if the enumerator was succenssfully advanced to the next element; false if the enumerator has passed the end of the collection.</returns>
        public bool MoveNext() {
            CheckVersion();
            m_localIndex++;
            if (m_localIndex >= m_queue.Count) {
                m_current = default(T);
                return false;
            }

            m_current = m_queue[m_localIndex];
            return true;
        }

        /// <summary>
        /// Gets the element at the current position of the enumerator.
        /// </summary>
        public T Current
        {
            get {
                CheckVersion();
                if (m_localIndex >= m_queue.Count)
                    throw new IndexOutOfRangeException();
                return m_current;
            }
        }

        /// <summary>
        /// Gets the element at the current position of the enumerator.
        /// </summary>
        object IEnumerator.Current
        {
            get { return (Current); }
        }

        /// <summary>
        /// Nothing to release.
        /// </summary>
        public void Dispose() {
        }
        
        /// <summary>
        /// make sure the Queu hasn't changed.
        /// </summary>
        private void CheckVersion() {
            if (m_localVersion != m_queue.m_version)
                throw new Exception("The queue changed during the enumeration.");
        }

        /// <summary>
        /// Resets the enumerator to the first element in the collection. Not implemented.
        /// </summary>
        public void Reset() {
            // To restart an enumeration, create a new enumerator.
            throw new NotImplementedException();
        }
    }
}
