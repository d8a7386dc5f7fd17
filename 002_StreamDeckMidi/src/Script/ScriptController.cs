using BarRaider.SdTools;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace StreamDeck_Midi.Script
{
    /// <summary>
    /// Collects scripts from built-in files, user files and a web page, and merges them into one
    /// list. BuiltInScripts and CustomScripts are filled by the file controller, not here.
    /// </summary>
    internal class ScriptController
    {
        static object initLock = new object();
        static bool IsInitialized = false;
        public static void Initialize()
        {
            lock (initLock)
            {
                if (!IsInitialized)
                {
                    ReadScriptFiles();
                    ReadSiteScripts();
                    IsInitialized = true;
                }
                else
                {
                    // Once initialized, later calls only refresh the site scripts, and then only
                    // if the last attempt is more than a day old.
                    if (SiteScriptAccess.AddDays(1) < DateTime.Now)
                    {
                        ReadSiteScripts();
                    }
                }
            }
        }

        private static void ReadScriptFiles()
        {
            PredefinedScriptFileController.InitializeScriptFiles();
        }
        static List<Script_Item> SiteScripts = new List<Script_Item>();
        internal static List<PredefinedScriptFileEntry> CustomScripts = new List<PredefinedScriptFileEntry>();
        internal static List<PredefinedScriptFileEntry> BuiltInScripts = new List<PredefinedScriptFileEntry>();
        static DateTime SiteScriptAccess = DateTime.MinValue;
        private static void ReadSiteScripts()
        {
            // The timestamp is set before the fetch, so a failed download is not retried until the
            // day has passed.
            SiteScriptAccess = DateTime.Now;

            // Runs in the background, so Initialize returns before SiteScripts is filled. Until
            // then, lookups see the previous list, which is empty at first.
            Task.Run(() =>
            {
                try
                {
                    HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create("https://scripts.example/streamdeck/midi/assets/scripts/scripts.html");
                    webRequest.Timeout = 5000;
                    using HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();
                    using StreamReader sr = new StreamReader(response.GetResponseStream());
                    string txt = sr.ReadToEnd();
                    int pos = txt.IndexOf("TorreNiaScripts");
                    // The marker must be past the first character. When it is missing, nothing
                    // changes and the old list stays.
                    if (pos > 0)
                    {
                        pos = txt.IndexOf(">", pos);
                        if (pos > 0)
                        {
                            pos++;
                            int endPos = txt.IndexOf("</div>", pos);
                            if (endPos > pos)
                            {
                                // Takes the text between the end of the marker's tag and the next
                                // closing div, and parses it as XML with a Scripts root.
                                string scripts = txt.Substring(pos, endPos - pos);
                                XDocument doc = XDocument.Parse(scripts);
                                var siteScripts = ReadScriptItems(doc);
                                // An empty result keeps the previous list instead of clearing it.
                                // The list is replaced as a whole, never changed in place.
                                if (siteScripts.Count > 0)
                                {
                                    SiteScripts = siteScripts;
                                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"ScriptController:ReadSiteScripts [Site scripts read, {SiteScripts.Count} scripts found]");
                                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"ScriptFileCtrl:InitScriptFiles [Site scripts: {String.Join(',', SiteScripts)}]");
                                }
                                else
                                {
                                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"ScriptController:ReadSiteScripts [Site scripts read, but no scripts found]");
                                }
                            }
                        }
                    }
                }
                catch (WebException)
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, "ScriptController:ReadSiteScripts [The operation has timed out]");
                }
                catch (Exception ex)
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.WARN, $"ScriptController:ReadSiteScripts [Exception: {ex}]");
                }
            });
        }
        internal static List<Script_Item> ReadScriptItems(XDocument doc)
        {
            List<Script_Item> ret = new List<Script_Item>();
            // A document without a Scripts root throws here rather than returning an empty list.
            if (doc == null) return ret;

            var categories = doc.Element("Scripts").Elements("Category");
            foreach (var category in categories)
            {
                // A missing name attribute gives a null category or name, and the internal name is
                // then built with an empty part.
                string categoryName = category.Attribute("name")?.Value;
                var scripts = category.Elements("Script");
                foreach (var script in scripts)
                {
                    Script_Item item = new Script_Item
                    {
                        Name = script.Attribute("name")?.Value,
                        Category = categoryName,
                        Script = script.Value
                    };
                    ret.Add(item);
                }
            }

            return ret;
        }

        /// <summary>
        /// Builds the display list in this order: built-in scripts, then site scripts, then user
        /// scripts. Internal names have the form "Category.Name".
        /// </summary>
        internal static List<DisplayMidiItem> GetScriptItems()
        {
            List<DisplayMidiItem> ret = new List<DisplayMidiItem>();
            foreach (var scriptFile in BuiltInScripts)
            {
                List<DisplayMidiItem> builtInItems = scriptFile.Items.Select(x => new DisplayMidiItem(x.Category + "." + x.Name, x.Name, x.Category, "")).ToList();
                ret = ret.Concat(builtInItems).ToList();
            }

            List<DisplayMidiItem> siteScripts = SiteScripts.Select(x => new DisplayMidiItem(x.Category + "." + x.Name, x.Name, x.Category, "")).ToList();

            List<DisplayMidiItem> removeItems = new List<DisplayMidiItem>();
            // Site scripts whose internal name is already taken by a built-in script are dropped,
            // so the built-in entry is the one listed.
            foreach (var item in siteScripts)
            {
                DisplayMidiItem foundItem = ret.FirstOrDefault(x => x.InternalName == item.InternalName);
                if (foundItem != null)
                {
                    removeItems.Add(item);
                }
            }
            siteScripts = siteScripts.Except(removeItems).ToList();
            ret = ret.Concat(siteScripts).ToList();

            foreach (var midiFile in CustomScripts)
            {
                foreach (var midiItem in midiFile.Items)
                {
                    DisplayMidiItem newItem = new DisplayMidiItem(midiItem.Category + "." + midiItem.Name, midiItem.Name, midiItem.Category, "");
                    DisplayMidiItem foundItem = ret.FirstOrDefault(x => x.InternalName == newItem.InternalName);
                    if (foundItem != null)
                    {
                        // A user entry with an empty script hides an existing entry with the same
                        // name. A user entry with a script and a taken name adds nothing, since
                        // the entry is already listed.
                        if (String.IsNullOrEmpty(midiItem.Script)) // Used to remove unwanted items
                        {
                            ret.Remove(foundItem);
                        }
                    }
                    else if (!String.IsNullOrEmpty(midiItem.Script))
                    {
                        ret.Add(newItem);
                    }
                }
            }
            return ret;
        }

        internal static Script_Item GetScript(string internalName)
        {
            // A category or name that contains a dot gives more than two parts, so the lookup
            // returns null.
            string[] parts = internalName.Split('.');
            if (parts.Length == 2)
            {
                Script_Item ret;
                // Lookup order is user files, then site scripts, then built-in files. Later files
                // win over earlier ones. An empty user entry is returned here as is, even though
                // it hides the entry in the display list.
                if (CustomScripts.Count > 0)
                {
                    for (int i = CustomScripts.Count - 1; i >= 0; i--)
                    {
                        var scf = CustomScripts[i];
                        Script_Item item = scf.Items.Where(x => x.Category == parts[0] && x.Name == parts[1]).FirstOrDefault();
                        if (item != null) return item;
                    }
                }
                ret = SiteScripts.Where(x => x.Category == parts[0] && x.Name == parts[1]).FirstOrDefault();
                if (ret != null) return ret;
                if (BuiltInScripts.Count > 0)
                {
                    for (int i = BuiltInScripts.Count - 1; i >= 0; i--)
                    {
                        var scf = BuiltInScripts[i];
                        Script_Item item = scf.Items.Where(x => x.Category == parts[0] && x.Name == parts[1]).FirstOrDefault();
                        if (item != null) return item;
                    }
                }
            }
            return null;
        }
    }
}
