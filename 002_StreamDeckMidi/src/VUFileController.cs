using BarRaider.SdTools;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Keeps one static cache of VU skin entries shared by all dials. Built-in skins are scanned
    /// once; custom files are added on first attach and watched for changes.
    /// </summary>
    internal class VUFileController
    {
        /// <summary>
        /// Paths use '|' as a separator so ScanBuiltIn can split them and combine the parts under
        /// the plugin folder for the current OS.
        /// </summary>
        public static string VUFolder_Button = @"Images|VUSets|Buttons";
        public static string VUFolder_Dial = @"Images|VUSets|Dials";

        /// <summary>
        /// AttachToVUFile, the file change handler and the lookups are guarded by attachLock; the
        /// scan reads this list without a lock.
        /// </summary>
        public static List<VUFileEntry> VUFiles = new List<VUFileEntry>();

        /// <summary>
        /// Raised for every subscriber whenever any watched custom file changes, so handlers must
        /// check the path themselves.
        /// </summary>
        public delegate void FileChanged(WatcherChangeTypes ct, string file, string oldFile = "");
        public static event FileChanged FileChangedEvent;

        public enum eUsage
        {
            button,
            dialvertical,
            dialhorizontal,
        }

        private static bool IsInitialized = false;

        private static object initLock = new object();
        private static object attachLock = new object();
        
        /// <summary>
        /// Initialize files
        /// </summary>
        public static void Initialize()
        {
            // Initialize is called at the start of every public lookup; the lock and flag make the
            // built-in scan run only once.
            lock (initLock)
            {
                if (!IsInitialized)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VUFileCtrl:Initialize");
                    ScanBuiltIn();

                    IsInitialized = true;
                }
            }
        }

        /// <summary>
        /// When custom skins exist, the list is split into Built-in and Custom groups with start
        /// and end marker items, each sorted by name. With no custom skins it is a flat sorted list
        /// with no markers.
        /// </summary>
        public static List<DisplayMidiItem> GetVUItems(eUsage usage)
        {
            Initialize();
            List<DisplayMidiItem> list = new List<DisplayMidiItem>();

            List<VUFileEntry> files;
            lock (attachLock)
                files = VUFiles.ToList();
            IEnumerable<VUFileEntry> builtIn = files.Where(x => x.Item.IsBuiltIn);
            IEnumerable<VUFileEntry> custom = files.Where(x => !x.Item.IsBuiltIn);
           
            if (custom.Any())
            {
                list.Add(new DisplayMidiItem(string.Empty, "Built-in", "start", string.Empty));
                foreach (VUFileEntry item in builtIn.OrderBy(z => z.Name))
                {
                    list.Add(new DisplayMidiItem(item.File.Path, item.Name, string.Empty, item.Thumbnail));
                }
                list.Add(new DisplayMidiItem(string.Empty, "Built-in", "end", string.Empty));
                list.Add(new DisplayMidiItem(string.Empty, "Custom", "start", string.Empty));
                foreach (VUFileEntry item in custom.OrderBy(z => z.Name))
                {
                    list.Add(new DisplayMidiItem(item.File.Path, item.Name, string.Empty, item.Thumbnail));
                }
                list.Add(new DisplayMidiItem(string.Empty, "Custom", "end", string.Empty));
            }
            else
            {
                foreach (VUFileEntry item in builtIn.OrderBy(z => z.Name))
                {
                    list.Add(new DisplayMidiItem(item.File.Path, item.Name, string.Empty, item.Thumbnail));
                }
            }

            return list;
        }
        public static DisplayController.Data.VUItem GetItem(string expandedPath)
        {
            Initialize();
            lock (attachLock)
                return VUFiles.FirstOrDefault(x => Tools.PathEqual(x.File?.Path, expandedPath))?.Item;
        }

        /// <summary>
        /// Matches on display name only and returns the first hit, so duplicate names across skins
        /// resolve to one of them. isDial is not used.
        /// </summary>
        public static string GetItemPath(string name, bool isDial = false)
        {
            Initialize();
            lock (attachLock)
                return VUFiles.FirstOrDefault(x => x.Name == name)?.File?.Path;
        }

        public static VUFileEntry GetVUItem(string expandedPath)
        {
            Initialize();
            lock (attachLock)
                return VUFiles.FirstOrDefault(x => Tools.PathEqual(x.File?.Path, expandedPath));
        }
        #region Helper Functions


        private static void ScanBuiltIn()
        {
            ScanBuiltIn(VUFolder_Dial);
        }

        /// <summary>
        /// Only XML files one directory level below the root are read, one folder per skin. Files
        /// directly in the root are ignored.
        /// </summary>
        private static void ScanBuiltIn(string path)
        {
            List<string> pathList = path.Split("|".ToCharArray()).ToList();
            pathList.Insert(0, Tools.PluginPath);
            string myPath = System.IO.Path.Combine(pathList.ToArray());
            if (Directory.Exists(myPath))
            {
                string[] directoryPaths = Directory.GetDirectories(myPath); // Get all directories in the main path

                foreach (string directory in directoryPaths)
                {
                    string[] filePaths = Directory.GetFiles(directory, "*.xml");

                    for (int i = 0; i < filePaths.Length; i++)
                    {
                        string fullPath = filePaths[i];
                        if (VerifyVUFile(fullPath, out DisplayController.Data.VUItem item))
                        {
                            // Compares raw paths, while the stored path has passed through
                            // ReplaceKnownPaths, so this check only matches if that call leaves
                            // the path unchanged.
                            if (!VUFiles.Where(m => m.File.Path == fullPath).Any())
                            {
                                item.IsBuiltIn = true;

                                VUFileEntry entry = new VUFileEntry()
                                {
                                    File = new TSFile(Tools.ReplaceKnownPaths(fullPath, false), false, false, true),
                                    Item = item,
                                };
                                // The thumbnail is rendered once here with a fixed preview state
                                // and is not rebuilt later.
                                entry.Thumbnail = DisplayController.Dial.Dial_VU.GetThumbnail(string.Empty, string.Empty, entry.ToDial_VUConfig(), entry.ToDial_VUState());

                                VUFiles.Add(entry); // Load the file and add it to the list
                                if (StreamDeckLogger.MyLogger.ShouldILog)
                                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VUFileCtrl:ScanBuiltIn [File ({entry.File.Path}) added to VU file cache]");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the handler first so a repeated attach from the same context does not subscribe
        /// it twice.
        /// </summary>
        public static VUFileEntry AttachToVUFile(string contextID, string expandedPath, FileChanged changedEvent)
        {
            FileChangedEvent -= changedEvent;
            Initialize();
            if (!string.IsNullOrWhiteSpace(expandedPath))
            {
                try
                {
                    lock (attachLock)
                    {
                        VUFileEntry entry = VUFiles.Where(t => t.File.Path == expandedPath).FirstOrDefault();
                        if (entry == null)
                        {
                            // The result is ignored: a file that fails to parse is still cached
                            // with a default item, so later attaches return the same entry and the
                            // watcher can load it once it becomes valid.
                            VerifyVUFile(expandedPath, out DisplayController.Data.VUItem item);
                            entry = new VUFileEntry()
                            {
                                File = new TSFile(Tools.ReplaceKnownPaths(expandedPath, false), true, true, true),
                                Item = item,
                            };
                            entry.Thumbnail = DisplayController.Dial.Dial_VU.GetThumbnail(string.Empty, string.Empty, entry.ToDial_VUConfig(), entry.ToDial_VUState());
                            // Only custom entries get this handler; built-in files are created
                            // with other TSFile flags and are not watched here.
                            entry.File.FileChangedEvent += File_FileChangedEvent;
                            VUFiles.Add(entry); // Load the file and add it to the list
                            if (StreamDeckLogger.MyLogger.ShouldILog)
                                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VUFileCtrl:AttachToVUFile [File ({entry.File.Path}) added to VU file cache]");
                        }
                        if (entry != null)
                        {
                            FileChangedEvent += changedEvent;
                            if (StreamDeckLogger.MyLogger.ShouldILog)
                                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VUFileCtrl:AttachToVUFile [{contextID} attached to VU file ({expandedPath})]");
                        }

                        return entry;

                    }
                }
                catch (Exception ex)
                {
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"VUFileCtrl:AttachToVUFile [Exception when attaching to VU file ({expandedPath}): {ex}]");
                }
            }
            // Blank paths and exceptions return an empty entry with a null File rather than null,
            // so callers must check File.
            return new VUFileEntry();
        }

        /// <summary>
        /// On a change, the cached item is replaced even if parsing fails, leaving a default item
        /// until the file is valid again. Subscribers are notified in both cases.
        /// </summary>
        private static void File_FileChangedEvent(WatcherChangeTypes ct, string path, string oldFile = "")
        {
            VUFileEntry entry;
            lock (attachLock)
                entry = VUFiles.Where(t => t.File.Path == path).FirstOrDefault();
            if (entry != null)
            {
                if (!VerifyVUFile(path, out DisplayController.Data.VUItem item))
                {
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"VUFileCtrl:File_FileChangedEvent [Failed to read VU file '{entry.File.Path}']");
                }
                entry.Item = item;
                FileChangedEvent?.Invoke(ct, path, oldFile);
            }
        }

        public static void DetachFromVUFile(string contextID, string fullPath, FileChanged changedEvent)
        {
            if (!string.IsNullOrWhiteSpace(fullPath))
            {
                FileChangedEvent -= changedEvent;
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VUFileCtrl:DetachFromVUFile [{contextID} detached from VU file ({fullPath})]");
            }
        }

        /// <summary>
        /// Returns false for a non-.xml extension (case-sensitive), a missing file, unparsable XML
        /// or a missing VU root. item is always set, with defaults on failure.
        /// </summary>
        public static bool VerifyVUFile(string expandedPath, out DisplayController.Data.VUItem item)
        {
            item = new DisplayController.Data.VUItem();
          
            try
            {
                if ( 
                    Path.GetExtension(expandedPath) != ".xml" ||
                    !File.Exists(expandedPath)) return false;

                string contents = Read(expandedPath);
                XDocument xDoc;
                try
                {
                    xDoc = XDocument.Parse(contents);

                }
                catch 
                {
                    return false;
                }
                var vu = xDoc?.Element("VU");

                if (vu == null)
                    return false;

                string dialPath = Path.GetDirectoryName(expandedPath);

                item.Name = vu.Attribute("displayname")?.Value;
                // Falls back to the file name when displayname is absent or blank.
                if (string.IsNullOrWhiteSpace(item.Name)) item.Name = Path.GetFileNameWithoutExtension(expandedPath);

                item.BackgroundImage = GetFullPath(dialPath, vu.Element("Background")?.Attribute("image")?.Value);
                item.ForgroundImage = GetFullPath(dialPath, vu.Element("Forground")?.Attribute("image")?.Value);
                // A Frame image is accepted when no Forground image is given.
                if (string.IsNullOrWhiteSpace(item.ForgroundImage)) item.ForgroundImage = GetFullPath(dialPath, vu.Element("Frame")?.Attribute("image")?.Value);
                item.NeedleImage = GetFullPath(dialPath, vu.Element("Needle")?.Attribute("image")?.Value);
                // Without peakholdimage, GetFullPath returns null and the needle image is used for
                // peak hold.
                item.PeakHoldImage = GetFullPath(dialPath, vu.Element("Needle")?.Attribute("peakholdimage")?.Value) ?? item.NeedleImage;

                string iPeakHoldTime = vu.Element("Needle")?.Attribute("peakholdtime")?.Value;
                if (!string.IsNullOrWhiteSpace(iPeakHoldTime))
                {
                    item.PeakHoldTime = Tools.GetInt(iPeakHoldTime);
                }
                string iNeedleShadow = vu.Element("Needle")?.Attribute("shadow")?.Value;
                if (!string.IsNullOrWhiteSpace(iNeedleShadow))
                {
                    //x,y,sigmax,sigmay,argb
                    string[] parts = iNeedleShadow.Split(",".ToCharArray());
                    // A shadow is applied only when all five parts are present, in the form
                    // x,y,sigmax,sigmay,argb; other counts are ignored.
                    if (parts.Length == 5)
                    {
                        float x = Tools.GetFloat(parts[0]);
                        float y = Tools.GetFloat(parts[1]);
                        float sigmax = Tools.GetFloat(parts[2]);
                        float sigmay = Tools.GetFloat(parts[3]);
                        SKColor argb = ImageCacheController2.ImageController.GetColorFromARGB(parts[4]);
                        item.NeedleShadow = SKImageFilter.CreateDropShadow(x, y, sigmax, sigmay, argb); 
                    }
                }

                string iNeedlePivotpoint = vu.Element("Needle")?.Attribute("pivotpoint")?.Value;
                if (!string.IsNullOrWhiteSpace(iNeedlePivotpoint))
                {
                    //x,y
                    string[] parts = iNeedlePivotpoint.Split(',');
                    // Both coordinates must be integers; otherwise the pivot point is left at its
                    // default.
                    if (parts.Length == 2 &&
                        int.TryParse(parts[0], out int x) &&
                        int.TryParse(parts[1], out int y))
                    {
                        item.Needle_Pivotpoint = new SKPointI(x, y); 
                    }
                }

                item.MinAngle = Tools.GetInt(vu.Element("Needle")?.Attribute("minangle")?.Value);
                item.MaxAngle = Tools.GetInt(vu.Element("Needle")?.Attribute("maxangle")?.Value);

                XElement xTexts = vu.Element("Texts");
                if (xTexts != null)
                {
                    item.TextSize = Tools.GetInt(xTexts.Attribute("size")?.Value);
                    item.TextFont = xTexts.Attribute("font")?.Value?.Trim();
                    item.TextColor = xTexts.Attribute("color")?.Value?.Trim();

                    // A missing or zero size becomes 15, and a blank font becomes Verdana.
                    if (item.TextSize == 0) item.TextSize = 15;
                    if (string.IsNullOrWhiteSpace(item.TextFont)) item.TextFont = "Verdana";

                    foreach (XElement text in xTexts.Elements("Text"))
                    {
                        DisplayController.Data.VUTextItem t = new DisplayController.Data.VUTextItem();
                        t.Text = text.Attribute("text")?.Value;
                        int x = Tools.GetInt(text.Attribute("x")?.Value);
                        int y = Tools.GetInt(text.Attribute("y")?.Value);
                        t.Position = new SKPoint(x, y);
                        t.Angle = Tools.GetFloat(text.Attribute("angle")?.Value);
                        // Each text falls back to the group colour and size when its own attribute
                        // is absent.
                        t.Color = text.Attribute("color")?.Value?.Trim() ?? item.TextColor;
                        t.TextSize = Tools.GetNullableInt(text.Attribute("size")?.Value) ?? item.TextSize;
                        item.Texts.Add(t);
                    }
                }
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VUFileCtrl:VerifyVUFile ['{expandedPath}']");
                return true;
            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"VUFileCtrl:VerifyVUFile ['{expandedPath}' Exception: {ex}]");
            }
            return false;
        }

        /// <summary>
        /// Bare file names resolve relative to the XML file's folder; any value containing a
        /// separator is returned as written.
        /// </summary>
        private static string GetFullPath(string myPath, string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return value;
            else if (value.Contains(Path.DirectorySeparatorChar) || value.Contains(Path.AltDirectorySeparatorChar))
            {
                return value;
            }
            else
            {
                return System.IO.Path.Combine(myPath, value);
            }
        }

        private static int GetInt(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return 0;
            else
            {
                if (int.TryParse(value, out int i))
                {
                    return i;
                }
                else return 0;
            }
        }    
        private static int? GetNullableInt(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            else
            {
                if (int.TryParse(value, out int i))
                {
                    return i;
                }
                else return null;
            }
        }


        private static bool IsValue(string sValue)
        {
            string s = sValue;
            int dot = s.IndexOf('.');
            if (dot > -1) s = s.Substring(0, dot);
            return int.TryParse(s, out _);
        }

        /// <summary>
        /// Attempts to safely read the contents of a file, with retry logic in case of file locking or transient I/O issues.
        /// </summary>
        /// <param name="path">The path to the file to read.</param>
        /// <returns>The contents of the file as a string.</returns>
        /// <exception cref="FileNotFoundException">
        /// Thrown if the file does not exist after all retry attempts.
        /// </exception>
        /// <exception cref="IOException">
        /// Thrown if the file is locked or inaccessible after all retry attempts.
        /// </exception>
        private static string Read(string path)
        {
            // Up to five attempts 100 ms apart when the file is missing or locked by another
            // process (HResult 0x80070020). Other IO errors are rethrown at once, and the last
            // failure is rethrown for the caller's catch.
            string value = string.Empty;
            if (!string.IsNullOrWhiteSpace(path))
            {
                for (int i = 0; i < 5; i++)
                {
                    try
                    {
                        value = System.IO.File.ReadAllText(path);
                        if (i > 0 && StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VUFileCtrl:Read [{path} successfully read after {i} attempts.]");
                        break;
                    }
                    catch (FileNotFoundException)
                    {
                        if (i < 4)
                        {
                            // Wait a bit and try again
                            if (StreamDeckLogger.MyLogger.ShouldILog)
                                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VUFileCtrl:Read [{path} not found, retrying...]");
                            System.Threading.Thread.Sleep(100);
                        }
                        else
                        {
                            StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"VUFileCtrl:Read [{path} cannot be read due to file not found.]");
                            throw;
                        }
                    }
                    catch (IOException ex)
                    {
                        if (ex.HResult == unchecked((int)0x80070020))
                        {
                            if (i < 4)
                            {
                                // Wait a bit and try again
                                if (StreamDeckLogger.MyLogger.ShouldILog)
                                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VUFileCtrl:Read [{path} locked, retrying...]");
                                System.Threading.Thread.Sleep(100);
                            }
                            else
                            {
                                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"VUFileCtrl:Read [{path} cannot be read due to file lock.]");
                                throw;
                            }
                        }
                        else throw;
                    }
                }
            }

            return value;
        }

        #endregion

        /// <summary>
        /// Unhooks the watcher and disposes each entry but leaves the list and init flag unchanged,
        /// so entries stay in the cache after cleanup.
        /// </summary>
        public static void CleanUp()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VUFileCtrl:CleanUp");

            foreach (VUFileEntry item in VUFiles)
            {
                item.File.FileChangedEvent -= File_FileChangedEvent;
                item.Dispose();
            }
        }
    }
}
