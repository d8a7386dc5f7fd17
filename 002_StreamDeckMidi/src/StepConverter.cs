using BarRaider.SdTools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Holds the steps read from one translation file and answers lookups for the key. The file is
    /// loaded lazily on first use, and GetFile can be called again to reload it.
    /// </summary>
    public class StepConverter
    {
        public enum eConverterType { Fader, Cycle }
        public enum eCycleDirection { Up, Down }
        public enum eCyclebehavoiur { Stop, Loop, Bounce }

        /// <summary>
        /// All kept steps in file order. Lookups that walk neighbours rely on this order, so it
        /// must never be sorted or filtered.
        /// </summary>
        private List<StepEntry> StepItems;
        /// <summary>
        /// The subset of StepItems with Send set, in file order. Wrap-around and clamping at the
        /// ends of a cycle pick from this list.
        /// </summary>
        private List<StepEntry> StepItemsForSend;
        /// <summary>
        /// The subset of StepItems with Receive set, in file order.
        /// </summary>
        private List<StepEntry> StepItemsForReceive;
        private string xmlFile;
        public bool UseClosestValueOnReceive = true;
        public bool FileOK = false;
        public string Tooltip; // Tooltip to display if file could not be parsed.

        public string DirectionUpImage; // Image to display in Cycle-mode when direction is up
        public string DirectionDownImage; // Image to display in Cycle-mode when direction is down

        public StepConverter(string file)
        {
            xmlFile = file;
        }

        /// <summary>
        /// Gets a StepEntry to convert the value in the keys status-indicator
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public StepEntry GetStep(int? value)
        {
            try
            {
                // A failed load still leaves empty, non-null lists, so this check triggers only
                // one read attempt until GetFile is called again.
                if (StepItems == null)
                    GetFile();

                // Returns null when no step has exactly this value. Without a value, the first
                // step in file order is used.
                if (value != null)
                    return StepItems.Where(s => s.MidiValue == value).FirstOrDefault();
                else if (StepItems != null && StepItems.Count > 0)
                    return StepItems[0];
                else
                    return new StepEntry() { MidiValue = 0, DisplayValue = string.Empty };
            }
            catch
            {
                // Any failure yields a plain entry that shows the raw number, e.g. 42 gives
                // DisplayValue "42".
                return new StepEntry() { MidiValue = value.GetValueOrDefault(), DisplayValue = value.GetValueOrDefault().ToString() };
            }
        }

        /// <summary>
        /// Gets a StepEntry to convert received value in the keys status-indicator
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public StepEntry GetReceiveStep(int value)
        {
            try
            {
                if (StepItems == null)
                    GetFile();

                // Only exact matches are returned here. Closest-value matching is in
                // GetClosestStepOnReceive.
                return StepItemsForReceive.Where(s => s.MidiValue == value).FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Checks if value does not exist or is higher than last step.
        /// Used when deciding to send.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        internal bool IsLastSendEntry(int value)
        {
            // Compares against the last step in file order, not the largest value.
            return StepItems != null && StepItems.Count > 0 && StepItems[StepItems.Count-1].MidiValue <= value;
        }

        internal bool IsFirstSendEntry(int value)
        {
            // With no list loaded, or an empty one, the result is false, not an exception.
            return StepItems != null && StepItems.Count > 0 && StepItems[0].MidiValue >= value;
        }
        internal bool IsLastSendEntry(StepEntry entry)
        {
            // StepEntry does not override Equals, so this is reference identity with the loaded
            // instance.
            return StepItems?.Count > 0 && entry.Equals(StepItems[StepItems.Count-1]);
        }

        internal bool IsFirstSendEntry(StepEntry entry)
        {
            return StepItems?.Count > 0 && entry.Equals(StepItems[0]);
        }


        /// <summary>
        /// Gets a StepEntry to update background with and be stored as current value
        /// </summary>
        /// <param name="currentEntry"></param>
        /// <param name="behaviour">What to do when the end of the list is reached (stop, loop or bounce)</param>
        /// <param name="direction">Current cycle direction</param>
        /// <param name="currentValue">current value to use when there is currently none in knob buffer.</param>
        /// <returns>Next step and the direction to use from now on.</returns>
        public Tuple<StepEntry, eCycleDirection> GetNextStepToSend(StepEntry currentEntry, eCyclebehavoiur behaviour, eCycleDirection direction, int? currentValue = null)
        {
            // Any exception falls through to return the entry passed in, with the direction
            // unchanged.
            try
            {
                if (StepItems == null)
                    GetFile();

                // With no current entry, the start is taken from the raw value. Going up, it snaps
                // to the step on or below; going down, to the step on or above. The following move
                // then goes one step past it.
                if (currentEntry == null && currentValue != null)
                {
                    currentEntry = direction == eCycleDirection.Up ? GetClosestStepOnOrBelow(currentValue.Value) : GetClosestStepOnOrAbove(currentValue.Value);

                    // The value lies outside every step pair, so the cycle starts at the first
                    // sendable step.
                    if (currentEntry == null)
                        return Tuple.Create(StepItemsForSend[0], direction);
                }

                // IndexOf uses reference identity. An entry kept from an earlier load is not
                // found, so it is matched again by MidiValue. If that fails too, the walk starts
                // from index 0.
                int index = StepItems.IndexOf(currentEntry);
                if (index == -1)
                {
                    StepEntry? found = StepItems.Where(s => s.MidiValue == currentEntry.MidiValue).FirstOrDefault();
                    if (found != null)
                        index = StepItems.IndexOf(found);
                    if(index == -1)
                        index = 0;
                }

                switch (direction)
                {
                    // Steps with Send false are skipped. For example, with values 0, 64 (send=no)
                    // and 127, going up from 0 lands on 127.
                    case eCycleDirection.Up:
                        {
                            // Get step there Send is true on.
                            while (++index < StepItems.Count && StepItems[index].Send == false) ;

                            // Previous entry was last entry in the list
                            if (index == StepItems.Count - 1)
                                return Tuple.Create(StepItems[index], behaviour == eCyclebehavoiur.Bounce ? eCycleDirection.Down : direction);
                            // Up-direction is still valid
                            else if (index < StepItems.Count)
                                return Tuple.Create(StepItems[index], direction);
                            // Out of bounce
                            else
                            {
                                switch (behaviour)
                                {
                                    case eCyclebehavoiur.Loop:
                                        // Wrapping picks from the send list, so the result is
                                        // always a sendable step.
                                        return Tuple.Create(StepItemsForSend[0], direction);
                                    case eCyclebehavoiur.Bounce:
                                        // For a bounce from the end, the second-to-last sendable
                                        // step is used, so the last one is not repeated. With a
                                        // single sendable step, this is clamped to that step.
                                        index = StepItemsForSend.Count - 2;
                                        if (index < 0)
                                            index = 0;
                                        return Tuple.Create(StepItemsForSend[index], eCycleDirection.Down);
                                    default:
                                        // For Stop, the cycle stays on the last sendable step.
                                        return Tuple.Create(StepItemsForSend.Last(), direction);
                                }
                            }
                        }
                    case eCycleDirection.Down:
                        {
                            // Get step there Send is true on.
                            while (--index >= 0 && StepItems[index].Send == false) ;

                            // Previous entry was last entry in the list
                            if (index == 0)
                                return Tuple.Create(StepItems[index], behaviour == eCyclebehavoiur.Bounce ? eCycleDirection.Up : direction);
                            // Out of bounce
                            else if (index < 0)
                            {
                                switch (behaviour)
                                {
                                    case eCyclebehavoiur.Loop:
                                        return Tuple.Create(StepItemsForSend.Last(), direction);
                                    case eCyclebehavoiur.Bounce:
                                        // For a bounce from the start, the second sendable step is
                                        // used, or the only one when there is just one.
                                        index = 1;
                                        if (index >= StepItemsForSend.Count)
                                            index = 0;
                                        return Tuple.Create(StepItemsForSend[index], eCycleDirection.Up);
                                    default:
                                        // For Stop, the cycle stays on the first sendable step.
                                        return Tuple.Create(StepItemsForSend[0], direction);
                                }
                            }
                            // Down-direction is still valid
                            else
                                return Tuple.Create(StepItems[index], direction);
                        }
                }
            }
            catch { }

            // On error, currentEntry may be the snapped entry rather than the one passed in.
            return Tuple.Create(currentEntry, direction);
        }

        /// <summary>
        /// Same stepping as the tuple overload, with flags instead of the enum. loop is tested
        /// before bounce, and stop is not read: when neither loop nor bounce is set, the cycle
        /// stops. The new direction comes back through outDirectionIsUp.
        /// </summary>
        public StepEntry? GetNextStepToSend(StepEntry currentEntry, bool directionIsUp, bool loop, bool stop, bool bounce, int? currentValue, out bool outDirectionIsUp)
        {
            StepEntry returnvalue = currentEntry;
            outDirectionIsUp = directionIsUp;

            try
            {
                if (StepItems == null)
                    GetFile();

                if (currentEntry == null && currentValue != null)
                {
                    currentEntry = directionIsUp ? GetClosestStepOnOrBelow(currentValue.Value) : GetClosestStepOnOrAbove(currentValue.Value);

                    if (currentEntry == null)
                    {
                        // The direction is left as it came in when the value lies outside all
                        // steps.
                        returnvalue = StepItemsForSend[0];
                        return returnvalue;
                    }
                }

                int index = StepItems.IndexOf(currentEntry);
                if (index == -1)
                {
                    StepEntry? found = StepItems.Where(s => s.MidiValue == currentEntry.MidiValue).FirstOrDefault();
                    if (found != null)
                        index = StepItems.IndexOf(found);
                    if (index == -1)
                        index = 0;
                }

                if (directionIsUp)
                {
                    // Get step there Send is true on.
                    while (++index < StepItems.Count && StepItems[index].Send == false) ;

                    // Previous entry was last entry in the list
                    if (index == StepItems.Count - 1)
                    {
                        returnvalue = StepItems[index];
                        outDirectionIsUp = bounce ? false : directionIsUp;
                        return returnvalue;
                    }
                    // Up-direction is still valid
                    else if (index < StepItems.Count)
                    {
                        returnvalue = StepItems[index];
                        return returnvalue;
                    }
                    // Out of bounce
                    else
                    {
                        if (loop)
                        {
                            returnvalue = StepItemsForSend[0];
                            return returnvalue;
                        }

                        if (bounce)
                        {
                            index = StepItemsForSend.Count - 2;
                            if (index < 0)
                                index = 0;

                            returnvalue = StepItemsForSend[index];
                            outDirectionIsUp = false;
                            return returnvalue;
                        }

                        returnvalue = StepItemsForSend.Last();
                        return returnvalue;
                    }
                }
                else
                {
                    // Get step there Send is true on.
                    while (--index >= 0 && StepItems[index].Send == false) ;

                    // Previous entry was last entry in the list
                    if (index == 0)
                    {
                        returnvalue = StepItems[index];
                        outDirectionIsUp = bounce ? true : directionIsUp;
                        return returnvalue;
                    }
                    // Out of bounce
                    else if (index < 0)
                    {
                        if (loop)
                        {
                            returnvalue = StepItemsForSend.Last();
                            return returnvalue;
                        }

                        if (bounce)
                        {
                            index = 1;
                            if (index >= StepItemsForSend.Count)
                                index = 0;

                            returnvalue = StepItemsForSend[index];
                            outDirectionIsUp = true;
                            return returnvalue; 
                        }

                        returnvalue = StepItemsForSend[0];
                        return returnvalue; 
                    }
                    // Down-direction is still valid
                    else
                    {
                        returnvalue = StepItems[index];
                        return returnvalue;
                    }
                }
            }
            catch { }

            // After an exception, this is the entry passed in, and the direction is whatever had
            // been set so far.
            return returnvalue;
        }

        /// <summary>
        /// Gets the closest step from left to right in the definition file on Receive
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public StepEntry? GetClosestStepOnReceive(int value)
        {
            if (StepItemsForReceive != null)
            {
                // Ties go to the earlier step in the file, because OrderBy is stable. For example,
                // with steps 0 and 10 and a value of 5, this returns 0.
                if (UseClosestValueOnReceive)
                    return StepItemsForReceive.Select(n => new { n, distance = Math.Abs(n.MidiValue - value) })
                                        .OrderBy(p => p.distance).FirstOrDefault()?.n;
                else
                    return (StepItemsForReceive.Where(s => s.MidiValue == value).FirstOrDefault());
            }
            else
            {
                return null;
            }
        }
        
        /// <summary>
        /// Gets StepItem that has a value closest BELOW supplied value if no Step with exact value exists.
        /// Gets last valued StepItem if value is higher than last step.
        /// Gets null if no lower existance is found.
        /// </summary>
        /// <param name="value"></param>
        /// <returns>StepEntry? or null if none found</returns>
        public StepEntry? GetClosestStepOnOrBelow2(int value)
        {
            if (StepItems != null)
            {
                return (StepItems.Where(s => s.MidiValue <= value).LastOrDefault());
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Gets StepItem that has a value closest BELOW supplied value if no Step with exact value exists.
        /// Gets null if no lower existance is found.
        /// </summary>
        /// <param name="value"></param>
        /// <returns>StepEntry? or null if none found</returns>
        public StepEntry? GetClosestStepOnOrBelow(int value)
        {
            if (StepItems != null)
            {
                // An exact match wins, even when several steps share the value. The first one in
                // file order is used.
                StepEntry? e = StepItems.Where(s => s.MidiValue == value).FirstOrDefault();
                if (e != null)
                    return e;

                // A single step that did not match exactly has no pair to fall between, so the
                // result is null.
                if (StepItems.Count == 1)
                    return null;

                // Finds the first adjacent pair the value lies strictly between and returns the
                // earlier step of that pair. This works for ascending or descending files. For
                // example, with steps 0, 64 and 127, a value of 30 gives 0. Values outside the
                // first and last step give null.
                for (int i = 0; i < StepItems.Count - 1; i++)
                {
                    int fromvalue = StepItems[i].MidiValue;
                    int tovalue = StepItems[i+1].MidiValue;

                    if (Math.Min(fromvalue, tovalue) < value && Math.Max(fromvalue, tovalue) > value)
                        return StepItems[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Gets StepItem that has a value closest ABOVE supplied value.
        /// Gets StepItem on exact value if it exists.
        /// </summary>
        /// <param name="value"></param>
        /// <returns>StepEntry? or null if no matching value is found.</returns>
        public StepEntry? GetClosestStepOnOrAbove(int value)
        {
            if (StepItems != null)
            {
                StepEntry? e = StepItems.Where(s => s.MidiValue == value).FirstOrDefault();
                if (e != null)
                    return e;

                if (StepItems.Count == 1)
                    return null;

                // Same pair scan, but returns the later step of the pair. For example, with steps
                // 0, 64 and 127, a value of 30 gives 64. In a descending file, the later step has
                // the lower value.
                for (int i=0; i < StepItems.Count-1; i++)
                {
                    int fromvalue = StepItems[i].MidiValue;
                    int tovalue = StepItems[i+1].MidiValue;

                    if (Math.Min(fromvalue, tovalue) < value && Math.Max(fromvalue, tovalue) > value)
                        return StepItems[i+1];
                }
            }

            return null;
        }

        /// <summary>
        /// Gets StepItem that has a value closest ABOVE supplied value.
        /// Gets StepItem on exact value if it exists.
        /// Gets first valued StepItem if value is lower than first step.
        /// </summary>
        /// <param name="value"></param>
        /// <returns>StepEntry? or null if no matching value is found.</returns>
        public StepEntry? GetClosestStepOnOrAbove2(int value)
        {
            if (StepItems != null)
            {
                // Returns the first step in file order whose value is at or above the given value.
                return (StepItems.Where(s => s.MidiValue >= value).FirstOrDefault());
            }
            else
            {
                return null;
            }
        }

        public bool IsGlideEnabled
        {
            // True when any receivable step has a positive glide time in either direction. This
            // needs a loaded file, because the receive list is null before the first load.
            get { return StepItemsForReceive.Any(x=>x.GlideDownTime > 0 || x.GlideUpTime > 0); }
        }

        public bool GetFile(string contextID = "")
        {
            // The context ID is added only to log lines, to tell keys apart.
            string prefix = string.IsNullOrWhiteSpace(contextID) ? "" : contextID + " ";

            // The lists are cleared before anything can fail, so a failed reload leaves empty
            // lists rather than the previous steps.
            GetDefaultList();

            try
            {
                if (!string.IsNullOrWhiteSpace(xmlFile))
                {
                    // Check if file extension is .xml
                    if (xmlFile.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    {
                        // The known-path substitution is tried only when the path as given does
                        // not exist. The resolved path is then kept for later reloads.
                        if (!System.IO.File.Exists(xmlFile))
                        {
                            string checkPath = Tools.ReplaceKnownPaths(xmlFile, true);
                            if (checkPath != xmlFile)
                            {
                                if (System.IO.File.Exists(checkPath))
                                {
                                    if (StreamDeckLogger.MyLogger.ShouldILog)
                                        StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"StepConverter:GetFile [Path '{xmlFile}' changed to '{checkPath}')]");
                                    xmlFile = checkPath;
                                }
                            }
                        }

                        if (System.IO.File.Exists(xmlFile))
                        {
                            string? xmlFileContent = Read(xmlFile);
                            // Folder variables inside the content, such as image paths, are
                            // expanded before parsing.
                            xmlFileContent = Tools.ExpandFolderVariablesLeaveSeparators(xmlFileContent);

                            if (!string.IsNullOrWhiteSpace(xmlFileContent))
                            {
                                try
                                {
                                    XDocument doc = XDocument.Parse(xmlFileContent);    // Get the document info

                                    var root = doc?.Element("MidiSteps"); // Check for valid xml-file
                                    if (root != null) // File seems valid
                                    {
                                        //Default values
                                        string defaultsend = "yes";
                                        string defaultreceive = "yes";
                                        string defaultdisplay = "";
                                        string defaultimage = "";
                                        string defaultDisplayOnSend = "yes";
                                        string defaultuseClosestValueOnReceive = "yes";
                                        string defaultgluptime = "0";
                                        string defaultgldowntime = "0";
                                        string defaultgltime = "0";
                                        string defaultDirectionUpImage = "";
                                        string defaultDirectionDownImage = "";

                                        // Get values from Default element
                                        XElement? xeDefault = root.Element("Default");
                                        if (xeDefault != null)
                                        {
                                            if (xeDefault.Attribute("send") != null)
                                                defaultsend = xeDefault.Attribute("send")?.Value;

                                            if (xeDefault.Attribute("receive") != null)
                                                defaultreceive = xeDefault.Attribute("receive")?.Value;

                                            if (xeDefault.Attribute("displayonsend") != null)
                                                defaultDisplayOnSend = xeDefault.Attribute("displayonsend")?.Value;

                                            if (xeDefault.Attribute("display") != null)
                                                defaultdisplay = xeDefault.Attribute("display")?.Value;

                                            if (xeDefault.Attribute("image") != null)
                                                defaultimage = xeDefault.Attribute("image")?.Value;

                                            if (xeDefault.Attribute("useclosestvalueonreceive") != null)
                                                defaultuseClosestValueOnReceive = xeDefault.Attribute("useclosestvalueonreceive")?.Value;

                                            if (xeDefault.Attribute("glideuptime") != null)
                                                defaultgluptime = xeDefault.Attribute("glideuptime")?.Value;

                                            if (xeDefault.Attribute("glidedowntime") != null)
                                                defaultgldowntime = xeDefault.Attribute("glidedowntime")?.Value;
                                            
                                            if (xeDefault.Attribute("glidetime") != null)
                                                defaultgltime = xeDefault.Attribute("glidetime")?.Value;
                                            // glidetime overrides both glideuptime and
                                            // glidedowntime, whatever order the attributes appear
                                            // in. An empty glidetime keeps the separate values.
                                            if (xeDefault.Attribute("glidetime") != null && !string.IsNullOrWhiteSpace(defaultgltime))
                                            {
                                                defaultgluptime = defaultgltime;
                                                defaultgldowntime = defaultgltime;
                                            }

                                            if (xeDefault.Attribute("directionupimage") != null)
                                                defaultDirectionUpImage = xeDefault.Attribute("directionupimage")?.Value;

                                            if (xeDefault.Attribute("directiondownimage") != null)
                                                defaultDirectionDownImage = xeDefault.Attribute("directiondownimage")?.Value;

                                        }

                                        // This sets the closest-value matching for the whole file.
                                        // Only the Default element can set it.
                                        UseClosestValueOnReceive = StrToBool(defaultuseClosestValueOnReceive);
                                        DirectionUpImage = Tools.ReplaceKnownPaths(defaultDirectionUpImage, true);
                                        DirectionDownImage = Tools.ReplaceKnownPaths(defaultDirectionDownImage, true);

                                        // Count number of StepEntries read.
                                        int NumberOfStepEntries = 0;

                                        // Get values from all Step elements
                                        IEnumerable<XElement>? steps = doc.Element("MidiSteps")?.Element("StepValues")?.Elements("Step");
                                        if (steps != null)
                                        {
                                            foreach (XElement step in steps)
                                            {
                                                // Parse MidiValue (must be a valid numeric value)
                                                if (int.TryParse(step.Attribute("value")?.Value, out int MidiValue))
                                                {
                                                    // send defaults to yes
                                                    bool send = StrToBool(step.Attribute("send") != null ? step.Attribute("send").Value : defaultsend);
                                                    // Receive defaults to yes
                                                    bool receive = StrToBool(step.Attribute("receive") != null ? step.Attribute("receive").Value : defaultreceive);
                                                    // DisplayOnSend defaults to yes
                                                    bool displayOnSend = StrToBool(step.Attribute("displayonsend") != null ? step.Attribute("displayonsend").Value : defaultDisplayOnSend);

                                                    // Only add the step if either send or receive is true
                                                    if (send || receive)
                                                    {
                                                        string? displayValue = step.Attribute("display") != null ? step.Attribute("display")?.Value : defaultdisplay;
                                                        string imageValue = step.Attribute("image") != null ? step.Attribute("image")?.Value : defaultimage;

                                                        imageValue = Tools.ReplaceKnownPaths(imageValue, true);

                                                       string gluptime = step.Attribute("glideuptime") != null ? step.Attribute("glideuptime")?.Value : defaultgluptime;
                                                        string gldowntime = step.Attribute("glidedowntime") != null ? step.Attribute("glidedowntime")?.Value : defaultgldowntime;
                                                        // At step level, glidetime always replaces both
                                                        // directions, even if it is empty. An empty value
                                                        // then parses to 0.
                                                        if (step.Attribute("glidetime") != null)
                                                        {
                                                            gluptime = step.Attribute("glidetime")?.Value;
                                                            gldowntime = step.Attribute("glidetime")?.Value;
                                                        }

                                                        StepEntry stepEntry = new StepEntry() 
                                                        {
                                                            MidiValue = MidiValue, 
                                                            Send = send, 
                                                            Receive = receive, 
                                                            DisplayValue = displayValue, 
                                                            Image = imageValue, 
                                                            DisplayOnSend = displayOnSend,
                                                            GlideUpTime = StrToInt(gluptime),
                                                            GlideDownTime = StrToInt(gldowntime)
                                                        };
                                                        
                                                        StepItems.Add(stepEntry);

                                                        if (send == true)
                                                            StepItemsForSend.Add(stepEntry);
                                                        if (receive == true)
                                                            StepItemsForReceive.Add(stepEntry);

                                                        // This counts only kept steps, so skipped and
                                                        // disabled steps do not appear in the log.
                                                        NumberOfStepEntries++;
                                                    }
                                                }
                                            }
                                        }

                                        if (StreamDeckLogger.MyLogger.ShouldILog)
                                            StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"StepConverter:GetFile [{prefix}Translation file '{xmlFile}' successfully read, {NumberOfStepEntries.ToString()} values found]");

                                        FileOK = true;
                                        return true;
                                    }
                                    else
                                    {
                                        Tooltip = "File is not a Midi translation file.";
                                        StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"StepConverter:GetFile [{prefix}XML file '{xmlFile}' cannot be used as a translation file (tag 'MidiSteps' is missing)]");
                                    }
                                }
                                catch (Exception e)
                                {
                                    StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"StepConverter:GetFile [{prefix}Translation file '{xmlFile}' exception: {e}]");
                                    Tooltip = "Cannot read file" + Environment.NewLine + "(possible xml format error).";
                                }
                            }
                            else
                            {
                                Tooltip = "File seems to be empty.";
                                StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"StepConverter:GetFile [{prefix}Translation file '{xmlFile}' seems to be empty.]");
                            }
                        }
                        else
                        {
                            Tooltip = "File does not exist.";
                            StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"StepConverter:GetFile [{prefix}Translation file '{xmlFile}' does not exist.]");
                        }
                    }
                    else
                    {
                        Tooltip = "File is not a Midi translation file.";
                        StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"StepConverter:GetFile [{prefix}Translation file '{xmlFile}' is not an xml file.]");
                    }
                }
            }
            catch (System.IO.IOException ioe)
            {
                // Check for SHARING VIOLATION error (0x80070020), indicating active file locking
                if (ioe.HResult == unchecked((int)0x80070020))
                {
                    Tooltip = "Cannot read file" + Environment.NewLine + "(file locked).";
                }
                else
                {
                    Tooltip = "Cannot read file" + Environment.NewLine + "(possible xml format error).";
                }

                StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"StepConverter:GetFile [{prefix}Exception when reading '{xmlFile}':{ioe.ToString()}]");
            }
            catch (Exception e)
            {
                Tooltip = "Cannot read file" + Environment.NewLine + "(possible xml format error).";
                StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"StepConverter:GetFile [{prefix}Exception when reading '{xmlFile}':{e.ToString()}]");
            }

            FileOK = false;
            return false;
        }

        /// <summary>
        /// A missing or blank value means true. Any unrecognised text means false, so a typo such
        /// as "ys" disables the flag.
        /// </summary>
        private bool StrToBool(string value)
        {
            bool Value = true;

            if (!string.IsNullOrWhiteSpace(value))
            {
                if (value.Equals("yes", StringComparison.CurrentCultureIgnoreCase) ||
                    value.Equals(Boolean.TrueString, StringComparison.CurrentCultureIgnoreCase) ||
                    value.Equals("1"))
                {
                    Value = true;
                }
                else if (
                    value.Equals("no", StringComparison.CurrentCultureIgnoreCase) ||
                    value.Equals(Boolean.FalseString, StringComparison.CurrentCultureIgnoreCase) ||
                    value.Equals("0"))
                {
                    Value = false;
                }
                else
                {
                    Value = false;
                }
            }

            return Value;
        }

        /// <summary>
        /// A missing or non-numeric value gives 0, which means no glide.
        /// </summary>
        private int StrToInt(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return 0;
            else if (int.TryParse(value, out int ival))
                return ival;
            else
                return 0;
        }

        /// <summary>
        /// An empty path returns an empty string without touching the disk.
        /// </summary>
        public string Read(string path)
        {
            string result = string.Empty;

            if (!string.IsNullOrWhiteSpace(path))
            {
                string filename = System.IO.Path.GetFileName(path);
                int retryCount = 0;

                // There are at most five attempts, 100 ms apart, so up to about 400 ms of waiting
                // on a lock. Only sharing violations are retried; other I/O errors are rethrown at
                // once.
                while (retryCount < 5)
                {
                    try
                    {
                        result = System.IO.File.ReadAllText(path);

                        if (retryCount > 0 && StreamDeckLogger.MyLogger.ShouldILog)
                            StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"StepConverter:Read [{filename} successfully read after {retryCount} attempts.]");

                        break;
                    }
                    catch (System.IO.IOException ex)
                    {
                        if (ex.HResult == unchecked((int)0x80070020))
                        {
                            if (retryCount < 4)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog)
                                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"StepConverter:Read [{filename} locked, retrying...]");

                                Thread.Sleep(100);
                            }
                            else
                            {
                                // On the fifth locked attempt, the exception is rethrown so that
                                // GetFile can report "file locked".
                                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"StepConverter:Read [{filename} cannot be read due to file lock.]");
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    retryCount++;
                }
            }

            return result;
        }

        private void GetDefaultList()
        {
            StepItems = new List<StepEntry>();
            StepItemsForSend = new List<StepEntry>();
            StepItemsForReceive = new List<StepEntry>();
        }
    }

    /// <summary>
    /// One line of the translation file. Instances are compared by reference, so lookups return the
    /// loaded objects themselves.
    /// </summary>
    public class StepEntry
    {
        public bool HasImage { get { return !string.IsNullOrWhiteSpace(Image); } }

        public int MidiValue;
        public string DisplayValue;
        public string Image;
        public bool Send; // Is defined to be used on send
        public bool Receive; // Is defined to be used on received
        /// <summary>
        /// This defaults to true so entries built in code show their value on send.
        /// </summary>
        public bool DisplayOnSend = true;

        public int GlideUpTime;     // Time to glide up from last value (in millliseconds)
        public int GlideDownTime;   // Time to glide down from last value (in millliseconds)

        public StepEntry()
        {
        }

        public override string ToString()
        {
            return $"[{MidiValue.ToString()}] [{DisplayValue}] [{Image}]";
        }
    }
}
