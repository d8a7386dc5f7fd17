using BarRaider.SdTools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace Throttler
{
    public class Throttle
    {
        // Properties
        private static object queueLock = new object();

        private static volatile bool SchedulerStop = false;

        // Queue contains requests that are in the future
        private static List<ImageRequest> ContextIDs = new List<ImageRequest>();
        private static List<ImageRequest> Requests = new List<ImageRequest>();
        public static object RequestLock = new object();
        public static int fps { get; set; }
        
        
        public static int FPSPerButton { get; set; } = 1000; //default to a single frame so first send is immediate

        public enum eThrottleMode
        {
            Legacy,
            Unlimited,
            Framerate,
            FramerateTotal
        };
        private static eThrottleMode _throttleMode = eThrottleMode.Legacy; //default to legacy mode to avoid breaking changes
        public static eThrottleMode ThrottleMode
        {
            get { return _throttleMode; }
            set
            {
                _throttleMode = value;
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Throttle:ThrottleMode [ThrottleMode set to {_throttleMode}]");
            }
        }

        // Global FPS enforcement only applies in FramerateTotal mode
        private static bool ApplyGlobalFps => ThrottleMode == eThrottleMode.FramerateTotal;

        public static int RequestCount => Requests.Count;

        private static ThrottleData Data = new ThrottleData();
        private static int FaderItems = 0;

        private static object UpdateLock = new object();
        private static bool IsInitialized = false;

        // ---- Scheduler state (unified path) ----

        // Pending scheduled items (not yet committed by the scheduler)
        private static readonly List<ScheduledItem> Pending = new List<ScheduledItem>();

        // Committed send times within the last second (used for global FPS enforcement)
        private static readonly List<DateTime> RecentCommitted = new List<DateTime>();

        // Signal to wake the scheduler thread
        private static readonly AutoResetEvent SchedulerEvent = new AutoResetEvent(false);

        // Pointer for scheduling grid (optional; we mostly use a bucket for smoothness)
        private static DateTime schedulePointerUtc = DateTime.UtcNow;

        // Tracking "infinite-ish" reservations (button gap)
        private static DateTime lastScheduleActivityUtc = DateTime.UtcNow;
        private static bool scheduleDirty = false;

        // Token bucket gives us the "start fast then settle" behavior for Framerate mode without catch-up bursts.
        private static double TokenBucketTokens = 0.0;
        private static DateTime TokenBucketUpdatedUtc = DateTime.UtcNow;

        private static Thread? SchedulerThread = null;
        private static bool SchedulerRunning = false;

        // Legacy (V4) state
        private static bool goingFromZero = true;
        private static bool isMaxed = false;

        /// <summary>
        /// Represents a handle to a scheduled image send operation in the throttling scheduler.
        /// </summary>
        /// <remarks>Use this handle to track or cancel a specific scheduled image send. The handle
        /// encapsulates the unique identifier and context for the scheduled operation, supporting lifecycle management
        /// within the throttling infrastructure.</remarks>
        public sealed class ScheduledHandle
        {
            public Guid Id { get; internal set; }
            public string ContextID { get; internal set; }
            internal CancellationTokenSource Cts { get; set; }

            public void Cancel() => CancelScheduled(this);
        }

        private sealed class ScheduledItem
        {
            public Guid Id;
            public string ContextID;
            public DateTime EarliestUtc;       // when we'd like to send (wall time arrival)
            public DateTime SlotUtc;           // assigned send time on the grid
            public Func<CancellationToken, Task> Callback;
            public bool Canceled;
            public bool Committed;             // callback already executed or being executed
            public CancellationTokenSource Cts;
            public DateTime CreatedUtc;
        }

        public static void UpdateConfiguration(ThrottleData data)
        {
            lock (UpdateLock)
            {
                // A copy is stored so later changes to the caller's object do not alter the active
                // settings.
                Data = data.Clone();
            }
        }

        public static void UpdateFaderItems(int faderItems)
        {
            // The value adds to the running total, so callers pass positive or negative deltas.
            FaderItems += faderItems;
        }

        public static int GetDelayToWhenICanSendImage(string contextID)
        {
            switch (ThrottleMode)
            {
                case eThrottleMode.Legacy:
                    return GetDelayToWhenICanSendImageV4(contextID);
                case eThrottleMode.Unlimited:
                    return 0;
                case eThrottleMode.Framerate:
                    return GetDelayToWhenICanSendImageFPSPerButton(contextID);
                case eThrottleMode.FramerateTotal:
                    // In FramerateTotal mode pacing is done by ScheduleImageSend, so this path
                    // never delays.
                    return 0; // FramerateTotal uses a different mechanism via ScheduleImageSend
                default:
                    return GetDelayToWhenICanSendImageV4(contextID);
            }
        }

        public static int GetMaxScheduledDelayMs()
        {
            lock (RequestLock)
            {
                // Scheduled items (scheduled frames)
                var nowUtc = DateTime.UtcNow;
                // Legacy and per-button entries are stored in local time, while scheduled items
                // use UTC. Each is compared against its own clock.
                var nowLocal = DateTime.Now; // Requests use local DateTime.Now when reserving
                // Slots are recomputed first so that newly scheduled items, which still hold
                // MinValue, are counted.
                RecomputeSchedule_NoLock(nowUtc);
                int maxScheduledMs = Pending
                    .Where(p => !p.Canceled && !p.Committed && p.SlotUtc != DateTime.MinValue)
                    .Select(p => (int)Math.Max(0, (p.SlotUtc - nowUtc).TotalMilliseconds))
                    .DefaultIfEmpty(0)
                    .Max();

                // Legacy requests
                ClearOldEntriesFromRequestList();
                int maxLegacyMs = Requests
                    .Where(r => r.AllowedSendTime > nowLocal)
                    .Select(r => (int)(r.AllowedSendTime - nowLocal).TotalMilliseconds)
                    .DefaultIfEmpty(0)
                    .Max();

                return Math.Max(maxScheduledMs, maxLegacyMs);
            }
        }
        private static int GetDelayToWhenICanSendImageFPSPerButton(string contextID)
        {
            lock (RequestLock)
            {
                try
                {
                    // Per-button FPS: each button may send at most once per (1000 / FPSPerButton) ms.
                    // - First send (no prior request): immediate, no delay.
                    // - Subsequent sends: schedule the next slot at (lastAllowed + slot) and return
                    //   the remaining delay if the slot is in the future, else 0 (allow immediate).

                    int fpsPerButton = Math.Max(1, FPSPerButton);
                    // A rate above 1000 would make the division 0, so the slot is clamped to 1 ms.
                    // For example, 30 fps gives 33 ms.
                    int slotMs = Math.Max(1, 1000 / fpsPerButton);

                    // Find the most recent request for this button (any queued/about-to-send entry)
                    var existing = Requests.Where(x => x.ContextID == contextID).LastOrDefault();

                    if (existing != null)
                    {
                        if (existing.AllowedSendTime > DateTime.Now)
                        {
                            // There's a prior send in flight / still within its slot. Wait until allowed.
                            int delayMs = Convert.ToInt32((existing.AllowedSendTime - DateTime.Now).TotalMilliseconds);
                            if (StreamDeckLogger.MyLogger.ShouldILog)
                                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Throttle:FPSButton [{contextID}] waiting to send. Allowed={existing.AllowedSendTime:HH:mm:ss.fff}, delay={delayMs}, pb-fps={fpsPerButton}]");
                            return delayMs;
                        }

                        // Slot elapsed. Reserve the next slot at lastAllowed + slot. If that reservation
                        // is still in the future, return its remaining delay; otherwise allow immediate.
                        var nextAllowed = existing.AllowedSendTime.AddMilliseconds(slotMs);
                        // The reservation advances by one slot from the last allowed time, not
                        // from now. A button that kept sending therefore stays on its grid.
                        if (nextAllowed > DateTime.Now)
                        {
                            int delayMs = Convert.ToInt32((nextAllowed - DateTime.Now).TotalMilliseconds);
                            existing.AllowedSendTime = nextAllowed;
                            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Throttle:FPSButton [{contextID}] enforce gap. Next={existing.AllowedSendTime:HH:mm:ss.fff}, delay={delayMs}, pb-fps={fpsPerButton}]");
                            return delayMs;
                        }

                        // Slot already passed - allow immediate and reset the reservation.
                        existing.AllowedSendTime = DateTime.Now;
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                            StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Throttle:FPSButton [{contextID}] immediate, pb-fps={fpsPerButton}]");
                        return 0;
                    }
                    else
                    {
                        // First send for this button: allow immediately (no delay) and reserve the slot.
                        // Subsequent sends (after AllowedSendTime) will then be limited to one per slot.
                        var newReq = new ImageRequest()
                        {
                            ContextID = contextID,
                            RequestTime = DateTime.Now,
                            AllowedSendTime = DateTime.Now
                        };
                        // Only the first entry per button is added here; later calls mutate it.
                        // ClearOldEntriesFromRequestList drops it one second after its allowed
                        // time.
                        Requests.Add(newReq);

                        if (StreamDeckLogger.MyLogger.ShouldILog)
                            StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Throttle:FPSButton [{contextID}] first send immediate, pb-fps={fpsPerButton}]");
                        return 0;
                    }
                }
                catch (Exception err)
                {
                    StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"Throttle:FPSButton [{contextID}] Exception: {err}");
                    return 0;
                }
            }
        }

        // Soft start controls (Framerate mode only)
        // Fraction of the 1s window used for the burst (e.g. 0.5 means first 0.5s bursty, rest smooth).
        private static double SoftStartFraction => 0.5;
        /// <summary>
        /// The burst is half of one second's frames, with at least 1. For example, fps=30 gives 15
        /// and fps=1 gives 1.
        /// </summary>
        private static int BurstCapacity => Math.Max(1, (int)Math.Floor(fps * SoftStartFraction));
        /// <summary>
        /// This is zero when fps is 0, which makes spaced slots collapse onto each other.
        /// RecomputeSchedule_NoLock avoids that path when fps is 0.
        /// </summary>
        private static double IntervalMs => fps > 0 ? 1000.0 / fps : 0.0;

        // Ensure scheduler thread is running. Assumes RequestLock is held.
        private static void EnsureScheduler_NoLock()
        {
            // Called under RequestLock, so only one scheduler thread is ever started. The bucket
            // starts full, so the first sends go without delay.
            if (SchedulerRunning) return;
            SchedulerStop = false;
            SchedulerRunning = true;
            TokenBucketUpdatedUtc = DateTime.UtcNow;
            TokenBucketTokens = BurstCapacity;
            SchedulerThread = new Thread(SchedulerLoop)
            {
                IsBackground = true,
                Name = "Throttle-Scheduler"
            };
            SchedulerThread.Start();
        }

        // Refill tokens (Framerate mode only) - up to BurstCapacity.
        private static void RefillTokens(DateTime atUtc)
        {
            // With no positive fps the bucket is simply held full.
            if (!(fps > 0))
            {
                TokenBucketTokens = BurstCapacity;
                TokenBucketUpdatedUtc = atUtc;
                return;
            }

            if (atUtc <= TokenBucketUpdatedUtc) return;

            double elapsedSec = (atUtc - TokenBucketUpdatedUtc).TotalSeconds;
            // Refill runs at fps tokens per second and is capped at the burst size. For example,
            // fps=30 after 0.2 s adds 6 tokens.
            TokenBucketTokens = Math.Min(BurstCapacity, TokenBucketTokens + elapsedSec * fps);
            TokenBucketUpdatedUtc = atUtc;
        }

        /// <summary>
        ///   -- UNIFIED API --
        /// Schedule an image send which will be executed by the scheduler when an allowed send slot exists.
        /// Returns a handle which can be used to cancel the scheduled operation.
        ///
        /// Usage:
        ///   var h = Throttle.ScheduleImageSend(contextId, delayBeforeEarliestSend, async (ct) => { ... });
        /// </summary>
        public static ScheduledHandle ScheduleImageSend(string contextID, int earliestDelayMs, Func<CancellationToken, Task> onDue)
        {
            var nowUtc = DateTime.UtcNow;
            // A zero or negative delay means the item may go now.
            var earliest = earliestDelayMs > 0 ? nowUtc.AddMilliseconds(earliestDelayMs) : nowUtc;

            lock (RequestLock)
            {
                EnsureScheduler_NoLock();

                var handle = new ScheduledHandle
                {
                    Id = Guid.NewGuid(),
                    ContextID = contextID,
                    Cts = new CancellationTokenSource()
                };

                var item = new ScheduledItem
                {
                    Id = handle.Id,
                    ContextID = contextID,
                    EarliestUtc = earliest,
                    SlotUtc = DateTime.MinValue,
                    Callback = onDue,
                    Canceled = false,
                    Committed = false,
                    Cts = handle.Cts,
                    CreatedUtc = nowUtc
                };

                Pending.Add(item);
                // Slots are assigned by the scheduler thread when it wakes. The handle is returned
                // before a slot exists.
                scheduleDirty = true;
                lastScheduleActivityUtc = DateTime.UtcNow;
                SchedulerEvent.Set(); // wake scheduler to re-evaluate

                return handle;
            }
        }

        /// <summary>
        /// Cancel a previously scheduled op. If it was already Committed, have no effect.
        /// </summary>
        public static void CancelScheduled(ScheduledHandle handle)
        {
            if (handle == null) return;
            lock (RequestLock)
            {
                // Items that are already committed or removed are ignored, so cancelling late does
                // nothing.
                var item = Pending.FirstOrDefault(x => x.Id == handle.Id);
                if (item != null && !item.Canceled && !item.Committed)
                {
                    item.Canceled = true;

                    try { item.Cts.Cancel(); } catch { }
                    try { item.Cts.Dispose(); } catch { }

                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    {
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG,
                            $"Throttle:Cancel [{item.ContextID}] created={item.CreatedUtc:HH:mm:ss.fff} earliest={item.EarliestUtc:HH:mm:ss.fff} slot={item.SlotUtc:HH:mm:ss.fff} pending(before)={Pending.Count}");
                    }

                    scheduleDirty = true;
                    SchedulerEvent.Set();
                }
            }
        }

        /// <summary>
        /// The main scheduler loop. Wakes up when Pending has items or a result is needed.
        /// It computes an effective send time for each Pending item and runs the callback
        /// of the next due item.
        /// </summary>
        private static void SchedulerLoop()
        {
            while (true)
            {
                if (SchedulerStop) return;

                ScheduledItem? next = null;
                int waitMs = 500; // default max wait if nothing to do (will be raised by next-due item)

                lock (RequestLock)
                {
                    // Housekeeping
                    PruneRecentCommitted_NoLock();
                    // Cancelled items are dropped here, not in CancelScheduled, so the list
                    // changes only in one place per round.
                    Pending.RemoveAll(p => p.Canceled);

                    var now = DateTime.UtcNow;

                    if (scheduleDirty)
                    {
                        RecomputeSchedule_NoLock(now);
                        scheduleDirty = false;
                    }

                    // compute wait to the earliest scheduled item (or default)
                    if (Pending.Count > 0)
                    {
                        next = Pending.Where(p => !p.Committed && !p.Canceled).OrderBy(p => p.SlotUtc).FirstOrDefault();
                        if (next != null && next.SlotUtc != DateTime.MinValue)
                        {
                            // Clamped at zero so an overdue slot makes WaitAny return at once
                            // instead of being passed a negative timeout. An unassigned slot
                            // (MinValue) keeps the 500 ms default, so the loop re-polls rather
                            // than firing.
                            waitMs = Math.Max(0, (int)(next.SlotUtc - now).TotalMilliseconds);
                        }
                    }
                }

                // wait until either the next due time or a new update/cancel happens
                var evtIdx = WaitHandle.WaitAny(
                    new[] { SchedulerEvent },
                    TimeSpan.FromMilliseconds(waitMs));

                if (SchedulerStop) return;

                // A signal means state changed, so the next due item is recomputed before anything
                // fires.
                if (evtIdx == 0)
                {
                    // re-evaluated due to new requests or cancellations - loop again
                    continue;
                }

                // Timeout: the wait expired. Check if any scheduled item is due.
                if (next == null)
                {
                    // Nothing to dispatch this round; loop again to re-evaluate.
                    continue;
                }

                Func<CancellationToken, Task>? callback = null;
                CancellationToken ct = default;
                Guid id = Guid.Empty;
                string? contextId = null;
                DateTime slotUtc = DateTime.MinValue, createdUtc = DateTime.MinValue, earliestUtc = DateTime.MinValue;

                lock (RequestLock)
                {
                    var candidateNow = Pending.FirstOrDefault(p => p.Id == next.Id);
                    if (candidateNow == null || candidateNow.Canceled)
                    {
                        // item removed, re-evaluate
                        continue;
                    }

                    var now = DateTime.UtcNow;
                    // If item is not due yet, re-evaluate (tiny guard for clock skew / timing jitter)
                    if (candidateNow.SlotUtc > now.AddMilliseconds(1))
                    {
                        continue;
                    }

                    // Due! Mark as committed so it can't be canceled reliably afterwards.
                    candidateNow.Committed = true;
                    callback = candidateNow.Callback;
                    ct = candidateNow.Cts.Token;
                    id = candidateNow.Id;
                    contextId = candidateNow.ContextID;
                    slotUtc = candidateNow.SlotUtc;
                    createdUtc = candidateNow.CreatedUtc;
                    earliestUtc = candidateNow.EarliestUtc;
                }

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                {
                    var actualNow = DateTime.UtcNow;
                    int plannedMs = Math.Max(0, (int)(slotUtc - createdUtc).TotalMilliseconds);
                    int actualMs = Math.Max(0, (int)(actualNow - createdUtc).TotalMilliseconds);
                    int latenessMs = (int)(actualNow - slotUtc).TotalMilliseconds;
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG,
                        $"Throttle:Fire [{contextId}] applyGlobal={ApplyGlobalFps} fps={fps} created={createdUtc:HH:mm:ss.fff} earliest={earliestUtc:HH:mm:ss.fff} slot={slotUtc:HH:mm:ss.fff} now={actualNow:HH:mm:ss.fff} planned={plannedMs}ms actual={actualMs}ms lateness={latenessMs}ms");
                }

                // Run callback synchronously to avoid re-entrancy overlap.
                // Do not hold RequestLock while invoking external code.
                try
                {
                    // The task is awaited on this thread, so only one callback runs at a time. A
                    // slow callback delays every later slot, and the next slots are recomputed
                    // only afterwards.
                    callback?.Invoke(ct).GetAwaiter().GetResult();
                }
                catch (OperationCanceledException)
                {
                    // cancelled - fine
                }
                catch (Exception ex)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"Throttle:SchedulerLoop [{contextId}] callback exception: {ex}");
                }
                finally
                {
                    lock (RequestLock)
                    {
                        // Record actual send time for Global FPS accounting (only matters in FramerateTotal mode).
                        if (ApplyGlobalFps)
                        {
                            // The slot time is recorded, not the finish time, so a long callback
                            // does not push the spacing of later sends further out.
                            RecentCommitted.Add(slotUtc == DateTime.MinValue ? DateTime.UtcNow : slotUtc);
                            PruneRecentCommitted_NoLock();
                        }

                        var removed = Pending.FirstOrDefault(p => p.Id == id);
                        if (removed != null)
                        {
                            try { removed.Cts.Dispose(); } catch { }
                        }
                        Pending.RemoveAll(p => p.Id == id);
                        // Pending has changed, so slots are reassigned at once. This lets freed
                        // burst tokens or the next spaced slot take effect before the loop waits
                        // again.
                        RecomputeSchedule_NoLock(DateTime.UtcNow);
                    }
                    lastScheduleActivityUtc = DateTime.UtcNow;
                    SchedulerEvent.Set(); // re-evaluate after commit
                }
            }
        }

        /// <summary>
        /// Update the schedule for all pending items.
        ///
        /// Semantics:
        /// - Non-FramerateTotal modes: EarliestUtc is the authoritative send time; SlotUtc = max(EarliestUtc, nowUtc).
        /// - FramerateTotal (Global FPS) mode: Token-bucket behavior. For the first ~0.5s (BurstCapacity tokens)
        ///   eligible items are allowed to go immediately. Remaining
        ///   tokens are rationed at (1/fps) intervals.
        ///
        /// Assumes RequestLock is held by caller.
        /// </summary>
        private static void RecomputeSchedule_NoLock(DateTime nowUtc)
        {
            // Outside FramerateTotal, or when fps is zero or negative, each item goes at its own
            // earliest time, but never before now. There is no spacing between items.
            if (!ApplyGlobalFps || !(fps > 0))
            {
                foreach (var p in Pending.Where(p => !p.Canceled && !p.Committed))
                    p.SlotUtc = p.EarliestUtc > nowUtc ? p.EarliestUtc : nowUtc;
                return;
            }

            // Framerate token-bucket path:
            // availableImmediateTokens = max(0, burstCapacity - count(recentCommitted within last 1s))
            var windowStart = nowUtc.AddSeconds(-1.0);
            var recentInWindow = RecentCommitted.Count(t => t > windowStart && t <= nowUtc);
            // Burst tokens left equal the capacity minus the sends committed in the last second.
            // For example, fps=30 gives a capacity of 15; after 10 sends in the window, 5 more may
            // go immediately.
            int availableImmediateTokens = Math.Max(0, BurstCapacity - recentInWindow);

            // Next rationed slot begins after the latest of: lastCommitted + interval, now.
            DateTime nextSpacedSlot;
            if (RecentCommitted.Count > 0)
            {
                var lastCommitted = RecentCommitted.Max();
                var afterInterval = lastCommitted.AddMilliseconds(IntervalMs);
                // Spaced sends follow the newest commit by one interval. For example, fps=20 gives
                // 50 ms, so a commit at t=100 ms yields the next spaced slot at 150 ms, or now if
                // that is later.
                nextSpacedSlot = afterInterval > nowUtc ? afterInterval : nowUtc;
            }
            else
            {
                nextSpacedSlot = nowUtc;
            }

            // Ordering by earliest time, then by ContextID with ordinal comparison, makes slot
            // assignment deterministic when arrival times tie.
            var ordered = Pending
                .Where(p => !p.Canceled && !p.Committed)
                .OrderBy(p => p.EarliestUtc)
                .ThenBy(p => p.ContextID, StringComparer.Ordinal)
                .ToList();

            foreach (var item in ordered)
            {
                DateTime assigned;
                // Only items that are already due may use a burst token. Future items always go on
                // the spaced grid, so they cannot take an immediate slot early.
                if (availableImmediateTokens > 0 && item.EarliestUtc <= nowUtc)
                {
                    assigned = nowUtc;
                    availableImmediateTokens--;
                }
                else
                {
                    assigned = item.EarliestUtc > nextSpacedSlot ? item.EarliestUtc : nextSpacedSlot;
                    // Each spaced item pushes the grid forward by one interval, so queued items
                    // come out at intervals of 1000/fps ms.
                    nextSpacedSlot = assigned.AddMilliseconds(IntervalMs);
                }

                item.SlotUtc = assigned;

                if (StreamDeckLogger.MyLogger.ShouldILogLevel3) // extra-verbose
                {
                    int planned = Math.Max(0, (int)(item.SlotUtc - item.CreatedUtc).TotalMilliseconds);
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG,
                        $"Throttle:Assign [{item.ContextID}] fps={fps} burstCap={BurstCapacity} immAvail={availableImmediateTokens} earliest={item.EarliestUtc:HH:mm:ss.fff} slot={item.SlotUtc:HH:mm:ss.fff} delay={planned}ms");
                }
            }
        }

        private static void PruneRecentCommitted_NoLock()
        {
            if (RecentCommitted.Count == 0) return;
            var cutoff = DateTime.UtcNow.AddSeconds(-1.0);
            int removed = RecentCommitted.RemoveAll(t => t < cutoff);
            if (removed > 0 && StreamDeckLogger.MyLogger.ShouldILogLevel3) // extra-verbose
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Throttle:Scheduler [pruned {removed} committed]");
            }
        }

        /// <summary>
        /// Given a set of existing committed times, compute the earliest time t' >= t such that
        /// the next 1 second window contains fewer than maxPerSecond elements. (Sliding window semantic.)
        /// </summary>
        private static DateTime WindowCompliantAfter(List<DateTime> existing, DateTime t)
        {
            if (!(fps > 0)) return t;

            while (true)
            {
                var windowStart = t.AddSeconds(-1.0);
                int count = existing.Count(x => x > windowStart && x <= t);
                if (count < fps) return t;

                var earliestInWindow = existing.Where(x => x > windowStart && x <= t).Min();
                t = earliestInWindow.AddSeconds(1.0);
            }
        }

        private static void ShutdownScheduler()
        {
            Thread? toJoin = null;

            lock (RequestLock)
            {
                if (!SchedulerRunning) return;
                // Pending items are cancelled before the thread is woken, so the loop can find
                // nothing left to fire.
                SchedulerStop = true;

                TokenBucketTokens = 0.0;
                TokenBucketUpdatedUtc = DateTime.UtcNow;

                foreach (var p in Pending.ToList())
                {
                    try { if (!p.Canceled && !p.Committed) p.Canceled = true; } catch { }
                    try { p.Cts.Cancel(); } catch { }
                    try { p.Cts.Dispose(); } catch { }
                }
                Pending.Clear();
                RecentCommitted.Clear();

                // Wake the scheduler so it observes SchedulerStop and exits via return.
                SchedulerEvent.Set();

                toJoin = SchedulerThread;
                SchedulerThread = null;
                SchedulerRunning = false;
            }

            // Join outside of RequestLock to avoid deadlock while the scheduler reacquires the lock.
            try { toJoin?.Join(500); } catch { }

            try { SchedulerEvent?.Set(); } catch { }
        }

        private static DateTime Max(params DateTime[] dts) => dts.Max();

        private static int GetDelayToWhenICanSendImageV4(string contextID)
        {
            lock (RequestLock)
            {

                ClearOldEntriesFromRequestList();
                if (Requests.Count == 0)
                {
                    goingFromZero = true;
                }

                // default - every request is valuable
                int local_FaderItems = FaderItems;
                double minDelay = Data.MinDelay;

                // Max images updated per second depend on the amount of items on the Deck.
                // "Fader" items (X-Key Touch and Pedal) matter more, especially when in the first item row
                double maxUpdatesPerSecond = Data.MaxImageUpdatesPerSecond + (96 - local_FaderItems) / 2;

                isMaxed = Requests.Count > maxUpdatesPerSecond;

                double delay1Addition = Data.Threshold1Multiplier * local_FaderItems / 96.0;
                double delay2Addition = Data.Threshold2Multiplier * local_FaderItems / 96.0;
                double delay3Addition = Data.Threshold3Multiplier * local_FaderItems / 96.0;

                double delay = minDelay;

                // The thresholds are checked in ascending order, so the highest one exceeded sets
                // the delay. The added delay grows with the fader count and the queue size.
                if (Requests.Count > maxUpdatesPerSecond * Data.Threshold1)
                    delay = minDelay + delay1Addition * Convert.ToDouble(Requests.Count) / maxUpdatesPerSecond;

                if (Requests.Count > maxUpdatesPerSecond * Data.Threshold2)
                    delay = minDelay + delay2Addition * Convert.ToDouble(Requests.Count) / maxUpdatesPerSecond;

                if (Requests.Count > maxUpdatesPerSecond * Data.Threshold3)
                    delay = minDelay + delay3Addition * Convert.ToDouble(Requests.Count) / maxUpdatesPerSecond;
                var next = Requests.Where(x => x.ContextID == contextID).LastOrDefault();
                if (next != null)
                {
                    if (next.AllowedSendTime > DateTime.Now)
                    {
                        // Scenario: button 1 has waited its turn and is about to be displayed. It gets placed at the END of the queue.
                        double value = (next.AllowedSendTime - DateTime.Now).TotalMilliseconds;
                        int val2 = Convert.ToInt32(value);
                        if (StreamDeckLogger.MyLogger.ShouldILog)
                            StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Throttle:CanShowImage4 [{contextID}] queue={Requests.Count}, existing. Allowed={next.AllowedSendTime:HH:mm:ss.fff}, delay={val2}, contexIDs={local_FaderItems}]");

                        return val2;
                    }
                    else
                    {
                        // Scenario: button 1 is waiting for the queue to go down. Once the time has passed it'll get recalculated using the this logic.
                        DateTime next2 = next.AllowedSendTime.AddMilliseconds(Data.MinButtonDelay);

                        // Repeat sends from one button are kept at least MinButtonDelay apart,
                        // even when the global delay is lower.
                        if (next2 > DateTime.Now) // Next item exists in the queue and has to wait until
                        {
                            double value = (next2 - DateTime.Now).TotalMilliseconds;
                            delay = Math.Max(delay, Convert.ToInt32(value));
                            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Throttle:CanShowImage4 [{contextID}] min button delay. Allowed={next.AllowedSendTime:HH:mm:ss.fff}, delay={delay}, contexIDs={local_FaderItems}]");

                        }
                        else // Next item exists in the queue, but it's OK to show because it's already the MIN
                        {
                            // Keep the delay (from regular calculation), because queue is backed up

                            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Throttle:CanShowImage4 [{contextID}] delay untouched. Allowed={next.AllowedSendTime:HH:mm:ss.fff}, delay={delay}, contexIDs={local_FaderItems}]");
                        }

                    }
                }
                else
                {
                    // A burst that starts from an empty queue sends immediately until the cap is
                    // first hit, when NoDelayUntilMaxed is set.
                    if (goingFromZero && !isMaxed && Data.NoDelayUntilMaxed)
                    {
                        delay = 0;
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                            StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Throttle:CanShowImage4 [{contextID}] no request, zeroing delay. delay={delay}, contexIDs={local_FaderItems}]");
                    }
                    else
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                            StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Throttle:CanShowImage4 [{contextID}] no request, not zeroing delay. delay={delay}, contexIDs={local_FaderItems}]");
                    }
                }
                // Track current request 
                var newRequest = new ImageRequest()
                {
                    ContextID = contextID,
                    RequestTime = DateTime.Now,
                    AllowedSendTime = DateTime.MaxValue
                };
                Requests.Add(newRequest);

                if (Requests.Count <= maxUpdatesPerSecond)
                {
                    newRequest.AllowedSendTime = newRequest.RequestTime + TimeSpan.FromMilliseconds(delay);

                    int val2 = Convert.ToInt32(delay);
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Throttle:CanShowImage4 [{contextID}] queue not full={Requests.Count}, new request. Allowed={newRequest.AllowedSendTime:HH:mm:ss.fff}, delay={val2}, contexIDs={local_FaderItems}]");
                    return val2;
                }
                else // Queue full!
                {
                    isMaxed = true;
                    goingFromZero = false;
                    var visitsList = Requests.OrderBy(c => c.AllowedSendTime).ToList();
                    // This takes the entry that is cap-many back from the newest. The new send is
                    // allowed one second after it, so no one-second window holds more than the
                    // cap.
                    var queueItem = visitsList[Math.Max(0, Requests.Count - Convert.ToInt32(maxUpdatesPerSecond))];
                    double delay2 = (queueItem.AllowedSendTime.AddSeconds(1) - DateTime.Now).TotalMilliseconds;

                    int val2 = Convert.ToInt32(Math.Max(delay, delay2));

                    newRequest.AllowedSendTime = DateTime.Now.AddMilliseconds(val2);

                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Throttle:CanShowImage4 [{contextID}] queue FULL={Requests.Count}, new request. Allowed={newRequest.AllowedSendTime:HH:mm:ss.fff}, delay={val2}, delay2={Convert.ToInt32(delay2)}, contexIDs={local_FaderItems}]");

                    return val2;
                }
            }
        }

        /// <summary>
        /// Clear old Requests, final.
        /// </summary>
        private static void ClearOldEntriesFromRequestList()
        {
            // The list is replaced, not filtered in place, and sorted by allowed time. The FPS and
            // Legacy paths rely on LastOrDefault being the latest entry for a context. Callers
            // hold RequestLock.
            Requests = Requests.Where(x => x.AllowedSendTime > DateTime.Now.AddSeconds(-1)).OrderBy(x => x.AllowedSendTime).ToList();
        }

        /// <summary>
        /// Report a constructor of a Key, call only once for the whole profile
        /// </summary>
        private static DateTime FirstConstructor = DateTime.MinValue;
        private static int ConstructorCount = 0;
        private static Thread ConstructorThread = null;
        private static CancellationTokenSource ConstructorThreadToken;
        private static object ReportLock = new object();
        public static void ReportConstructor()
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                lock (ReportLock)
                {
                    ConstructorThreadToken?.Cancel();

                    // A report more than 2 s after the first starts a new load measurement;
                    // otherwise it counts toward the current one.
                    if (FirstConstructor < DateTime.Now.AddSeconds(-2))
                    {
                        FirstConstructor = DateTime.Now;
                        ConstructorCount = 0;
                    }
                    else
                    {
                        ConstructorCount++;
                    }
                }
        }
        public static void ReportConstructorEnd()
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                lock (ReportLock)
                {
                    ConstructorThreadToken?.Cancel();
                    ConstructorThreadToken?.Dispose();
                    ConstructorThreadToken = new CancellationTokenSource();
                    // Each end report restarts a 2 s quiet timer. Only when 2 s pass with no new
                    // constructor or end report does the handler log.
                    ConstructorThread = new Thread(ConstructorHandler);
                    ConstructorThread.Start(ConstructorThreadToken.Token);
                }
        }

        private static void ConstructorHandler(object token)
        {
            try
            {
                CancellationToken Canceler = (CancellationToken)token;
                var whatCame = WaitHandle.WaitAny(new WaitHandle[] { Canceler.WaitHandle }, TimeSpan.FromSeconds(2));
                // WaitAny is used only as a cancellable 2 s sleep; cancellation means more keys
                // arrived, so nothing is logged.
                if (Canceler.IsCancellationRequested) return;   // If was canceled

                lock (ReportLock)
                {
                    if (ConstructorCount > 2)
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog)
                            StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"Throttle:ConstructorHandler [Possible profile load time: {(DateTime.Now.AddSeconds(-2) - FirstConstructor).TotalMilliseconds} ms]");
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // Source was replaced by a newer report; nothing to log.
            }
            catch (Exception err)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"Throttle:ConstructorHandler [Exception: {err}]");
            }
        }

        /// <summary>
        /// Clean up on termination: final cleanup (dispose timers, cancellation tokens, etc.)
        /// </summary>
        public static void CleanUp()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "Throttle:CleanUp");
            ShutdownScheduler();
            DisposeConstructorThreadToken();
        }

        private static void DisposeConstructorThreadToken()
        {
            try
            {
                ConstructorThreadToken?.Cancel();
                ConstructorThreadToken?.Dispose();
            }
            catch { }
        }
    }
}
