/*
 * Keeps a shared registry of items and pairs each one with a compatible item in an adjacent cell
 * of the same device, so that the two behave as one control. Attach registers an item and makes it
 * take on its companion's settings. Update and NotifyNeighbors tell adjacent partners about a
 * change through their ItemChangedCallback. Detach removes an item and notifies its former
 * partner. All state lives in the static SyncItems list, guarded by ItemsLock. The public methods
 * call one another while holding that lock (for example, Attach calls GetCompanion), which works
 * because a C# lock is reentrant on the same thread.
 */
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DisplayController.Button
{
    public class Button_VPot_Synchronizer
    {
        /// <summary>
        /// Signature that every item's callback must match. Attach passes calledInDispose=false,
        /// Detach forwards its calledInDispose, and only NotifyNeighbors forwards runScript and
        /// runKeyPressed.
        /// </summary>
        public delegate void ItemChanged(bool calledInDispose = false, bool runScript = false, bool? runKeyPressed = null);

        /// <summary>
        /// Every lookup below reads this list: by ID in Attach and GetCompanion(string), by device
        /// and cell in GetCompanion(row, column, deviceID), and by reference in Detach.
        /// </summary>
        public static List<Button_VPot_SynchronizerItem> SyncItems = new List<Button_VPot_SynchronizerItem>();

        /// <summary>
        /// Guards SyncItems, and every public method takes it. Nested acquisitions on the same
        /// thread, such as Update calling NotifyNeighbors, do not deadlock.
        /// </summary>
        private static object ItemsLock = new object();
        /// <summary>
        /// Returns true only when a companion exists with different settings and those settings
        /// were copied into item. It returns false when there is no companion or when the settings
        /// already match. In both companion cases the companion's callback runs.
        /// </summary>
        public static bool Attach(Button_VPot_SynchronizerItem item)
        {
            lock (ItemsLock)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"V_ButtonSynch:Attach [{item}]");


                // Store item in our list
                Button_VPot_SynchronizerItem wasAlreadyInList = SyncItems.FirstOrDefault(x => x.ID == item.ID);
                // An ID that is already registered is not added twice, and the existing entry
                // stays in the list. The pairing below still uses the passed object, not the
                // stored one.
                if (wasAlreadyInList == null)
                {
                    SyncItems.Add(item);
                    if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"V_ButtonSynch:Attach [{item.ID} Added to list]");
                }

                Button_VPot_SynchronizerItem companion = GetCompanion(item);
                if (companion != null)
                {
                    if (item.HaveSameSettingsAs(companion))
                    {
                        if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"V_ButtonSynch:Attach [{item.ID} Neighbor with same settings found]");
                        companion.ItemChangedCallback(calledInDispose: false);
                        return false;
                    }
                    else
                    {
                        // Settings flow from the already registered companion into the new item,
                        // never the reverse, so a returned true tells the caller that its own item
                        // was changed.
                        if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"V_ButtonSynch:Attach [{item.ID} Neighbor with different settings found => ({companion})]");

                        // Copy settings from other item
                        item.CopySettings(companion);

                        companion.ItemChangedCallback(calledInDispose: false);
                        return true;
                    }
                }
                else
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"V_ButtonSynch:Attach [{item.ID} No neighbor found]");
                }
                return false;
            }
        }

        /// <summary>
        /// Removal is by reference, because the item type does not override Equals. The companion
        /// is searched after removal: the removed object still supplies device, position and
        /// matching fields, so its former partner is still found and told through its callback. A
        /// null item does nothing.
        /// </summary>
        public static void Detach(Button_VPot_SynchronizerItem item, bool calledInDispose = false)
        {
            if (item == null)
            {
                return;
            }

            lock (ItemsLock)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"V_ButtonSynch:Detach [{item} Removed from list]");
                SyncItems.Remove(item);

                Button_VPot_SynchronizerItem partner = GetCompanion(item);
                if (partner != null)
                {
                    partner.ItemChangedCallback?.Invoke(calledInDispose);
                    return;
                }
            }
        }

        /// <summary>
        /// Change entry point that notifies neighbours with the default flags
        /// (calledInDispose=false, runScript=false, runKeyPressed=null). A null item is only
        /// logged.
        /// </summary>
        public static void Update(Button_VPot_SynchronizerItem item)
        {
            lock (ItemsLock)
            {
                if (item != null)
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"V_ButtonSynch:Update [{item}]");
                    NotifyNeighbors(item);
                }
                else
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"V_ButtonSynch:Update [{item} => Item not found]");
                }
            }
        }

        /// <summary>
        /// Unlike GetCompanion, which stops at the first match, this checks all four adjacent cells
        /// (above, below, left, right) and invokes the callback of each compatible item found, so
        /// up to four items can be told. Items with a null callback are skipped.
        /// </summary>
        public static void NotifyNeighbors(Button_VPot_SynchronizerItem item, bool calledInDispose = false, bool runScript = false, bool? runKeyPressed = null)
        {
            if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"V_ButtonSynch:NotifyNeighbors [Device({item}) ]");
            lock (ItemsLock)
            {
                List<Button_VPot_SynchronizerItem> potentialNeighbors = GetPotentialPartners(item);

                Button_VPot_SynchronizerItem upper = potentialNeighbors.FirstOrDefault(otherItem => (otherItem.Row == item.Row - 1) && (otherItem.Column == item.Column));
                upper?.ItemChangedCallback?.Invoke(calledInDispose, runScript, runKeyPressed);

                Button_VPot_SynchronizerItem lower = potentialNeighbors.FirstOrDefault(otherItem => (otherItem.Row == item.Row + 1) && (otherItem.Column == item.Column));
                lower?.ItemChangedCallback?.Invoke(calledInDispose, runScript, runKeyPressed);

                Button_VPot_SynchronizerItem left = potentialNeighbors.FirstOrDefault(otherItem => (otherItem.Row == item.Row) && (otherItem.Column == item.Column - 1));
                left?.ItemChangedCallback?.Invoke(calledInDispose, runScript, runKeyPressed);

                Button_VPot_SynchronizerItem right = potentialNeighbors.FirstOrDefault(otherItem => (otherItem.Row == item.Row) && (otherItem.Column == item.Column + 1));
                right?.ItemChangedCallback?.Invoke(calledInDispose, runScript, runKeyPressed);
            }
        }

        /// <summary>
        /// Returns candidate partners, and for items not controlled by script it does not yet check
        /// adjacency, since callers then pick by exact neighbour cell. A null item yields an empty
        /// list, so GetCompanion(null) returns null, because FirstOrDefault on an empty list never
        /// evaluates its predicate. Every caller holds ItemsLock while this enumerates SyncItems.
        /// </summary>
        private static List<Button_VPot_SynchronizerItem> GetPotentialPartners(Button_VPot_SynchronizerItem item)
        {
            if (item == null)
            {
                return new List<Button_VPot_SynchronizerItem>();
            }


            // important: we fetch the neighbors dependant on the ButtonRole 
            // and with distinct conditions for the different roles

            if (item.IsControlledByScript)
            {
                // Script-controlled items pair only a Lower with an Upper. Single, or any other
                // role, breaks out and reaches the empty list at the end.
                switch (item.ButtonRole)
                {
                    default:
                    case Button_VPot_SynchronizerItem.eButtonRole.Single:
                        break;
                    // By the row and column tests below, a Lower looks for an Upper directly above
                    // it (row - 1) or directly to its right (column + 1). For example, a Lower at
                    // row 2, column 3 pairs with an Upper at (1,3) or (2,4).
                    case Button_VPot_SynchronizerItem.eButtonRole.Lower:
                        // Lower's neighbor that we seek is a upper neighbor
                        return SyncItems.Where(otherItem =>
                                                otherItem.DeviceID == item.DeviceID &&
                                                otherItem.ButtonRole == Button_VPot_SynchronizerItem.eButtonRole.Upper &&
                                                otherItem.Action == item.Action &&
                                                otherItem.MidiIn == item.MidiIn &&
                                                otherItem.MidiOut == item.MidiOut &&
                                                (
                                                  (item.Row == (otherItem.Row + 1) && item.Column == otherItem.Column) || // item below otherItem
                                                  (item.Row == otherItem.Row && item.Column == (otherItem.Column - 1))   // item right of otherItem
                                                )
                                                                                             ).ToList();
                    // A mirror of the Lower case: an Upper looks for a Lower directly below it
                    // (row + 1) or directly to its left (column - 1). For example, an Upper at
                    // (1,3) matches (2,3) or (1,2), so each member of a pair finds the other.
                    case Button_VPot_SynchronizerItem.eButtonRole.Upper:
                        // Upper's neighbor that we seek is a lower neighbor
                        return SyncItems.Where(
                            otherItem => otherItem.DeviceID == item.DeviceID &&
                                                   otherItem.ButtonRole == Button_VPot_SynchronizerItem.eButtonRole.Lower &&
                                                   otherItem.Action == item.Action &&
                                                   otherItem.MidiIn == item.MidiIn &&
                                                   otherItem.MidiOut == item.MidiOut &&
                                                   (
                                                     (item.Row == (otherItem.Row - 1) && item.Column == otherItem.Column) || // item above otherItem
                                                     (item.Row == otherItem.Row && item.Column == (otherItem.Column + 1))     // item left of otherItem
                                                   )
                                                              )
                            .ToList();
                }
            }
            else
            {
                // Ignores ButtonRole and adjacency. Scrub wheels must share both Control_CW and
                // Control_CCW. Other items must share Control only when the command carries one
                // (HasControl). For example, two items with a command outside CC, NRPN and Note on
                // the same channel match whatever their Control values. The item itself is
                // excluded by position, so any entry in the same cell is excluded too.
                return SyncItems.Where(
                    otherItem => otherItem.DeviceID == item.DeviceID &&
                                         otherItem.SelectedCommand == item.SelectedCommand &&
                                         otherItem.Channel == item.Channel &&
                                         item.IsScrubWheel == otherItem.IsScrubWheel &&
                                         (item.IsScrubWheel && otherItem.IsScrubWheel && item.Control_CW == otherItem.Control_CW && item.Control_CCW == otherItem.Control_CCW ||
                                         !item.IsScrubWheel && !otherItem.IsScrubWheel &&
                                           (!item.HasControl(item.SelectedCommand) || otherItem.Control == item.Control)) &&
                                         otherItem.Action == item.Action &&
                                         otherItem.MidiIn == item.MidiIn &&
                                         otherItem.MidiOut == item.MidiOut &&
                                         (item.Row != otherItem.Row || item.Column != otherItem.Column)  // exclusion of myself
                                             ).ToList();
            }

            // Reached only from the Single or default branch of a script-controlled item.
            return new List<Button_VPot_SynchronizerItem>();

        }

        /// <summary>
        /// Derives a role from where a partner sits, checked in this order: above → Lower, below →
        /// Upper, left → Upper, right → Lower, none → Single. For example, with items at (1,2) and
        /// (1,3), the item at (1,3) sees a partner at column 2 and becomes Upper, while (1,2)
        /// becomes Lower. For script-controlled items the candidates depend on the current
        /// ButtonRole, so a script item that is Single stays Single.
        /// </summary>
        public static Button_VPot_SynchronizerItem.eButtonRole WhatIsMyRole(Button_VPot_SynchronizerItem item)
        {
            lock (ItemsLock)
            {

                if (item != null)
                {
                    List<Button_VPot_SynchronizerItem> potentialNeighbors = GetPotentialPartners(item);
                    if (potentialNeighbors.Where(otherItem => (otherItem.Row == item.Row - 1) && (otherItem.Column == item.Column)).Any())
                        return Button_VPot_SynchronizerItem.eButtonRole.Lower;
                    else if (potentialNeighbors.Where(otherItem => (otherItem.Row == item.Row + 1) && (otherItem.Column == item.Column)).Any())
                        return Button_VPot_SynchronizerItem.eButtonRole.Upper;
                    else if (potentialNeighbors.Where(otherItem => (otherItem.Row == item.Row) && (otherItem.Column == (item.Column - 1))).Any())
                        return Button_VPot_SynchronizerItem.eButtonRole.Upper;
                    else if (potentialNeighbors.Where(otherItem => (otherItem.Row == item.Row) && (otherItem.Column == (item.Column + 1))).Any())
                        return Button_VPot_SynchronizerItem.eButtonRole.Lower;
                }

                return Button_VPot_SynchronizerItem.eButtonRole.Single;
            }
        }
        /// <summary>
        /// Returns a single partner, using the fixed priority above, below, left, right, so when
        /// several adjacent candidates exist the one above wins.
        /// </summary>
        public static Button_VPot_SynchronizerItem GetCompanion(Button_VPot_SynchronizerItem item)
        {
            lock (ItemsLock)
            {
                List<Button_VPot_SynchronizerItem> potentialNeighbors = GetPotentialPartners(item);

                // Find exactly one compatible partner in SyncItems
                Button_VPot_SynchronizerItem upper = potentialNeighbors.FirstOrDefault(otherItem => (otherItem.Row == item.Row - 1) && (otherItem.Column == item.Column));
                if (upper != null)
                {
                    return upper;
                }

                Button_VPot_SynchronizerItem lower = potentialNeighbors.FirstOrDefault(otherItem => (otherItem.Row == item.Row + 1) && (otherItem.Column == item.Column));
                if (lower != null)
                {
                    return lower;
                }
                Button_VPot_SynchronizerItem left = potentialNeighbors.FirstOrDefault(otherItem => (otherItem.Row == item.Row) && (otherItem.Column == item.Column - 1));
                if (left != null)
                {
                    return left;
                }
                Button_VPot_SynchronizerItem right = potentialNeighbors.FirstOrDefault(otherItem => (otherItem.Row == item.Row) && (otherItem.Column == item.Column + 1));
                if (right != null)
                {
                    return right;
                }
                return null; // no partner found
            }
        }

        /// <summary>
        /// Resolves the registered item by its ID first; an unknown ID gives null.
        /// </summary>
        public static Button_VPot_SynchronizerItem GetCompanion(string contextID)
        {
            lock (ItemsLock)
            {
                Button_VPot_SynchronizerItem item = SyncItems.FirstOrDefault(x => x.ID == contextID);
                return ((item == null) ? null : GetCompanion(item));
            }
        }

        /// <summary>
        /// If several registered items share the cell on this device, the first one in list order
        /// is used.
        /// </summary>
        public static Button_VPot_SynchronizerItem GetCompanion(int row, int column, string deviceID)
        {
            lock (ItemsLock)
            {
                Button_VPot_SynchronizerItem item = SyncItems.FirstOrDefault(x => (x.DeviceID == deviceID) && x.Row == row && x.Column == column);
                return (item == null) ? null : GetCompanion(item);
            }
        }

    }
}
