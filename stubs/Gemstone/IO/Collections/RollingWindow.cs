// Stand-in for the outside library's rolling window (Gemstone.IO.Collections.RollingWindow<T>).

using System.Collections;

namespace Gemstone.IO.Collections;

/// <summary>
/// The newest values up to a fixed capacity; adding to a full window drops its oldest value.
/// Enumerates oldest first.
/// </summary>
public class RollingWindow<T>(int capacity) : IEnumerable<T>
{
    private readonly Queue<T> m_values = new(capacity);

    /// <summary>Gets the most values held.</summary>
    public int Capacity { get; } = capacity;

    /// <summary>Adds a value, dropping the oldest when the window is full.</summary>
    public void Add(T value)
    {
        if (m_values.Count >= Capacity)
            m_values.Dequeue();

        m_values.Enqueue(value);
    }

    public IEnumerator<T> GetEnumerator() => m_values.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
