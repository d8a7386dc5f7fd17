/*
 * Keeps a static cache of VU definition XML files, each stored as a VUFileEntry that pairs a
 * TSFile with the VUItem parsed from it. Initialize scans the built-in dial folder once, and every
 * public lookup calls it first. AttachToVUFile adds a custom file to the cache on demand and
 * subscribes the caller's handler to one shared static FileChangedEvent. When an attached file
 * changes, it is parsed again and the change is forwarded to all subscribers. GetVUItems builds a
 * picker list that splits built-in and custom entries into sections, and CleanUp unhooks and
 * disposes the entries.
 */
using DisplayController.Data;
using Jint;
using Newtonsoft.Json;
using BarRaider.SdTools;
using ImageCacheController2;
using SkiaSharp;
using StreamDeckLogger;
using StreamDeckTools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using TextCopy;

namespace StreamDeck_Midi.VU
{
    internal class VUFileController
    {
        /// <summary>
        /// Folder paths use '|' as the separator; ScanBuiltIn splits them and puts Tools.PluginPath
        /// in front, so this becomes PluginPath/Images/VUSets/Dials.
        /// </summary>
        public static string VUFolder_Button = "Images|VUSets|Buttons";
        public static string VUFolder_Dial = "Images|VUSets|Dials";

        /// <summary>
        /// Shared cache; entries are looked up by File.Path, which holds the path after
        /// Tools.ReplaceKnownPaths.
        /// </summary>
        public static List<VUFileEntry> VUFiles = new List<VUFileEntry>();

        private static bool IsInitialized = false;
        /// <summary>
        /// initLock guards the one-time scan; attachLock guards lookup and insertion in
        /// AttachToVUFile and GetItem.
        /// </summary>
        private static object initLock = new object();
        private static object attachLock = new object();

        public static void Initialize()
        {
            lock (initLock)
            {
                if (!IsInitialized)
                {
                    if (MyLogger.ShouldILog)
                        MyLogger.Log(TracingLevel.DEBUG, "VUFileCtrl:Initialize");
                    ScanBuiltIn();

                    IsInitialized = true;
                }
            }
        }

        public enum eUsage
        {
            button,
            dialvertical,
            dialhorizontal
        }

        /// <summary>
        /// With no custom entries the list is flat. Otherwise each group is framed by marker items
        /// that have an empty path and "start" or "end" as the third argument, and within each
        /// group entries are ordered by Name.
        /// </summary>
        public static List<DisplayMidiItem> GetVUItems(eUsage usage)
        {
            Initialize();

            List<DisplayMidiItem> als = new List<DisplayMidiItem>();
            IEnumerable<VUFileEntry> builtIn = VUFiles.Where(x => x.Item.IsBuiltIn);
            IEnumerable<VUFileEntry> notBuiltIn = VUFiles.Where(x => x.Item.IsBuiltIn == false);

            if (notBuiltIn.Any())
            {
                als.Add(new DisplayMidiItem("", "Built-in", "start"));
                foreach (VUFileEntry di in builtIn.OrderBy(z => z.Name))
                {
                    als.Add(new DisplayMidiItem(di.File.Path, di.Name, ""));
                }
                als.Add(new DisplayMidiItem("", "Built-in", "end"));

                als.Add(new DisplayMidiItem("", "Custom", "start"));
                foreach (VUFileEntry di in notBuiltIn.OrderBy(z => z.Name))
                {
                    als.Add(new DisplayMidiItem(di.File.Path, di.Name, ""));
                }
                als.Add(new DisplayMidiItem("", "Custom", "end"));
            }
            else
            {
                foreach (VUFileEntry di in builtIn.OrderBy(z => z.Name))
                {
                    als.Add(new DisplayMidiItem(di.File.Path, di.Name, ""));
                }
            }

            return als;
        }

        public static VUItem GetItem(string expandedPath)
        {
            Initialize();

            VUItem vuitem;
            lock (attachLock)
            {
                // Uses Tools.PathEqual for the comparison and returns null when no entry matches.
                vuitem = VUFiles.FirstOrDefault(x => Tools.PathEqual(x.File?.Path, expandedPath))?.Item;
            }

            return vuitem;
        }

        public static string GetItemPath(string name, bool isDial = false)
        {
            Initialize();

            // Returns the path of the first entry whose Name matches exactly, or null if there is
            // none.
            string path = VUFiles.FirstOrDefault(x => x.Name == name)?.File?.Path;

            return path;
        }

        public static VUFileEntry GetVUItem(string expandedPath)
        {
            Initialize();

            VUFileEntry vufentry = VUFiles.FirstOrDefault(x => Tools.PathEqual(x.File?.Path, expandedPath));

            return vufentry;
        }

        private static void ScanBuiltIn()
        {
            ScanBuiltIn(VUFolder_Dial);
        }

        private static void ScanBuiltIn(string path)
        {
            // Adds the plugin root as the first segment so that Path.Combine builds an absolute
            // folder path.
            List<string> parts = path.Split("|".ToCharArray())?.ToList();
            parts.Insert(0, Tools.PluginPath);
            string fullpath = Path.Combine(parts.ToArray());
            if (!Directory.Exists(fullpath))
            {
                // A missing folder adds nothing and raises no error.
                return;
            }

            // Only XML files one directory level down are picked up, one subfolder per VU set;
            // files placed directly in the root folder are not read.
            string[] directories = Directory.GetDirectories(fullpath);
            foreach (string dir in directories)
            {
                string[] files = Directory.GetFiles(dir, "*.xml");
                foreach (string fullPath in files)
                {
                    if (VerifyVUFile(fullPath, out VUItem item))
                    {
                        // Skips a file whose path is already in the cache, so repeated scans do
                        // not add duplicates.
                        if (!VUFiles.Where(m => m.File.Path == fullPath).Any())
                        {
                            item.IsBuiltIn = true;
                            // Built-in entries are not hooked to File_FileChangedEvent, so edits
                            // to them do not trigger a new parse.
                            VUFileEntry vuf = new VUFileEntry() { File = new TSFile(Tools.ReplaceKnownPaths(fullPath, handleAsFile: false), false, false, true), Item = item };
                            VUFiles.Add(vuf);
                            if (MyLogger.ShouldILog)
                                MyLogger.Log(TracingLevel.DEBUG, $"VUFileCtrl:ScanBuiltIn [File ({vuf.File.Path}) added to VU file cache]");
                        }
                    }
                }
            }
        }

        public delegate void FileChanged(WatcherChangeTypes ct, string file, string oldFile = "");
        /// <summary>
        /// A single static event shared by every attached context, so each subscriber is notified
        /// about changes to any attached file, with its path passed along.
        /// </summary>
        public static event FileChanged FileChangedEvent;

        public static VUFileEntry AttachToVUFile(string contextID, string expandedPath, FileChanged changedEvent)
        {
            // Removing the handler first means attaching the same handler again leaves one
            // subscription. On a blank path or an exception, the handler stays detached.
            FileChangedEvent -= changedEvent;   // remove previous event link to avoid double watch callback on warion file watcher(s)

            Initialize();

            if (!string.IsNullOrWhiteSpace(expandedPath))
            {
                try
                {
                    lock (attachLock)
                    {
                        VUFileEntry vufs = VUFiles.Where(t => t.File.Path == expandedPath).FirstOrDefault();
                        if (vufs == null)
                        {
                            // The return value is ignored: if the file fails to parse, the entry
                            // is still cached with the default VUItem that VerifyVUFile hands out.
                            VerifyVUFile(expandedPath, out VUItem item);
                            vufs = new VUFileEntry() { File = new TSFile(Tools.ReplaceKnownPaths(expandedPath, handleAsFile: false), true, true, true), Item = item };
                            // Only entries added here get the change hook that parses the file
                            // again.
                            vufs.File.FileChangedEvent += File_FileChangedEvent;
                            VUFiles.Add(vufs);
                            if (MyLogger.ShouldILog)
                                MyLogger.Log(TracingLevel.DEBUG, $"VUFileCtrl:AttachToVUFile [File ({vufs.File.Path}) added to VU file cache]");
                        }

                        // vufs is non-null on both branches by this point, so the handler is
                        // subscribed whenever execution reaches here.
                        if (vufs != null)
                        {
                            FileChangedEvent += changedEvent;
                            if (MyLogger.ShouldILog)
                                MyLogger.Log(TracingLevel.DEBUG, $"VUFileCtrl:AttachToVUFile [{contextID} attached to VU file ({expandedPath})]");
                        }
                        return vufs;
                    }
                }
                catch (Exception ex)
                {
                    MyLogger.Log(TracingLevel.WARN, $"VUFileCtrl:AttachToVUFile [Exception when attaching to VU file ({expandedPath}): {ex}]");
                }
            }
            // Callers get an empty VUFileEntry rather than null when the path is blank or
            // attaching threw.
            return new VUFileEntry();
        }

        private static void File_FileChangedEvent(WatcherChangeTypes ct, string path, string oldFile = "")
        {
            VUFileEntry vuf = VUFiles.Where(t => t.File.Path == path).FirstOrDefault();
            if (vuf != null)
            {
                // A failed parse is only logged; the entry still gets the fresh default item, and
                // subscribers are still notified.
                if (VerifyVUFile(path, out VUItem item) == false)
                {
                    MyLogger.Log(TracingLevel.WARN, $"VUFileCtrl:File_FileChangedEvent [Failed to read VU file '{vuf.File.Path}']");
                }
                vuf.Item = item;
                FileChangedEvent?.Invoke(ct, path, oldFile);
            }
        }

        public static void DetachFromVUFile(string contextID, string fullPath, FileChanged changedEvent)
        {
            if (!string.IsNullOrWhiteSpace(fullPath))
            {
                // Unsubscribes only when a path is given; the cache entry itself stays in VUFiles.
                FileChangedEvent -= changedEvent;
                MyLogger.Log(TracingLevel.DEBUG, $"VUFileCtrl:DetachFromVUFile [{contextID} detached from VU file ({fullPath})]");
            }
        }



        public static bool VerifyVUFile(string expandedPath, out VUItem item)
        {
            // Set before any check, so the out value is never null, even when the method returns
            // false.
            item = new VUItem();
            try
            {
                // The extension must be exactly ".xml", so a file ending in ".XML" is rejected.
                if (Path.GetExtension(expandedPath) != ".xml")
                    return false;

                if (!File.Exists(expandedPath))
                    return false;

                // Read retries locked or missing files; if it finally throws, the outer catch logs
                // the error and returns false.
                string xmlContents = Read(expandedPath);
                XDocument xd; 
                try
                {
                    xd = XDocument.Parse(xmlContents);
                }
                catch
                {
                    return false;
                }

                // The document root must be an element named VU, or the file is rejected.
                XElement root = xd?.Element("VU");
                if (root == null)
                    return false;

                // find relative icons
                string myPath = Path.GetDirectoryName(expandedPath);

                // Without a displayname attribute the file name is used, so
                // ".../Dials/Classic/vu.xml" becomes "vu".
                item.Name = root.Attribute("displayname")?.Value;
                if (string.IsNullOrWhiteSpace(item.Name))
                    item.Name = Path.GetFileNameWithoutExtension(expandedPath);

                // Bare image file names are resolved against the XML file's own folder through
                // GetFullPath.
                item.BackgroundImage_Dial = GetFullPath(myPath, root.Element("Background")?.Attribute("dialimage")?.Value);
                item.NeedleImage_Dial = GetFullPath(myPath, root.Element("Needle")?.Attribute("dialimage")?.Value);

                string shadow = root.Element("Needle")?.Attribute("dialshadow")?.Value;
                if (!string.IsNullOrWhiteSpace(shadow))
                {
                    // Expects five comma-separated parts: four integers passed as dx, dy, sigmaX
                    // and sigmaY to the drop shadow, then an ARGB colour. Any other count leaves
                    // the shadow unset.
                    string[] parts = shadow.Split(",".ToCharArray());
                    if (parts.Length == 5)
                    {
                        int i1 = Tools.GetInt(parts[0]);
                        int i2 = Tools.GetInt(parts[1]);
                        int i3 = Tools.GetInt(parts[2]);
                        int i4 = Tools.GetInt(parts[3]);
                        SKColor skcolor = ImageController.GetColorFromARGB(parts[4]);
                        item.NeedleShadow_Dial = SKImageFilter.CreateDropShadow(i1, i2, i3, i4, skcolor);
                    }
                }

                string pivotpoint = root.Element("Needle")?.Attribute("dialpivotpoint")?.Value;
                if (!string.IsNullOrWhiteSpace(pivotpoint))
                {
                    string[] pointparts = pivotpoint.Split(',');
                    // Both coordinates must parse, so "64,100" gives SKPointI(64,100), while "64"
                    // or "64,x" leaves the pivot unchanged.
                    if (pointparts.Length == 2 && int.TryParse(pointparts[0], out int pointx) && int.TryParse(pointparts[1], out int pointy))
                    {
                        item.Needle_Pivotpoint = new SKPointI(pointx, pointy);
                    }
                }

                if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.DEBUG, $"VUFileCtrl:VerifyVUFile ['{expandedPath}']");
                return true;
            }
            catch (Exception ex)
            {
                MyLogger.Log(TracingLevel.WARN, $"VUFileCtrl:VerifyVUFile ['{expandedPath}' Exception: {ex}]");
            }
            return false;
        }

        private static string GetFullPath(string myPath, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return value;

            // A value containing either separator character is returned as given, including
            // relative values such as "sub/img.png".
            if (value.Contains(Path.DirectorySeparatorChar) || value.Contains(Path.AltDirectorySeparatorChar))
            {
                // wordt volledige path, dus return hem vollededig terug
                return value;
            }

            // A bare file name such as "needle.png" is joined with the XML file's folder.
            return Path.Combine(myPath, value);
        }

        private static int GetInt(string value)
        {
            // Blank or unparsable text gives 0.
            if (string.IsNullOrWhiteSpace(value))
                return 0;

            if (int.TryParse(value, out int iValue))
            {
                return iValue;
            }

            return 0;
        }

        private static int? GetNullableInt(string value)
        {
            // Same parsing as GetInt, but blank or unparsable text gives null instead of 0.
            if (string.IsNullOrWhiteSpace(value))
                return null;

            if (int.TryParse(value, out int iValue))
            {
                return iValue;
            }

            return null;
        }

        private static bool IsValue(string sValue)
        {
            string val = sValue;
            // Only the part before the first '.' is checked, so "12.5" passes as "12", while ".5"
            // leaves an empty string and fails.
            int iPunt = val.IndexOf('.');
            if (iPunt > -1)
                val = val[..iPunt];

            return int.TryParse(val, out int _);
        }

        private static string Read(string path)
        {
            string contents = string.Empty;

            if (!string.IsNullOrWhiteSpace(path))
            {
                // Makes at most five attempts, sleeping 100 ms after each retryable failure. On
                // the fifth failure (retries == 4) the exception is rethrown, and a blank path
                // returns an empty string without reading.
                int retries = 0;
                while (retries < 5)
                {
                    try
                    {
                        contents = File.ReadAllText(path);
                        if (retries > 0 && MyLogger.ShouldILog)
                            MyLogger.Log(TracingLevel.DEBUG, $"VUFileCtrl:Read [{path} successfully read after {retries} attempts.]");
                        break;
                    }
                    catch (FileNotFoundException)
                    {
                        if (retries < 4)
                        {
                            if (MyLogger.ShouldILog)
                                MyLogger.Log(TracingLevel.DEBUG, $"VUFileCtrl:Read [{path} not found, retrying...]");
                            Thread.Sleep(100);
                        }
                        else
                        {
                            MyLogger.Log(TracingLevel.ERROR, $"VUFileCtrl:Read [{path} cannot be read due to file not found.]");
                            throw;
                        }
                    }
                    catch (IOException ioe)
                    {
                        // HRESULT: 0x80070020
                        if (ioe.HResult == -2147024864)
                        {
                            if (retries < 4)
                            {
                                if (MyLogger.ShouldILog)
                                    MyLogger.Log(TracingLevel.DEBUG, $"VUFileCtrl:Read [{path} locked, retrying...]");
                                Thread.Sleep(100);
                            }
                            else
                            {
                                MyLogger.Log(TracingLevel.ERROR, $"VUFileCtrl:Read [{path} cannot be read due to file lock.]");
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    // Reached only after a caught failure that did not rethrow, because a
                    // successful read breaks out of the loop first.
                    retries++;
                }
            }
            return contents;
        }

        // CleanUp
        public static void CleanUp()
        {
            if (MyLogger.ShouldILog)
                MyLogger.Log(TracingLevel.DEBUG, $"VUFileCtrl:CleanUp");
            foreach(var vufentry in VUFiles)
            {
                // Unhooked before Dispose so that no further change notification reaches
                // File_FileChangedEvent for this entry.
                vufentry.File.FileChangedEvent -= File_FileChangedEvent;
                vufentry.Dispose();
            }
        }

    }
}
