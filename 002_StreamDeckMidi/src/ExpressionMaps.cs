using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace StreamDeck_Midi
{
    
    public static class ExpressionMaps
    {
        

        /// <summary>
        /// Dispatches on the file type tag: "ALog" reads a plist articulation set, "ACub" reads an
        /// expression map. Any other tag returns false with an empty list. items is never null on
        /// return.
        /// </summary>
        public static bool VerifyFile(string type, string file, out List<ExpressionItem> items)
        {
            items = new List<ExpressionItem>();

            if (type == "ALog")
            {
                return VerifyPListFile(file, out items);
            }

            else if (type == "ACub")
            {
                return VerifyExpressionMapFile(file, out items);
            }

            return false;            
        }




        #region LOGIC

        /// <summary>
        /// Returns false when the file is missing, is not parseable XML, has no root "plist"
        /// element, or throws while being walked. Read can still throw if the file disappears after
        /// the exists check, because that call is outside both try blocks.
        /// </summary>
        private static bool VerifyPListFile(string file, out List<ExpressionItem> items)
        {
            items = new List<ExpressionItem>();

            if (!File.Exists(file)) 
            { 
                return false; 
            }
            else
            {
                string text = Read(file);
                XDocument doc = new XDocument();

                try
                {
                    doc = XDocument.Parse(text);
                }
                catch(Exception e)
                {
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"ExpressionMaps:VerifyPListFile [Exception parsing '{file}': {e.ToString()}]");
                    return false;
                }

                // XDocument.Parse either returns a document or throws, so doc is never null here.
                // The real test is whether the root element is "plist".
                if (doc?.Element("plist") == null)
                {
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"ExpressionMaps:VerifyPListFile ['{file}' does not seem to be a Logic Pro Articulation Set]");
                    return false;
                }
                else
                {
                    #region READ XML
                    try
                    {
                        // A plist stores each value as the sibling element that follows its "key"
                        // element. That is why every lookup below takes key.NextNode, not a child
                        // of the key.
                        var keys = doc?.Element("plist")?.Element("dict")?.Elements("key");

                        if (keys != null)
                        {
                            foreach (XElement key in keys)
                            {
                                switch (key.Value)
                                {
                                    // This branch must run before "Switches" in document order.
                                    // The switch entries can only attach to items already added
                                    // here, so a file that lists Switches first gives items with
                                    // no key.
                                    case "Articulations":
                                        // GET IDs & NAMES
                                        if (key.NextNode is not XElement dicts)
                                        {
                                            break;
                                        }
                                        foreach (XElement item in dicts.Elements("dict"))
                                        {
                                            // A missing "ID" or "Name" key leaves the field null
                                            // rather than failing. Several items can then share a
                                            // null ID.
                                            string ID = item.Elements("key").Where(e => e.Value == "ID").Select(e => (e.NextNode as XElement)?.Value).FirstOrDefault();
                                            string Name = item.Elements("key").Where(e => e.Value == "Name").Select(e => (e.NextNode as XElement)?.Value).FirstOrDefault();
                                            ExpressionItem thisItem = new ExpressionItem { ID = ID, Name = Name };
                                            items.Add(thisItem);
                                        }
                                        break;
                                    case "Name":
                                        // IGNORE
                                        continue;
                                    // The "continue" and "break" statements here both move to the
                                    // next key, because "break" only leaves the switch.
                                    case "Switches":
                                        // GET KEYS
                                        if (key.NextNode is not XElement switches)
                                        {
                                            continue;
                                        }
                                        foreach (XElement item in switches.Elements("dict"))
                                        {
                                            string ID = item.Elements("key").Where(e => e.Value == "ID").Select(e => (e.NextNode as XElement)?.Value).FirstOrDefault();
                                            string key1 = item.Elements("key").Where(e => e.Value == "MB1").Select(e => (e.NextNode as XElement)?.Value).FirstOrDefault();
                                            // If two articulations share an ID, only the first
                                            // gets the key. Switch entries whose ID matches no
                                            // articulation are dropped.
                                            ExpressionItem thisItem = items.Where(i => i.ID == ID).FirstOrDefault();
                                            if (thisItem != null)
                                            {
                                                thisItem.Key = key1;
                                                // An item whose switch has a blank MB1 gets "[?] "
                                                // and Key "-1" here, so the loop below skips it.
                                                if (string.IsNullOrWhiteSpace(key1))
                                                {
                                                    thisItem.Name = "[?] " + thisItem.Name;
                                                    thisItem.Key = "-1";
                                                }
                                            }
                                        }
                                        break;
                                    default:
                                        continue;
                                }
                            }
                        }

                        // Marks any articulation that never got a key as unassigned. Its Key
                        // becomes "-1", so in this format every item ends with a non-empty Key.
                        foreach (ExpressionItem item in items)
                        {
                            if (string.IsNullOrWhiteSpace(item.Key))
                            {
                                item.Name = "[?] " + item.Name;
                                item.Key = "-1";
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"ExpressionMaps:VerifyPListFile [Exception parsing '{file}': {e.ToString()}]");
                        return false;
                    }
                    #endregion

                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"ExpressionMaps:VerifyPListFile ['{file}' verified, {items.Count} options found]");
                    return true;
                }
            }
        }

        /// <summary>
        /// Mirrors VerifyPListFile for the expression map format: false when the file is missing,
        /// the XML is bad, the root is not "InstrumentMap", or a lookup throws.
        /// </summary>
        private static bool VerifyExpressionMapFile(string file, out List<ExpressionItem> items)
        {
            items = new List<ExpressionItem>();

            if (!File.Exists(file))
            {
                return false; 
            }
            else
            {
                string text = Read(file);
                XDocument doc = new XDocument();

                #region READ XML FILE
                try
                {
                    doc = XDocument.Parse(text);
                }
                catch (Exception e)
                {
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"ExpressionMaps:VerifyExpressionMapFile [Exception parsing '{file}': {e.ToString()}]");
                    return false;
                }


                try
                {
                    if (doc?.Element("InstrumentMap") == null)
                    {
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"ExpressionMaps:VerifyExpressionMapFile ['{file}' does not seem to be a Cubase/Nuendo Expression Map]");
                        return false;
                    }
                    else
                    {
                        // IDS
                        XElement obj = doc?.Element("InstrumentMap")?.Elements("member")?.Where(e => e.Attribute("name")?.Value == "slots")?.FirstOrDefault();
                        // The Where runs on a possibly null sequence. A file without a "slots"
                        // member therefore throws here, which the catch below turns into false.
                        List<XElement> e_objs = (obj?.Element("list")?.Elements("obj")).Where(e => e.Attribute("class")?.Value == "PSoundSlot")?.ToList();
                        foreach (XElement e_obj in e_objs)
                        {
                            XElement vstSlot = e_obj?.Elements("obj")?.Where(e => e.Attribute("class")?.Value == "PSlotThruTrigger")?.FirstOrDefault();
                            string ID = vstSlot?.Attribute("ID")?.Value;

                            // KEYS
                            string key = (vstSlot?.Elements("int")).Where(e => e.Attribute("name")?.Value == "data1")?.Select(e => e.Attribute("value")?.Value)?.FirstOrDefault();

                            // NAMES
                            XElement member = e_obj?.Elements("member")?.Where(e => e.Attribute("name")?.Value == "name")?.FirstOrDefault();
                            string name = (member?.Elements("string")).Where(e => e.Attribute("name")?.Value == "s")?.Select(e => e.Attribute("value")?.Value)?.FirstOrDefault();
                            // This format marks an unassigned articulation as "-1" and gets an
                            // empty Key. The plist path instead gives "-1", so callers see
                            // opposite conventions for the two formats.
                            if (key == "-1")
                            {
                                name = "[?] " + name;
                                key = string.Empty;
                            }

                            ExpressionItem newItem = new ExpressionItem { ID = ID, Name = name, Key = key };
                            items.Add(newItem);
                        }
                    }
                }
                catch (Exception e)
                {
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"ExpressionMaps:VerifyExpressionMapFile [Exception parsing '{file}': {e.ToString()}]");
                    return false;
                }
                #endregion

                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"ExpressionMaps:VerifyExpressionMapFile ['{file}' verified, {items.Count} options found]");
                return true;
            }
        }




        /// <summary>
        /// Tries reading all text from a file 5 times before giving up. Throws FileNotFoundException and IOException if fail.
        /// </summary>
        /// <param name="path"></param>
        /// <returns>All text from file</returns>
        private static string Read(string path)
        {
            string text = string.Empty;
            // A null or whitespace path returns an empty string without touching the file system.
            if (!string.IsNullOrWhiteSpace(path))
            {
                int attempt = 0;
                // At most 5 attempts with a 100 ms sleep between them, which is about 400 ms of
                // waiting in total. The fifth failure rethrows the original exception.
                while (attempt < 5)
                {
                    try
                    {
                        text = File.ReadAllText(path);
                        // After a retry, attempt equals the number of failed tries, not the total
                        // attempt count.
                        if (attempt > 0 && StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"ExpressionMaps:Read [{path} successfully read after {attempt} attempts.]");
                    }
                    catch (FileNotFoundException)
                    {
                        if (attempt < 4)
                        {
                            if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"ExpressionMaps:Read [{path} not found, retrying...]");
                            Thread.Sleep(100);
                        }
                        else
                        {
                            StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"ExpressionMaps:Read [{path} cannot be read due to file not found.]");
                            throw;
                        }
                        attempt++;
                        continue;
                    }
                    catch (IOException e)
                    {
                        // Within IOException, only this HResult is retried.
                        if (e.HResult == -2147024864) // THIS ERROR CODE MEANS (exactly) "Locked by another process"
                        {
                            if (attempt < 4)
                            {
                                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"ExpressionMaps:Read [{path} locked, retrying...]");
                                Thread.Sleep(100);
                            }
                            else
                            {
                                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"ExpressionMaps:Read [{path} cannot be read due to file lock.]");
                                throw;
                            }
                        }
                        else
                        {
                            throw;
                        }

                        attempt++;
                        continue;
                    }

                    // Reached only after a successful read. Every failure path either continues
                    // the loop or throws.
                    return text;
                }
            }
            return text;
        }
        #endregion


    }
}
