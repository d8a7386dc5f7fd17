using BarRaider.SdTools;
using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Async lock with a one-second limit: Enter returns false on timeout instead of waiting forever.
/// </summary>
public sealed class QueuedLock : IDisposable
{
    private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
    private readonly object lockObject = new object();
    private bool disposedValue;
    private const int maxWait = 1000;
    private bool isLocked = false;

    /// <summary>
    /// Callers must check the result; false means the lock was not taken and they must not touch
    /// the guarded state.
    /// </summary>
    public async Task<bool> Enter()
    {
        try
        {
            // The flag is shared by all callers, so only a successful wait sets it; a failed
            // wait leaves it as the current holder set it.
            bool acquired = await semaphore.WaitAsync(maxWait);
            if (acquired)
            {
                isLocked = true;
            }
            return acquired;
        }
        catch (Exception ex)
        {
            StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"QueuedLock:Enter [Exception:{ex}]");
        }
        return false;
    }

    public void Exit()
    {
        try
        {
            // Exit is a no-op unless the flag says the lock is held, so a call after a timed-out
            // Enter does not release it.
            if (isLocked)
            {
                semaphore.Release();
                isLocked = false;
            }
        }
        catch (Exception ex)
        {
            StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"QueuedLock:Exit [Exception:{ex}]");
        }
    }



    #region IDisposable Support

    /// <summary>
    /// Nothing is released here; the semaphore is left as is and only the disposed flag is set.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
            }


            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion
}
