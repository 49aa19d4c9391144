// Stand-in for the outside library's long-running synchronized operation
// (Gemstone.Threading.SynchronizedOperations.LongSynchronizedOperation): an action run on a thread of its
// own, never twice at once; a request made while it runs gives exactly one more run after it.

namespace Gemstone.Threading.SynchronizedOperations;

/// <summary>
/// Runs an action on a dedicated thread, one run at a time.
/// </summary>
public class LongSynchronizedOperation(Action action, Action<Exception>? exceptionAction = null)
{
    private const int Idle = 0, Running = 1, Pending = 2;
    private int m_state;

    /// <summary>
    /// Starts a run on a new thread when none is in progress, else asks for one more run after it.
    /// </summary>
    public void RunAsync()
    {
        if (Interlocked.CompareExchange(ref m_state, Running, Idle) == Idle)
            new Thread(Run) { IsBackground = true, Name = nameof(LongSynchronizedOperation) }.Start();
        else
            Interlocked.CompareExchange(ref m_state, Pending, Running);
    }

    /// <summary>Starts a run on a new thread only when none is in progress.</summary>
    public void TryRunAsync()
    {
        if (Interlocked.CompareExchange(ref m_state, Running, Idle) == Idle)
            new Thread(Run) { IsBackground = true, Name = nameof(LongSynchronizedOperation) }.Start();
    }

    private void Run()
    {
        do
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                exceptionAction?.Invoke(ex);
            }
        }
        // A request during the run left the state Pending: run again; else go back to Idle.
        while (Interlocked.CompareExchange(ref m_state, Idle, Running) == Pending && Interlocked.Exchange(ref m_state, Running) == Pending);
    }
}
