using BarRaider.SdTools;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace StreamDeck_Midi.Script
{
    internal static class PredefinedScriptFileController
    {
        /// <summary>
        /// For Renamed, file is the new name and oldFile is the previous one. For every other
        /// change type, oldFile is empty.
        /// </summary>
        public delegate void FilesChanged(WatcherChangeTypes ct, string file, string oldFile = "");
        public static event FilesChanged FilesChangedEvent;
        public static string TorreNiaFolder = Path.GetFileName(Tools.TorreNiaPath);
        public static string CustomPredefinedScriptFilesFolder = "PredefinedScripts";
        public static string PluginPredefinedScriptFilesFolder = "PredefinedScripts";

        private static object initLock = new object();
        private static bool IsInitialized = false;
        private static DateTime latestEvent = DateTime.MinValue;
        private static FileSystemWatcher CustomScriptFilesFolderwatcher;
        private static FileSystemWatcher MyDocumentsFolderwatcher;
        private static FileSystemWatcher TorreNiaFolderwatcher;
        
        public static void InitializeScriptFiles()
        {
            // The lock together with IsInitialized makes the initial load run once, even if
            // several callers start it at the same time.
            lock (initLock)
            {
                if (!IsInitialized)
                {
                    IsInitialized = true;
                    // The Documents subfolder is watched only when it already exists. If it
                    // appears later, the Documents watcher creates this watcher on demand.
                    if (Directory.Exists(Tools.TorreNiaPath))
                    {
                        CreateTorreNiaFolderWatcher();
                        if (Directory.Exists(Path.Combine(Tools.TorreNiaPath, CustomPredefinedScriptFilesFolder)))
                        {
                            // Custom files are loaded in ordinal path order, so the cache order is
                            // the same from one run to the next.
                            foreach (string file in Directory.GetFiles(Path.Combine(Tools.TorreNiaPath, CustomPredefinedScriptFilesFolder), "*.xml").OrderBy(x => x))
                            {
                                if (VerifyScriptFile(file, out string name, out List<Script_Item> items))
                                {
                                    PredefinedScriptFileEntry entry = new PredefinedScriptFileEntry()
                                    {
                                        Name = name,
                                        File = new TSFile(file, true, false, true),
                                        Items = items,
                                        CommandReadAt = DateTime.Now
                                    };
                                    // Only custom files get a change handler. Built-in files are
                                    // created with different TSFile flags and are not hooked.
                                    entry.File.FileChangedEvent += FileChangedEvent;
                                    ScriptController.CustomScripts.Add(entry);
                                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptFileCtrl:InitScriptFiles [Adding '{entry.File.Path}' to script file cache]");
                                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptFileCtrl:InitScriptFiles ['{Path.GetFileName(entry.File.Path)}' scripts: {string.Join(',', items)}]");
                                }
                            }
                            // The watcher is created after the initial scan, so files that already
                            // exist are not reported as Created.
                            CreateScriptFolderWatcher(Path.Combine(Tools.TorreNiaPath, CustomPredefinedScriptFilesFolder), ref CustomScriptFilesFolderwatcher);
                        }
                    }
                    if (Directory.Exists(Path.Combine(Tools.PluginPath, PluginPredefinedScriptFilesFolder)))
                    {
                        // Built-in scripts are loaded once, here, and go into BuiltInScripts. No
                        // watcher is set up for the plugin folder.
                        foreach (string file in Directory.GetFiles(Path.Combine(Tools.PluginPath, PluginPredefinedScriptFilesFolder), "*.xml"))
                        {
                            if (VerifyScriptFile(file, out string name, out List<Script_Item> items))
                            {
                                string fileName = Path.GetFileName(file);
                                PredefinedScriptFileEntry entryPlugin = new PredefinedScriptFileEntry()
                                {
                                    Name = name,
                                    File = new TSFile(file, false, false, false),
                                    Items = items,
                                    CommandReadAt = DateTime.Now
                                };
                                ScriptController.BuiltInScripts.Add(entryPlugin);
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptFileCtrl:InitScriptFiles [Adding '{entryPlugin.File.Path}' to script file cache]");
                                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptFileCtrl:InitScriptFiles ['{Path.GetFileName(entryPlugin.File.Path)}' scripts: {string.Join(',', items)}]");
                            }
                        }
                    }

                    // The Documents watcher only reacts to the named subfolder being created,
                    // deleted or renamed. It lets the plugin pick up a user folder that is made
                    // after start-up.
                    if (Directory.Exists(Tools.DocumentsPath))
                    {
                        CreateMyDocumentsFolderWatcher();
                    }
                    else
                    {
                        StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, "ScriptFileCtrl:Initialize [The Documents folder (" + Tools.DocumentsPath + ") cannot be found.]");
                    }
                }
            }
        }

        private static void CreateMyDocumentsFolderWatcher()
        {
            string folder = Tools.DocumentsPath;
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptFileCtrl:CreateDocumentsFolderWatcher [" + folder + "]");

            MyDocumentsFolderwatcher = new FileSystemWatcher();
            MyDocumentsFolderwatcher.Path = folder;
            MyDocumentsFolderwatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
            // The filter is the exact folder name, not a wildcard, so only events for that single
            // entry in Documents are raised.
            MyDocumentsFolderwatcher.Filter = TorreNiaFolder;
            MyDocumentsFolderwatcher.Created += DocumentsFolderwatcher_Created;
            MyDocumentsFolderwatcher.Deleted += DocumentsFolderwatcher_Deleted;
            MyDocumentsFolderwatcher.Renamed += DocumentsFolderwatcher_Renamed;
            MyDocumentsFolderwatcher.EnableRaisingEvents = true;

        }

        public static void DisposeMyDocumentsFolderWatcher()
        {
            if (MyDocumentsFolderwatcher != null)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptFileCtrl:DisposeFolderWatcher [" + MyDocumentsFolderwatcher.Path + "]");
                MyDocumentsFolderwatcher.EnableRaisingEvents = false;
                MyDocumentsFolderwatcher.Created -= DocumentsFolderwatcher_Created;
                MyDocumentsFolderwatcher.Deleted -= DocumentsFolderwatcher_Deleted;
                MyDocumentsFolderwatcher.Renamed -= DocumentsFolderwatcher_Renamed;
                MyDocumentsFolderwatcher.Dispose();
                MyDocumentsFolderwatcher = null;
            }
        }

        /// <summary>
        /// Renaming the folder away is handled like a deletion. Renaming it into place is handled
        /// like a creation.
        /// </summary>
        private static void DocumentsFolderwatcher_Renamed(object sender, RenamedEventArgs e)
        {
            if (e.OldName == TorreNiaFolder)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptFileCtrl:DocWatcher_Renamed [Changing '{e.OldName}' to '{e.Name}']");
                DisposeTorreNiaFolderWatcher();
                DisposeScriptFolderWatcher(ref CustomScriptFilesFolderwatcher);
                DetachAllCustomFiles();
            }
            else if (e.Name == TorreNiaFolder)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptFileCtrl:DocWatcher_Renamed [Changing '{e.OldName}' to '{e.Name}']");
                // The child watchers are disposed before they are recreated, so a repeated event
                // cannot leave a second watcher with duplicate handlers.
                DisposeTorreNiaFolderWatcher();
                CreateTorreNiaFolderWatcher();
                DisposeScriptFolderWatcher(ref CustomScriptFilesFolderwatcher);
                // The scripts folder may not exist yet inside a newly appeared parent folder. In
                // that case the parent watcher picks it up when it is created.
                if (Directory.Exists(Path.Combine(Tools.TorreNiaPath, CustomPredefinedScriptFilesFolder)))
                {
                    CreateScriptFolderWatcher(Path.Combine(Tools.TorreNiaPath, CustomPredefinedScriptFilesFolder), ref CustomScriptFilesFolderwatcher);
                    // The scan only adds files not already cached, so running it again after a
                    // repeated event does not duplicate entries.
                    ScanForCustomFiles();
                }                
            }
        }

        private static void DocumentsFolderwatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            if (e.Name == TorreNiaFolder)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptFileCtrl:DocWatcher_Deleted [" + e.Name + "]");
                DisposeTorreNiaFolderWatcher();
                DisposeScriptFolderWatcher(ref CustomScriptFilesFolderwatcher);
                DetachAllCustomFiles();
            }
        }

        private static void DocumentsFolderwatcher_Created(object sender, FileSystemEventArgs e)
        {
            if (e.Name == TorreNiaFolder)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptFileCtrl:DocWatcher_Created [" + e.Name + "]");
                DisposeTorreNiaFolderWatcher();
                CreateTorreNiaFolderWatcher();
                DisposeScriptFolderWatcher(ref CustomScriptFilesFolderwatcher);
                if (Directory.Exists(Path.Combine(Tools.TorreNiaPath, CustomPredefinedScriptFilesFolder)))
                {
                    CreateScriptFolderWatcher(Path.Combine(Tools.TorreNiaPath, CustomPredefinedScriptFilesFolder), ref CustomScriptFilesFolderwatcher);
                    ScanForCustomFiles();
                }
            }
        }

        private static void CreateTorreNiaFolderWatcher()
        {
            // This value is only logged. The watcher itself watches Tools.TorreNiaPath.
            string folder = Tools.DocumentsPath;
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptFileCtrl:CreateTSFolderWatcher [" + folder + "]");

            TorreNiaFolderwatcher = new FileSystemWatcher();
            TorreNiaFolderwatcher.Path = Tools.TorreNiaPath;
            TorreNiaFolderwatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
            // This watcher sees only the scripts subfolder by name, so the folder watcher can
            // follow that folder coming and going.
            TorreNiaFolderwatcher.Filter = CustomPredefinedScriptFilesFolder;
            TorreNiaFolderwatcher.Created += TorreNiaFolderWatcher_Created;
            TorreNiaFolderwatcher.Deleted += TorreNiaFolderWatcher_Deleted;
            TorreNiaFolderwatcher.Renamed += TorreNiaFolderWatcher_Renamed;
            TorreNiaFolderwatcher.EnableRaisingEvents = true;

        }

        public static void DisposeTorreNiaFolderWatcher()
        {
            if (TorreNiaFolderwatcher != null)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptFileCtrl:DisposeTSFolderWatcher[" + TorreNiaFolderwatcher.Path + "]");
                TorreNiaFolderwatcher.EnableRaisingEvents = false;
                TorreNiaFolderwatcher.Created -= TorreNiaFolderWatcher_Created;
                TorreNiaFolderwatcher.Deleted -= TorreNiaFolderWatcher_Deleted;
                TorreNiaFolderwatcher.Renamed -= TorreNiaFolderWatcher_Renamed;
                TorreNiaFolderwatcher.Dispose();
                TorreNiaFolderwatcher = null;
            }
        }

        private static void TorreNiaFolderWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            if (e.OldName == CustomPredefinedScriptFilesFolder)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptFileCtrl:TSWatcher_Renamed [Changing '{e.OldName}' to '{e.Name}']");
                DisposeScriptFolderWatcher(ref CustomScriptFilesFolderwatcher);
                DetachAllCustomFiles();
            }
            else if (e.Name == CustomPredefinedScriptFilesFolder)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptFileCtrl:TSWatcher_Renamed [Changing '{e.OldName}' to '{e.Name}']");
                DisposeScriptFolderWatcher(ref CustomScriptFilesFolderwatcher);
                CreateScriptFolderWatcher(Path.Combine(Tools.TorreNiaPath, CustomPredefinedScriptFilesFolder), ref CustomScriptFilesFolderwatcher);
                ScanForCustomFiles();
            }
        }

        private static void TorreNiaFolderWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            if (e.Name == CustomPredefinedScriptFilesFolder)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptFileCtrl:TSWatcher_Deleted [" + e.Name + "]");
                DisposeScriptFolderWatcher(ref CustomScriptFilesFolderwatcher);
                DetachAllCustomFiles();
            }
        }

        private static void TorreNiaFolderWatcher_Created(object sender, FileSystemEventArgs e)
        {
            if (e.Name == CustomPredefinedScriptFilesFolder)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptFileCtrl:TSWatcher_Created [" + e.Name + "]");
                DisposeScriptFolderWatcher(ref CustomScriptFilesFolderwatcher);
                CreateScriptFolderWatcher(Path.Combine(Tools.TorreNiaPath, CustomPredefinedScriptFilesFolder), ref CustomScriptFilesFolderwatcher);
                ScanForCustomFiles();
            }
        }

        private static void CreateScriptFolderWatcher(string path, ref FileSystemWatcher watcher)
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptFileCtrl:CreateFolderWatcher [" + path + "]");
            // If a watcher already exists it is left as is. Callers dispose it first when the path
            // may have changed.
            if (watcher == null)
            {
                watcher = new FileSystemWatcher();
                watcher.Path = path;
                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
                // Only *.xml files raise events. Content changes are not watched here, because
                // each TSFile reports those itself.
                watcher.Filter = "*.xml";
                watcher.Created += ScriptFolderWatcher_Created;
                watcher.Deleted += ScriptFolderWatcher_Deleted;
                watcher.Renamed += ScriptFolderWatcher_Renamed;
                watcher.EnableRaisingEvents = true;
            }

        }

        /// <summary>
        /// The watcher is passed by ref so the caller's field is set to null. That lets a later
        /// create call make a new watcher, and makes a repeated dispose a no-op.
        /// </summary>
        public static void DisposeScriptFolderWatcher(ref FileSystemWatcher watcher)
        {
            if (watcher != null)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptFileCtrl:DisposeFolderWatcher [" + watcher.Path + "]");
                // Raising is stopped before the handlers are removed and the watcher is disposed,
                // so no event arrives half-way through teardown.
                watcher.EnableRaisingEvents = false;
                watcher.Created -= ScriptFolderWatcher_Created;
                watcher.Deleted -= ScriptFolderWatcher_Deleted;
                watcher.Renamed -= ScriptFolderWatcher_Renamed;
                watcher.Dispose();
                watcher = null;
            }
        }

        private static void ScriptFolderWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            if (e.ChangeType == WatcherChangeTypes.Renamed)
            {
                // Some writers save a file by renaming it onto itself. When the old and new paths
                // match, the event is handled as a content change of the cached entry, not as a
                // rename.
                if (e.FullPath == e.OldFullPath)
                {
                    PredefinedScriptFileEntry entry = ScriptController.CustomScripts
                        .Where(m => m.File.Path == e.OldFullPath)
                        .FirstOrDefault();
                    if (entry != null)
                        FileChangedEvent(WatcherChangeTypes.Changed, entry.File.Path);
                }
                else
                {
                    string oldFile = Path.GetFileName(e.OldFullPath);
                    string newfile = Path.GetFileName(e.FullPath);
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptFileCtrl:Watcher_Renamed ['{e.OldFullPath}' renamed to '{e.FullPath}']");
                    string customFilePath = Path.Combine(Tools.TorreNiaPath, CustomPredefinedScriptFilesFolder);
                    string pluginFilePath = Path.Combine(Tools.PluginPath, PluginPredefinedScriptFilesFolder);
                    string oldPluginFileFullPath = Path.Combine(pluginFilePath, Path.GetFileName(e.OldFullPath) ?? string.Empty);
                    string newPluginFileFullPath = Path.Combine(pluginFilePath, Path.GetFileName(e.FullPath) ?? string.Empty);

                    PredefinedScriptFileEntry info = ScriptController.CustomScripts
                        .Where(m => m.File.Path == e.OldFullPath)
                        .FirstOrDefault();

                    // The file is checked under its new name. If the renamed file is still valid,
                    // the existing cache entry is kept, and its TSFile is replaced so that change
                    // tracking follows the new path.
                    if (VerifyScriptFile(e.FullPath, out string name, out List<Script_Item> items))
                    {
                        if (info != null)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptFileCtrl:Watcher_Renamed [Updating script file cache for " + newfile + " with new name]");
                            // The handler is unhooked before the old TSFile is disposed, so the
                            // old path cannot raise change events into this entry any more.
                            info.File.FileChangedEvent -= FileChangedEvent;
                            info.File.Dispose();

                            info.File = new TSFile(e.FullPath, true, false, true);
                            info.Name = name;
                            info.Items = items;
                            info.File.FileChangedEvent += FileChangedEvent;
                        }
                        else
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptFileCtrl:Watcher_Renamed [Creating script file cache for " + newfile + " in Custom folder]");
                            info = new PredefinedScriptFileEntry()
                            {
                                Name = name,
                                File = new TSFile(e.FullPath, true, false, true),
                                Items = items,
                                CommandReadAt = DateTime.Now
                            };
                            info.File.FileChangedEvent += FileChangedEvent;
                            ScriptController.CustomScripts.Add(info);
                        }
                    }
                    else
                    {
                        // A file that is renamed and no longer valid is dropped from the cache, if
                        // it was cached.
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptFileCtrl:Watcher_Renamed [Removing script file cache for " + newfile + " - file not valid xml any more]");
                        if (info != null)
                        {
                            info.File.FileChangedEvent -= FileChangedEvent;
                            ScriptController.CustomScripts.Remove(info);
                            info.Dispose();
                        }

                    }

                    // This looks up a custom entry whose path equals the new name under the plugin
                    // folder, and removes it.
                    info = ScriptController.CustomScripts
                        .Where(m => m.File.Path == newPluginFileFullPath)
                        .FirstOrDefault();

                    if (info != null)
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptFileCtrl:Watcher_Renamed [Removing MCU file cache for " + newfile + " in Plugin folder - file overriden by custom file]");
                        info.File.FileChangedEvent -= FileChangedEvent;
                        ScriptController.CustomScripts.Remove(info);
                        info.Dispose();
                    }
                    // Subscribers get bare file names here, while the Created, Changed and Deleted
                    // notifications carry full paths.
                    FilesChangedEvent?.Invoke(WatcherChangeTypes.Renamed, Path.GetFileName(e.FullPath), Path.GetFileName(e.OldFullPath));
                }
            }
        }

        private static void ScriptFolderWatcher_Deleted(object sender, FileSystemEventArgs e)
        {
            string customFilePath = Path.Combine(Tools.TorreNiaPath, CustomPredefinedScriptFilesFolder);
            if (e.ChangeType == WatcherChangeTypes.Deleted)
            {
                PredefinedScriptFileEntry info = ScriptController.CustomScripts
                    .Where(m => m.File.Path == e.FullPath)
                    .FirstOrDefault();

                if (info != null)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptFileCtrl:Watcher_Deleted [Removing '" + e.FullPath + "' from script file cache]");
                    info.File.FileChangedEvent -= FileChangedEvent;
                    ScriptController.CustomScripts.Remove(info);
                    info.Dispose();
                    // The Deleted notification is raised only when the file was actually cached.
                    FilesChangedEvent?.Invoke(WatcherChangeTypes.Deleted, e.FullPath, "");
                }
            }
        }

        private static void ScriptFolderWatcher_Created(object sender, FileSystemEventArgs e)
        {
            if (e.ChangeType == WatcherChangeTypes.Created)
            {
                // An invalid file is ignored on creation. It is not added to the cache until a
                // later event finds it valid.
                if (VerifyScriptFile(e.FullPath, out string name, out List<Script_Item> items))
                {
                    // A file that is already cached is not added twice, and no event is raised for
                    // it. This covers a Created event that duplicates the initial scan or a
                    // rescan.
                    PredefinedScriptFileEntry info = ScriptController.CustomScripts
                        .Where(m => m.File.Path == e.FullPath)
                        .FirstOrDefault();
                    if (info == null)
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptFileCtrl:watcher_Created [Adding '" + e.FullPath + "' to script file cache]");

                        info = new PredefinedScriptFileEntry()
                        {
                            Name = name,
                            File = new TSFile(e.FullPath, true, false, true),
                            Items = items,
                            CommandReadAt = DateTime.Now
                        };
                        info.File.FileChangedEvent += FileChangedEvent;
                        ScriptController.CustomScripts.Add(info);
                        FilesChangedEvent?.Invoke(WatcherChangeTypes.Created, e.FullPath, "");

                    }
                }
            }
        }

        /// <summary>
        /// This adds every valid custom file that is not yet cached and raises Created for each
        /// one. Files already cached are left untouched.
        /// </summary>
        private static void ScanForCustomFiles()
        {
            string pluginFilePath = Path.Combine(Tools.PluginPath, PluginPredefinedScriptFilesFolder);
            string customFilePath = Path.Combine(Tools.TorreNiaPath, CustomPredefinedScriptFilesFolder);
            if (Directory.Exists(customFilePath))
            {
                foreach (string fullPath in Directory.GetFiles(customFilePath, "*.xml"))
                {
                    if (VerifyScriptFile(fullPath, out string name, out List<Script_Item> items))
                    {
                        string file = Path.GetFileName(fullPath);

                        PredefinedScriptFileEntry info = ScriptController.CustomScripts
                            .Where(m => m.File.Path == fullPath)
                            .FirstOrDefault();

                        if (info == null)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptFileCtrl:ScanForCustomFiles [Adding '" + fullPath + "' to script file cache]");

                            info = new PredefinedScriptFileEntry()
                            {
                                Name = name,
                                File = new TSFile(fullPath, true, false, true),
                                Items = items,
                                CommandReadAt = DateTime.Now
                            };
                            info.File.FileChangedEvent += FileChangedEvent;
                            ScriptController.CustomScripts.Add(info);

                            FilesChangedEvent?.Invoke(WatcherChangeTypes.Created, info.File.Path, "");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every entry whose path starts with the custom folder path is removed, disposed and
        /// reported as Deleted. The lists are copied with ToList so they can be changed while
        /// looping.
        /// </summary>
        private static void DetachAllCustomFiles()
        {
            string customFilePath = Path.Combine(Tools.TorreNiaPath, CustomPredefinedScriptFilesFolder);

            foreach (PredefinedScriptFileEntry info in ScriptController.CustomScripts.ToList())
            {
                // The prefix test is ordinal and case-sensitive.
                if (info.File.Path.StartsWith(customFilePath))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptFileCtrl:DetachAllCustomFiles [Removing '" + info.File.Path + "' from script file cache]");
                    info.File.FileChangedEvent -= FileChangedEvent;
                    ScriptController.CustomScripts.Remove(info);
                    // The notification is raised before Dispose, so subscribers still get the path
                    // of an entry that is still whole.
                    FilesChangedEvent?.Invoke(WatcherChangeTypes.Deleted, info.File.Path, "");
                    info.Dispose();
                }
            }
            string pluginFilePath = Path.Combine(Tools.TorreNiaPath, PluginPredefinedScriptFilesFolder);
            foreach (PredefinedScriptFileEntry info in ScriptController.BuiltInScripts.ToList())
            {
                if (info.File.Path.StartsWith(pluginFilePath))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptFileCtrl:DetachAllCustomFiles [Removing '" + info.File.Path + "' from script file cache]");
                    ScriptController.BuiltInScripts.Remove(info);
                    FilesChangedEvent?.Invoke(WatcherChangeTypes.Deleted, info.File.Path, "");
                    info.Dispose();
                }
            }

        }

        /// <summary>
        /// Change and delete notices arrive from each custom TSFile. The exceptions are caught here
        /// so that a failing reload never escapes into the raising file object.
        /// </summary>
        private static void FileChangedEvent(WatcherChangeTypes ct, string path, string oldFile = "")
        {
            try
            {
                string file = Path.GetFileName(path);
                if (ct == WatcherChangeTypes.Changed)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptFileCtrl:FileChangedEvent [Script file (" + file + ") changed]");
                    PredefinedScriptFileEntry info = ScriptController.CustomScripts.Where(t => t.File.Path.Equals(path)).FirstOrDefault();
                    if (info != null)
                    {
                        // If the file no longer verifies, the previous name and items are kept, so
                        // a half-written save does not empty the script list.
                        if (VerifyScriptFile(info.File.Path, out string name, out List<Script_Item> items))
                        {
                            info.Name = name;
                            info.Items = items;
                            // CommandReadAt is refreshed only after a successful reload.
                            info.CommandReadAt = DateTime.Now;
                            FilesChangedEvent?.Invoke(WatcherChangeTypes.Changed, info.File.Path, "");
                        }
                        else
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, "ScriptFileCtrl:FileChangedEvent [Script file(" + file + ") no longer has valid content]");
                        }
                    }
                }
                else if (ct == WatcherChangeTypes.Deleted)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptFileCtrl:FileChangedEvent [Script file (" + file + ") deleted]");
                    PredefinedScriptFileEntry info = ScriptController.CustomScripts.Where(t => t.File.Path.Equals(path)).FirstOrDefault();

                    if (info != null)
                    {
                        info.File.FileChangedEvent -= FileChangedEvent;
                        ScriptController.CustomScripts.Remove(info);
                        FilesChangedEvent?.Invoke(WatcherChangeTypes.Deleted, info.File.Path, "");
                        info.Dispose();
                    }


                }
            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, "ScriptFileCtrl:FileChangedEvent Exception [" + ex.ToString() + "]");
            }
        }

        /// <summary>
        /// Returns true only for an existing ".xml" file that parses and whose items
        /// ScriptController.ReadScriptItems can read. On any failure, name stays empty and items
        /// stays an empty list.
        /// </summary>
        public static bool VerifyScriptFile(string file, out string name, out List<Script_Item> items)
        {
            name = string.Empty;
            items = new List<Script_Item>();
            // The comparison is ordinal and case-sensitive, so a file ending in ".XML" is rejected
            // here even though the "*.xml" watcher filter may report it.
            if (Path.GetExtension(file) != ".xml")
                return false;
            else if (!System.IO.File.Exists(file))
                return false;
            else
            {
                XDocument xDoc = new XDocument();
                // Any exception is swallowed here, including read failures rethrown by Read, so
                // callers only ever see true or false.
                try
                {
                    string data = Read(file);
                    xDoc = XDocument.Parse(data);
                    items = ScriptController.ReadScriptItems(xDoc);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        private static string Read(string path)
        {
            string retValue = string.Empty;
            // A null or blank path is never read and yields an empty string. XDocument.Parse then
            // throws on that, so the file is treated as invalid.
            if (!string.IsNullOrWhiteSpace(path))
            {
                int retries = 0;
                // This makes up to five attempts, 100 ms apart, so a file the watcher reports
                // while it is still being written can still be read. The worst case is four
                // sleeps, about 400 ms, before the fifth failure is rethrown.
                while (retries < 5)
                {
                    try
                    {
                        retValue = System.IO.File.ReadAllText(path);
                        if (retries > 0 && StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ScriptFileCtrl:Read [{path} successfully read after {retries} attempts.]");
                        break;
                    }
                    catch (FileNotFoundException)
                    {
                        // A retry happens only while retries is 0 to 3. On the fifth attempt the
                        // exception propagates to VerifyScriptFile, whose catch turns it into
                        // false.
                        if (retries < 4)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptFileCtrl:Read [" + path + " not found, retrying...]");
                            System.Threading.Thread.Sleep(100);
                        }
                        else
                        {
                            StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, "ScriptFileCtrl:Read [" + path + " cannot be read due to file not found.]");
                            throw;
                        }
                    }
                    catch (IOException io)
                    {
                        // Only IOExceptions with this exact HResult are retried. Every other
                        // IOException is rethrown at once, with no wait.
                        if (io.HResult == -2147024864)
                        {
                            if (retries < 4)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptFileCtrl:Read [" + path + " locked, retrying...]");
                                System.Threading.Thread.Sleep(100);
                            }
                            else
                            {
                                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, "ScriptFileCtrl:Read [" + path + " cannot be read due to file lock.]");
                                throw;

                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    retries++;
                }
            }
            return retValue;
        }

        /// <summary>
        /// File entries are detached before the watchers are disposed, and subscribers receive a
        /// Deleted notice for each one. Every dispose step does nothing when its watcher is already
        /// null.
        /// </summary>
        public static void CleanUp()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "ScriptFileCtrl:CleanUp");
            DetachAllCustomFiles();
            DisposeScriptFolderWatcher(ref CustomScriptFilesFolderwatcher);
            DisposeMyDocumentsFolderWatcher();
            DisposeTorreNiaFolderWatcher();
        }
    }
}
