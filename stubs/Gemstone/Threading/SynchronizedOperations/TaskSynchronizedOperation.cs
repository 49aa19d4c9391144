// Stand-in for the outside library's task-based synchronized operation
// (Gemstone.Threading.SynchronizedOperations.TaskSynchronizedOperation): an asynchronous action run on the
// thread pool, never twice at once; a request made while it runs gives exactly one more run after it.

namespace Gemstone.Threading.SynchronizedOperations;

/// <summary>
/// Runs an asynchronous action, one run at a time.
/// </summary>
public class TaskSynchronizedOperation(Func<Task> action, Action<Exception>? exceptionAction = null)
{
    private const int Idle = 0, Running = 1, Pending = 2;
    private int m_state;

    /// <summary>
    /// Starts a run when none is in progress, else asks for one more run after it.
    /// </summary>
    public void RunAsync()
    {
        if (Interlocked.CompareExchange(ref m_state, Running, Idle) == Idle)
            _ = Task.Run(Run);
        else
            Interlocked.CompareExchange(ref m_state, Pending, Running);
    }

    private async Task Run()
    {
        do
        {
            try
            {
                await action();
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
