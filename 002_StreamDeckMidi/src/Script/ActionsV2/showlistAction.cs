using BarRaider.SdTools;
using Jint;
using Midi;
using System.Runtime.InteropServices;
using SharpHook.Native;
using StreamDeckLogger;
using StreamDeck_Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using TextCopy;
using static StreamDeckLogger.MyLogger;
using System.Collections.Generic;
using System.Linq;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Shows a list with a focused item. With no parameter, it uses the list saved by setlist in
    /// l_torrenia_list.
    /// </summary>
    class showlistAction : Script_Action, IAction, INoParameterAction
    {
        internal override bool AllowNoneWithoutHash { get { return true; } }
        private bool useSavedList = false;
        internal static string NoItemsInList = "No items in list";
        internal static string ExitItem = "Exit (no change)";

        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            try
            {
                string text = string.Empty;
                if (useSavedList)
                    text = VariableController.GetStringVariable(ContextId, "l_torrenia_list");
                else
                    text = ValueText;
                text = ReplaceReferences(ContextId, text, this, 0);     // Jump over _ value part of list

                // A trailing "focus=" entry is split off from the items and used only to pick the
                // focused item.
                text = SeparateFocusPart(text, out List<string> parts, out string lastpart);
                if (parts.Count == 0)
                {
                    // Sometimes the label/list could not be written to at that very moment, so need to re-read it
                    text = VariableController.GetStringVariable(ContextId, "l_torrenia_list");
                    text = ReplaceReferences(ContextId, text, this, 0);     // Jump over _ value part of list
                    text = SeparateFocusPart(text, out List<string> parts2, out string lastpart2);
                    if (parts2.Count == 0)
                    {
                        // The placeholder item keeps items[0] valid inside SetFocusItem.
                        parts2.Add(NoItemsInList);
                        text = NoItemsInList;
                    }
                    // lastpart2 from the re-read is used here, falling back to lastpart when it is empty.
                    SetFocusItem(ContextId, parts2, string.IsNullOrEmpty(lastpart2) ? lastpart : lastpart2, config);
                }
                else
                {
                    SetFocusItem(ContextId, parts, lastpart, config);
                }

                if (ShouldILog) Log("showlistAction:Execute [" + LogText + " Showing list '" + text + "']");
                // The list is saved without its focus entry, so the next showlist with no
                // parameter reads only the items.
                VariableController.SetStringVariable(ContextId, "l_torrenia_list", text, null);
                return new ActionReturn() { ReturnType = ActionReturn.eReturnType.ShowList, Text = text };
            }
            catch (Exception ex)
            {
                if (ShouldILog) Log("showlistAction:Execute [" + LogText + " Exception '" + ex + "']", TracingLevel.WARN);
            }
            return new ActionReturn() { ReturnType = ActionReturn.eReturnType.SendResult, SendResult = false };
        }

        private string SeparateFocusPart(string text, out List<string> parts, out string lastpart)
        {
            lastpart = string.Empty;
            parts = new List<string>();
            if (string.IsNullOrEmpty(text))
                return text;

            // Empty entries are dropped before trimming, so an entry that is only spaces survives
            // as an empty string.
            parts = text.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (parts.Count > 0)
            {
                for (int i = 0; i < parts.Count; i++) parts[i] = parts[i].Trim();
                if (parts.Last().StartsWith("focus="))
                {
                    lastpart = parts.Last().Replace("focus=", string.Empty);
                    parts = parts.SkipLast(1).ToList();
                    text = string.Join(",", parts);
                    // Example: "a, b, focus=2" gives parts [a, b], text "a,b" and lastpart "2".
                    text = text.Trim(',');
                }
            }
            return text;
        }

        /// <summary>
        /// Parse the items in the list to find the "best" index of lastFocusedItem based on config
        /// </summary>
        private void SetFocusItem(string ContextId, List<string> items, string focusedItem, Script_Config config)
        {
            // Auto mode overrides UseText only when a focus value is given: an integer means
            // index, anything else means text.
            bool useText = config.UseText;

            if (config.UseAuto)
            {
                // Use Auto detect, if this string is int use it as integer index
                // else use as text.
                if (!string.IsNullOrEmpty(focusedItem))
                {
                    useText = !int.TryParse(focusedItem, out int tempIndex);
                }
            }

            if (useText)
            {
                // Use text
                string lookForItem = string.IsNullOrEmpty(focusedItem) ? VariableController.GetStringVariable(ContextId, "l_torrenia_selectedname") : focusedItem;
                string hitFocusItem = items.FirstOrDefault(x => (x == lookForItem));
                if (!string.IsNullOrWhiteSpace(hitFocusItem))
                {
                    string debugItem = lookForItem;
                    // The stored index is one-based. Index 0 is kept for the Exit item.
                    string debugElement = (items.IndexOf(hitFocusItem) + 1).ToString();
                    if (ShouldILog) Log("showlistAction:Execute [" + LogText + " Focusing item '" + debugItem + "', internalName '" + debugElement + "']");
                    VariableController.SetStringVariable(ContextId, "l_torrenia_selectedname", hitFocusItem, null);
                    VariableController.SetStringVariable(ContextId, "l_torrenia_selectedindex", debugElement, null);
                }
                else
                {
                    if (ShouldILog) Log("showlistAction:Execute [" + LogText + " Focus item '" + lookForItem + "' not found, focusing on first item]");
                    // Precondition: items is never empty. Execute adds a placeholder item when the
                    // list is empty.
                    VariableController.SetStringVariable(ContextId, "l_torrenia_selectedname", items[0], null);
                    VariableController.SetStringVariable(ContextId, "l_torrenia_selectedindex", "1", null);
                }
            }
            else
            {
                // Use Index
                string lookForItem = string.IsNullOrEmpty(focusedItem) ? VariableController.GetStringVariable(ContextId, "l_torrenia_selectedindex") : focusedItem;

                int debugElement = Tools.GetInt(lookForItem);
                // Valid indexes are 1..items.Count, or 0..items.Count when ShowExit is set.
                // Example: three items with ShowExit gives 0-3.
                int range = (config.ShowExit ? 0 : 1);

                if (debugElement >= range && debugElement < items.Count + 1)
                {
                    string debugItem;
                    string debugIndex = debugElement.ToString();
                    if (config.ShowExit)
                    {
                        if (debugElement == 0)
                            debugItem = ExitItem;
                        else
                            debugItem = items[debugElement - 1];
                    }
                    else
                    {
                        debugItem = items[debugElement - 1];
                    }
                    if (ShouldILog) Log("showlistAction:Execute [" + LogText + " Focusing item '" + debugItem + "', internalName '" + debugIndex + "']");
                    VariableController.SetStringVariable(ContextId, "l_torrenia_selectedname", debugItem, null);
                    VariableController.SetStringVariable(ContextId, "l_torrenia_selectedindex", debugIndex, null);
                }
                else
                {
                    if (ShouldILog) Log("showlistAction:Execute [" + LogText + " Focus item with index '" + debugElement + "' not found, focusing on first item]");
                    VariableController.SetStringVariable(ContextId, "l_torrenia_selectedname", items[0], null);
                    VariableController.SetStringVariable(ContextId, "l_torrenia_selectedindex", "1", null);
                }
            }
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            string[] paramParts = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (paramParts.Length == 1)
            {
                useSavedList = true;
                if (ShouldILog) Log("showlistAction:Parse [" + LogText + " Found action {" + actionString + "}]");
                return true;
            }
            else if (paramParts.Length == 2)
            {
                ActionType = eAction_Type.ListOptions;
                ValueText = paramParts[1];
                if (ShouldILog) Log("showlistAction:Parse [" + LogText + " Found action {" + actionString + "}]");
                return true;
            }
            ActionTools.Log(LogText, messages, "showlistAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
            return false;
        }
    }
}
