/*
 * Keeps named stopwatch timers, either shared by all scripts or local to one context, and raises
 * ScriptTimer_ElapsedEvent when a timer's elapsed time passes a millisecond level some context
 * subscribed to. Scripts register a handler with AttachScript, subscribe with AddTimerReference
 * and drive timers with RunTimer, PauseTimer, ResetTimer and RestartTimer, each of which creates
 * the timer on first use. A background thread polls while at least one running timer has
 * subscribed levels; UpdateTimerLoopState_NoLock starts or stops it after every change. All static
 * state is guarded by TimerListLock, and methods ending in _NoLock expect it to be held.
 * DetachScript undoes one context's subscriptions and local timers.
 */
using BarRaider.SdTools;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace StreamDeck_Midi.Script
{
    internal class ScriptTimerController
    {
        /// <summary>
        /// Every timer, shared and local, lives in this one list; it and the loop fields below are
        /// read and replaced only under TimerListLock.
        /// </summary>
        private static List<ScriptTimerItem> Timers = new List<ScriptTimerItem>();
        private static readonly object TimerListLock = new object();
        private static CancellationTokenSource TimerThreadToken = null;
        /// <summary>
        /// Handlers receive the owner (empty for shared timers), the timer name and the level in
        /// milliseconds that was crossed.
        /// </summary>
        public delegate void ScriptTimer_Elapsed(string owner, string name, int time);
        public static ScriptTimer_Elapsed ScriptTimer_ElapsedEvent;
        /// <summary>
        /// Set while the polling loop runs and cleared when it is stopped.
        /// </summary>
        private static Thread TimerThread = null;

        /// <summary>
        /// ShortName maps this long prefix to Prefix; LocalPrefix marks a timer as belonging to a
        /// single context.
        /// </summary>
        public const string LongPrefix = "timer_";

        public const string Prefix = "t_";

        public const string LocalPrefix = "lt_";

        /// <summary>
        /// Only logs; no state is set up here.
        /// </summary>
        static ScriptTimerController()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"TimerCtrl:Constructor [{"TimerController started"}]");
        }

        /// <summary>
        /// Polling is needed only when a running timer has at least one level with subscribers; a
        /// running timer nobody subscribed to gives no reason to poll.
        /// </summary>
        private static bool AnyRunningTimers_NoLock()
        {
            return Timers.Any(t => t.Timer.IsRunning && t.EventLevels.Any(level => level.Subscribers.Count > 0));
        }

        /// <summary>
        /// A name with the local prefix matches only the calling context's entry, so two contexts
        /// can each own an lt_x; other names match the shared entry whose Owner is empty. The name
        /// match itself is exact and case-sensitive, unlike the prefix check.
        /// </summary>
        private static ScriptTimerItem FindTimer_NoLock(string contextID, string name)
        {
            return Timers.FirstOrDefault(x => x.Name == name && (IsLocalTimer(name)
                ? x.Owner == contextID
                : x.Owner == string.Empty));
        }

        /// <summary>
        /// Counts as running only if the thread is alive and its token has not been cancelled.
        /// </summary>
        private static bool IsTimerLoopRunning_NoLock()
        {
            return TimerThread != null && TimerThread.IsAlive && TimerThreadToken != null && !TimerThreadToken.IsCancellationRequested;
        }

        /// <summary>
        /// Starts the loop when it is needed and not running, and stops it when it is running and
        /// not needed; otherwise it leaves the loop alone.
        /// </summary>
        private static void UpdateTimerLoopState_NoLock()
        {
            bool shouldRunLoop = AnyRunningTimers_NoLock();
            bool isLoopRunning = IsTimerLoopRunning_NoLock();

            if (shouldRunLoop && !isLoopRunning)
            {
                StartTimerLoop_NoLock();
            }
            else if (!shouldRunLoop && isLoopRunning)
            {
                StopTimerLoop_NoLock();
            }
        }

        private static void StartTimerLoop_NoLock()
        {
            // lock already held
            TimerThreadToken?.Cancel();
            TimerThreadToken?.Dispose();
            // Any previous token was cancelled just above, so a thread still waiting on it exits;
            // each loop thread gets its own fresh token as its start argument.
            TimerThreadToken = new CancellationTokenSource();
            TimerThread = new Thread(HandleTimers);
            TimerThread.Start(TimerThreadToken.Token);
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"TimerCtrl:StartTimerLoop [{"TimerLoop started"}]");
        }

        /// <summary>
        /// Only signals cancellation; the thread notices it at its next wait and returns. Errors
        /// from cancelling or disposing are swallowed so both fields are always cleared.
        /// </summary>
        private static void StopTimerLoop_NoLock()
        {
            // lock already held
            try
            {
                TimerThreadToken?.Cancel();
                TimerThreadToken?.Dispose();
            }
            catch { }
            TimerThreadToken = null;
            TimerThread = null;
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"TimerCtrl:StopTimerLoop [{"TimerLoop stopped"}]");
        }

        /// <summary>
        /// Drops every timer, shared and local, and stops the loop; handlers added with
        /// AttachScript stay attached.
        /// </summary>
        public static void CleanUp()
        {
            lock (TimerListLock)
            {
                Timers.Clear();
                StopTimerLoop_NoLock();
                if (StreamDeckLogger.MyLogger.ShouldILog)StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"TimerCtrl:CleanUp");
            }
        }

        /// <summary>
        /// Each pass waits up to 1 ms or until cancelled. It then, under the lock, reports every
        /// unreported level that a running timer has passed, and lets UpdateTimerLoopState_NoLock
        /// stop the loop if nothing is left to watch. Any exception ends the thread silently.
        /// </summary>
        private static void HandleTimers(object token)
        {
            try
            {
                CancellationToken cancellationToken = (CancellationToken)token;

                while (true)
                {
                    // The 1 ms timeout sets how often timers are checked; cancellation wakes the
                    // wait at once.
                    WaitHandle.WaitAny(new[] { cancellationToken.WaitHandle }, TimeSpan.FromMilliseconds(1));
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    lock (TimerListLock)
                    {
                        foreach (var timer in Timers)
                        {
                            if (timer.Timer.IsRunning)
                            {
                                try
                                {
                                    double elapsedTime = timer.Timer.ElapsedMilliseconds;

                                    // Example: with levels 500 and 1000 and 620 ms elapsed, only
                                    // 500 is reported now and 1000 follows on a later pass; levels
                                    // without subscribers are skipped.
                                    foreach (var level in timer.EventLevels.Where(x => !x.IsReported && x.Level <= elapsedTime && x.Subscribers.Count > 0))
                                    {
                                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"TimerCtrl:HandleTimers [Reporting timer '{timer.Name}' level {level.Level} reached]");

                                        // Marked before raising, so each level fires once until
                                        // ResetTimer or RestartTimer clears the flags.
                                        level.IsReported = true;

                                        // Handlers run on the thread pool, so they run without
                                        // TimerListLock held and do not delay the polling loop.
                                        Task.Run(() =>
                                        {
                                            ScriptTimer_ElapsedEvent?.Invoke(timer.Owner, timer.Name, level.Level);
                                        });
                                    }
                                }
                                catch (OverflowException)
                                {
                                    // An overflow while checking this timer restarts its stopwatch
                                    // from zero.
                                    timer.Timer.Restart();
                                }
                            }
                        }

                        // Runs every pass, so the loop stops itself once no running timer has
                        // subscribed levels.
                        UpdateTimerLoopState_NoLock();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Each handler is called for every timer event of every owner; the owner argument lets it
        /// tell its own local timers apart.
        /// </summary>
        public static void AttachScript(ScriptTimer_Elapsed whenElapsed)
        {
            lock (TimerListLock)
            {
                ScriptTimer_ElapsedEvent += whenElapsed;
            }
        }

        /// <summary>
        /// Removes this context's handler, drops it from every level's subscribers and deletes its
        /// local timers, then stops the loop if nothing is left to watch. Shared timers stay in the
        /// list even when no one subscribes to them any more.
        /// </summary>
        public static void DetachScript(string contextID, ScriptTimer_Elapsed whenElapsed)
        {
            lock (TimerListLock)
            {
                ScriptTimer_ElapsedEvent -= whenElapsed;
                RemoveAllTimerReferences(contextID);
                RemoveAllLocalTimers(contextID);
                UpdateTimerLoopState_NoLock();
            }
        }

        /// <summary>
        /// Only this context's local timers have Owner equal to contextID, since shared ones have
        /// an empty Owner; the list is replaced by a filtered copy rather than edited in place.
        /// </summary>
        private static void RemoveAllLocalTimers(string contextID)
        {
            var removedTimers = Timers.Where(x => x.Owner == contextID).ToList();
            if (removedTimers.Count == 0)
            {
                return;
            }

            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"TimerCtrl:RemoveAllLocalTimers [{contextID} removed Timers: {string.Join(',', removedTimers.Select(x => x.Name))}]");
            Timers = Timers.Where(x => x.Owner != contextID).ToList();
        }

        /// <summary>
        /// Takes no lock itself; DetachScript calls it while holding TimerListLock. Levels left
        /// with no subscribers are removed, so other contexts' levels on a shared timer survive.
        /// </summary>
        public static void RemoveAllTimerReferences(string contextID)
        {
            foreach (var timer in Timers)
            {
                timer.EventLevels.ForEach(level => level.Subscribers.RemoveAll(subscriber => subscriber == contextID));
                timer.EventLevels.RemoveAll(level => level.Subscribers.Count == 0);
            }
        }

        /// <summary>
        /// Subscribes a context to a level in milliseconds, creating the timer stopped if it does
        /// not exist; subscribing alone never starts it. A repeated subscription to the same level
        /// is ignored.
        /// </summary>
        public static void AddTimerReference(string contextID, string name, object level)
        {
            lock (TimerListLock)
            {
                var timer = GetTimer(contextID, name);
                if (timer == null)
                {
                    return;
                }

                // An int is used as is, a decimal is truncated toward zero (2.9 becomes 2), and
                // any other type, null included, becomes level 0.
                var useLevel = level is int intValue
                    ? intValue
                    : level is decimal decimalValue
                        ? (int)decimalValue
                        : 0;
                // At most one entry exists per level value; extra subscribers join its list.
                var levelItem = timer.EventLevels.FirstOrDefault(x => x.Level == useLevel);
                if (levelItem == null)
                {
                    levelItem = new TimerReferenceItem()
                    {
                        Level = useLevel,
                        Subscribers = new List<string>()
                        {
                            contextID,
                        }
                    };
                    timer.EventLevels.Add(levelItem);
                }
                else
                {
                    if (!levelItem.Subscribers.Any(x => x == contextID))
                        levelItem.Subscribers.Add(contextID);
                }
                // Starts the loop if this timer is already running and now has a subscriber.
                UpdateTimerLoopState_NoLock();
            }
        }

        /// <summary>
        /// Finds or creates the timer. A new timer is owned by the context for local names and by
        /// the empty string otherwise, and starts with a stopped stopwatch at zero. The caller must
        /// hold the lock.
        /// </summary>
        private static ScriptTimerItem GetTimer(string contextID, string name)
        {
            var timer = FindTimer_NoLock(contextID, name);
            if (timer == null)
            {
                timer = new ScriptTimerItem()
                {
                    Name = name,
                    EventLevels = new List<TimerReferenceItem>(),
                    Owner = IsLocalTimer(name) ? contextID : string.Empty
                };
                Timers.Add(timer);
            }

            return timer;
        }

        /// <summary>
        /// Starts or resumes the stopwatch; on a timer that is already running the elapsed time
        /// continues unchanged.
        /// </summary>
        public static void RunTimer(string contextID, string name)
        {
            lock (TimerListLock)
            {
                var timer = GetTimer(contextID, name);
                if (timer != null)
                {
                    timer.Timer.Start();
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"TimerCtrl:StartTimer [{contextID} Timer '{timer.Name}' run from {timer.Timer.ElapsedMilliseconds}]");
                    UpdateTimerLoopState_NoLock();
                }
            }
        }

        /// <summary>
        /// Stop keeps the elapsed time, so a later RunTimer continues from it; levels already
        /// reported stay reported.
        /// </summary>
        public static void PauseTimer(string contextID, string name)
        {
            lock (TimerListLock)
            {
                var timer = GetTimer(contextID, name);
                if (timer != null)
                {
                    timer.Timer.Stop();
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"TimerCtrl:PauseTimer [{contextID} Timer '{timer.Name}' paused at {timer.Timer.ElapsedMilliseconds}]");
                    UpdateTimerLoopState_NoLock();
                }
            }
        }

        /// <summary>
        /// Zeroes and stops the timer and clears the reported flags, so every level can fire again
        /// after the next RunTimer.
        /// </summary>
        public static void ResetTimer(string contextID, string name)
        {
            lock (TimerListLock)
            {
                var timer = GetTimer(contextID, name);
                if (timer != null)
                {
                    timer.Timer.Reset();
                    ResetReportedFlags(timer);
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"TimerCtrl:ResetTimer [{contextID} Timer '{timer.Name}' reset]");
                    UpdateTimerLoopState_NoLock();
                }
            }
        }

        private static void ResetReportedFlags(ScriptTimerItem timer)
        {
            foreach (var level in timer.EventLevels)
            {
                level.IsReported = false;
            }
        }

        /// <summary>
        /// Zeroes the timer and keeps it running, clearing the reported flags so levels fire again
        /// counting from zero.
        /// </summary>
        public static void RestartTimer(string contextID, string name)
        {
            lock (TimerListLock)
            {
                var timer = GetTimer(contextID, name);
                if (timer != null)
                {
                    timer.Timer.Restart();
                    ResetReportedFlags(timer);
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"TimerCtrl:RestartTimer [{contextID} Timer '{timer.Name}' restarted]");
                    UpdateTimerLoopState_NoLock();
                }
            }
        }

        /// <summary>
        /// Unlike the other timer calls this does not create a missing timer; it returns 0 for one.
        /// Elapsed times above int.MaxValue ms (about 24.8 days) overflow Convert.ToInt32 and also
        /// return 0.
        /// </summary>
        public static int GetTimerValue(string contextID, string name)
        {
            try
            {
                lock (TimerListLock)
                {
                    var timer = FindTimer_NoLock(contextID, name);
                    if (timer == null)
                    {
                        return 0;
                    }

                    return Convert.ToInt32(timer.Timer.ElapsedMilliseconds);
                }
            }
            catch (OverflowException)
            {
            }

            return 0;
        }

        /// <summary>
        /// True for names starting with any of the three prefixes, ignoring case: "Timer_A" and
        /// "LT_b" qualify, "tim" does not.
        /// </summary>
        internal static bool IsTimer(string name)
        {
            if (name.StartsWith(Prefix, StringComparison.InvariantCultureIgnoreCase))
                return true;
            else if (name.StartsWith(LongPrefix, StringComparison.InvariantCultureIgnoreCase))
                return true;
            else if (name.StartsWith(LocalPrefix, StringComparison.InvariantCultureIgnoreCase))
                return true;
            else
                return false;
        }

        internal static bool IsLocalTimer(string name)
        {
            if (name.StartsWith(LocalPrefix, StringComparison.InvariantCultureIgnoreCase))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Lower-cases the name and shortens the long prefix: "Timer_Fade" becomes "t_fade" and
        /// "LT_X" becomes "lt_x"; null or empty is returned unchanged.
        /// </summary>
        internal static string ShortName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return name;
            else if (name.StartsWith(LongPrefix, StringComparison.InvariantCultureIgnoreCase))
                return Prefix + name.Substring(LongPrefix.Length).ToLowerInvariant();
            else
                return name.ToLowerInvariant();
        }
    }

    /// <summary>
    /// One stopwatch with its subscribed levels; Owner is the context ID for local timers and empty
    /// for shared ones.
    /// </summary>
    internal class ScriptTimerItem
    {
        public string Name { get; set; }
        public List<TimerReferenceItem> EventLevels { get; set; }  = new List<TimerReferenceItem>();
        public Stopwatch Timer { get; set; } = new Stopwatch();
        public string Owner { get; set; }

        public override string ToString()
        {
            return $"{Name}:{Owner}:{Timer.ElapsedMilliseconds}";
        }
    }

    /// <summary>
    /// A threshold in elapsed milliseconds, the context IDs waiting for it, and whether it has
    /// fired since the last reset.
    /// </summary>
    internal class TimerReferenceItem
    {
        public int Level { get; set; }
        public List<string> Subscribers { get; set; }
        public bool IsReported { get; set; }
    }
}
