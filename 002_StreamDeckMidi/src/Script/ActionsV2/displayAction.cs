using BarRaider.SdTools;
namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Sets display text. A "p," prefix marks the text as shown only while the button is pressed.
    /// </summary>
    internal class displayAction : Script_Action, IAction
    {
        private bool PressedOrUpper = false;
        public Actions.Returns.ActionReturn Execute(
            string ContextId,
            Midi.Connection midiConnection, EventsV2.Script_Event scriptEvent, Script_Config config,
            List<string>? eventChain = null)
        {
            Actions.Returns.ActionReturn? result = null;
            // Background scripts have no display, so they get a null return.
            if(IsBackgroundScript)
            {
                if (MyLogger.ShouldILogLevel2)
                    MyLogger.Log(TracingLevel.DEBUG, "displayAction:Execute [" + LogText + " ignoring display action since script is run in background]");
            }
            else
            {
                try
                {
                    // "None" is sent as a literal string, unlike design and icon, which clear with
                    // an empty Path.
                    if (NoneReferenced(Path))
                    {
                        if (MyLogger.ShouldILogLevel2)
                            MyLogger.Log(TracingLevel.DEBUG, $"displayAction:Execute [{LogText} setting display = None, WhilePressed={PressedOrUpper}]");
                    
                        result = new Actions.Returns.ActionReturn { ReturnType = Actions.Returns.ActionReturn.eReturnType.Display, Path = "None", ForWhilePressed = PressedOrUpper };
                    }
                    else
                    {
                        // The value is only needed to fill in references in the text. Any error
                        // leaves the result null.
                        int intValue = GetIntValue(ContextId, 16383);
                        var text = ReplaceReferences(ContextId, Path, this, intValue);
                        if (MyLogger.ShouldILogLevel2)
                            MyLogger.Log(TracingLevel.DEBUG, $"displayAction:Execute [{LogText} setting display = '{text}', WhilePressed={PressedOrUpper}]");
                        result = new Actions.Returns.ActionReturn { ReturnType = Actions.Returns.ActionReturn.eReturnType.Display, Path = text, ForWhilePressed = PressedOrUpper };
                    }
                }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// For "display:p,Hello" the Path becomes "Hello" and PressedOrUpper is true.
        /// </summary>
        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            try
            {
                var scriptParts = actionString.Split(':', 2, System.StringSplitOptions.RemoveEmptyEntries);
                if (scriptParts.Length == 2)
                {
                    ActionType = eAction_Type.Display;
                    Path = scriptParts[1].Trim();
                    // The prefix is checked after the trim, so spaces before "p," still let it
                    // match.
                    if(Path.StartsWith("p,"))
                    {
                        PressedOrUpper = true;
                        Path = Path.Substring(2).Trim();
                    }
                    if (NoneReferenced(Path) || ValueReferencedSyntax(Path, messages, actionString))
                    {
                        if (MyLogger.ShouldILog)
                            MyLogger.Log(TracingLevel.DEBUG, $"displayAction:Parse [{LogText} Found action {{{actionString}}}]");
                        return true;
                    }
                    else
                    {
                        ActionTools.Log(LogText, messages, "displayAction:Parse", "Something is wrong with the parameter in action {" + actionString + "}");
                        return false;
                    }
                }
                else
                {
                    ActionTools.Log(LogText, messages, "displayAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                    return false;
                }
            }
            catch { return false; }
        }
    }
}
