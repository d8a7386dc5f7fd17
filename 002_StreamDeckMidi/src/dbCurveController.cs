using BarRaider.SdTools;
using System;
using System.Collections.Generic;
using System.Linq;
using static StreamDeck_Midi.dbCurveFileController;

namespace StreamDeck_Midi
{


    internal class dbCurveController
    {
        public static void Initialize()
        {
            dbCurveFileController.InitializedBCurveFiles();
        }

        public static List<DisplayMidiItem> GetAvailableCurves(bool is127 = false)
        {
            return dbCurveFileController.GetLoadeddBCurves(is127);
        }
        public static List<DisplayMidiItem> GetAvailableVUScales(bool is127 = false)
        {
            return dbCurveFileController.GetLoadedVUCurves(is127);
        }

        /// <summary>
        /// Builds one display list in which curves that exist in both the 127 and non-127 variants
        /// appear once. A name with a leading '*' marks the preferred member of a pair. If the
        /// selected curve gets hidden, newselected is redirected to its visible partner.
        /// </summary>
        public static List<DisplayMidiItem> GetAllCurves(bool prefer127, string selected, out string newselected)
        {
            newselected = selected;
            List<DisplayMidiItem> retVal = new List<DisplayMidiItem>();

            List<DisplayMidiItem> list127 = GetAvailableCurves(true);
            List<DisplayMidiItem> list = GetAvailableCurves(false);

            // The 127 curves come first. This order decides which member of an unmarked pair is
            // met first in the loop below.
            List<DisplayMidiItem> templist = list127.ToList();
            templist.AddRange(list);

            List<DisplayMidiItem> temploweritems = new List<DisplayMidiItem>();

            //need to make special load of selected firt!
            DisplayMidiItem selitem = templist.Where(x => x.InternalName == selected).FirstOrDefault();
            if (selitem != null)
            {
                if (selitem.Name.StartsWith("*"))
                {
                    //need to find the partner!
                    if (list127.Contains(selitem))
                    {
                        DisplayMidiItem partner = list.Where(x => x.Name == selitem.Name.TrimStart('*')).FirstOrDefault();
                        if (partner != null)
                        {
                            temploweritems.Add(partner);
                        }
                    }
                    else
                    {
                        DisplayMidiItem partner = list127.Where(x => x.Name == selitem.Name.TrimStart('*')).FirstOrDefault();
                        if (partner != null)
                        {
                            temploweritems.Add(partner);
                        }
                    }
                }
            }

            //remove doubles
            foreach (DisplayMidiItem item in templist)
            {
                if (temploweritems.Contains(item))
                {
                    continue;
                }
                // A partner is found by matching names with '*' removed and different
                // InternalNames. Only the first such match is considered, so a third item with the
                // same name is never paired with this one.
                DisplayMidiItem item2 = templist.Where(x => x.Name.Trim('*') == item.Name.Trim('*') && x.InternalName != item.InternalName).FirstOrDefault();
                if (item2 != null)
                {
                    // The pair has already been settled, either by the earlier selection step or
                    // when its other member was visited.
                    if (temploweritems.Contains(item2))
                    {
                        continue;
                    }

                    // Exactly one member carries '*', so the unmarked one is hidden regardless of
                    // prefer127.
                    if (item.Name.StartsWith('*') != item2.Name.StartsWith('*'))
                    {
                        if (item.Name.StartsWith('*'))
                        {
                            temploweritems.Add(item2);
                            if (selected == item2.InternalName)
                            {
                                newselected = item.InternalName;
                            }
                        }
                        else
                        {
                            temploweritems.Add(item);
                            if (selected == item.InternalName)
                            {
                                newselected = item2.InternalName;
                            }
                        }
                    }
                    else
                    {
                        // Neither member, or both, carry '*'. When prefer127 is set, the member
                        // from the non-127 list is hidden.
                        if (prefer127)
                        {
                            if (list.Contains(item2))
                            {
                                temploweritems.Add(item2);
                                if (selected == item2.InternalName)
                                {
                                    newselected = item.InternalName;
                                }
                            }
                            else
                            {
                                // Hide this item only if its partner has not already been hidden.
                                // This check keeps both members of a pair from being dropped.
                                if (!temploweritems.Contains(item2))
                                {
                                    temploweritems.Add(item);
                                    if (selected == item.InternalName)
                                    {
                                        newselected = item2.InternalName;
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (!temploweritems.Contains(item2))
                            {
                                temploweritems.Add(item);
                                if (selected == item.InternalName)
                                {
                                    newselected = item2.InternalName;
                                }
                            }
                        }
                    }
                }
            }

            // Removes the hidden items and sorts by name ignoring the '*' marker, so pair members
            // sort together.
            templist = templist.Except(temploweritems).OrderBy(x => x.Name.TrimStart('*')).ToList();

            if (templist.Count > 0)
            {
                // The list is wrapped in "start" and "end" marker items only when at least one
                // curve remains. An empty input returns an empty list with no markers.
                retVal.Add(new DisplayMidiItem("", "dB value", "start", ""));
                retVal.AddRange(templist);
                retVal.Add(new DisplayMidiItem("", "dB value", "end", ""));
            }
            return retVal;
        }

        internal static dbCurve GetCurve(string selectedCurve, bool is127 = false)
        {
            // Matches on both InternalName and Is127, so the same internal name can exist once per
            // variant. Returns null when neither matches.
            return dbCurveFileController.dBFiles.Where(c => c.Curve.InternalName == selectedCurve && c.Curve.Is127 == is127).Select(c => c.Curve).FirstOrDefault();
        }

        public static void AttachTodBCurveController(FilesChanged changedEvent)
        {
            dbCurveFileController.AttachTodBCurveController(changedEvent);
        }
        public static void DetachFromdBCurveController(FilesChanged changedEvent)
        {
            dbCurveFileController.DetachFromdBCurveController(changedEvent);
        }
    }
}
