using StreamDeck_Midi.Script;
using StreamDeck_Midi.Script.ActionsV2;
using System;
using System.Collections.Generic;

namespace StreamDeck_Midi.ScriptJint.HostApis
{
    // list.set("a,b,c") / list.set(["a","b","c"]) / list.show()
    // (stores CSV in variable for UI rendering)
    internal sealed class ListApi
    {
        private readonly ScriptEngine_JavaScript se;

        /// <summary>
        /// Passed to the native list-options action on every options() call, so any state that
        /// action keeps in it persists across calls.
        /// </summary>
        public readonly Script_Config config = new Script_Config();

        public ListApi(ScriptEngine_JavaScript se) => this.se = se;

        public void set(string itemsCsv) => VariableController.SetStringVariable(se.ContextId, "l_torrenia_list", (itemsCsv ?? string.Empty).Trim(), null);

        /// <summary>
        /// A null array clears the list; items are joined without trimming or escaping, so an item
        /// containing a comma splits into two.
        /// </summary>
        public void set(string[]? items) => VariableController.SetStringVariable(se.ContextId, "l_torrenia_list", items == null ? string.Empty : string.Join(",", items), null);

        public void options(string csvOptions)
        {
            // Reuses the native action logic for ListOptions
            var action = new listoptionsAction { ValueText = (csvOptions ?? string.Empty).Trim() };
            var ret = action.Execute(se.ContextId, null, null, this.config, new List<string>());

            // The UI is refreshed only when the action reports a ListOptions return; otherwise the
            // call has no visible effect.
            if (ret?.ReturnType == Script.Actions.Returns.ActionReturn.eReturnType.ListOptions)
            {
                se.UiSetListOptions();
            }
        }

        /// <summary>
        /// Empty arguments keep the current list and focus, so show() with no arguments just shows
        /// the list as it stands.
        /// </summary>
        public void show(string itemsCsv = null, string focus = null)
        {
            if (!string.IsNullOrWhiteSpace(itemsCsv))
                VariableController.SetStringVariable(se.ContextId, "l_torrenia_list", itemsCsv.Trim(), null);

            if (!string.IsNullOrWhiteSpace(focus))
                VariableController.SetStringVariable(se.ContextId, "l_torrenia_selectedname", focus.Trim(), null);

            se.UiShowList();
        }

        public void focus(string itemOrIndex)
        {
            if(!string.IsNullOrWhiteSpace(itemOrIndex))
                VariableController.SetStringVariable(se.ContextId, "l_torrenia_selectedname", itemOrIndex.Trim(), null);
            se.UiFocusList();
        }

        public void hide() => se.UiHideList();

        public string current() => VariableController.GetStringVariable(se.ContextId, "l_torrenia_list", null);
        public string selectedName() => VariableController.GetStringVariable(se.ContextId, "l_torrenia_selectedname", null);
        public string selectedIndex() => VariableController.GetStringVariable(se.ContextId, "l_torrenia_selectedindex", null);


    }
}
