using BarRaider.SdTools;
using DisplayController.Data;
using ImageCacheController2;
using Newtonsoft.Json;
using SkiaSharp;
using StreamDeck_Midi.FaderV2;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Xml.Linq;

namespace StreamDeck_Midi.FaderV2
{
    internal class FaderFileController
    {
        private static bool IsInitialized = false;

        public static string FaderFolder_Button = @"Images|FaderSets|Buttons";
        public static string FaderFolder_Dial = @"Images|FaderSets|Dials";
        public static List<FaderFileEntry> FaderFiles = new List<FaderFileEntry>();

        public delegate void FileChanged(WatcherChangeTypes ct, string file, string oldFile = "");
        public static event FileChanged FileChangedEvent;

        private static object initLock = new();
        private static object attachLock = new();

        /// <summary>
        /// Idempotent and guarded by initLock, so every public lookup can call it first. The
        /// built-in scan runs only once per process.
        /// </summary>
        public static void Initialize()
        {
            lock (initLock)
            {
                if (IsInitialized == false)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"FaderFileCtrl:Initialize");
                    ScanBuiltIn();
                    IsInitialized = true;
                }
            }
        }

        public static List<DisplayMidiItem> GetFaderItems(eUsage usage)
        {
            Initialize();

            var data = new List<DisplayMidiItem>();

            bool isDialType = false;

            // Built-in button entries are not filtered on File.IsFound, while the custom dial
            // lists are. Custom button entries are not filtered on it either.
            var input1 = FaderFiles.Where(x => x.Item.IsBuiltIn && x.Item.Usage_Button);
            var input2 = FaderFiles.Where(x => x.Item.IsBuiltIn == false && x.Item.Usage_Button);

            if (usage == eUsage.dialvertical)
            {
                input1 = FaderFiles.Where(x => x.Item.IsBuiltIn && x.Item.Usage_DialVertical);
                input2 = FaderFiles.Where(x => x.Item.IsBuiltIn == false && x.Item.Usage_DialVertical && x.File?.IsFound == true);
                isDialType = true;
            }

            if (usage == eUsage.dialhorizontal)
            {
                input1 = FaderFiles.Where(x => x.Item.IsBuiltIn && x.Item.Usage_DialHorizontal);
                input2 = FaderFiles.Where(x => x.Item.IsBuiltIn == false && x.Item.Usage_DialHorizontal && x.File?.IsFound == true);
                isDialType = true;
            }

            // Dial lists have no group headers when there are no custom skins, a flat list of
            // built-in entries only. The button list always has its two built-in groups.
            if (isDialType)
            {
                // split into built in and custom
                if (input2.Any())
                {
                    // Group markers are items with an empty path and "start" or "end" in the third
                    // argument. Start and end of a group must carry the same name so the pair
                    // matches.
                    data.Add(new DisplayMidiItem(internalName: "", name: "Built-in", "start", ""));
                    foreach (var item in input1.OrderBy(z => z.Name))
                    {
                        data.Add(new DisplayMidiItem(internalName: item.File.Path, item.Name, "", item.Thumbnail));
                    }

                    data.Add(new DisplayMidiItem(internalName: "", name: "Built-in", "end", ""));

                    data.Add(new DisplayMidiItem(internalName: "", name: "Custom", "start", ""));
                    foreach (var item in input2.OrderBy(z => z.Name))
                    {
                        data.Add(new DisplayMidiItem(internalName: item.File.Path, item.Name, "", item.Thumbnail));
                    }
                    data.Add(new DisplayMidiItem(internalName: "", name: "Custom", "end", ""));
                }
                else
                {
                    foreach (var item in input1.OrderBy(z => z.Name))
                    {
                        data.Add(new DisplayMidiItem(internalName: item.File.Path, item.Name, "", item.Thumbnail));
                    }
                }
            }
            else
            {
                // split into built in and custom
                data.Add(new DisplayMidiItem(internalName: "", name: "Built-in, linear", "start", ""));
                // Built-in button skins are split by whether the name contains "dB", which is
                // case-sensitive, e.g. "Volume dB" goes to the dB group and "Volume" to the linear
                // group.
                foreach (var item in input1.Where(x => x.Name.Contains("dB") == false).OrderBy(z => z.Name))
                {
                    data.Add(new DisplayMidiItem(internalName: item.File.Path, item.Name, "", item.ButtonThumbnail));
                }
                data.Add(new DisplayMidiItem(internalName: "", name: "Built-in, linear", "end", ""));

                data.Add(new DisplayMidiItem(internalName: "", name: "Built-in, dB", "start", ""));
                foreach (var item in input1.Where(x => x.Name.Contains("dB") == true).OrderBy(z => z.Name))
                {
                    data.Add(new DisplayMidiItem(internalName: item.File.Path, item.Name, "", item.ButtonThumbnail));
                }
                data.Add(new DisplayMidiItem(internalName: "", name: "Built-in, dB", "end", ""));

                if (input2.Any())
                {
                    data.Add(new DisplayMidiItem(internalName: "", name: "Custom", "start", ""));
                    foreach (var item in input2.OrderBy(z => z.Name))
                    {
                        data.Add(new DisplayMidiItem(internalName: item.File.Path, item.Name, "", item.ButtonThumbnail));
                    }
                    data.Add(new DisplayMidiItem(internalName: "", name: "Custom", "end", ""));
                }
            }

            return data;
        }

        public static DisplayController.Data.FaderItem GetItem(string expandedPath)
        {
            Initialize();
            var res = FaderFiles.FirstOrDefault(x => Tools.PathEqual(x.File?.Path, expandedPath));
            return res?.Item;
        }


        /// <summary>
        /// gets the path from built in, either dial or button, must be unique
        /// </summary>
        /// <param name="name"></param>
        public static string GetItemPath(string name, bool isDial = false)
        {
            Initialize();
            // Takes the first match by display name. Names are not checked for uniqueness, so
            // duplicates resolve to whichever entry was cached first. For dials, only horizontal
            // usage is checked.
            if (isDial)
                return FaderFiles.FirstOrDefault(x => x.Name == name && x.Item?.Usage_DialHorizontal == true)?.File?.Path;
            else
                return FaderFiles.FirstOrDefault(x => x.Name == name && x.Item?.Usage_Button == true)?.File?.Path;

        }

        public static FaderFileEntry GetFaderItem(string expandedPath)
        {
            Initialize();
            var res = FaderFiles.FirstOrDefault(x => Tools.PathEqual(x.File?.Path, expandedPath));
            return res;
        }

        private static void ScanBuiltIn()
        {         
            ScanBuiltIn(FaderFolder_Button);
            ScanBuiltIn(FaderFolder_Dial);
        }
        private static void ScanBuiltIn(string path)
        {
            // The pipe-separated folder setting is split into parts and joined with the platform
            // separator under the plugin folder, e.g. "Images|FaderSets|Buttons" becomes
            // PluginPath/Images/FaderSets/Buttons.
            var paths = path.Split("|".ToCharArray()).ToList();
            paths.Insert(0, Tools.PluginPath);
            var basePath = Path.Combine(paths.ToArray());

            if (Directory.Exists(basePath))
            {
                // Only XML files one level down are scanned, one subfolder per skin. Files placed
                // directly in the base folder are not picked up.
                string[] subDirectories = Directory.GetDirectories(basePath);
                foreach (var subDirectory in subDirectories)
                {
                    var files = Directory.GetFiles(subDirectory, "*.xml");

                    foreach (string fullPath in files)
                    {
                        if (VerifyFaderFile(fullPath, out DisplayController.Data.FaderItem fi))
                        {
                            // Built-in entries are skipped when their path is already cached, so a
                            // second scan adds no duplicates. The compare uses the path before
                            // ReplaceKnownPaths.
                            if (FaderFiles.Where(m => m.File.Path == fullPath).Any() == false)
                            {
                                // IsBuiltIn set here is what GetFaderItems uses to sort entries
                                // into the Built-in and Custom groups.
                                fi.IsBuiltIn = true;

                                var newEntry = new FaderFileEntry()
                                {
                                    File = new TSFile(Tools.ReplaceKnownPaths(fullPath, false), false, false, true),
                                    Item = fi
                                };

                                newEntry.UpdateThumbnails();

                                FaderFiles.Add(newEntry);
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"FaderFileCtrl:ScanBuiltIn [File ({newEntry.File.Path}) added to Fader file cache]");
                            }
                        }
                    }
                }
            }
        }



        public static FaderFileEntry AttachToFaderFile(string contextID, string expandedPath, FileChanged changedEvent)
        {
            // Removing the handler first means a context that attaches again is not subscribed
            // twice. A handler that was never added is ignored by the remove.
            FileChangedEvent -= changedEvent;
            Initialize();

            if (string.IsNullOrWhiteSpace(expandedPath) == false)
            {

                try
                {
                    lock (attachLock)
                    {
                        // Lookup is by exact string compare, while GetItem and GetFaderItem use
                        // Tools.PathEqual, so a path that differs only in form can add a second
                        // entry for the same file.
                        var entry = FaderFiles.Where(t => t.File.Path == expandedPath).FirstOrDefault();
                        if (entry == null)
                        {
                            // The verify result is not checked, so an unreadable or invalid file
                            // is still cached and watched, holding a default FaderItem until a
                            // later change event reads it properly.
                            bool verify = VerifyFaderFile(expandedPath, out DisplayController.Data.FaderItem fi);
                            entry = new FaderFileEntry()
                            {
                                File = new TSFile(Tools.ReplaceKnownPaths(expandedPath, false), true, true, true),
                                Item = fi
                            };
                            // Only files attached here get a change handler. Built-in files from
                            // ScanBuiltIn are created without one, and CleanUp removes this
                            // handler from every entry.
                            entry.File.FileChangedEvent += File_FileChangedEvent;
                            entry.UpdateThumbnails();
                            FaderFiles.Add(entry);

                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"FaderFileCtrl:AttachToFaderFile [File ({entry.File.Path}) added to Fader file cache]");
                        }

                        if (entry != null)
                        {
                            FileChangedEvent += changedEvent;
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"FaderFileCtrl:AttachToFaderFile [{contextID} attached to Fader file ({expandedPath})]");
                        }

                        return entry;
                    }
                }
                catch (Exception ex)
                {
                    StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"FaderFileCtrl:AttachToFaderFile [Exception when attaching to Fader file ({expandedPath}): {ex}]");
                }
            }
            // A blank path or an exception gives an empty entry rather than null, and in both
            // cases the handler removed above stays removed.
            return new FaderFileEntry();
        }

        private static void File_FileChangedEvent(WatcherChangeTypes ct, string path, string oldFile = "")
        {
            var entry = FaderFiles.Where(t => t.File.Path == path).FirstOrDefault();
            if (entry != null)
            {
                // The entry is updated even when the reload fails, and fi is then a fresh or
                // partly filled FaderItem, so subscribers are always notified and have to cope
                // with empty image paths.
                if (VerifyFaderFile(path, out DisplayController.Data.FaderItem fi) == false)
                {
                    StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"FaderFileCtrl:File_FileChangedEvent [Failed to read Fader file '{entry.File.Path}']");
                }

                entry.Item = fi;
                entry.UpdateThumbnails();
                // A single static event is raised for every watched file, so handlers get the path
                // and must filter for the file they attached to.
                FileChangedEvent?.Invoke(ct, path, oldFile);
            }
        }

        public static void DetachFromFaderFile(string contextID, string fullPath, FileChanged changedEvent)
        {
            if (string.IsNullOrWhiteSpace(fullPath) == false)
            {
                FileChangedEvent -= changedEvent;
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"FaderFileCtrl:DetachFromFaderFile [{contextID} detached from Fader file ({fullPath})]");
            }
        }

        /// <summary>
        /// The item is always non-null, even on false, so callers can use it without a null check.
        /// False means a wrong extension (an exact, case-sensitive ".xml"), a missing file,
        /// unparsable XML, no root element "Fader", or an exception.
        /// </summary>
        public static bool VerifyFaderFile(string expandedPath, out DisplayController.Data.FaderItem item)
        {
            item = new DisplayController.Data.FaderItem();
            try
            {
                if (Path.GetExtension(expandedPath) != ".xml")
                    return false;

                if (File.Exists(expandedPath) == false)
                    return false;

                string json = Read(expandedPath);
                XDocument doc;
                try
                {
                    doc = XDocument.Parse(json);
                }
                catch { return false; }

                var root = doc?.Element("Fader");
                if (root == null) return false;
                var folder = Path.GetDirectoryName(expandedPath);
                item.Name = root.Attribute("displayname")?.Value;
                // When displayname is missing or blank, the file name without extension is used,
                // e.g. "Red.xml" shows as "Red".
                if (string.IsNullOrWhiteSpace(item.Name))
                    item.Name = Path.GetFileNameWithoutExtension(expandedPath);

                var background = root.Element("Background");
                if (background != null)
                {
                    item.BackgroundImage_Button = GetFullPath(folder, background.Attribute("image")?.Value);
                }

                var handle = root.Element("Handle");
                if (handle != null)
                {
                    item.HandleImage = GetFullPath(folder, handle.Attribute("image")?.Value);
                    item.HandleBarImage = GetFullPath(folder, handle.Attribute("barimage")?.Value);

                    // default shadow
                    item.HandleShadow = SKImageFilter.CreateDropShadow(5, 5, 5, 5, SKColors.Black.WithAlpha(160));                    

                    var sShadow = handle.Attribute("shadow")?.Value;
                    if (string.IsNullOrWhiteSpace(sShadow) == false)
                    {
                        // dx,dy,spread radius,blur,argb
                        var a = sShadow.Split(",".ToCharArray());
                        if (a.Length == 5)
                        {
                            var dx = Tools.GetInt(a[0]);
                            var dy = Tools.GetInt(a[1]);
                            var r = Tools.GetInt(a[2]);
                            var blur = Tools.GetInt(a[3]);
                            SKColor color = ImageCacheController2.ImageController.GetColorFromARGB(a[4]);

                            item.HandleShadow = SKImageFilter.CreateDropShadow(dx, dy, r, blur, color);
                        }
                    }
                }

                var vu = root.Element("VU");
                if (vu != null)
                {
                    item.VUImage_Button = GetFullPath(folder, vu.Attribute("image")?.Value);
                    item.VUImage_ButtonFront = GetFullPath(folder, vu.Attribute("frontimage")?.Value);
                }

                // Defaults are set before the Padding element is read. A Top or Bottom element
                // that is present then overwrites every field, so an attribute left out becomes
                // null or 0, not the default.
                GetDefaultTopPadding(ref item);
                GetDefaultBottomPadding(ref item);

                var padding = root.Element("Padding");
                if (padding != null)
                {
                    var top = padding.Element("Top");
                    if (top != null)
                    {
                        item.PaddingTop.Size = Tools.GetInt(top.Attribute("size")?.Value);
                        item.PaddingTop.BackgroundColor = top.Attribute("background")?.Value?.Trim();
                        item.PaddingTop.TextFont = top.Attribute("textfont")?.Value?.Trim();
                        item.PaddingTop.TextColor = top.Attribute("textcolor")?.Value?.Trim();
                        item.PaddingTop.TextMinSize = Tools.GetInt(top.Attribute("textminsize")?.Value);
                        item.PaddingTop.TextMaxSize = Tools.GetInt(top.Attribute("textmaxsize")?.Value);
                        item.PaddingTop.TextPosition = top.Attribute("textposition")?.Value;
                        // The reservespace default differs by side: false for top, true for bottom
                        // when the attribute is present. When the element is missing the default
                        // from GetDefault...Padding (false) applies.
                        item.PaddingTop.ReserveSpace = Tools.GetBool(top.Attribute("reservespace")?.Value) ?? false;
                        // 0 stands for a missing or unparsable size, so min and max fall back to
                        // 10 and 18. An explicit 0 cannot be set.
                        if (item.PaddingTop.TextMinSize == 0) item.PaddingTop.TextMinSize = 10;
                        if (item.PaddingTop.TextMaxSize == 0) item.PaddingTop.TextMaxSize = 18;
                    }

                    var bottom = padding.Element("Bottom");
                    if (bottom != null)
                    {
                        item.PaddingBottom.Size = Tools.GetInt(bottom.Attribute("size")?.Value);
                        item.PaddingBottom.BackgroundColor = bottom.Attribute("background")?.Value?.Trim();
                        item.PaddingBottom.TextFont = bottom.Attribute("textfont")?.Value?.Trim();
                        item.PaddingBottom.TextColor = bottom.Attribute("textcolor")?.Value?.Trim();
                        item.PaddingBottom.TextMinSize = Tools.GetInt(bottom.Attribute("textminsize")?.Value);
                        item.PaddingBottom.TextMaxSize = Tools.GetInt(bottom.Attribute("textmaxsize")?.Value);
                        item.PaddingBottom.TextPosition = bottom.Attribute("textposition")?.Value;
                        item.PaddingBottom.ReserveSpace = Tools.GetBool(bottom.Attribute("reservespace")?.Value) ?? true;
                        if (item.PaddingBottom.TextMinSize == 0) item.PaddingBottom.TextMinSize = 10;
                        if (item.PaddingBottom.TextMaxSize == 0) item.PaddingBottom.TextMaxSize = 18;
                    }
                }

                // texts

                var text = root.Element("Texts");
                if (text != null)
                {
                    item.TextSize = Tools.GetInt(text.Attribute("size")?.Value);
                    item.TextFont = text.Attribute("font")?.Value?.Trim();
                    item.TextColor = text.Attribute("color")?.Value?.Trim();
                    item.TextColorOnVU = text.Attribute("coloronvu")?.Value?.Trim();
                    // Text color on the VU falls back to the plain text color, which may also be
                    // null.
                    if (string.IsNullOrWhiteSpace(item.TextColorOnVU)) item.TextColorOnVU = item.TextColor;
                    item.TextScale = Tools.GetBool(text.Attribute("scale")?.Value) ?? false;

                    foreach (var t in text.Elements("Text"))
                    {
                        var ti = new FaderTextItem();
                        ti.Text = t.Attribute("text")?.Value;
                        var x = Tools.GetInt(t.Attribute("x")?.Value);
                        var y = Tools.GetInt(t.Attribute("y")?.Value);
                        ti.Position = new SKPoint(x, y);
                        item.Texts.Add(ti);
                    }
                }

                // Applied whether or not a Texts element exists, so every valid item has a size of
                // at least the default 15 and a font.
                if (item.TextSize == 0) item.TextSize = 15;
                if (string.IsNullOrWhiteSpace(item.TextFont)) item.TextFont = "Verdana";

                item.BackgroundImage_Dial = GetFullPath(folder, root.Element("Background")?.Attribute("dialimage")?.Value);
                item.BackgroundImage_VerticalDial = GetFullPath(folder, root.Element("Background")?.Attribute("dialverticalimage")?.Value);

                item.HandleImage_Dial = GetFullPath(folder, root.Element("Handle")?.Attribute("dialimage")?.Value);
                item.HandleBarImage_Dial = GetFullPath(folder, root.Element("Handle")?.Attribute("dialbarimage")?.Value);
                item.HandleImage_VerticalDial = GetFullPath(folder, root.Element("Handle")?.Attribute("dialverticalimage")?.Value);

                // The dial shadow has no default. HandleShadow_Dial stays unset unless a valid
                // five-part value is given.
                var dshadow = handle?.Attribute("dialshadow")?.Value;
                if (string.IsNullOrWhiteSpace(dshadow) == false)
                {
                    // dx,dy,spread radius,blur,argb
                    var a = dshadow.Split(",".ToCharArray());
                    if (a.Length == 5)
                    {
                        var dx = Tools.GetInt(a[0]);
                        var dy = Tools.GetInt(a[1]);
                        var r = Tools.GetInt(a[2]);
                        var blur = Tools.GetInt(a[3]);
                        SKColor color = ImageCacheController2.ImageController.GetColorFromARGB(a[4]);
                        item.HandleShadow_Dial = SKImageFilter.CreateDropShadow(dx, dy, r, blur, color);
                    }
                }

                item.VUImage_Dial = GetFullPath(folder, root.Element("VU")?.Attribute("dialimage")?.Value);
                item.VUImage_DialFront = GetFullPath(folder, root.Element("VU")?.Attribute("dialfrontimage")?.Value);
                item.VUImage_VerticalDial = GetFullPath(folder, root.Element("VU")?.Attribute("dialverticalimage")?.Value);

                item.BackgroundImage_Dial_Muted = GetFullPath(folder, root.Element("Background")?.Attribute("dialimage_muted")?.Value);
                item.HandleImage_Dial_Muted = GetFullPath(folder, root.Element("Handle")?.Attribute("dialimage_muted")?.Value);
                item.HandleImageVisualCenter = Tools.GetNullableInt(root.Element("Handle")?.Attribute("visualcenterpoint")?.Value);
                // The muted images fall back to the normal dial images, so a skin without muted
                // art still draws when muted.
                if (string.IsNullOrWhiteSpace(item.BackgroundImage_Dial_Muted))
                    item.BackgroundImage_Dial_Muted = item.BackgroundImage_Dial;
                if (string.IsNullOrEmpty(item.HandleImage_Dial_Muted))
                    item.HandleImage_Dial_Muted = item.HandleImage_Dial;

                // usage is decided by which background images are set

                item.Usage_Button = !string.IsNullOrWhiteSpace(item.BackgroundImage_Button);
                // A skin shows up in a list only if it has the background image for that use.
                // Vertical dial usage follows horizontal, so dialverticalimage alone does not
                // enable a skin.
                item.Usage_DialHorizontal = !string.IsNullOrWhiteSpace(item.BackgroundImage_Dial);
                item.Usage_DialVertical = item.Usage_DialHorizontal;

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"FaderFileCtrl:VerifyFaderFile ['{expandedPath}']");
                return true;

            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"FaderFileCtrl:VerifyFaderFile ['{expandedPath}' Exception: {ex}]");
                return false;
            }
        }

        private static void GetDefaultTopPadding(ref DisplayController.Data.FaderItem item)
        {
            item.PaddingTop.Size = 40;
            item.PaddingTop.BackgroundColor = "dddddd";
            item.PaddingTop.TextFont = "Tahoma";
            item.PaddingTop.TextColor = "#000000";
            item.PaddingTop.TextMinSize = 10;
            item.PaddingTop.TextMaxSize = 18;
            item.PaddingTop.TextPosition = "center";
            item.PaddingTop.ReserveSpace = false;
            item.PaddingTop.HorizontalAlignment = SKTextAlign.Center;
        }

        private static void GetDefaultBottomPadding(ref DisplayController.Data.FaderItem item)
        {
            item.PaddingBottom.Size = 40;
            item.PaddingBottom.BackgroundColor = "dddddd";
            item.PaddingBottom.TextFont = "Tahoma";
            item.PaddingBottom.TextColor = "#000000";
            item.PaddingBottom.TextMinSize = 10;
            item.PaddingBottom.TextMaxSize = 18;
            item.PaddingBottom.TextPosition = "center";
            item.PaddingBottom.ReserveSpace = false;
            item.PaddingBottom.HorizontalAlignment = SKTextAlign.Center;
        }

        private static string GetFullPath(string myPath, string value)
        {
            // Null or blank values pass through unchanged, so a missing image stays null or blank.
            // This is what the Usage flags below test.
            if (string.IsNullOrWhiteSpace(value))
                return value;

            // separator check - if set we expect full path
            if (value.Contains(Path.DirectorySeparatorChar) ||
                value.Contains(Path.AltDirectorySeparatorChar))
            {
                return value;
            }
            else
            {
                return Path.Combine(myPath, value);
            }
        }

        private static int GetInt(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return 0;

            if (int.TryParse(value, out int n))
            {
                return n;
            }
            return 0;
        }

        private static int? GetNullableInt(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            if (int.TryParse(value, out int n))
            {
                return n;
            }
            return null;
        }

        private static bool IsValue(string sValue)
        {
            string value = sValue;
            // Everything from the first '.' on is dropped before parsing, so "12.5" counts as a
            // number while "1,5" does not.
            var pos = value.IndexOf('.');
            if (pos > -1)
                value = value.Substring(0, pos);

            int val;
            return int.TryParse(value, out val);
        }

        private static string Read(string path)
        {
            string xml = string.Empty;

            if (string.IsNullOrWhiteSpace(path) == false)
            {
                // Five attempts at most, 100 ms apart, so a watched file that is briefly missing
                // or locked during a save is retried for about 400 ms before the last exception is
                // rethrown.
                for (int n = 0; n < 5; n++)
                {
                    try
                    {
                        xml = File.ReadAllText(path);
                        // n counts the failed attempts before this one, so the message shows up
                        // only when a retry was needed.
                        if (n > 0 && StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"FaderFileCtrl:Read [{path} successfully read after {n} attempts.]");
                        break;
                    }
                    catch (FileNotFoundException)
                    {
                        if (n < 4)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"FaderFileCtrl:Read [{path} not found, retrying...]");
                            Thread.Sleep(100);
                        }
                        else
                        {
                            StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"FaderFileCtrl:Read [{path} cannot be read due to file not found.]");
                            throw;
                        }
                    }
                    catch (System.IO.IOException ex)
                    { 
                        // Only this HResult is retried, the code for a file in use by another
                        // process (sharing violation), so a file still being written gets another
                        // chance. Any other IOException is rethrown at once and ends up in the
                        // catch of VerifyFaderFile.
                        if (ex.HResult == -2147024864)
                        {
                            if (n < 4)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"FaderFileCtrl:Read [{path} locked, retrying...]");
                                Thread.Sleep(100);
                            }
                            else
                            {
                                StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"FaderFileCtrl:Read [{path} cannot be read due to file lock.]");
                                throw;
                            }
                        }
                        else
                        { 
                            throw;
                        }
                    }
                }
            }
            // An empty or whitespace path returns an empty string, which then fails
            // XDocument.Parse in VerifyFaderFile and is reported as an invalid file.
            return xml;
        }

        public static void CleanUp()
        {
            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"FaderFileCtrl:CleanUp");
            // Entries are disposed but not removed from FaderFiles, and IsInitialized is not
            // reset.
            foreach (var file in FaderFiles)
            {
                file.File.FileChangedEvent -= File_FileChangedEvent;
                file.Dispose();
            }
        }

        public enum eUsage
        {
            button,
            dialvertical,
            dialhorizontal
        }
    }
}
