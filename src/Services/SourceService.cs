namespace Code.Services;

/// <summary>
/// Guards the project's sources while commands and builds run on them:
/// each run holds a lock, and source updates must wait until no lock is held.
/// </summary>
public class SourceService
{
    private int _lockCount;

    /// <summary>
    /// Holds back source updates until the returned handle is disposed.
    /// </summary>
    public IDisposable LockSourceUpdates()
    {
        Interlocked.Increment(ref _lockCount);
        return new SourceUpdateLock(this);
    }

    private sealed class SourceUpdateLock(SourceService owner) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // Exchange makes Dispose idempotent. Only the first call decrements, so disposing one
            // handle twice cannot drop the count below the number of live handles.
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                Interlocked.Decrement(ref owner._lockCount);
            }
        }
    }
}
