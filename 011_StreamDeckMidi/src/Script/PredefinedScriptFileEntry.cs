/*
 * Holds a named script file with its parsed script items and the time its commands were read, and
 * disposes that file when the entry itself is disposed.
 */
using System;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script
{
    internal class PredefinedScriptFileEntry : IDisposable
    {
        public TSFile File { get; set; }

        public string Name { get; set; }

        internal List<Script_Item> Items { get; set; } = new List<Script_Item>();

        /// <summary>
        /// Stays DateTime.MinValue until a read time is assigned.
        /// </summary>
        public DateTime CommandReadAt { get; set; } = DateTime.MinValue;

        #region overrides and IDisposable Support

        private bool disposedValue;
        
        #region IDisposable Support
        
        /// <summary>
        /// File may be null; the flag makes repeated Dispose calls do nothing after the first.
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
            GC.SuppressFinalize(this);
        }
        
        #endregion

        #endregion
        

        public override string ToString()
        {
            // The entry shows as its Name when turned into text.
            return Name;
        }
    }
}
