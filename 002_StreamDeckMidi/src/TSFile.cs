using BarRaider.SdTools;
using System;
using System.IO;

namespace StreamDeck_Midi
{
    /// <summary>
    /// A text file on disk with an optional watcher. Every change, creation, deletion or rename of
    /// the file refreshes IsFound (and the cached FileContent when caching) before
    /// FileChangedEvent is raised with the full path.
    /// </summary>
    internal class TSFile : IDisposable
    {
        public delegate void FileChanged(WatcherChangeTypes ct, string path, string oldFile = "");
        public event FileChanged FileChangedEvent;

        public string Path { get; private set; }
        public string Filename { get; private set; }
        public bool IsFound { get; set; }
        public string FileContent { get; set; }

        private FileSystemWatcher watcher;
        private bool cacheContent;
        private DateTime latestChange = DateTime.MinValue;
        private bool disposedValue = false;

        /// <summary>
        /// createFileWatcher watches the file while it exists; watchFolder also watches for it to
        /// appear while it is missing (the folder must exist); cacheContent keeps FileContent read.
        /// </summary>
        public TSFile(string path, bool createFileWatcher, bool watchFolder, bool cacheContent)
        {
            Path = path;
            Filename = path;
            Initialize(createFileWatcher, watchFolder, cacheContent);
        }

        public void Initialize(bool createFileWatcher, bool watchFolder, bool cacheContent)
        {
            this.cacheContent = cacheContent;
            IsFound = File.Exists(Path);
            FileContent = cacheContent && IsFound ? Read() : null;

            string folder = System.IO.Path.GetDirectoryName(Path);
            if (createFileWatcher && (IsFound || watchFolder) && Directory.Exists(folder))
            {
                if (watcher == null)
                    CreateFileWatcher(folder);
            }
            else
            {
                DisposeFileWatcher();
            }
        }

        private void CreateFileWatcher(string folder)
        {
            watcher = new FileSystemWatcher(folder, System.IO.Path.GetFileName(Path));
            watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime | NotifyFilters.Size;
            watcher.Changed += Watcher_Changed;
            watcher.Created += Watcher_Changed;
            watcher.Deleted += Watcher_Changed;
            watcher.Renamed += Watcher_Renamed;
            watcher.EnableRaisingEvents = true;
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"TSFile:CreateFileWatcher [Path: '{watcher.Path}' Filter: '{watcher.Filter}']");
        }

        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            // One save often raises several Changed events; those within half a second of the
            // previous one are dropped, unless they bring cached content that has changed.
            string content = null;
            if (e.ChangeType == WatcherChangeTypes.Changed)
            {
                DateTime now = DateTime.Now;
                bool burst = now - latestChange < TimeSpan.FromMilliseconds(500);
                latestChange = now;
                if (burst && cacheContent)
                    content = Read();
                if (burst && (!cacheContent || content == FileContent))
                    return;
            }
            Refresh(e.ChangeType, string.Empty, content);
        }

        private void Watcher_Renamed(object sender, RenamedEventArgs e)
        {
            Refresh(WatcherChangeTypes.Renamed, e.OldFullPath);
        }

        private void Refresh(WatcherChangeTypes ct, string oldFile, string content = null)
        {
            try
            {
                IsFound = File.Exists(Path);
                if (cacheContent)
                    FileContent = IsFound ? content ?? Read() : null;
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"TSFile:FileChanged [{ct} '{Path}' found({IsFound})]");
                FileChangedEvent?.Invoke(ct, Path, oldFile);
            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"TSFile:FileChanged ['{Path}' Exception:{ex}]");
            }
        }

        /// <summary>
        /// Returns the whole text, or an empty string when the file is missing.
        /// </summary>
        public string Read()
        {
            return File.Exists(Path) ? File.ReadAllText(Path) : string.Empty;
        }

        /// <summary>
        /// Makes hand-edited XML parseable: typographic quotes become plain quotes and an '&' that
        /// starts no entity becomes "&amp;".
        /// </summary>
        public static string TranslateCharacters(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            text = text.Replace('\u201C', '"').Replace('\u201D', '"').Replace('\u201E', '"').Replace('\u2018', '\'').Replace('\u2019', '\'');
            return System.Text.RegularExpressions.Regex.Replace(text, @"&(?!(amp|lt|gt|quot|apos|#\d+|#x[0-9a-fA-F]+);)", "&amp;");
        }

        public void DisposeFileWatcher()
        {
            if (watcher != null)
            {
                try
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Changed -= Watcher_Changed;
                    watcher.Created -= Watcher_Changed;
                    watcher.Deleted -= Watcher_Changed;
                    watcher.Renamed -= Watcher_Renamed;
                    watcher.Dispose();
                }
                catch { }
                watcher = null;
            }
        }

        public override string ToString()
        {
            return Path;
        }

        public void Dispose()
        {
            if (!disposedValue)
            {
                DisposeFileWatcher();
                disposedValue = true;
            }
        }
    }
}
