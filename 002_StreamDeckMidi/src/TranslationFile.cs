using BarRaider.SdTools;
using StreamDeckLogger;
using System;
using System.IO;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Handles action Step files for the input translation
    /// </summary>
    internal class TranslationFile : IDisposable
    {
        public string Filename;
        public bool IsFound = false;
        /// <summary>
        /// Time of the last watcher event, used to collapse bursts. An editor save often raises
        /// several events. Any event within 2 seconds of the previous one is dropped, and it also
        /// restarts the 2-second window.
        /// </summary>
        private System.DateTime latestEvent = System.DateTime.MinValue;
        private bool disposedValue = false;
        private FileSystemWatcher watcher;
        public delegate void FileChanged(TranslationFile tf);
        public event FileChanged FileChangedEvent;

        public TranslationFile(string filename)
        { 
            Filename = filename;
            Initialize();
        }

        /// <summary>
        /// The finalizer stops the watcher even when Dispose was never called.
        /// </summary>
        ~TranslationFile()
        {
            DisposeFileWatcher();
        }

        /// <summary>
        /// If the stored path is gone, it tries the relocated form. IsFound reflects whichever path
        /// was finally kept.
        /// </summary>
        private void Initialize()
        {
            IsFound = File.Exists(Filename);
            if (!IsFound)
            {
                Filename = FindRelocatedFile(Filename);
                IsFound = File.Exists(Filename);
            }
            CreateFileWatcher();
        }

        /// <summary>
        /// Returns null for an empty path. Otherwise it returns the rewritten path only when the
        /// original is absent and the rewritten one exists, and in every other case the original
        /// path unchanged.
        /// </summary>
        public string FindRelocatedFile(string path)
        {
            string original = path;
            if (string.IsNullOrWhiteSpace(path)) return null;

            string path2 = Tools.ReplaceKnownPaths(path, true);
            if (path2 != path)
            {
                if (File.Exists(path))
                {
                    // Some other action created this file
                    return path;
                }
                else if (File.Exists(path2))
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"TranslationFile:FindRelocatedFile [File '{path}' relocated to '{path2}']");
                    return path2;
                }
            }
            return path;
        }

        private void CreateFileWatcher()
        {
            string directory = Path.GetDirectoryName(Filename);
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) return;
            watcher = new FileSystemWatcher();
            // Watches the single file by name in its directory, so creation, deletion and renames
            // of that file are also reported.
            watcher.Path = directory;
            watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime | NotifyFilters.FileName;
            watcher.Filter = Path.GetFileName(Filename);
            watcher.Changed += Watcher_Changed;
            watcher.Deleted += Watcher_Deleted;
            watcher.Renamed += Watcher_Renamed;
            watcher.Created += Watcher_Created;
            watcher.EnableRaisingEvents = true;
        }

        private void Watcher_Created(object sender, FileSystemEventArgs e)
        {
            if (DateTime.Now - latestEvent > TimeSpan.FromSeconds(2))
            {
                FileChangedEvent?.Invoke(this);
            }
            latestEvent = DateTime.Now;
        }

        private void Watcher_Renamed(object sender, RenamedEventArgs e)
        {
            if (DateTime.Now - latestEvent > TimeSpan.FromSeconds(2))
            {
                FileChangedEvent?.Invoke(this);
            }
            latestEvent = DateTime.Now;
        }

        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            if (DateTime.Now - latestEvent > TimeSpan.FromSeconds(2))
            {
                FileChangedEvent?.Invoke(this);
            }
            latestEvent = DateTime.Now;
        }

        private void Watcher_Deleted(object sender, FileSystemEventArgs e)
        {
            if (DateTime.Now - latestEvent > TimeSpan.FromSeconds(2))
            {
                FileChangedEvent?.Invoke(this);
            }
            latestEvent = DateTime.Now;
        }

        public void DisposeFileWatcher()
        {
            if (watcher != null)
            {
                watcher.EnableRaisingEvents = false;
                // The Created handler is not unhooked here. It is released together with the
                // watcher by Dispose.
                watcher.Changed -= Watcher_Changed;
                watcher.Deleted -= Watcher_Deleted;
                watcher.Renamed -= Watcher_Renamed;
                watcher.Dispose();
                watcher = null;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    DisposeFileWatcher();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
