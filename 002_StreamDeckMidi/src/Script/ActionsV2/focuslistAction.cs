using BarRaider.SdTools;
namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Selects an item of the list held in l_torrenia_list and writes its name and 1-based index
    /// into variables.
    /// </summary>
    internal class focuslistAction : Script_Action, IAction
    {
        public Actions.Returns.ActionReturn Execute(
            string ContextId,
            Midi.Connection midiConnection, EventsV2.Script_Event scriptEvent, Script_Config config,
            List<string>? eventChain = null)
        {
            try
            {
                // The list is rebuilt on every call, so changes to the list variable take effect
                // on the next press.
                var list = GetList(ContextId);
                var v = ReplaceReferences(ContextId, this.ValueText, this, 0);
                var isInteger = Int32.TryParse(v, out int index);
                // The text is treated as an item name when UseText is set, or when UseAuto is set
                // and the text is not an integer. Otherwise it is treated as an index.
                var isValue = config.UseText || (config.UseAuto && !isInteger) ? true : false;
                if (isValue)
                {
                    // The name must match exactly, so case and spaces count. When no item matches,
                    // nothing is set, but FocusList is still returned.
                    var name = list.FirstOrDefault(x => x == v);
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        var itemName = v;
                        // The index is 1-based. For the list "a,b,c" and the name "b", the index
                        // is "2".
                        var itemIndex = (list.IndexOf(name) + 1).ToString();
                        if (MyLogger.ShouldILog)
                            MyLogger.Log(TracingLevel.DEBUG, $"focuslistAction:Execute [{LogText} Focusing item '{itemName}', index '{itemIndex}']");
                        VariableController.SetStringVariable(ContextId, "l_torrenia_selectedname", name);
                        VariableController.SetStringVariable(ContextId, "l_torrenia_selectedindex", itemIndex);
                    }
                }
                else
                {
                    // Indexes outside 1..Count, including 0 from non-numeric text, leave the
                    // selection unchanged.
                    if (index > 0 && index <= list.Count)
                    {
                        var itemName = list[index - 1];
                        var itemIndex = index.ToString();
                        if (MyLogger.ShouldILog)
                            MyLogger.Log(TracingLevel.DEBUG, $"focuslistAction:Execute [{LogText} Focusing item '{itemName}', index '{itemIndex}']");
                        VariableController.SetStringVariable(ContextId, "l_torrenia_selectedname", list[index - 1]);
                        VariableController.SetStringVariable(ContextId, "l_torrenia_selectedindex", itemIndex);
                    }
                }
                return new Actions.Returns.ActionReturn { ReturnType = Actions.Returns.ActionReturn.eReturnType.FocusList };
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.WARN, $"setlistAction:Execute [{LogText} Exception '{ex}']");
            }
            // Reached only when an exception occurs. It reports a failed send instead of focusing.
            return new Actions.Returns.ActionReturn { ReturnType = Actions.Returns.ActionReturn.eReturnType.SendResult, SendResult = false };
        }
        private List<string> GetList(string ContextId)
        {
            // Empty entries are dropped, so "a,,b" gives two items. Each item is trimmed before
            // its references are replaced.
            var list = VariableController.GetStringVariable(ContextId, "l_torrenia_list").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            for (int i = 0; i < list.Count; i++)
            {
                list[i] = list[i].Trim();
                list[i] = ReplaceReferences(ContextId, list[i], this, 0);
            }
            return list;
        }
        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            var scriptParts = actionString.Split(':', 2, System.StringSplitOptions.RemoveEmptyEntries);

            if (scriptParts.Length == 2)
            {
                ActionType = eAction_Type.FocusList;
                ValueText = scriptParts[1];
                if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.DEBUG, $"focuslistAction:Parse [{LogText} Found action {{{actionString}}}]");
                return true;
            }
            else
            {
                ActionTools.Log(LogText, messages, "focuslistAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }
        }

        internal override bool AllowNoneWithoutHash { get { return true; } }
    }
}
