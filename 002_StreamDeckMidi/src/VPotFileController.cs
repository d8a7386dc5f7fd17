using BarRaider.SdTools;
using DisplayController.Data;
using DisplayController.Dial;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static DisplayController.Data.VPotItem;

namespace StreamDeck_Midi
{
    class VPotFileController
    {
        public static string VPotFolder = "VPot";
        public static List<VPotFileEntry> VPotFiles = new List<VPotFileEntry>();

        public delegate void FileChanged(WatcherChangeTypes ct, string file, string oldFile = "");
        public static event FileChanged FileChangedEvent;

        // Initialize basic information on init
        private static bool IsInitialized = false;
        /// <summary>
        /// Guards only the first scan; later changes to VPotFiles do not take this lock.
        /// </summary>
        private static readonly object initLock = new object();

        public static void Initialize()
        {
            lock (initLock)
            {
                // Move on if initialized
                if (IsInitialized)
                    return;

                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VPotFileCtrl:Initialize");
                // Scans built-in VPot files
                ScanBuiltIn();
                IsInitialized = true;
            }
        }

        // Get file items from cache. If none found, allow immediate scan
        public static List<DisplayMidiItem> GetVpotItems()
        {
            Initialize();

            // Returns VPots as a grouped list with first seperated by Built-in items and Custom Items
            List<DisplayMidiItem> cItems = new List<DisplayMidiItem>();

            List<VPotFileEntry> cFiles;
            lock (attachLock)
                cFiles = VPotFiles.ToList();

            // The grouped layout with start and end markers is used only when at least one custom
            // file is cached; with built-in files alone a flat list sorted by name is returned.
            if (cFiles.Any(x => !x.Item.IsBuiltIn))
            {
                // Insert Built-in header
                cItems.Add(new DisplayMidiItem(string.Empty, "Built-in", "start"));

                // Get all built-in VPot files sorted by Name
                foreach (VPotFileEntry cEntry in cFiles.Where(x => x.Item.IsBuiltIn).OrderBy(z => z.Name))
                {
                    cItems.Add(new DisplayMidiItem(cEntry.File.Path, cEntry.Name, iconUrl: cEntry.Thumbnail));
                }
                // Insert Built-in trailer
                cItems.Add(new DisplayMidiItem(string.Empty, "Built-in", "end"));

                ////////////////////////////////////////////////
                // Insert custom header
                cItems.Add(new DisplayMidiItem(string.Empty, "Custom", "start"));

                // Get all custom & found VPot files sorted by Name
                foreach (VPotFileEntry cEntry in cFiles.Where(x => !x.Item.IsBuiltIn && (x.File?.IsFound ?? false)).OrderBy(z => z.Name))
                {
                    cItems.Add(new DisplayMidiItem(cEntry.File.Path, cEntry.Name, iconUrl: cEntry.Thumbnail));
                }
                // Insert custom trailer
                cItems.Add(new DisplayMidiItem(string.Empty, "Custom", "end"));
            }
            else
            {
                foreach (VPotFileEntry cEntry in cFiles.OrderBy(z => z.Name))
                {
                    cItems.Add(new DisplayMidiItem(cEntry.File.Path, cEntry.Name, iconUrl: cEntry.Thumbnail));
                }
            }

            return cItems;
        }

        // Returns VPot item if found in cache
        public static VPotItem GetItem(string expandedPath)
        {
            Initialize();

            // Null File paths are passed to PathEqual, so entries without a file are compared
            // rather than skipped.
            lock (attachLock)
                return VPotFiles.FirstOrDefault(x => Tools.PathEqual(x.File?.Path, expandedPath))?.Item;
        }

        public static VPotFileEntry GetVPotFileItem(string expandedPath)
        {
            Initialize();

            lock (attachLock)
                return VPotFiles.FirstOrDefault(x => Tools.PathEqual(x.File?.Path, expandedPath));
        }

        // Returns the VPot path from cache
        public static string GetItemPath(string name)
        {
            Initialize();

            // Names are compared case-sensitively, and when two files share a display name the
            // first cached one wins.
            lock (attachLock)
                return VPotFiles.FirstOrDefault(x => x.Name == name)?.File?.Path;
        }

        // Scans the VPot built-in folder for VPot files
        private static void ScanBuiltIn()
        {
            string cBuiltInPath = Path.Combine(Tools.PluginPath, VPotFolder);
            if (Directory.Exists(cBuiltInPath))
            {
                foreach (string cFolder in Directory.GetDirectories(cBuiltInPath))
                {
                    foreach (string cFullPath in Directory.GetFiles(cFolder, "*.xml"))
                    {
                        if (VerifyVPotFile(cFullPath, out VPotItem cItem))
                        {
                            // Check that built-in VPot file is not already cached (Plugin was restarted)
                            if (!VPotFiles.Where(x => x.File.Path == cFullPath).Any())
                            {
                                cItem.IsBuiltIn = true;

                                VPotFileEntry cEntry = new VPotFileEntry
                                {
                                    File = new TSFile(Tools.ReplaceKnownPaths(cFullPath), false, false, true),
                                    Item = cItem,
                                };
                                cEntry.Thumbnail = Dial_VPot.GetThumbnail(string.Empty, string.Empty, cEntry.ToDial_VPotConfig(), cEntry.ToDial_VpotState());

                                VPotFiles.Add(cEntry);

                                if (StreamDeckLogger.MyLogger.ShouldILog)
                                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VPotFileCtrl:ScanBuiltIn [File ({cEntry.File.Path}) added to VPot file cache]");
                            }
                        }
                    }
                }
            }
        }

        private static readonly object attachLock = new object();

        // Attach to file by attaching to list if not already exists
        public static VPotFileEntry AttachToVPotFile(string contextID, string expandedPath, FileChanged changedEvent)
        {
            // Removing the handler first keeps one subscription per handler when the same listener
            // attaches again, for example after a settings change.
            FileChangedEvent -= changedEvent;

            Initialize();

            if (!string.IsNullOrWhiteSpace(expandedPath))
            {
                try
                {
                    lock (attachLock)
                    {
                        // Find entry in list
                        VPotFileEntry cEntry = VPotFiles.Where(t => t.File.Path == expandedPath).FirstOrDefault();

                        // Create file if not exist in cache
                        if (cEntry == null)
                        {
                            // Test file
                            VerifyVPotFile(expandedPath, out VPotItem cItem);

                            // Create cache entry
                            if (cEntry == null)
                            {
                                cEntry = new VPotFileEntry
                                {
                                    File = new TSFile(Tools.ReplaceKnownPaths(expandedPath), true, false, true),
                                    Item = cItem,
                                };

                                // The handler is hooked only on newly cached entries, so each file
                                // reports its changes once however many listeners attach.
                                cEntry.File.FileChangedEvent += File_FileChangedEvent;
                                cEntry.Thumbnail = Dial_VPot.GetThumbnail(string.Empty, string.Empty, cEntry.ToDial_VPotConfig(), cEntry.ToDial_VpotState());

                                VPotFiles.Add(cEntry);
                                
                                if (StreamDeckLogger.MyLogger.ShouldILog)
                                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VPotFileCtrl:AttachToVPotFile [File ({cEntry.File.Path}) added to VPot file cache]");
                            }
                        }

                        // If file exists or declared above
                        if (cEntry != null)
                        {
                            // Attach value listener
                            FileChangedEvent += changedEvent;
                            if (StreamDeckLogger.MyLogger.ShouldILog)
                                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VPotFileCtrl:AttachToVPotFile [{contextID} attached to VPot file ({expandedPath})]");
                        }

                        return cEntry;
                    }
                }
                catch (Exception ex)
                {
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"VPotFileCtrl:AttachToVPotFile [Exception when attaching to file ({expandedPath}): {ex}]");
                }
            }

            // value file not found
            return new VPotFileEntry();
        }

        // File was changed event handler
        private static void File_FileChangedEvent(WatcherChangeTypes ct, string path, string oldFile = "")
        {
            // find value file by file path
            VPotFileEntry cEntry;
            lock (attachLock)
                cEntry = VPotFiles.Where(t => t.File.Path == path).FirstOrDefault();
            if (cEntry != null)
            {
                // Reload file
                if (!VerifyVPotFile(path, out VPotItem cItem))
                {
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"VPotFileCtrl:File_FileChangedEvent [Failed to read VPot file '{cEntry.File.Path}']");
                }

                // Update item
                cEntry.Item = cItem;

                // Update thumbnail
                cEntry.Thumbnail = Dial_VPot.GetThumbnail(string.Empty, string.Empty, cEntry.ToDial_VPotConfig(), cEntry.ToDial_VpotState());

                // throw file changed event
                FileChangedEvent?.Invoke(ct, path, oldFile);
            }
        }

        // Detach from file by removing changedEvent if existing
        public static void DetachFromVPotFile(string contextID, string fullPath, FileChanged changedEvent)
        {
            if (!string.IsNullOrWhiteSpace(fullPath))
            {
                FileChangedEvent -= changedEvent;
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VPotFileCtrl:DetachFromVPotFile [{contextID} detached from VPot file ({fullPath})]");
            }
        }

        // Verify that it is a correctly formed POT file (somewhat )
        private static bool VerifyVPotFile(string expandedPath, out VPotItem vItem)
        {
            vItem = new VPotItem();

            try
            {
                if (Path.GetExtension(expandedPath) != ".xml")
                    return false;
                if (!File.Exists(expandedPath))
                    return false;

                // Read file
                string fileContent = Read(expandedPath);
                System.Xml.Linq.XDocument cXmlDocument = null;
                try
                {
                    cXmlDocument = System.Xml.Linq.XDocument.Parse(fileContent);
                }
                catch
                {
                    return false;
                }

                // Get VPot element
                System.Xml.Linq.XElement cVPotElement = cXmlDocument?.Element("VPot");
                if (cVPotElement == null)
                    return false;

                // Get working directory
                string cPath = Path.GetDirectoryName(expandedPath);
                
                // Get description from file
                vItem.Name = cVPotElement.Attribute("displayname")?.Value;
                if (string.IsNullOrWhiteSpace(vItem.Name))
                    vItem.Name = Path.GetFileNameWithoutExtension(expandedPath);

                // Get all VPot file properties

                vItem.BackgroundImage = GetFullPath(cPath, cVPotElement.Element("Background")?.Attribute("image")?.Value);
                // The older dialimage attribute on Background takes precedence over the
                // DialKnobBackground element when both are present.
                if (cVPotElement.Element("Background")?.Attribute("dialimage") != null) // Written wrong in v1
                    vItem.BackgroundImage_Dial = GetFullPath(cPath, cVPotElement.Element("Background")?.Attribute("dialimage")?.Value);
                else
                    vItem.BackgroundImage_Dial = GetFullPath(cPath, cVPotElement.Element("DialKnobBackground")?.Attribute("image")?.Value);
                vItem.RotaryImage = GetFullPath(cPath, cVPotElement.Element("RotatingPart")?.Attribute("image")?.Value);
                vItem.RingImage = GetFullPath(cPath, cVPotElement.Element("Ring")?.Attribute("image")?.Value);

                vItem.FixedImageCW = GetFullPath(cPath, cVPotElement.Element("Direction")?.Attribute("fixedimagecw")?.Value);
                vItem.FixedImageCCW = GetFullPath(cPath, cVPotElement.Element("Direction")?.Attribute("fixedimageccw")?.Value);
                vItem.RotatingImageCW = GetFullPath(cPath, cVPotElement.Element("Direction")?.Attribute("rotatingimagecw")?.Value);
                vItem.RotatingImageCCW = GetFullPath(cPath, cVPotElement.Element("Direction")?.Attribute("rotatingimageccw")?.Value);

                // The span attribute is halved into MaxAngle, so span 270 gives 135 on each side
                // of centre; a missing or non-numeric span gives 0. Integer division drops the
                // remainder, so 271 also gives 135.
                vItem.MaxAngle = GetInt(cVPotElement.Element("RotatingPart")?.Attribute("span")?.Value) / 2;
                vItem.MinWidth = GetInt(cVPotElement.Element("Ring")?.Attribute("minwidth")?.Value) / 2;

                vItem.SendCW = GetNullableInt(cVPotElement.Element("RotatingPart")?.Attribute("sendcw")?.Value);
                vItem.SendCCW = GetNullableInt(cVPotElement.Element("RotatingPart")?.Attribute("sendccw")?.Value);
                int? cInt = GetNullableInt(cVPotElement.Element("RotatingPart")?.Attribute("slowsteptime")?.Value);
                if (cInt != null)
                    vItem.SlowStepTime = cInt.Value;
                cInt = GetNullableInt(cVPotElement.Element("RotatingPart")?.Attribute("faststeptime")?.Value);
                if (cInt != null)
                    vItem.FastStepTime = cInt.Value;

                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VPotFileCtrl:VerifyVPotFile ['{expandedPath}']");

                return true;
            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"VPotFileCtrl:VerifyVPotFile ['{expandedPath}' Exception: {ex}]");
            }

            return false;
        }

        // Return full path of a file name relative to the given folder
        private static string GetFullPath(string myPath, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return value;

            // Any value holding a separator is returned as written, so relative paths with folders
            // are not resolved against the knob's folder.
            if (value.Contains(Path.DirectorySeparatorChar) || value.Contains(Path.AltDirectorySeparatorChar))
                // Full path given
                return value;

            // Filename given
            return Path.Combine(myPath, value);
        }

        // Safe retrieve integer value
        private static int GetInt(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return 0;

            if (int.TryParse(value, out int number))
            {
                return number;
            }

            return 0;
        }

        // Safe retrieve nullable integer value
        private static int? GetNullableInt(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null; // Special case in this method

            if (int.TryParse(value, out int number))
            {
                return number;
            }

            return null;
        }

        // Check whether value is integer or float
        private static bool IsValue(string sValue)
        {
            string cVal = sValue;
            int cIndex = cVal.IndexOf('.');
            if (cIndex > -1)
                // Floating value read
                cVal = cVal.Substring(0, cIndex);

            if (int.TryParse(cVal, out int _))
                return true;

            return false;
        }

        // Make five attempts at reading file in case another process has a lock on it
        private static string Read(string path)
        {
            string cFileContent = string.Empty;

            if (!string.IsNullOrWhiteSpace(path))
            {
                // Up to five reads with 100 ms pauses between them, so a file that stays locked or
                // missing costs about 400 ms before the last exception is rethrown to the caller.
                for (int attempts = 0; attempts < 5; attempts++)
                {
                    try
                    {
                        cFileContent = File.ReadAllText(path);
                        if (attempts > 0 && StreamDeckLogger.MyLogger.ShouldILog)
                            StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VPotFileCtrl:Read [{path} successfully read after {attempts} attempts.]");
                        break;
                    }
                    catch (FileNotFoundException)
                    {
                        if (attempts < 4)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog)
                                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VPotFileCtrl:Read [{path} not found, retrying...]");
                            // Wait shortly untill file is avaialable
                            System.Threading.Thread.Sleep(100);
                        }
                        else
                        {
                            StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"VPotFileCtrl:Read [{path} cannot be read due to file not found.]");
                            throw;
                        }
                    }
                    catch (IOException ex)
                    {
                        // This HResult is compared as a raw number; only that code is retried, and
                        // every other IOException is rethrown at once.
                        if (ex.HResult == -2147024864) // Another process has a lock on the file
                        {
                            if (attempts < 4)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog)
                                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VPotFileCtrl:Read [{path} locked, retrying...]");
                                // Wait shortly untill file is avaialable
                                System.Threading.Thread.Sleep(100);
                            }
                            else
                            {
                                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"VPotFileCtrl:Read [{path} cannot be read due to file lock.]");
                                throw;
                            }
                        }
                        else
                        {
                            // Fail
                            throw;
                        }
                    }
                }
            }

            return cFileContent;
        }

        // Disposes of open file watchers
        public static void CleanUp()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VPotFileCtrl:CleanUp");

            // Entries stay in the list after disposal, so the cache is not emptied here.
            foreach (VPotFileEntry cItem in VPotFiles)
            {
                cItem.File.FileChangedEvent -= File_FileChangedEvent;
                cItem.Dispose();
            }
        }

    }
}
