using BarRaider.SdTools;
namespace StreamDeck_Midi.Script.ActionsV2
{
    internal class designAction : Script_Action, IAction
    {
        /// <summary>
        /// Returns null when the script runs in the background, when the button is not a fader, pot
        /// or knob, or when resolving the path throws.
        /// </summary>
        public Actions.Returns.ActionReturn Execute(
            string ContextId,
            Midi.Connection midiConnection, EventsV2.Script_Event scriptEvent, Script_Config config,
            List<string>? eventChain = null)
        {
            Actions.Returns.ActionReturn? result = null;
            if(IsBackgroundScript)
            {
                if (MyLogger.ShouldILogLevel2)
                    MyLogger.Log(TracingLevel.DEBUG, "designAction:Execute [" + LogText + " ignoring design action since script is run in background]");
            }
            else
            {
                // "fader" is matched in any case, but "Pot" and "knob" only match as written.
                if ((this.ButtonType?.ToLower().Contains("fader") ?? false) || (this.ButtonType?.Contains("Pot") ?? false) || (this.ButtonType?.Contains("knob") ?? false))
                {
                    // A "none" path produces a Design return with an empty Path, which tells the
                    // caller to remove the design.
                    if (NoneReferenced(Path))
                    {
                        if (MyLogger.ShouldILogLevel2)
                            MyLogger.Log(TracingLevel.DEBUG, "designAction:Execute [" + LogText + " removing design]");
                        result = new Actions.Returns.ActionReturn { ReturnType = Actions.Returns.ActionReturn.eReturnType.Design, Path = "" };
                    }
                    else
                    {
                        try
                        {
                            // The current value is passed in so that value references in the path
                            // can be replaced by a number.
                            int intValue = GetIntValue(ContextId, 16383);
                            // If the path is an expression or just references 'value' then replace references, known paths and separators
                            var path = Path;
                            // A plain literal path is used as written. Only expressions, value
                            // references or value-like paths go through substitution.
                            if (IsExpressionOrValueReference(path, out string expr) || ValueIsPath(path))
                            {
                                // The order matters: references are resolved first, so that
                                // known-path and separator fixes also apply to text the references
                                // bring in.
                                path = ReplaceReferences(ContextId, Path, this, intValue);
                                path = Tools.ReplaceKnownPaths(path);
                                path = Tools.FixSeparators(path);
                            }
                            if (MyLogger.ShouldILogLevel2)
                                MyLogger.Log(TracingLevel.DEBUG, $"designAction:Execute [{LogText} showing design '{Tools.OnOneRow(path)}']");
                            result = new Actions.Returns.ActionReturn { ReturnType = Actions.Returns.ActionReturn.eReturnType.Design, Path = path };
                        }
                        catch { }
                    }
                }
                else
                {
                    if (MyLogger.ShouldILogLevel2)
                        MyLogger.Log(TracingLevel.DEBUG, "designAction:Execute [" + LogText + " ignoring design action since it isn't a fader or vpot]");
                }
            }
            return result;
        }

        /// <summary>
        /// The split is limited to two parts, so colons inside the path, such as a drive letter,
        /// stay in the path.
        /// </summary>
        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            var scriptParts = actionString.Split(':', 2, System.StringSplitOptions.RemoveEmptyEntries);

            if (scriptParts.Length == 2)
            {
                ActionType = eAction_Type.Design;
                // The new path text is checked here before it is stored in Path on the next line.
                if (NoneReferenced(scriptParts[1]) || ValueReferencedSyntax(scriptParts[1], messages, actionString))
                {
                    Path = scriptParts[1];

                    if (MyLogger.ShouldILog)
                        MyLogger.Log(TracingLevel.DEBUG, $"designAction:Parse [{LogText} Found action {{{actionString}}}]");
                    return true;
                }
                else
                {
                    ActionTools.Log(LogText, messages, "designAction:Parse", $"Something is wrong with the path in action {{{actionString}}}");
                    return false;
                }
            }
            else
            {
                ActionTools.Log(LogText, messages, "designAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }
        }
    }
}
