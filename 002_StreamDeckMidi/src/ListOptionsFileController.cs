/*
 * Reads the user's option list files for the dropdowns and watches them through TSFile objects
 * that are made once and shared. Each Get method reads its file on every call and falls back to a
 * built-in list (articulations have no fallback). Change events from the watched files are passed
 * on through FilesChangedEvent.
 */
using BarRaider.SdTools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace StreamDeck_Midi
{
    /// <summary>
    /// User option lists for the dropdowns (control changes, program changes, articulations), one
    /// text file each in the TorreNia folder. Each line is "value;name" (an optional third part is
    /// the option group); empty lines and lines starting with '#' are skipped. Without a file the
    /// built-in lists are offered. Changes to the files reach FilesChangedEvent with the full path.
    /// </summary>
    internal static class ListOptionsFileController
    {
        public delegate void FilesChanged(WatcherChangeTypes ct, string file, string oldFile = "");
        public static event FilesChanged FilesChangedEvent;

        public static string CCListOptionsFileName => Path.Combine(Tools.TorreNiaPath, "StreamDeckMidiCCList.txt");
        public static string PCListOptionsFileName => Path.Combine(Tools.TorreNiaPath, "StreamDeckMidiPCList.txt");
        public static string ArticulationListOptionsFileName => Path.Combine(Tools.TorreNiaPath, "StreamDeckMidiArticulationList.txt");

        private static List<TSFile> files = new List<TSFile>();
        private static readonly object initLock = new object();

        public static void Initialize()
        {
            lock (initLock)
            {
                // A non-empty list means the files are already set up. The readers call this
                // lazily, so the first ReadOptions sets up the watchers even if Initialize was
                // never called.
                if (files.Count > 0)
                    return;
                bool folderExists = Directory.Exists(Tools.TorreNiaPath);
                foreach (string fileName in new[] { CCListOptionsFileName, PCListOptionsFileName, ArticulationListOptionsFileName })
                {
                    TSFile file = new TSFile(fileName, true, folderExists, true);
                    file.FileChangedEvent += File_FileChangedEvent;
                    files.Add(file);
                }
            }
        }

        public static List<DisplayMidiItem> GetControlChangeOptions()
        {
            // ToList gives every caller its own copy of the built-in list.
            return ReadOptions(CCListOptionsFileName) ?? Lists.CC.ToList();
        }

        public static List<DisplayMidiItem> GetProgramChangeOptions()
        {
            return ReadOptions(PCListOptionsFileName) ?? Lists.GeneralMidi.ToList();
        }

        /// <summary>
        /// Null when there is no articulation file.
        /// </summary>
        public static List<DisplayMidiItem> GetArticulationOptions()
        {
            return ReadOptions(ArticulationListOptionsFileName);
        }

        private static List<DisplayMidiItem> ReadOptions(string fileName)
        {
            Initialize();
            TSFile file;
            lock (initLock)
                file = files.FirstOrDefault(f => f.Path == fileName);
            if (file == null || !file.IsFound)
                return null;

            List<DisplayMidiItem> options = new List<DisplayMidiItem>();
            // The cached content is used when present, else the file is read. Trimming each line
            // also removes the '\r' that Windows line ends leave after splitting on '\n'.
            foreach (string line in (file.FileContent ?? file.Read()).Split('\n').Select(l => l.Trim()))
            {
                if (line.Length == 0 || line.StartsWith('#'))
                    continue;
                string[] parts = line.Split(';');
                // For example, "7;Volume;Mixer" gives value "7", name "Volume" and group "Mixer",
                // while "7" alone gives value and name "7" with an empty group. A fourth part is
                // ignored.
                options.Add(new DisplayMidiItem(parts[0].Trim(), parts.Length > 1 ? parts[1].Trim() : parts[0].Trim(), parts.Length > 2 ? parts[2].Trim() : ""));
            }
            return options;
        }

        private static void File_FileChangedEvent(WatcherChangeTypes ct, string path, string oldFile = "")
        {
            try
            {
                // Exceptions thrown by subscribers are caught and logged, so one failing handler
                // does not escape into the watcher's callback.
                FilesChangedEvent?.Invoke(ct, path, oldFile);
            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"ListOptionsFileCtrl:FileChanged ['{path}' Exception:{ex}]");
            }
        }

        public static void CleanUp()
        {
            lock (initLock)
            {
                foreach (TSFile file in files)
                {
                    file.FileChangedEvent -= File_FileChangedEvent;
                    file.Dispose();
                }
                // With the list emptied, the next Initialize or ReadOptions builds fresh watchers.
                files.Clear();
            }
        }
    }
}
