using System;
using System.Collections.Generic;
using System.Linq;

namespace StreamDeck_Midi
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Rolling integer average over the samples added within the last window; all state is guarded
    /// by one lock so adds and reads from different threads see a consistent sum and queue.
    /// </summary>
    internal sealed class TimeWindowMovingAverage
    {
        private readonly long windowMs;
        private int sum;
        private readonly Queue<Sample> samples = new();
        private readonly object gate = new();

        internal TimeWindowMovingAverage(TimeSpan window)
        {
            // Window is at least 1 ms, so a zero or negative TimeSpan still keeps samples from the
            // same tick.
            this.windowMs = (long)Math.Max(1, window.TotalMilliseconds);
        }

        internal int Count
        {
            get
            {
                lock (this.gate)
                {
                    this.Trim(Environment.TickCount64);
                    return this.samples.Count;
                }
            }
        }

        internal void Clear()
        {
            lock (this.gate)
            {
                this.samples.Clear();
                this.sum = 0;
            }
        }

        internal int AddAndGetAverage(int value)
        {
            long now = Environment.TickCount64;

            lock (this.gate)
            {
                this.samples.Enqueue(new Sample(now, value));
                this.sum += value;

                this.Trim(now);

                // Integer division truncates toward zero: samples 3 and 4 average to 3, and -3
                // with -4 gives -3.
                return this.samples.Count == 0
                    ? 0
                    : this.sum / this.samples.Count;
            }
        }

        internal int GetAverage()
        {
            long now = Environment.TickCount64;

            lock (this.gate)
            {
                this.Trim(now);

                return this.samples.Count == 0
                    ? 0
                    : this.sum / this.samples.Count;
            }
        }

        private void Trim(long nowMs)
        {
            long minTimestamp = nowMs - this.windowMs;

            // Samples exactly windowMs old are kept; only strictly older ones are dropped, and the
            // running sum is reduced with each.
            while (this.samples.Count > 0 && this.samples.Peek().TimestampMs < minTimestamp)
            {
                Sample removed = this.samples.Dequeue();
                this.sum -= removed.Value;
            }
        }

        private readonly record struct Sample(long TimestampMs, int Value);
    }
}
