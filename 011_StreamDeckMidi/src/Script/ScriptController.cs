/*
 * Gathers scripts from three sources, the built-in and custom entry lists held in internal fields
 * and a list downloaded in the background from a web page, and merges them for display and lookup.
 * Initialize reads the script files and starts the download once, and later calls repeat only the
 * download, at most once a day. GetScriptItems builds the display list as built-in items, then
 * site items not already present, then custom items that can add entries or, with empty content,
 * remove them. GetScript resolves a Category.Name key by searching custom, then site, then
 * built-in scripts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace StreamDeck_Midi.Script
{
    internal class ScriptController {
        static object initLock = new object();
        private static bool IsInitialized = false;
        /// <summary>
        /// Replaced as a whole by the background download, and only when it yields at least one
        /// item, so a failed or empty download keeps the previous list.
        /// </summary>
        static List<Script_Item> SiteScripts = new List<Script_Item>();

        internal static List<PredefinedScriptFileEntry> CustomScripts = new List<PredefinedScriptFileEntry>();
        internal static List<PredefinedScriptFileEntry> BuiltInScripts = new List<PredefinedScriptFileEntry>();

        /// <summary>
        /// Time of the last download attempt, not of the last success, so a failed attempt still
        /// waits a day before the next one.
        /// </summary>
        static DateTime SiteScriptAccess = DateTime.MinValue;

        public static void Initialize() {
            lock (initLock) {
                if (!IsInitialized) {
                    ReadScriptFiles();
                    ReadSiteScripts();
                    IsInitialized = true;
                }
                else {
                    // For example, a last attempt at 09:00 allows the next one on a call after
                    // 09:00 the following day.
                    if (SiteScriptAccess.AddDays(1) < DateTime.Now) { // Check once a day
                        ReadSiteScripts();
                    }
                }
            }
        }

        private static void ReadScriptFiles() {
            PredefinedScriptFileController.InitializeScriptFiles();
        }

        private static void ReadSiteScripts() {
            // Set before the task starts, so calls arriving while a download runs do not start
            // another one.
            SiteScriptAccess = DateTime.Now;
            // Runs off the caller's thread, so Initialize returns before the list is filled and
            // readers see the previous SiteScripts until the task replaces it.
            Task.Run(() => {
                try {
                    var siteScript = (HttpWebRequest)WebRequest.Create(@"https://plugin-scripts.example/streamdeck/midi/assets/scripts/scripts.html");
                    // The 5000 ms limit applies to GetResponse.
                    siteScript.Timeout = 5000; // Wait no longer than 5 seconds
                    using (var response = (HttpWebResponse)siteScript.GetResponse()) {
                        using (var sr = new System.IO.StreamReader(response.GetResponseStream())) {
                            string text = sr.ReadToEnd();
                            // The XML sits between the end of the tag that holds a marker string
                            // and the next closing div; for text like "marker\">XML</div>" the
                            // slice is "XML", which is then parsed as a document.
                            int idx = text.IndexOf("TorreNiaScripts");
                            if (idx > 0) {
                                idx = text.IndexOf(">", idx);
                                if (idx > 0) {
                                    idx++;
                                    int endIdx = text.IndexOf("</div>", idx);
                                    if (endIdx > idx) {
                                        string xmlText = text[idx..endIdx];
                                        var xDoc = XDocument.Parse(xmlText);
                                        var newScripts = ReadScriptItems(xDoc);
                                        if (newScripts.Count > 0) {
                                            // The whole reference is swapped in one assignment
                                            // instead of the existing list being modified.
                                            SiteScripts = newScripts;
                                            if (StreamDeckLogger.MyLogger.ShouldILog)
                                                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"ScriptController:ReadSiteScripts [Site scripts read, {SiteScripts.Count} scripts found]");
                                            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                                                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"ScriptFileCtrl:InitScriptFiles [Site scripts: {string.Join(',', SiteScripts)}]");
                                        }
                                        else {
                                            if (StreamDeckLogger.MyLogger.ShouldILog)
                                                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"ScriptController:ReadSiteScripts [Site scripts read, but no scripts found]");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (WebException) {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"ScriptController:ReadSiteScripts [The operation has timed out]");
                }
                catch (Exception ex) {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"ScriptController:ReadSiteScripts [Exception: {ex}]");
                }
            });
        }

        /// <summary>
        /// Expects a Scripts root containing Category elements with a name attribute, each holding
        /// Script elements whose name attribute is the item name and whose text is the script body.
        /// A null document yields an empty list; a document without the Scripts root throws, which
        /// ReadSiteScripts catches and logs.
        /// </summary>
        internal static List<Script_Item> ReadScriptItems(XDocument doc) {
            List<Script_Item> scripts = new();
            if (doc == null)
                return scripts;

            foreach (XElement category in doc.Element("Scripts").Elements("Category")) {
                string cat = category.Attribute("name")?.Value;
                foreach (XElement element in category.Elements("Script")) {
                    Script_Item script = new Script_Item() { Name = element.Attribute("name")?.Value, Category = cat, Script = element.Value };
                    scripts.Add(script);
                }
            }
            return scripts;
        }

        // Gets the available script items
        internal static List<DisplayMidiItem> GetScriptItems() {
            List<DisplayMidiItem> list = new();

            // First add the built in scripts
            foreach (var builtinScript in BuiltInScripts) {
                // InternalName is "Category.Name", for example "Mixer.Fader", which is the same
                // key GetScript splits apart again.
                var builtinItems = builtinScript.Items.Select(x => new DisplayMidiItem(x.Category + "." + x.Name, x.Name, x.Category)).ToList();
                list = list.Concat(builtinItems).ToList();
            }

            // Then add the site scripts, unless they're already in the list
            var siteItems = SiteScripts.Select(x => new DisplayMidiItem(x.Category + "." + x.Name, x.Name, x.Category)).ToList();
            var duplicates = new List<DisplayMidiItem>();
            foreach (var item in siteItems) {
                // A site item whose InternalName is already listed from the built-in scripts is
                // collected here and left out below.
                var existingItem = list.FirstOrDefault(x => x.InternalName == item.InternalName);
                if (existingItem != null) {
                    duplicates.Add(item);
                    continue;
                }
            }
            // Remove the duplicate items
            siteItems = siteItems.Except(duplicates).ToList();

            list = list.Concat(siteItems).ToList();


            // Finally add the custom scripts
            foreach (var customScript in CustomScripts) {
                // For each custom entry: an existing key with empty content removes the listed
                // item, an existing key with content leaves it as is, a new key with content is
                // added, and a new key without content is ignored.
                foreach(var script in customScript.Items) {
                    var newItem = new DisplayMidiItem(script.Category + "." + script.Name, script.Name, script.Category);
                    var existingItem = list.FirstOrDefault(x => x.InternalName == newItem.InternalName);
                    if (existingItem != null) {
                        // Remove script if it's empty
                        if (string.IsNullOrEmpty(script.Script)) {
                            list.Remove(existingItem);
                        }
                    }
                    else if (!string.IsNullOrEmpty(script.Script)) {
                        list.Add(newItem);
                    }
                }
            }
            return list;
        }

        // Gets the actual script instead of just the name. Will prio custom and then site scripts over the built in ones.
        internal static Script_Item GetScript(string internalName) {
            // Only keys with exactly one dot resolve; for example "A.B.C" splits into three parts
            // and returns null.
            var splits = internalName.Split('.');
            if (splits.Length == 2) {
                // First check the custom scripts
                if (CustomScripts.Count > 0) {
                    // Searches from the last entry list to the first, so a later custom file takes
                    // precedence over an earlier one with the same key.
                    for (int i = CustomScripts.Count - 1; i >= 0; i--) {
                        Script_Item script = CustomScripts[i].Items.Where(x => x.Category == splits[0] && x.Name == splits[1]).FirstOrDefault();
                        if (script != null) {
                            return script;
                        }
                    }
                }

                // Then check the site scripts
                Script_Item siteScript = SiteScripts.Where(x => x.Category == splits[0] && x.Name == splits[1]).FirstOrDefault();
                if (siteScript != null)
                    return siteScript;

                // And then finally check the built in scripts
                if (BuiltInScripts.Count > 0) {    
                    // Also searched from the last entry list backwards, so later built-in lists
                    // take precedence over earlier ones.
                    for (int i = BuiltInScripts.Count - 1; i >= 0; i--) {
                        Script_Item script = BuiltInScripts[i].Items.Where(x => x.Category == splits[0] && x.Name == splits[1]).FirstOrDefault();
                        if (script != null) {
                            return script;
                        }
                    }
                }
            }

            return null;
        }
    }
}
