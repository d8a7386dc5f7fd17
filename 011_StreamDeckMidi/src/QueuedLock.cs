using System;
using System.Threading;
using System.Threading.Tasks;
using StreamDeckLogger;

public sealed class QueuedLock : IDisposable
{
	private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
	private readonly object lockObject = new object();
	private bool disposedValue;
	/// <summary>
	/// A timed-out wait returns false instead of blocking forever; callers must check the result
	/// and skip their work.
	/// </summary>
	private const int maxWait = 1000; // 1 second maximum wait until we discard this and move on
	private bool isLocked;

	public async Task<bool> Enter()
	{
		try
		{
			// isLocked is shared per instance, so only a successful wait sets it; a timed-out
			// caller leaves the holder's flag alone.
			bool acquired = await semaphore.WaitAsync(maxWait);
			if (acquired)
				isLocked = true;
			return acquired;
		}
		catch (Exception ex)
		{
			MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"QueuedLock:Enter [Exception:{ex}]");
		}
		return false;

	}

	/// <summary>
	/// Releases only when the last Enter succeeded, so calling Exit after a failed Enter never
	/// raises the count above one.
	/// </summary>
	public void Exit()
	{
		try
		{
			if (isLocked)
			{
				semaphore.Release();
				isLocked = false;
			}
		}
		catch (Exception ex)
		{
			MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"QueuedLock:Exit [Exception:{ex}]");
		}
	}

	/// <summary>
	/// Only the semaphore needs disposing; the flag makes repeated Dispose calls harmless.
	/// </summary>
	private void Dispose(bool disposing)
	{
		if (!disposedValue)
		{
			if (disposing)
				semaphore?.Dispose();

			disposedValue = true;
		}
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}
}

/// <summary>
/// Monitor-based variant: ownership is per thread, so Exit must run on the thread that entered, and
/// it is not usable across await.
/// </summary>
public sealed class QueuedLock2
{
	private object innerLock = new object();
	private const int maxWait = 1000; // 1 second maximum wait until we discard this and move on

	public bool Enter()
	{
		bool lockTaken = false;
		try
		{
			System.Threading.Monitor.TryEnter(innerLock, TimeSpan.FromMilliseconds(maxWait), ref lockTaken);
			return lockTaken;
		}
		catch (Exception ex)
		{
			MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"QueuedLock2:Enter [Exception:{ex}]");
		}
		// Still false after an exception here, so callers treat it like a timeout.
		return lockTaken;
	}

	public void Exit()
	{
		try
		{
			// Without a matching successful Enter this throws SynchronizationLockException, which
			// is only logged.
			System.Threading.Monitor.Exit(innerLock);
		}
		catch (Exception ex)
		{
			MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"QueuedLock2:Exit [Exception:{ex}]");
		}
	}
}
