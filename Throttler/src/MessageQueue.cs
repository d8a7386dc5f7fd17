/*
 * Runs a handler on one dedicated background thread for items posted from any thread. In the
 * default coalescing mode only the newest unhandled item is kept, so a burst of Enqueue calls may
 * be handled once, with the last value. Otherwise items go through a ConcurrentQueue and are
 * handled in order. Enqueue stores the item and sets an AutoResetEvent; the worker drains, then
 * waits on that event or on the token cancelled by Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Throttler;

public sealed class MessageQueue<T> : IDisposable
{
    private readonly Thread _worker;
    private readonly CancellationTokenSource _cts = new CancellationTokenSource();
    private readonly AutoResetEvent _signal = new AutoResetEvent(false);
    private readonly Action<T> _handler;
    private readonly Action<Exception> _onError;
    private readonly bool _keepOnlyLatest;
    private readonly object _gate = new object();

    private bool _hasLatest;
    private T _latestItem = default(T);

    // Used when NOT coalescing
    private readonly ConcurrentQueue<T> _queue = new ConcurrentQueue<T>();

    public MessageQueue(Action<T> handler,
                        bool keepOnlyLatest = true,
                        string name = null,
                        Action<Exception> onError = null)
    {
        _handler = handler ?? throw new ArgumentNullException("handler");
        _keepOnlyLatest = keepOnlyLatest;
        _onError = onError;

        // The worker starts at once; as a background thread it does not keep the process alive.
        _worker = new Thread(WorkerLoop)
        {
            IsBackground = true,
            Name = name ?? ("MessageQueue<" + typeof(T).Name + ">")
        };
        _worker.Start();
    }

    /// <summary>Enqueue a message. If KeepOnlyLatest is true, replaces any pending message.</summary>
    public void Enqueue(T item)
    {
        if (_keepOnlyLatest)
        {
            lock (_gate)
            {
                _latestItem = item;
                _hasLatest = true;
            }
        }
        else
        {
            _queue.Enqueue(item);
        }

        _signal.Set();
    }

    /// <summary>
    /// Turns false as soon as the worker takes the item, even while the handler is still running on
    /// it.
    /// </summary>
    public bool HasPending
    {
        get
        {
            if (_keepOnlyLatest)
            {
                lock (_gate) return _hasLatest;
            }
            return !_queue.IsEmpty;
        }
    }

    /// <summary>
    /// Drops items not yet taken; a handler call already running is not stopped.
    /// </summary>
    public void Clear()
    {
        if (_keepOnlyLatest)
        {
            lock (_gate)
            {
                _latestItem = default(T);
                _hasLatest = false;
            }
        }
        else
        {
            T tmp;
            while (_queue.TryDequeue(out tmp)) { /* drop */ }
        }
    }

    private void WorkerLoop()
    {
        var token = _cts.Token;

        while (true)
        {
            try
            {
                // Process as many as we can
                if (_keepOnlyLatest)
                {
                    T item = default(T);
                    bool have = false;
                    lock (_gate)
                    {
                        if (_hasLatest)
                        {
                            item = _latestItem;
                            have = true;
                            _hasLatest = false;
                            _latestItem = default(T);
                        }
                    }
                    if (have) _handler(item);
                }
                else
                {
                    T item;
                    while (_queue.TryDequeue(out item))
                        _handler(item);
                }

                // Wait until signaled or cancelled
                int idx = WaitHandle.WaitAny(new WaitHandle[] { token.WaitHandle, _signal });
                // A set signal and a cancellation together can return index 1, hence the extra
                // token check.
                if (idx == 0 || token.IsCancellationRequested)
                    break;
            }
            catch (ThreadAbortException) { /* exit quietly */ break; }
            catch (ObjectDisposedException) { break; }
            catch (InvalidOperationException) { break; }
            catch (Exception ex)
            {
                try { if (_onError != null) _onError(ex); } catch { }
                // keep looping
            }
        }
    }

    public void Dispose()
    {
        // Request cooperative shutdown
        try
        {
            _cts.Cancel();
            _signal.Set();

            // Give it a moment; avoid Abort() in new .NET
            if (_worker.IsAlive)
            {
                // Waits up to 500 ms. If a handler is still running, Interrupt only takes effect
                // when the thread next blocks. The event and token source are disposed in either
                // case.
                if (!_worker.Join(500))
                {
                    // Last resort: if still stuck, interrupt the worker's wait
                    try { _worker.Interrupt(); } catch { }
                }
            }
        }
        catch { }
        finally
        {
            _signal.Dispose();
            _cts.Dispose();
        }
    }
}
