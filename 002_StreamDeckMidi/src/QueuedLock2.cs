using BarRaider.SdTools;
using System;

/// <summary>
/// Synchronous variant on Monitor with the same one-second limit; only the thread that entered may
/// call Exit.
/// </summary>
public sealed class QueuedLock2
{
    private object innerLock = new object();
    private const int maxWait = 1000;

    public bool Enter()
    {
        bool acquired = false;
        try
        {
            // TryEnter sets acquired, so a timeout returns false instead of throwing.
            System.Threading.Monitor.TryEnter(innerLock, TimeSpan.FromMilliseconds(maxWait), ref acquired);
            return acquired;
        }
        catch (Exception ex)
        {
            StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"QueuedLock2:Enter [Exception:{ex}]");
        }
        return acquired;
    }

    public void Exit()
    {
        try
        {
            // Exit without owning the lock makes Monitor throw, which is logged and swallowed.
            System.Threading.Monitor.Exit(innerLock);
        }
        catch (Exception ex)
        {
            StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"QueuedLock2:Exit [Exception:{ex}]");
        }
    }
}
