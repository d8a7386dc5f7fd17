using System;
using System.Collections.Generic;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Links a curve to the file it came from and to the controls that use it. Disposing the entry
    /// disposes only File; Curve and Subscribers are left alone.
    /// </summary>
    internal class dBCurveFileEntry : IDisposable
    {
        private bool disposedValue;

        public dBCurveFile File { get; set; }
        /// <summary>
        /// Starts as an empty list, so it is non-null unless a caller assigns null.
        /// </summary>
        public List<string> Subscribers { get; set; }
        public dbCurve Curve { get; set; }
        public bool IsBuiltin { get; set; }

        public dBCurveFileEntry()
        {
            Subscribers = new List<string>();
        }

        /// <summary>
        /// The disposedValue flag makes repeated Dispose calls harmless. File may be null, for
        /// example on a built-in entry, so the null-conditional call skips it.
        /// </summary>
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
            // No finalizer is declared here, but this keeps the standard pattern correct for
            // subclasses that add one.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns null when Curve is unset.
        /// </summary>
        public override string ToString()
        {
            return Curve?.Name;
        }
    }
}
