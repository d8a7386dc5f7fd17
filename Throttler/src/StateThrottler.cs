/*
 * Sends a key's on/off state to Stream Deck from a dedicated thread, keeping only the latest
 * requested value. SetState compares the request with the last state sent and the one pending,
 * stores it in NextStateToShow under stateLock, and signals StateContinue. The thread then wakes,
 * sends the pending state as 1 or 0, and clears it. Dispose cancels the token the thread waits on,
 * which ends its loop.
 */
using BarRaider.SdTools;
using StreamDeckLogger;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Throttler;

public class StateThrottler : IDisposable
{
    /// <summary>
    /// Pending value, or null when nothing waits; the next wake of StateHandler consumes a non-null
    /// value.
    /// </summary>
    private bool? NextStateToShow;
    /// <summary>
    /// Null means unknown: at start and after a failed send, so either state is then accepted.
    /// </summary>
    private bool? LatestStateShown = null;

    private Thread StateThread = null;
    private object stateLock = new object();
    private AutoResetEvent StateContinue = new AutoResetEvent(false);  // Create an AutoResetEvent and set it to non-signaled

    private CancellationTokenSource StateThreadToken;
    private string Position;
    private SDConnection Connection;

    public StateThrottler(SDConnection connection, string _position)
    {
        Connection = connection;
        Position = _position;

        StateThreadToken = new CancellationTokenSource();
        StateThread = new Thread(StateHandler);
        StateThread.Start(StateThreadToken.Token);
    }

    public StateThrottler(ISDConnection connection, string _position)
    {
        // Throws InvalidCastException unless the connection is an SDConnection.
        Connection = (SDConnection)connection;
        Position = _position;

        StateThreadToken = new CancellationTokenSource();
        StateThread = new Thread(StateHandler);
        StateThread.Start(StateThreadToken.Token);
    }


    public bool SetState(bool state, bool force = false)
    {
        bool updated = false;
        lock (stateLock)
        {
            // Comparisons use nullable values, so while LatestStateShown is null both true and
            // false differ from it. force skips only this check, not the pending-value check.
            if (force || (state != LatestStateShown))
            {
                if (state == NextStateToShow)
                {
                    if (MyLogger.ShouldILog)
                        MyLogger.Log(TracingLevel.DEBUG, $"StateThrottler:SetState [{Connection.ContextId} same state as next, ignoring: State({state})]");
                }
                else
                {
                    if (MyLogger.ShouldILog)
                        MyLogger.Log(TracingLevel.DEBUG, $"StateThrottler:SetState [{Connection.ContextId} setting state as next to set: State({state})]");
                    NextStateToShow = state;
                    updated = true;
                }
            }
            else
            {
                if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.DEBUG, $"StateThrottler:SetState [{Connection.ContextId} same state as last, ignoring: State({state})]");
                // Asking for the state already shown cancels a pending opposite one. Example: with
                // true shown, SetState(false) queues false; SetState(true) before the thread wakes
                // clears it, and nothing is sent.
                NextStateToShow = null;
            }
        }

        // Set outside the lock; several sets before the thread wakes collapse into one wake, which
        // sends the newest value.
        if (updated) StateContinue.Set();
        return updated;
    }

    private void StateHandler(Object token)
    {
        //We expect to be sent a CancellationToken
        try
        {
            CancellationToken cancellationToken = (CancellationToken)token;

            while (true)
            {
                int index = WaitHandle.WaitAny(new WaitHandle[] { cancellationToken.WaitHandle, StateContinue });
                if (index == 0 || cancellationToken.IsCancellationRequested)
                    break;

                lock (stateLock)
                {
                    // A wake with nothing pending, e.g. after a cancelling SetState, does nothing.
                    if (NextStateToShow != null)
                    {
                        LatestStateShown = NextStateToShow;
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"StateThrottler:StateHandler [{Connection.ContextId} setting state '{LatestStateShown}]");
                        // The send is not awaited, and LatestStateShown is updated before it
                        // completes. Only a faulted send runs the continuation, which takes the
                        // lock later and clears LatestStateShown so the same state can be
                        // requested again.
                        Connection.SetStateAsync(LatestStateShown.GetValueOrDefault() ? (uint)1 : (uint)0).ContinueWith(t =>
                        {
                            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, $"StateThrottler:StateHandler [{Connection.ContextId} send failed '{t.Exception}']");
                            lock (stateLock)
                            {
                                LatestStateShown = null;
                            }
                        }, TaskContinuationOptions.OnlyOnFaulted);
                        NextStateToShow = null;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception ends the thread after logging.
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, $"StateThrottler:StateHandler [{Connection.ContextId} Exception '{ex}']");
        }
    }

    #region IDisposable Support
    private bool disposedValue = false; // To detect redundant calls

    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                // Only the token source is released; the thread leaves its wait through the
                // cancellation and is not joined.
                DisposeStateThreadToken();
            }

            disposedValue = true;
        }
    }

    private void DisposeStateThreadToken()
    {
        try
        {
            // Ask the background loop to exit
            StateThreadToken?.Cancel();

            // IMPORTANT:
            // .NET Framework built-in exception handling can still log background-thread exceptions
            // when disposing semaphores/wait primitives, even if we handle them ourselves, even with try-catches. So keep this null-safe and avoid holding references on StreamDeckLogger

            StateThreadToken?.Dispose();
        }
        catch
        {
        }
    }

    // This code added to correctly implement the disposable pattern.
    public void Dispose()
    {
        // Do not change this code. Put cleanup code in Dispose (bool disposing) above.
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    #endregion
}
