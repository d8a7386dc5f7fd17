namespace DisplayController.Button
{
    //Cross platform communication between 2 separate buttons

    public class Button_Fader_Synchronizer
    {
        /// <summary>
        /// Every method of this class reads or changes this list only while holding ItemsLock.
        /// </summary>
        public static List<Button_Fader_SynchronizerItem> SyncItems = [];
        private static int faderItems = 0;
        public static int FaderItems             //This value should be the half of the count of the fader buttons, because it always attached in pairs.
        {
            get
            {
                return faderItems;
            }
            set
            {
                // Throttle receives the change, not the total, so ++ sends +1 and -- sends -1.
                // Going from 3 to 5 sends 2. This must run before faderItems is overwritten.
                Throttler.Throttle.UpdateFaderItems(value - faderItems); // Update the number of fader items wich is accesible by the Throttle class.
                faderItems = value;
            }
        }
        /// <summary>
        /// Methods nest this lock: Attach and Detach call GetCompanion, which locks again. Monitor
        /// locks are re-entrant, so the same thread does not block itself. Callbacks also run while
        /// the lock is held.
        /// </summary>
        private static object ItemsLock = new();

        public delegate void ItemChanged(bool calledInDispose = false, bool runScript = false, bool? runKeyPressed = null);

        // Attaches an item to the Button-Fader Synchronizer. Returns true if it was attached to a another button of fader.
        public static bool Attach(Button_Fader_SynchronizerItem item)
        {
            lock (ItemsLock)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ButtonSynch:Attach [{item}]");
                // A second Attach with an ID already in the list keeps the stored entry and does
                // not raise FaderItems. The companion check below still runs, using the passed
                // item.
                Button_Fader_SynchronizerItem? exist = SyncItems.FirstOrDefault(x => x.ID == item.ID);
                if (exist == null)
                {
                    SyncItems.Add(item);
                    FaderItems++;
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ButtonSynch:Attach [{item.ID} Added to list]");
                }

                var companion = GetCompanion(item);
                if (companion != null)
                {
                    if (item.HasSameSettingsAs(companion))
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ButtonSynch:Attach [{item.ID} Neighbor with same settings found]");
                        //If the neighbor item does not need to copy the seetings, needs to retrigger the other context to update the display. Here SE sends twice for the same "change event".
                        companion.ItemChangedCallback.Invoke(false, false, null);
                        // Returns false even though a companion exists, because no settings were
                        // copied.
                        return false; // Do nothing, but show it as if attached.
                    }
                    else
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ButtonSynch:Attach [{item.ID} Neighbor with different settings found => ({companion})]");
                        // The item takes the companion's settings, then the companion is refreshed
                        // to show the pair.
                        item.CopySettings(companion);               //Copy the settings from the neighbor if they are not the same, to ensure that local setting take precendence over the settings of the new neighbour.
                        companion.ItemChangedCallback.Invoke(false, false, null);
                        return true;
                    }
                }

                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ButtonSynch:Attach [{item.ID} No neighbor found]");
                return false;
            }
        }

        // Removes an item from the list of synchronized items
        public static void Detach(Button_Fader_SynchronizerItem item, bool calledInDispose = false)
        {
            if (item == null)
                return;

            lock (ItemsLock)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ButtonSynch:Detach [{item} Removed from list]");
                // FaderItems drops only when something was actually removed, so detaching twice
                // does not count twice.
                if (SyncItems.Remove(item))
                    FaderItems--;

                // Update the other item to show the single value full screen
                Button_Fader_SynchronizerItem? companion = GetCompanion(item);
                if (companion != null) // Updating the display is necessary only if the blocks where connected before Detach.
                {
                    //Cause the Display_Fader class ItemChanged method to be executed, but setting calledInDispose to true, which performs a steady refresh.
                    companion.ItemChangedCallback?.Invoke(calledInDispose);
                }
            }
        }

        // Update the item in the list of synchronized items
        public static void Update(Button_Fader_SynchronizerItem item)
        {
            lock (ItemsLock)
            {
                if (item != null)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ButtonSynch:Update [{item}]");
                    NotifyNeighbors(item);
                }
                else
                {
                    // This branch is reached only for a null item.
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ButtonSynch:Update [{item} => Item not found]");
                }
            }
        }

        // Notify the other items that the item has changed
        public static void NotifyNeighbors(Button_Fader_SynchronizerItem item, bool calledInDispose = false, bool runScript = false, bool? runKeyPressed = null)
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"ButtonSynch:NotifyNeighbors [{item}]");
            lock (ItemsLock)
            {
                var fullList = GetPotentialPartners(item);

                // Up to four neighbours are refreshed, in this order: above, below, left, right.
                // Only the first match per cell is used. Unlike GetCompanion, the other item's
                // IsSingleHorizontal is not checked here.
                Button_Fader_SynchronizerItem? otherItem = fullList.FirstOrDefault(otherItem => otherItem.Row == item.Row - 1 && otherItem.Column == item.Column);
                otherItem?.ItemChangedCallback?.Invoke(calledInDispose, runScript, runKeyPressed);
                otherItem = fullList.FirstOrDefault(otherItem => otherItem.Row == item.Row + 1 && otherItem.Column == item.Column);
                otherItem?.ItemChangedCallback?.Invoke(calledInDispose, runScript, runKeyPressed);
                otherItem = fullList.FirstOrDefault(otherItem => otherItem.Row == item.Row && otherItem.Column == item.Column - 1);
                otherItem?.ItemChangedCallback?.Invoke(calledInDispose, runScript, runKeyPressed);
                otherItem = fullList.FirstOrDefault(otherItem => otherItem.Row == item.Row && otherItem.Column == item.Column + 1);
                otherItem?.ItemChangedCallback?.Invoke(calledInDispose, runScript, runKeyPressed);
            }
        }

        //Get everyone in the SyncItems list (except for the current item, and items from different types) who would be allowed to be a potential partner(maybe vertical, maybe horizontal, non-single ones only):
        private static List<Button_Fader_SynchronizerItem> GetPotentialPartners(Button_Fader_SynchronizerItem? item)
        {
            if (item == null) // If item is null, return empty list
            {
                return [];
            }
            else if (item.IsControlledByScript) // If item is script controller, return the script items 
            {
                // Partner search reads ButtonRole, while WhatIsMyRole derives the role from this
                // search. A script item's role must already be set for this to find anyone.
                if (item.ButtonRole == Button_Fader_SynchronizerItem.eButtonRole.Single)
                    return [];      //Only fader buttons can have companion.
                else
                {
                    List<Button_Fader_SynchronizerItem> partners = [.. SyncItems.Where(otherItem => otherItem.DeviceID == item.DeviceID
                                                            && otherItem.IsControlledByScript                     // Regardless of what type this button is.
                                                            && otherItem.SelectedCommand == item.SelectedCommand  // Must be the same script.
                                                            && otherItem.Action == item.Action                    // Communicate with it on the same action
                                                            && otherItem.MidiIn == item.MidiIn                    // MidiIn or MidiOut message that was sent.
                                                            && otherItem.MidiOut == item.MidiOut                  // MidiIn or MidiOut message that was sent.
                                                            && otherItem.IsSingleHorizontal == item.IsSingleHorizontal // Must have the same SingleHorizontal setting
                                                            && !(otherItem.Row == item.Row && otherItem.Column == item.Column) //Isn't this item.
                                                            )];
                    // Horizontal script pairs: a Lower item partners with the cell to its right,
                    // an Upper item with the cell to its left. For example, Lower at column 2
                    // pairs with column 3 in the same row.
                    if (partners.Count > 0 && item.IsSingleHorizontal) // If horizontal single execution is checked, 
                    {
                        partners = [.. partners.Where(otherItem => otherItem.Row == item.Row)]; // Only neighbours of horizontal row
                        // Any role other than Lower or Upper leaves the list empty.
                        if (partners.Count > 0)
                            partners = [.. partners.Where(otherItem => ((item.ButtonRole == Button_Fader_SynchronizerItem.eButtonRole.Lower && item.Column == otherItem.Column - 1) || (item.ButtonRole == Button_Fader_SynchronizerItem.eButtonRole.Upper && item.Column == otherItem.Column + 1)))]; // Only neighbours in left or right position to me, but not more left or right than 1 position.
                    }
                    else if (partners.Count > 0 && !item.IsSingleHorizontal) // If horizontal single execution is unchecked, 
                    {
                        // Vertical script pairs: a Lower item partners with the row above, an
                        // Upper item with the row below. For example, Lower at row 2 pairs with
                        // row 1 in the same column.
                        partners = [.. partners.Where(otherItem => otherItem.Column == item.Column)]; // Only neighbours of vertical column
                        if (partners.Count > 0)
                            partners = [.. partners.Where(otherItem => ((item.ButtonRole == Button_Fader_SynchronizerItem.eButtonRole.Lower && item.Row == otherItem.Row + 1) || (item.ButtonRole == Button_Fader_SynchronizerItem.eButtonRole.Upper && item.Row == otherItem.Row - 1)))]; // Only above or below neighbours to my position, but not above or below than 1 position.
                    }
                    return partners;    //Found partners!
                }
            }
            else  // If item is controlled by HID
            {
                // HID items marked single horizontal never pair. No adjacency filter is applied
                // below; callers pick neighbours by row and column themselves.
                if(item.IsSingleHorizontal)
                {
                    return []; // This means no companion at all.
                }
                else
                {
                    // Eligible for pairing:
                    List<Button_Fader_SynchronizerItem> partners = [.. SyncItems.Where(otherItem =>
                                                                                // all of the items same as this item:
                                                                                otherItem.DeviceID == item.DeviceID               // Must be the same device
                                                                     && !otherItem.IsControlledByScript                     // Regardless of what type this button is.
                                                                     && otherItem.SelectedCommand == item.SelectedCommand   // Must be the same fader.
                                                                     && otherItem.Channel == item.Channel                   // Set by the upper item of the knob
                                                                     && (!item.HasControl(item.SelectedCommand) || otherItem.Control == item.Control) //If the command does not need the control to be specified, like in case of AutomationLevel, ignore this:
                                                                     && otherItem.Action == item.Action                // Communicate with it on the same action
                                                                     && otherItem.MidiIn == item.MidiIn                    // MidiIn or MidiOut message that was sent.
                                                                     && otherItem.MidiOut == item.MidiOut
                                                                     && !otherItem.IsSingleHorizontal                      
                                                                     && !(item.Row == otherItem.Row && item.Column == otherItem.Column) // same row and column would make this item its own partner.
                                                            )];
                    return partners;
                }
            }
        }

        // Determine if the item is in the upper or lower position
        public static Button_Fader_SynchronizerItem.eButtonRole WhatIsMyRole(Button_Fader_SynchronizerItem item, out bool isVertical)
        {
            // Stays true unless a horizontal path below sets it false.
            isVertical = true;      //network devices will always be vertival.

            lock (ItemsLock)
            {
                if (item != null)
                {
                    if (item.IsSingleHorizontal) // network only
                    {
                        isVertical = false;
                        // Script items marked single horizontal go on to the neighbour search,
                        // with isVertical already false.
                        if (!item.IsControlledByScript)
                            return Button_Fader_SynchronizerItem.eButtonRole.Single; // If the button is not controlled by script, it is appended to the related fader horizontally.
                    }

                    var fullList = GetPotentialPartners(item);

                    // The checks run in this order: above, below, left, right. If rows 1, 2 and 3
                    // all qualify, row 2 finds row 1 first and becomes Lower.
                    if (fullList.Where(otherItem => otherItem.Row == item.Row - 1 && otherItem.Column == item.Column).Any())
                        return Button_Fader_SynchronizerItem.eButtonRole.Lower;
                    if (fullList.Where(otherItem => otherItem.Row == item.Row + 1 && otherItem.Column == item.Column).Any())
                        return Button_Fader_SynchronizerItem.eButtonRole.Upper;
                    // A left neighbour makes this item the horizontal Upper; a right neighbour,
                    // checked next, makes it the horizontal Lower.
                    if (fullList.Where(otherItem => otherItem.Row == item.Row && otherItem.Column == item.Column - 1).Any()) //Hidden functionality: Horizontal order.
                    {
                        isVertical = false;
                        return Button_Fader_SynchronizerItem.eButtonRole.Upper;
                    }
                    if (fullList.Where(otherItem => otherItem.Row == item.Row && otherItem.Column == item.Column + 1).Any())  //Hidden functionality: Horizontal order.
                    {
                        {
                            isVertical = false;
                            return Button_Fader_SynchronizerItem.eButtonRole.Lower;
                        }
                    }
                }

                return Button_Fader_SynchronizerItem.eButtonRole.Single;
            }
        }

        public static Button_Fader_SynchronizerItem? GetCompanion(Button_Fader_SynchronizerItem item)
        {
            lock (ItemsLock)
            {
                var fullList = GetPotentialPartners(item);

                // The search order is above, below, left, right, and the first hit wins. HID items
                // skip partners marked single horizontal; script items accept them.
                Button_Fader_SynchronizerItem? otherItem = fullList.FirstOrDefault(otherItem => otherItem.Row == item.Row - 1 && otherItem.Column == item.Column && (item.IsControlledByScript || !otherItem.IsSingleHorizontal));
                if (otherItem != null)
                    return otherItem;
                otherItem = fullList.FirstOrDefault(otherItem => otherItem.Row == item.Row + 1 && otherItem.Column == item.Column && (item.IsControlledByScript || !otherItem.IsSingleHorizontal));
                if (otherItem != null)
                    return otherItem;
                otherItem = fullList.FirstOrDefault(otherItem => otherItem.Row == item.Row && otherItem.Column == item.Column - 1 && (item.IsControlledByScript || !otherItem.IsSingleHorizontal));
                if (otherItem != null)
                    return otherItem;
                otherItem = fullList.FirstOrDefault(otherItem => otherItem.Row == item.Row && otherItem.Column == item.Column + 1 && (item.IsControlledByScript || !otherItem.IsSingleHorizontal));
                if (otherItem != null)
                    return otherItem;

                return null;
            }
        }


        public static Button_Fader_SynchronizerItem? GetCompanion(string contextID)
        {
            lock (ItemsLock)
            {
                // Looks the item up by ID. If the ID appears more than once, the first entry is
                // used.
                Button_Fader_SynchronizerItem? item = SyncItems.Where(i => i.ID == contextID).FirstOrDefault();
                if (item == null)
                    return null;

                // Only HID items with single horizontal are cut off here. Script items with that
                // setting still go on to the search.
                if (!item.IsControlledByScript && item.IsSingleHorizontal)  //Is HID and Horizontal single is checked => there is no companion.
                    return null;

                return GetCompanion(item);
            }
        }

        public static Button_Fader_SynchronizerItem? GetCompanion(int row, int column, string deviceID)
        {
            lock (ItemsLock)
            {
                // Takes the first item on this device at the given cell.
                Button_Fader_SynchronizerItem? item = SyncItems.Where(i => i.DeviceID == deviceID && i.Row == row && i.Column == column).FirstOrDefault();
                if (item == null)
                    return null;

                // Unlike the ID overload, single horizontal returns null here for both script and
                // HID items.
                if (item.IsSingleHorizontal)
                    return null;

                return GetCompanion(item);
            }
        }
    }
}
