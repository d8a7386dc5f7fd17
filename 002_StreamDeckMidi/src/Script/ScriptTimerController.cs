using BarRaider.SdTools;
using StreamDeckLogger;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace StreamDeck_Midi.Script
{
    internal class ScriptTimerController
    {
        public const string LongPrefix = "timer_";
        public const string Prefix = "t_";
        public const string LocalPrefix = "lt_";
        public delegate void ScriptTimer_Elapsed(string owner, string name, int time);
        /// <summary>
        /// When Scripter requesting the timer action to be reported, this is where the answer will be announced
        /// </summary>
        public static ScriptTimer_Elapsed ScriptTimer_ElapsedEvent;

        private static List<ScriptTimerItem> Timers = new List<ScriptTimerItem>();
        private static object TimerListLock = new object();
        private static CancellationTokenSource TimerThreadToken = null;
        private static Thread TimerThread = null;

        static ScriptTimerController()
        {
            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"TimerCtrl:Constructor [TimerController started]");
        }

        private static bool AnyRunningTimers_NoLock()
        {
            // The loop is needed only while some timer is running and at least one of its levels
            // has a subscriber; running timers nobody listens to never start the thread.
            return Timers.Any(t => t.Timer.IsRunning && t.EventLevels.Any(level => level.Subscribers.Count > 0));
        }

        private static ScriptTimerItem FindTimer_NoLock(string contextID, string name, bool? isLocal)
        {
            // A local timer matches only when Owner equals contextID, a shared one only when Owner
            // is empty, so a shared "x" and a local "x" can exist side by side.
            return Timers.FirstOrDefault(x => x.Name == name && (IsLocalTimer(name, isLocal) ? x.Owner == contextID : x.Owner == string.Empty));
        }

        private static bool IsTimerLoopRunning_NoLock()
        {
            return TimerThread != null
                && TimerThread.IsAlive
                && TimerThreadToken != null
                && !TimerThreadToken.IsCancellationRequested;
        }

        private static void UpdateTimerLoopState_NoLock()
        {
            bool shouldRun = AnyRunningTimers_NoLock();
            bool isRunning = IsTimerLoopRunning_NoLock();

            if (shouldRun && !isRunning)
            {
                StartTimerLoop_NoLock();
            }
            else if (!shouldRun && isRunning)
            {
                StopTimerLoop_NoLock();
            }
        }

        private static void StartTimerLoop_NoLock()
        {
            // Any previous token is cancelled before being replaced, so an old loop thread that
            // still holds it returns on its next wait.
            TimerThreadToken?.Cancel();
            TimerThreadToken?.Dispose();

            TimerThreadToken = new CancellationTokenSource();
            TimerThread = new Thread(HandleTimers);
            TimerThread.Start(TimerThreadToken.Token);

            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"TimerCtrl:StartTimerLoop [TimerLoop started]");
        }

        private static void StopTimerLoop_NoLock()
        {
            try
            {
                TimerThreadToken?.Cancel();
                TimerThreadToken?.Dispose();
            }
            catch
            {

            }

            TimerThreadToken = null;
            TimerThread = null;

            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"TimerCtrl:StopTimerLoop [TimerLoop stopped]");
        }

        public static void CleanUp()
        {
            lock (TimerListLock)
            {
                Timers.Clear();
                StopTimerLoop_NoLock();
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"TimerCtrl:CleanUp");
            }
        }

        /// <summary>
        /// This timer loop (while any running timer has subscribers) will go trough all timers
        /// and see if any of them listen to an event (level reached) that should be executed. Example: if MyTimer1 has a running reference to level 5000ms
        /// and stopwatch for it reaches that (elapsed time), it'll report in to fire any buttons that uses getTimerReference('MyTimer1') with the right level.
        /// If not, well, we sure as hell do not want to spam a bunch of stopwatches that runs in its own thread then. just sit and stare and keep track
        /// on the Timers and their running state.
        /// </summary>
        /// <param name="token">An token transporter to be able to shut down this loop from the outside</param>
        private static void HandleTimers(object token)
        {
            try
            {
                CancellationToken myToken = (CancellationToken)token;
                while (true)
                {
                    // Waits at most 1 ms, so a level is reported within about a millisecond of
                    // being reached, and cancellation wakes the wait at once.
                    WaitHandle.WaitAny(new[] { myToken.WaitHandle }, TimeSpan.FromMilliseconds(1));
                    if (myToken.IsCancellationRequested) return;
                    // The whole pass runs under the list lock, so script calls that change timers
                    // block until the pass ends.
                    lock (TimerListLock)
                    {
                        // For every timer
                        foreach (ScriptTimerItem timer in Timers)
                        {
                            if (timer.Timer.IsRunning)
                            {
                                try
                                {
                                    // Not reported
                                    // Elapsed past the set time
                                    // Has at lest one script that listens to it
                                    double elapsedTime = timer.Timer.ElapsedMilliseconds;
                                    // A level fires once per run: IsReported stays true until
                                    // Reset or Restart clears it, and levels with no subscribers
                                    // are skipped even if already passed.
                                    foreach (TimerReferenceItem level in timer.EventLevels.Where(x => !x.IsReported && x.Level <= elapsedTime && x.Subscribers.Count > 0))
                                    {
                                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"TimerCtrl:HandleTimers [Reporting timer '{timer.Name}' level {level.Level} reached]");
                                        // Mark it so it doesn't execute again
                                        level.IsReported = true;
                                        // Execute script chain
                                        Task.Run(() => ScriptTimer_ElapsedEvent?.Invoke(timer.Owner, timer.Name, level.Level));
                                    }
                                }
                                catch (OverflowException)
                                {
                                    // Restart timer, looooong has passed
                                    timer.Timer.Restart();
                                }
                            }
                        }
                        // Re-checked every pass so the loop stops itself once no running timer has
                        // listeners.
                        UpdateTimerLoopState_NoLock();
                    }
                }
            }
            catch
            {
                // Nothing
            }
        }

        /// <summary>
        /// Add event time interceptor to the event handler fired when timers notify time has passed for them
        /// </summary>
        /// <param name="whenElapsed"></param>
        public static void AttachScript(ScriptTimer_Elapsed whenElapsed)
        {
            // Taken under the lock, like DetachScript.
            lock (TimerListLock)
            {
                ScriptTimer_ElapsedEvent += whenElapsed;
            }
        }

        /// <summary>
        /// Remove event time interceptor for the scripter
        /// </summary>
        /// <param name="whenElapsed"></param>
        public static void DetachScript(string contextID, ScriptTimer_Elapsed whenElapsed)
        {
            lock(TimerListLock)
            {
                ScriptTimer_ElapsedEvent -= whenElapsed;
                // The caller's subscriptions go first, then its local timers; the loop state is
                // re-evaluated last so it sees the final list.
                RemoveAllTimerReferences(contextID);
                RemoveAllLocalTimers(contextID);
                UpdateTimerLoopState_NoLock();
            }
        }

        /// <summary>
        /// Remove all local items of a specific context/script
        /// </summary>
        /// <param name="contextID"></param>
        private static void RemoveAllLocalTimers(string contextID)
        {
            List<ScriptTimerItem> removeItems = Timers.Where(x => x.Owner == contextID)
                                                      .ToList();
            if (removeItems.Count == 0) return;

            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO,
                $"TimerCtrl:RemoveAllLocalTimers [{contextID} removed Timers: {string.Join(',', removeItems.Select(x => x.Name))}]");
            // A new list is assigned instead of removing in place, so callers must hold the lock;
            // enumerators over the old list are not disturbed.
            Timers = Timers.Where(x => x.Owner != contextID).ToList();
        }

        /// <summary>
        /// Remove all timer references held by a specific context/script
        /// </summary>
        /// <param name="contextID"></param>
        public static void RemoveAllTimerReferences(string contextID)
        {
            // Callers must hold TimerListLock; this is public but does not take the lock itself.
            foreach (ScriptTimerItem timer in Timers)
            {
                //Remove running level reference
                timer.EventLevels.ForEach(level => level.Subscribers.RemoveAll(subscriber => subscriber == contextID));
                // Remove empty level entries
                timer.EventLevels.RemoveAll(level => level.Subscribers.Count == 0);
            }
        }

        /// <summary>
        /// Adds a reference to a specific timer for a specific level. If it already exists it won't add it
        /// </summary>
        /// <param name="contextID">Who listens to this?</param>
        /// <param name="name">What timer?</param>
        /// <param name="level">Which level?</param>
        public static void AddTimerReference(string contextID, string name, object level, bool? isLocal = null)
        {
            lock (TimerListLock)
            {
                // Subscribing creates the timer if it does not exist yet, stopped at 0 ms.
                ScriptTimerItem timer = GetTimer(contextID, name, isLocal);
                if (timer == null)
                {
                    return;
                }

                // Only int and decimal are understood; a decimal is truncated toward zero (2500.9
                // gives 2500) and any other type, including null, gives level 0.
                int useLevel = level is int intLevel ? intLevel : level is decimal decimalLevel ? (int)decimalLevel : 0;

                // Is a reference to this level already in use for this timer?
                TimerReferenceItem itm = timer.EventLevels.FirstOrDefault(x => x.Level == useLevel);
                // No, create it
                if (itm == null)
                {
                    itm = new TimerReferenceItem()
                    {
                        Level = useLevel,
                        Subscribers = new List<string>() { contextID }
                    };
                    timer.EventLevels.Add(itm);
                }
                else
                {
                    // Add reference
                    if (!itm.Subscribers.Any(x => x == contextID)) itm.Subscribers.Add(contextID);
                }

                UpdateTimerLoopState_NoLock();
            }
        }
        /// <summary>
        /// Removes your subscription to this timers running reference
        /// </summary>
        /// <param name="contextID">Who doesn't listen anymore?</param>
        /// <param name="name">What timer?</param>
        public static void RemoveTimerReferences(string contextID, string name, bool? isLocal = null)
        {
            lock (TimerListLock)
            {
                // Unlike add, removing never creates a timer.
                ScriptTimerItem timer = FindTimer_NoLock(contextID, name, isLocal);
                if (timer == null)
                {
                    return;
                }

                // Remove callers reference
                timer.EventLevels.ForEach(level => level.Subscribers.RemoveAll(subscriber => subscriber == contextID));
                // Remove empty level entries
                timer.EventLevels.RemoveAll(level => level.Subscribers.Count == 0);

                UpdateTimerLoopState_NoLock();
            }
        }

        /// <summary>
        /// Get the timer from Timer-list, or create if it doesn't exist
        /// </summary>
        /// <param name="contextID"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        private static ScriptTimerItem GetTimer(string contextID, string name, bool? isLocal)
        {
            ScriptTimerItem timer = FindTimer_NoLock(contextID, name, isLocal);

            // Not added before, add it
            if (timer == null)
            {
                timer = new ScriptTimerItem()
                {
                    Name = name,
                    EventLevels = new List<TimerReferenceItem>(),
                    Owner = IsLocalTimer(name, isLocal) ? contextID : string.Empty
                };
                Timers.Add(timer);
            }
            return timer;
        }

        public static void RunTimer(string contextID, string name, bool? isLocal = null)
        {
            lock (TimerListLock)
            {
                // Run, Pause, Reset and Restart all create an unknown timer first, so pausing a
                // missing timer leaves a stopped timer at 0 in the list.
                ScriptTimerItem timer = GetTimer(contextID, name, isLocal);
                if (timer != null)
                {
                    // Start on a running stopwatch does nothing, and on a paused one continues
                    // from the elapsed time.
                    timer.Timer.Start();
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"TimerCtrl:StartTimer [{contextID} Timer '{timer.Name}' run from {timer.Timer.ElapsedMilliseconds}]");
                    UpdateTimerLoopState_NoLock();
                }
            }
        }

        public static void PauseTimer(string contextID, string name, bool? isLocal = null)
        {
            lock (TimerListLock)
            {
                ScriptTimerItem timer = GetTimer(contextID, name, isLocal);
                if (timer != null)
                {
                    timer.Timer.Stop();
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"TimerCtrl:PauseTimer [{contextID} Timer '{timer.Name}' paused at {timer.Timer.ElapsedMilliseconds}]");
                    UpdateTimerLoopState_NoLock();
                }
            }
        }

        public static void ResetTimer(string contextID, string name, bool? isLocal = null)
        {
            lock (TimerListLock)
            {
                ScriptTimerItem timer = GetTimer(contextID, name, isLocal);
                if (timer != null)
                {
                    timer.Timer.Reset();
                    // Reported flags are cleared so every level fires again as elapsed time climbs
                    // past it.
                    ResetReportedFlags(timer);
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"TimerCtrl:ResetTimer [{contextID} Timer '{timer.Name}' reset]");
                    UpdateTimerLoopState_NoLock();
                }
            }
        }

        private static void ResetReportedFlags(ScriptTimerItem timer)
        {
            foreach (TimerReferenceItem level in timer.EventLevels)
            {
                level.IsReported = false;
            }
        }

        public static void RestartTimer(string contextID, string name, bool? isLocal = null)
        {
            lock (TimerListLock)
            {
                ScriptTimerItem timer = GetTimer(contextID, name, isLocal);
                if (timer != null)
                {
                    timer.Timer.Restart();
                    ResetReportedFlags(timer);
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.INFO, $"TimerCtrl:RestartTimer [{contextID} Timer '{timer.Name}' restarted]");
                    UpdateTimerLoopState_NoLock();
                }
            }
        }
        public static int GetTimerValue(string contextID, string name, bool? isLocal = null)
        {
            try
            {
                lock (TimerListLock)
                {
                    ScriptTimerItem timer = FindTimer_NoLock(contextID, name, isLocal);

                    if (timer == null)
                    {
                        return 0;
                    }

                    // Elapsed milliseconds above int.MaxValue (about 24.8 days) overflow and the
                    // method returns 0.
                    return Convert.ToInt32(timer.Timer.ElapsedMilliseconds);
                }
            }
            catch (OverflowException)
            {
            }
            return 0;
        }
        internal static bool IsTimer(string name)
        {
            if (name.StartsWith(Prefix, StringComparison.InvariantCultureIgnoreCase)) return true;
            if (name.StartsWith(LongPrefix, StringComparison.InvariantCultureIgnoreCase)) return true;
            if (name.StartsWith(LocalPrefix, StringComparison.InvariantCultureIgnoreCase)) return true;
            return false;
        }
        internal static bool IsLocalTimer(string name, bool? isLocal = null)
        {
            // An explicit isLocal wins over the name; otherwise only the "lt_" prefix, matched
            // case-insensitively, makes a timer local.
            if (isLocal.HasValue) return isLocal.Value;
            if (name.StartsWith(LocalPrefix, StringComparison.InvariantCultureIgnoreCase)) return true;
            return false;
        }

        internal static string ShortName(string name)
        {
            if (string.IsNullOrEmpty(name)) return name;
            // "Timer_Foo" becomes "t_foo"; every other name is only lowercased.
            if (name.StartsWith(LongPrefix, StringComparison.InvariantCultureIgnoreCase)) return Prefix + name.Substring(LongPrefix.Length).ToLowerInvariant();
            return name.ToLowerInvariant();
        }
    }
}
