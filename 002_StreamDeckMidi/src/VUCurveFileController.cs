using BarRaider.SdTools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Timers;
using System.Xml.Linq;

namespace StreamDeck_Midi
{
	/// <summary>
	/// Static registry of response curves, filled once by Initialize from the plugin folder
	/// (built-in) and the user folder (custom). Lookups match on the exact filename string.
	/// </summary>
	internal static class VUCurveFileController
	{
        // Name of file containing (custom) VU Curve settings
        public static string VUFilesFolder = "VUCurves";
        /// <summary>
        /// Replaced wholesale on first Initialize; callers that kept a reference to an earlier list
        /// will not see the loaded entries.
        /// </summary>
        public static List<VUCurveFileEntry> VUFiles = new List<VUCurveFileEntry>();

        private static object initLock = new object();
        private static bool IsInitialized = false;
        private static DateTime latestEvent = DateTime.MinValue;

        public delegate void FilesChanged(System.IO.WatcherChangeTypes ct, string file, string oldFile = "");
        public static event FilesChanged? FilesChangedEvent;


        /// <summary>
        /// Idempotent: the lock plus flag make concurrent or repeated calls load files only once.
        /// Built-in entries are added before custom ones, so a lookup by a name both share returns
        /// the built-in entry first.
        /// </summary>
        public static void Initialize()
        {
            lock (initLock)
            {
                if (!IsInitialized)
                {
                    VUFiles = new List<VUCurveFileEntry>();
                    GetBuiltIn();
                    GetCustom();
                    IsInitialized = true;
                }
            }
        }

        /// <summary>
        /// Files that fail verification are skipped silently; a missing folder leaves the list with
        /// no built-in entries.
        /// </summary>
        private static void GetBuiltIn()
        {
            if (System.IO.Directory.Exists(System.IO.Path.Combine(Tools.PluginPath, VUFilesFolder)))
            {
                foreach (var f in System.IO.Directory.GetFiles(System.IO.Path.Combine(Tools.PluginPath, VUFilesFolder), "*.xml"))
                {
                    var entry = new VUCurveFileEntry { File = new TSFile(f, true, false, true) };
                    if (VerifyVUFile(f, ref entry))
                    {
                        entry.IsBuiltin = true;
                        VUFiles.Add(entry);
                    }
                }
            }
        }

        /// <summary>
        /// Only custom files subscribe to change notifications, so edits to user curves are
        /// re-verified while built-in curves stay as first loaded.
        /// </summary>
        private static void GetCustom()
        {
            if (System.IO.Directory.Exists(System.IO.Path.Combine(Tools.TorreNiaPath, VUFilesFolder)))
            {
                foreach (var f in System.IO.Directory.GetFiles(System.IO.Path.Combine(Tools.TorreNiaPath, VUFilesFolder), "*.xml"))
                {
                    var entry = new VUCurveFileEntry { File = new TSFile(f, true, false, true) };
                    if (VerifyVUFile(f, ref entry))
                    {
                        entry.IsBuiltin = false;
                        entry.File.FileChangedEvent += FileChangedEvent;
                        VUFiles.Add(entry);
                    }
                }
            }
        }

        /// <summary>
        /// Unknown file names fall back to identity, so the raw MIDI value passes through unchanged
        /// (no clamping here, unlike VUCurveFileEntry.Map).
        /// </summary>
        public static int Map(string file, int midiValue)
        {
            var fileToUse = VUFiles.Where(t => t.File.Filename == file).FirstOrDefault();
            return fileToUse?.Map(midiValue) ?? midiValue;
        }
        /// <summary>
        /// Content is read lazily and cached on the entry. Returns null when the file name is not
        /// registered.
        /// </summary>
        public static string GetXMLContent(string file)
        {
            var fileToUse = VUFiles.Where(t => t.File.Filename == file).FirstOrDefault();
            if (fileToUse?.File != null)
            {
                if (fileToUse.File.FileContent == null) fileToUse.File.FileContent = fileToUse.File.Read();
            }
            return fileToUse?.File?.FileContent;
        }

        /// <summary>
        /// Removes the handler first so a repeated attach never subscribes twice; if the file is
        /// unknown the handler stays detached and null is returned.
        /// </summary>
        public static VUCurveFileEntry? AttachToVUCurveFile(string contextID, string fileName, FilesChanged changedEvent)
        {
            FilesChangedEvent -= changedEvent;
            VUCurveFileEntry? dFile = VUFiles.Where(t => t.File.Filename == fileName).FirstOrDefault();
            if (dFile != null)
            {
                FilesChangedEvent += changedEvent;
            }
            return dFile;
        }

        public static void AttachToVUCurveController(FilesChanged changedEvent)
        {
            // Removing a delegate that is not subscribed is a no-op, so this pair always leaves
            // exactly one subscription.
            FilesChangedEvent -= changedEvent; // To ensure we're not attaching twice
            FilesChangedEvent += changedEvent;
        }        
        public static void DetachFromVUCurveController(FilesChanged changedEvent)
        {
            FilesChangedEvent -= changedEvent;
        }

        /// <summary>
        /// Finds the first other entry listing this context as subscriber.
        /// </summary>
        private static void DetachFromPreviousFile(string contextID, string file, FilesChanged changedEvent)
        {
            var previousFile = VUFiles.Where(t => t.File.Filename != file && t.Subscribers.Contains(contextID)).FirstOrDefault();
            if (previousFile != null)
            {
                DetachFromVUCurveFile(contextID, previousFile.File.Filename, changedEvent);
            }
        }

        /// <summary>
        /// Unsubscribes from the shared controller event, not from a single file; the contextID and
        /// file arguments do not narrow it.
        /// </summary>
        public static void DetachFromVUCurveFile(string contextID, string file, FilesChanged changedEvent)
        {
            FilesChangedEvent -= changedEvent;
        }

        /// <summary>
        /// Runs on the file watcher's notification; exceptions are logged and swallowed so a bad
        /// edit cannot propagate out of the handler.
        /// </summary>
        private static void FileChangedEvent(System.IO.WatcherChangeTypes ct, string path, string oldFile = "")
        {
            try
            {
                var fileName = path;                
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VUFileCtrl:FileChangedEvent [dB file({fileName}) changed]");
                VUCurveFileEntry? dFile = VUFiles.Where(t=>t.File.Filename == path).FirstOrDefault();
                if (dFile != null)
                {
                    // Re-verification rebuilds the entry's Curve and Name in place, so Map uses
                    // the new points right away.
                    if (VerifyVUFile(dFile.File.Filename, ref dFile))
                    {
                        // For now we'll just leave that up to the user plugin, not scanning anything or trigger it.
                    }
                    else
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"VUFileCtrl:FileChangedEvent [dB file({fileName}) no longer has valid name/id]");
                    }
                }
            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"VUFileCtrl:FileChangedEvent Exception [{ex.ToString()}]");
            }
        }

     	/// <summary>
     	/// Produces menu items. With custom curves present, each group is wrapped in start/end
     	/// marker items; otherwise the built-in items are returned flat with no markers. A built-in
     	/// curve named "Template" is always hidden. The is127 argument does not affect the result.
     	/// </summary>
     	public static List<DisplayMidiItem> GetLoadedVUCurves(bool is127)
        {
            List<DisplayMidiItem> ret = new List<DisplayMidiItem>();
            var builtin = VUFiles.Where(x => x.IsBuiltin && x.Name != "Template").OrderBy(x => x.Name);
            var custom = VUFiles.Where(x => !x.IsBuiltin).OrderBy(x => x.Name);

            if (custom.Any())
            {
                ret.Add(new DisplayMidiItem("", "Built-in", "start", ""));

                foreach (var bFile in builtin)
                {
                    ret.Add(new DisplayMidiItem(bFile.File.Path, bFile.Name, "", ""));
                }

                ret.Add(new DisplayMidiItem("", "Built-in", "end", ""));

                ret.Add(new DisplayMidiItem("", "Custom", "start", ""));

                foreach (var cFile in custom)
                {
                    ret.Add(new DisplayMidiItem(cFile.File.Path, cFile.Name, "", ""));
                }

                ret.Add(new DisplayMidiItem("", "Custom", "end", ""));
            }
            else
            {
                foreach (var bFile in builtin)
                {
                    ret.Add(new DisplayMidiItem(bFile.File.Path, bFile.Name, "", ""));
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns false for a missing file, non-XML text, or XML whose root is not VUCurve. Values
        /// elements with a missing or non-integer midivalue or vuvalue are skipped; a duplicate
        /// midivalue keeps the last one. A file with no valid points still verifies, leaving an
        /// empty curve that maps as identity.
        /// </summary>
        public static bool VerifyVUFile(string file, ref VUCurveFileEntry entry)
        {

            try
            {
                if (entry?.File?.IsFound != true) return false;

                // Built in a local dictionary and swapped in only once complete, so readers never see
                // a partially filled curve; a file that fails verification leaves an empty curve
                // rather than stale points.
                var curve = new Dictionary<int, int>();

                var VUFileContent = entry?.File?.FileContent ?? Read(file);
                XDocument xVUFileXML = new XDocument();
                try
                {
                    xVUFileXML = XDocument.Parse(VUFileContent);
                }
                catch
                {
                    // We'll get here since this is probably a dB file, not a VU Curve
                    entry.Curve = curve;
                    return false;
                }

                if (xVUFileXML?.Element("VUCurve") == null) { entry.Curve = curve; return false; }

                var xVUCurve = xVUFileXML?.Element("VUCurve");

                entry.Name = xVUCurve?.Attribute("name")?.Value;

                // Now get all defined Value Elements
                var xValues = xVUFileXML?.Element("VUCurve")?.Element("Values")?.Elements("Value");
                if (xValues != null)
                {
                    foreach (var xValue in xValues)
                    {
                        var xMidiValue = xValue.Attribute("midivalue")?.Value;
                        var xVUValue = xValue.Attribute("vuvalue")?.Value;

                        if (int.TryParse(xMidiValue, out var midiValue))
                        {
                            if (int.TryParse(xVUValue, out var vuValue))
                            {
                                curve[midiValue] = vuValue;
                            }
                        }
                    }
                }
                // Sort the dictionary by key 
                entry.Curve = curve.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);

                return true;

            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"VUFileCtrl:VerifyVUFile [Exception while validating '{file}': {ex.ToString()}]");
            }

            return false;
        }



        /// <summary>
        /// Retries up to five attempts, 100 ms apart, only on file-not-found or the specific IO
        /// HResult below; on the last attempt it logs and rethrows, and any other IO error is
        /// rethrown at once. Returns an empty string for a blank path.
        /// </summary>
        private static string Read(string path)
        {
            string fileContent = string.Empty;
            if (!string.IsNullOrWhiteSpace(path))
            {
                // Implementing simple retry mechanism here, since file locking could prevent this plugin from breaking the entire Stream Deck software if we fail (e.g when running plugin via Visual Studio)
                int errorCount = 0;
                while (errorCount < 5)
                {
                    try
                    {
                        // Implementing ReadAllText in order to properly release lock, without it the file will remain locked due to buffered stream
                        fileContent = System.IO.File.ReadAllText(path);
                        if (errorCount > 0 && StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"VUFileCtrl:Read [{path} successfully read after {errorCount} attempts.]");
                        break;
                    }
                    catch (System.IO.FileNotFoundException)
                    {
                        if (errorCount < 4)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "VUFileCtrl:Read [" + path + " not found, retrying...]");
                            Thread.Sleep(100);
                        }
                        else
                        {
                            StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, "VUFileCtrl:Read [" + path + " cannot be read due to file not found.]");
                            throw;
                        }

                    }
                    catch (System.IO.IOException ex)
                    {
                        if (ex.HResult == -2147024864)
                        {
                            if (errorCount < 4)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "VUFileCtrl:Read [" + path + " locked, retrying...]");
                                Thread.Sleep(100);
                            }
                            else
                            {
                                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, "VUFileCtrl:Read [" + path + " cannot be read due to file lock.]");
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }

                    errorCount++;
                }
            }
            return fileContent;
        }

        /// <summary>
        /// Disposes each entry's file wrapper; the list itself is left populated.
        /// </summary>
        public static void CleanUp()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "VUFileCtrl:CleanUp");
            foreach (var item in VUFiles)
            {
                item.Dispose();
            }
        }
    }
}
