using BarRaider.SdTools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace StreamDeck_Midi
{
    /// <summary>
    /// One curve file: its file wrapper, parsed points (MIDI key to VU value), the context IDs that
    /// use it, and whether it shipped with the plugin.
    /// </summary>
    internal class VUCurveFileEntry : IDisposable
    {
        public TSFile File { get; set; }
        public List<string> Subscribers { get; set; }
        public Dictionary<int, int> Curve { get; set; }
        public bool IsBuiltin { get; set; }
        public string Name { get; set; } = null!;

        public VUCurveFileEntry()
        {
            this.Subscribers = new List<string>();
            this.Curve = new Dictionary<int, int>();
        }

        /// <summary>
        /// Piecewise-linear mapping over the sorted points. Input and output are both clamped to
        /// 0..127. Inputs before the first point or after the last take that end point's value.
        /// Example: points (0,0) and (100,50), input 40 gives t = 0.4, so 0 + 50 * 0.4 = 20.
        /// </summary>
        public int Map(int midiValue)
        {
            midiValue = Math.Clamp(midiValue, 0, 127);

            // Handle empty curve
            if (Curve == null || Curve.Count == 0)
                return midiValue;

            // Relies on Curve being enumerated in ascending key order, which VerifyVUFile
            // arranges.
            bool hasPrevious = false;
            int prevMidi = 0;
            int prevVu = 0;

            foreach (var kv in Curve)
            {
                int midiPoint = kv.Key;
                int vuPoint = kv.Value;

                if (!hasPrevious)
                {
                    hasPrevious = true;
                    prevMidi = midiPoint;
                    prevVu = vuPoint;

                    // If input is before (or at) the first point, clamp to first point's VU value
                    if (midiValue <= midiPoint)
                        return ClampMidi(vuPoint);

                    continue;
                }

                // Exact hit on current midi point
                if (midiValue == midiPoint)
                    return ClampMidi(vuPoint);

                // If the value is between previous and current point -> interpolate
                if (midiValue < midiPoint)
                {
                    // handle the case where prevMidi == midiPoint (avoid divide by zero)
                    if (midiPoint == prevMidi)
                        return ClampMidi(prevVu);

                    double t = (double)(midiValue - prevMidi) / (midiPoint - prevMidi);
                    // Use the VU baseline (prevVu) for linear segment
                    double interpolated = prevVu + (vuPoint - prevVu) * t;
                    // Midpoint rounding goes away from zero, so 12.5 becomes 13 rather than
                    // banker's 12.
                    return ClampMidi((int)Math.Round(interpolated, MidpointRounding.AwayFromZero));
                }

                // Otherwise move to next segment
                prevMidi = midiPoint;
                prevVu = vuPoint;
            }

            // If input is beyond the last defined point, return the last point's VU value.
            return ClampMidi(prevVu);
        }
        private static int ClampMidi(int value) => Math.Clamp(value, 0, 127);


        #region IDisposable Support
        bool disposedValue = false;
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    File?.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
        public override string ToString()
        {
            if (File?.Path == null)
                return string.Empty;

            return System.IO.Path.GetFileNameWithoutExtension(File.Path);
        }
    }
}
