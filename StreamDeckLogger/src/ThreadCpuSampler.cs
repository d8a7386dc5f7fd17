/*
 * Measures which threads of the current process use CPU, through an EventPipe session with the
 * runtime's sample profiler. Start launches two tasks that share a CancellationTokenSource. The
 * pump counts profiler events per OS thread id into _counts, and the reporter wakes every
 * interval, logs the busiest threads by share of samples and resets the counts. Stop cancels both,
 * waits briefly and clears the state so Start can run again; names from NameCurrentThread label
 * the report.
 */
using Microsoft.Diagnostics.NETCore.Client;
using Microsoft.Diagnostics.Tracing;
using System.Collections.Concurrent;
using System.Diagnostics.Tracing;
using System.Runtime.InteropServices;

namespace StreamDeckLogger;

public static class ThreadCpuSampler
{
    public static bool IsRunning => _pump != null;
    /// <summary>
    /// Any failure, such as the native call being unavailable, is swallowed and the thread simply
    /// stays unnamed.
    /// </summary>
    public static void NameCurrentThread(string name)
    {
        // Keyed by the OS thread id, which is the id the samples carry.
        try { _friendlyNames[OperatingSystem.IsWindows() ? GetCurrentThreadId() : OperatingSystem.IsMacOS() ? MacThreadId() : gettid()] = name; } catch { }
    }

    [DllImport("kernel32.dll")] private static extern int GetCurrentThreadId();
    [DllImport("libc")] private static extern int gettid();
    [DllImport("libc")] private static extern int pthread_threadid_np(IntPtr thread, out long id);
    /// <summary>
    /// The 64-bit id is cast to int so it can share keys with the other platforms.
    /// </summary>
    private static int MacThreadId() { pthread_threadid_np(IntPtr.Zero, out long id); return (int)id; }

    /// <summary>
    /// Samples per OS thread id since the reporter's last reset.
    /// </summary>
    private static readonly ConcurrentDictionary<int, long> _counts = new();
    private static readonly ConcurrentDictionary<int, string> _friendlyNames = new();

    private static CancellationTokenSource? _cts;
    private static Task? _pump;
    private static Task? _reporter;

    public static void Start(TimeSpan reportInterval, int topN = 5, Action<string>? log = null)
    {
        // Only one session runs at a time. A second Start while running is ignored, including its
        // interval and topN.
        if (_pump != null) return;
        _cts = new CancellationTokenSource();
        _pump = Task.Run(() =>
        {
            EventPipeSession? session = null;
            try
            {
                var client = new DiagnosticsClient(Environment.ProcessId);

                var providers = new[]
                {
                    new EventPipeProvider(
                        "Microsoft-DotNETCore-SampleProfiler",
                        EventLevel.Informational,
                        0xF00000000000)
                };

                // circularBufferMB = 256 to keep some history (optional)
                session = client.StartEventPipeSession(providers, requestRundown: false, circularBufferMB: 256);
                // Cancelling stops the session, which ends the event stream and lets
                // source.Process() return so the pump finishes.
                using var stopReg = _cts.Token.Register(() => { try { session?.Stop(); } catch { } });

                using var source = new EventPipeEventSource(session.EventStream);

                source.Dynamic.All += e =>
                {
                    if (_cts.IsCancellationRequested) return;

                    if (e.ProviderName == "Microsoft-DotNETCore-SampleProfiler")
                    {
                        // AddOrUpdate increments atomically, because the reporter reads and resets
                        // the same dictionary at the same time.
                        _counts.AddOrUpdate(e.ThreadID, 1L, (_, v) => v + 1);
                    }
                };

                source.Process();
            }
            catch (Exception ex)
            {
                (log ?? Console.WriteLine)("[ThreadCpuSampler] " + ex.Message);
            }
            finally
            {
                try { session?.Stop(); } catch { }
                try { session?.Dispose(); } catch { }
            }
        }, _cts.Token);

        _reporter = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(reportInterval, _cts.Token).ConfigureAwait(false);

                    var snapshot = _counts.ToArray();
                    if (snapshot.Length == 0) continue;

                    var top = snapshot
                        .OrderByDescending(kv => kv.Value)
                        .Take(topN)
                        .ToList();

                    // Reset rate counters
                    foreach (var kv in snapshot)
                        _counts.TryUpdate(kv.Key, 0, kv.Value);

                    var total = snapshot.Sum(kv => kv.Value);
                    var lines = top.Select(kv =>
                    {
                        var tid = kv.Key;
                        // This is the share of all samples in the snapshot, so 50 of 200 gives
                        // 25.0%. Reset threads stay in the dictionary with 0, so total can be 0,
                        // and then each thread shows 0%.
                        var pct = total > 0 ? (kv.Value * 100.0 / total) : 0;
                        _friendlyNames.TryGetValue(tid, out var name);
                        return $"{tid,6}  {pct,6:0.0}%  samples={kv.Value,6}  {name ?? ""}";
                    });

                    (log ?? Console.WriteLine)("Top threads by CPU (sample share) since last interval:\n" +
                                               "  TID       %    Samples  Name\n" +
                                               string.Join("\n", lines));
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    (log ?? Console.WriteLine)("[ThreadCpuSampler] Reporter error: " + ex.Message);
                }
            }
        }, _cts.Token);
    }

    public static void Stop()
    {
        try
        {
            _cts?.Cancel();
            // Waits at most 2000 ms and swallows exceptions from the cancelled tasks. The finally
            // block clears the state either way, so IsRunning turns false.
            Task.WaitAll(new[] { _pump, _reporter }.Where(t => t != null).ToArray()!, 2000);
        }
        catch { }
        finally
        {
            _pump = null; _reporter = null; _cts?.Dispose(); _cts = null;
            _counts.Clear();
        }
    }
}
