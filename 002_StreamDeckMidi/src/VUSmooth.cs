using System;
using System.Threading;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Eases a 0 to 127 meter value toward the latest input, then after an idle period decays it to
    /// zero, invoking triggerQueue whenever the displayed integer should change.
    /// </summary>
    internal sealed class VUSmooth : IDisposable
    {
        /// <summary>
        /// About 30 frames per second.
        /// </summary>
        private const int FrameIntervalMs = 33;
        private const float Epsilon = 0.0001f;

        private readonly Action triggerQueue;

        private Timer? animationTimer;
        private long durationMs;

        private float currentValue;
        private float inputValue;

        private long lastInputAtMs;
        private long lastUpdateAtMs;

        /// <summary>
        /// Default idle of 120 ms before the decay toward zero begins.
        /// </summary>
        private long idleBeforeDecayMs = 120;

        private bool initialized;
        private bool timerRunning;
        private bool disposed;
        private bool decayToZeroStarted;

        private readonly object gate = new();

        internal VUSmooth(TimeSpan duration, Action triggerQueue)
        {
            this.durationMs = Math.Max(0, (long)duration.TotalMilliseconds);
            this.triggerQueue = triggerQueue ?? throw new ArgumentNullException(nameof(triggerQueue));
            this.animationTimer = new Timer(this.TimerElapsed, null, Timeout.Infinite, Timeout.Infinite);
        }

        internal void SetIdleBeforeDecay(TimeSpan duration)
        {
            lock (this.gate)
            {
                this.idleBeforeDecayMs = Math.Max(0, (long)duration.TotalMilliseconds);

                // Changing timing can make motion necessary again, so the timer is restarted if
                // there is still work to do.
                if (!this.disposed && this.initialized && this.ShouldKeepRunning_NoLock(Environment.TickCount64))
                {
                    this.StartTimer_NoLock();
                }
            }
        }

        internal void SetDuration(TimeSpan duration)
        {
            lock (this.gate)
            {
                this.durationMs = Math.Max(0, (long)duration.TotalMilliseconds);

                if (!this.disposed && this.initialized && this.ShouldKeepRunning_NoLock(Environment.TickCount64))
                {
                    this.StartTimer_NoLock();
                }
            }
        }

        internal void Reset(int value = 0)
        {
            lock (this.gate)
            {
                float normalizedValue = Clamp(value);
                long now = Environment.TickCount64;

                this.currentValue = normalizedValue;
                this.inputValue = normalizedValue;
                this.lastInputAtMs = now;
                this.lastUpdateAtMs = now;
                this.initialized = true;
                // Reset jumps straight to the value with no animation, so the timer is stopped.
                this.StopTimer_NoLock();
            }
        }

        internal void PushInput(int value)
        {
            bool shouldTrigger = false;

            lock (this.gate)
            {
                if (this.disposed)
                {
                    return;
                }

                long now = Environment.TickCount64;
                float normalizedValue = Clamp(value);

                if (!this.initialized)
                {
                    this.currentValue = 0;
                    this.inputValue = 0;
                    this.lastInputAtMs = now;
                    this.lastUpdateAtMs = now;
                    this.initialized = true;
                }

                // Advance the current value to now using the old target before switching to the
                // new one, so elapsed time is not applied to the new target.
                this.UpdateCurrent_NoLock(now);

                bool inputChanged = Math.Abs(this.inputValue - normalizedValue) > Epsilon;

                this.inputValue = normalizedValue;
                this.lastInputAtMs = now;
                // A new input cancels any decay in progress; the meter follows input again.
                this.decayToZeroStarted = false;

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"VUSmooth:PushInput [in={normalizedValue} current={this.currentValue} target={this.inputValue} initialized={this.initialized}]");
                this.StartTimer_NoLock();

                shouldTrigger = inputChanged ||
                                Math.Abs(this.currentValue - this.inputValue) > Epsilon;
            }

            // triggerQueue is called outside the lock so a callback that reads GetValue cannot
            // deadlock; its exceptions are swallowed so they never reach the caller.
            if (shouldTrigger)
            {
                try
                {
                    this.triggerQueue();
                }
                catch
                {
                }
            }
        }

        internal int GetValue()
        {
            lock (this.gate)
            {
                return RoundClamp(this.currentValue);
            }
        }

        /// <summary>
        /// True while the animation timer is scheduled, including the idle wait before decay.
        /// </summary>
        internal bool IsInTransition
        {
            get
            {
                lock (this.gate)
                {
                    return this.timerRunning;
                }
            }
        }

        private void TimerElapsed(object? state)
        {
            bool shouldTrigger = false;
            int before = 0;
            int after = 0;
            float ncurrentValue = 0;
            lock (this.gate)
            {
                if (this.disposed || !this.initialized)
                {
                    this.StopTimer_NoLock();
                    return;
                }

                long now = Environment.TickCount64;

                before = RoundClamp(this.currentValue);

                this.UpdateCurrent_NoLock(now);
                after = RoundClamp(this.currentValue);
                ncurrentValue = this.currentValue;

                // Only whole-step changes of the rounded value trigger a redraw, not every
                // sub-integer movement.
                shouldTrigger = after != before;
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"VUSmooth:TimerElapsed [before={before} after={after} current={ncurrentValue} running={this.timerRunning}]");

                if (!this.ShouldKeepRunning_NoLock(now))
                {
                    this.StopTimer_NoLock();
                }
            }

            if (shouldTrigger)
            {
                try
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"VUSmooth:TriggerQueue [current={ncurrentValue}]");
                    this.triggerQueue();
                }
                catch
                {
                }
            }
        }

        private void UpdateCurrent_NoLock(long now)
        {
            if (!this.initialized)
            {
                this.lastUpdateAtMs = now;
                return;
            }

            float desiredValue = this.GetDesiredValue_NoLock(now);

            if (this.durationMs <= 0)
            {
                this.currentValue = desiredValue;
                this.lastUpdateAtMs = now;
                return;
            }

            long elapsedMs = Math.Max(0, now - this.lastUpdateAtMs);
            this.lastUpdateAtMs = now;

            if (elapsedMs <= 0)
            {
                return;
            }

            // Exponential approach: after one duration about 63% of the gap is closed. With
            // duration 100 ms and a 33 ms frame, factor is about 0.28.
            float factor = 1.0f - (float)Math.Exp(-(double)elapsedMs / this.durationMs);

            this.currentValue += (desiredValue - this.currentValue) * factor;

            // Snap to the target once within Epsilon so the approach ends instead of creeping
            // forever.
            if (Math.Abs(desiredValue - this.currentValue) <= Epsilon)
            {
                this.currentValue = desiredValue;
            }
        }

        private float GetDesiredValue_NoLock(long now)
        {
            if (!this.initialized)
            {
                return 0;
            }

            // idleBeforeDecayMs is never negative after the setters, so decay starts only once
            // input has been idle longer than it.
            bool shouldDecay = this.idleBeforeDecayMs >= 0 && (now - this.lastInputAtMs) > this.idleBeforeDecayMs;
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"VUSmooth:GetDesiredValue_NoLock [now={now} lastinputat={this.lastInputAtMs} diff={now - this.lastInputAtMs} idleshould={this.idleBeforeDecayMs} decay=({shouldDecay}) current={this.currentValue} target={this.inputValue}]");
            if (!shouldDecay)
            {
                this.decayToZeroStarted = false;
                return this.inputValue;
            }
            else if (this.decayToZeroStarted)
            {
                return 0;
            }
            else if ((RoundClamp(this.currentValue) == (RoundClamp(this.inputValue))))
            {
                // Once started, decay keeps targeting zero until the next input clears this flag.
                this.decayToZeroStarted = true;
                return 0;
            }
            else return this.inputValue;
        }

        private bool ShouldKeepRunning_NoLock(long now)
        {
            if (!this.initialized)
            {
                return false;
            }

            // During the idle period the timer keeps running even if settled, so decay can begin
            // on time without a new input.
            if (this.idleBeforeDecayMs >= 0 && ((now - this.lastInputAtMs) <= this.idleBeforeDecayMs))
            {
                return true;
            }

            float desiredValue = this.GetDesiredValue_NoLock(now);
            return Math.Abs(desiredValue - this.currentValue) > Epsilon;
        }

        private void StartTimer_NoLock()
        {
            if (this.timerRunning || this.disposed)
            {
                return;
            }

            // First tick after 1 ms, then every frame; the running flag prevents restarting an
            // already scheduled timer.
            this.animationTimer?.Change(1, FrameIntervalMs);
            this.timerRunning = true;
        }

        private void StopTimer_NoLock()
        {
            if (!this.timerRunning)
            {
                return;
            }

            this.animationTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            this.timerRunning = false;
        }

        private static float Clamp(int value) => Math.Clamp(value, 0, 127);

        /// <summary>
        /// Halves round away from zero, so 63.5 shows as 64.
        /// </summary>
        private static int RoundClamp(float value) =>
            Math.Clamp((int)Math.Round(value, MidpointRounding.AwayFromZero), 0, 127);

        public void Dispose()
        {
            lock (this.gate)
            {
                if (this.disposed)
                {
                    return;
                }

                // disposed is set first so PushInput and timer callbacks arriving afterwards exit
                // without work.
                this.disposed = true;
                this.timerRunning = false;
                this.animationTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                this.animationTimer?.Dispose();
                this.animationTimer = null;
            }
        }
    }
}
