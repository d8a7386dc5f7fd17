using StreamDeckLogger;
using StreamDeckTools;
using System;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script
{
    /// <summary>
    /// Owns File: disposing the entry disposes the file, so do not share one TSFile between
    /// entries.
    /// </summary>
    internal class PredefinedScriptFileEntry : IDisposable
    {
        public TSFile File { get; set; }
        public string Name { get; set; }
        internal List<Script_Item> Items { get; set; } = [];
        public DateTime CommandReadAt { get; set; } = DateTime.MinValue;

        // To detect redundant calls
        private bool disposedValue;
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
        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
