using BarRaider.SdTools;
namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Execute always returns a Value result, even for background scripts.
    /// </summary>
    internal class faderAction : Script_Action, IAction
    {
        public Actions.Returns.ActionReturn Execute(
            string ContextId,
            Midi.Connection midiConnection, EventsV2.Script_Event scriptEvent, Script_Config config,
            List<string>? eventChain = null)
        {
            int intValue = GetIntValue(ContextId, 16383);
            if (MyLogger.ShouldILog)
                MyLogger.Log(TracingLevel.DEBUG, $"faderAction:Execute [{LogText} Setting fader value {intValue}]");
            return new Actions.Returns.ActionReturn { ReturnType = Actions.Returns.ActionReturn.eReturnType.Value, Value = intValue };
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            // The split has no count limit, so "fader:a:b" gives three parts and is rejected.
            var scriptParts = actionString.Split(':', System.StringSplitOptions.RemoveEmptyEntries);

            if (scriptParts.Length == 2)
            {
                ActionType = eAction_Type.FaderValue;
                // An integer literal goes into Value. Anything else must be an expression or value
                // reference and is kept in ValueText, to be evaluated when the command runs.
                if (int.TryParse(scriptParts[1], out int intValue)) Value = intValue;
                else
                {
                    if (IsExpressionOrValueReference(scriptParts[1], out string expression)) ValueText = scriptParts[1];
                    else
                    {
                        ActionTools.Log(LogText, messages, "faderAction:Parse", "Wrong value definition in action {" + actionString + "}");
                        return false;
                    }
                }

                if (MyLogger.ShouldILog)
                    MyLogger.Log(TracingLevel.DEBUG, $"faderAction:Parse [{LogText} Found action {{{actionString}}}]");
                return true;
            }
            else
            {
                ActionTools.Log(LogText, messages, "faderAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }
        }
    }
}
