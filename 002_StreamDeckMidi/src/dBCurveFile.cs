using BarRaider.SdTools;
using System;
using System.IO;

namespace StreamDeck_Midi
{
    /// <summary>
    /// One curve file on disk, with an optional watcher that reports changes to it through
    /// FileChangedEvent.
    /// </summary>
    internal class dBCurveFile : IDisposable
    {
        public string FullPath;
        public string FileName;

        FileSystemWatcher? watcher;


        public delegate void FileChanged(dBCurveFile tf, dBCurveFileEntry entry = null);
        public event FileChanged? FileChangedEvent;

        public bool IsFound = false;

        DateTime latestEvent = DateTime.MinValue;
        public dBCurveFile(string fullpath, bool createFileWatcher = true)
        {
            FullPath = fullpath;
            FileName = Path.GetFileName(FullPath);
            Initialize(createFileWatcher);
        }

        /// <summary>
        /// The finalizer also releases the watcher in case Dispose is never called.
        /// </summary>
        ~dBCurveFile()
        {
            DisposeFileWatcher();
        }

        /// <summary>
        /// Can be called again to re-check existence. The watcher is created only when the file
        /// exists and is torn down when the file is gone, and only if createFileWatcher is set.
        /// </summary>
        public void Initialize(bool createFileWatcher = true)
        {
            IsFound = File.Exists(FullPath);

            if (createFileWatcher)
            {
                if (IsFound)
                {
                    if (watcher == null)
                        CreateFileWatcher();
                }
                else
                {
                    DisposeFileWatcher();
                }
            }
        }

        public void CreateFileWatcher()
        {
            // Releases any previous watcher so that handlers are never attached twice.
            DisposeFileWatcher();

            watcher = new FileSystemWatcher();
            watcher.Path = Path.GetDirectoryName(FullPath);
            watcher.NotifyFilter = NotifyFilters.LastWrite
                                | NotifyFilters.CreationTime
                                ;

            // Watches the containing directory but filters down to this one file name.
            watcher.Filter = Path.GetFileName(FullPath);

            watcher.Changed += Watcher_Changed;
            watcher.Deleted += Watcher_Deleted;
            watcher.Renamed += Watcher_Renamed;

            watcher.EnableRaisingEvents = true;
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"dBCurveFile:CreateFileWatcher [Path: '{watcher.Path}' Filter: '{watcher.Filter}']");
        }

        private void Watcher_Renamed(object sender, RenamedEventArgs e)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"dBCurveFile:Watcher_Renamed ['{e.OldName}' => '{e.Name}']");
        }

        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            // A single save often raises several Changed events. Only the first within a 2-second
            // quiet period is forwarded, and since latestEvent is refreshed on every event, a
            // steady stream of events keeps the notification from repeating.
            if (DateTime.Now - latestEvent > TimeSpan.FromSeconds(2))
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, "dBCurveFile:Watcher_Changed ['" + e.FullPath + "']");

                FileChangedEvent?.Invoke(this);
            }
            latestEvent = DateTime.Now;
        }

        private void Watcher_Deleted(object sender, FileSystemEventArgs e)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, "dBCurveFile:Watcher_Deleted ['" + e.FullPath + "']");
        }

        public void DisposeFileWatcher()
        {
            if (watcher != null)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"dBCurveFile:DisposeFileWatcher [Path: '{watcher.Path}' Filter: '{watcher.Filter}']");

                try
                {
                    // Events are stopped and handlers detached before disposal, so no callback
                    // runs on a disposed watcher. Errors during teardown are swallowed.
                    watcher.EnableRaisingEvents = false;
                    watcher.Changed -= Watcher_Changed;
                    watcher.Deleted -= Watcher_Deleted;
                    watcher.Renamed -= Watcher_Renamed;
                    watcher.Dispose();
                    watcher = null;
                }
                catch { }
            }
        }

        public override string ToString()
        {
            return FullPath;
        }

        /// <summary>
        /// Only the first call does any work. The watcher is released only when disposing is true.
        /// </summary>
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

        private bool disposedValue = false;

       

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
