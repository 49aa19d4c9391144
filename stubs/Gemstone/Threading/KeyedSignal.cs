// Stand-in for the outside library's keyed signal (Gemstone.Threading.KeyedSignal): tasks that wait for a
// value under a key and are completed, off the signalling thread, by TrySignal.

namespace Gemstone.Threading;

/// <summary>
/// Waiters keyed by <typeparamref name="TKey"/>, each completed with the value signalled for its key.
/// </summary>
public class KeyedSignal<TKey, TValue> : IDisposable where TKey : notnull
{
    private readonly Dictionary<TKey, List<TaskCompletionSource<TValue>>> m_waiters = new();
    private bool m_disposed;

    /// <summary>
    /// Registers a waiter for <paramref name="key"/>; the task is cancelled (and the waiter removed) when
    /// <paramref name="cancellationToken"/> is.
    /// </summary>
    public Task<TValue> WaitAsync(TKey key, CancellationToken cancellationToken)
    {
        TaskCompletionSource<TValue> waiter = new(TaskCreationOptions.RunContinuationsAsynchronously);

        lock (m_waiters)
        {
            ObjectDisposedException.ThrowIf(m_disposed, this);

            if (!m_waiters.TryGetValue(key, out List<TaskCompletionSource<TValue>>? waiters))
                m_waiters[key] = waiters = [];

            waiters.Add(waiter);
        }

        if (cancellationToken.CanBeCanceled)
        {
            CancellationTokenRegistration registration = cancellationToken.Register(() =>
            {
                if (Remove(key, waiter))
                    waiter.TrySetCanceled(cancellationToken);
            });

            waiter.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        }

        return waiter.Task;
    }

    /// <summary>
    /// Completes every waiter of <paramref name="key"/> with <paramref name="value"/>; false when there was none.
    /// </summary>
    public bool TrySignal(TKey key, TValue value)
    {
        List<TaskCompletionSource<TValue>>? waiters;

        lock (m_waiters)
        {
            if (!m_waiters.Remove(key, out waiters))
                return false;
        }

        foreach (TaskCompletionSource<TValue> waiter in waiters)
            waiter.TrySetResult(value);

        return waiters.Count > 0;
    }

    /// <summary>
    /// Fails every pending waiter with <see cref="ObjectDisposedException"/>.
    /// </summary>
    public void Dispose()
    {
        List<TaskCompletionSource<TValue>> waiters;

        lock (m_waiters)
        {
            if (m_disposed)
                return;

            m_disposed = true;
            waiters = m_waiters.Values.SelectMany(list => list).ToList();
            m_waiters.Clear();
        }

        foreach (TaskCompletionSource<TValue> waiter in waiters)
            waiter.TrySetException(new ObjectDisposedException(GetType().Name));

        GC.SuppressFinalize(this);
    }

    private bool Remove(TKey key, TaskCompletionSource<TValue> waiter)
    {
        lock (m_waiters)
        {
            if (!m_waiters.TryGetValue(key, out List<TaskCompletionSource<TValue>>? waiters) || !waiters.Remove(waiter))
                return false;

            if (waiters.Count == 0)
                m_waiters.Remove(key);

            return true;
        }
    }
}
