using BarRaider.SdTools;
namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Sets the left icon. Unlike the icon command, there is no button-type check, so any
    /// non-background button gets a return.
    /// </summary>
    internal class iconleftAction : Script_Action, IAction
    {
        public Actions.Returns.ActionReturn Execute(
            string ContextId,
            Midi.Connection midiConnection, EventsV2.Script_Event scriptEvent, Script_Config config,
            List<string>? eventChain = null)
        {
            if(IsBackgroundScript)
            {
                if (MyLogger.ShouldILogLevel2)
                    MyLogger.Log(TracingLevel.DEBUG, "iconleftAction:Execute [" + LogText + " ignoring icon action since script is run in background]");
                return null;
            }

            // Replace references, then known paths and separators
            var path = ReplaceReferences(ContextId, Path, this, scriptEvent.lastEventData?.Value);
            path = Tools.ReplaceKnownPaths(path);
            path = Tools.FixSeparators(path);
            // The icon is removed when either the raw path or the resolved path is "none". The
            // removal is sent as an empty Path.
            if (NoneReferenced(Path, true) || NoneReferenced(path, true))
            {
                if (MyLogger.ShouldILogLevel2)
                    MyLogger.Log(TracingLevel.DEBUG, "iconleftAction:Execute [" + LogText + " removing icon]");
                return new Actions.Returns.ActionReturn { ReturnType = Actions.Returns.ActionReturn.eReturnType.IconLeft, SetPath = true, Path = "" };
            }
            else
            {
                if (MyLogger.ShouldILogLevel2)
                    MyLogger.Log(TracingLevel.DEBUG, $"iconleftAction:Execute [{LogText} showing image '{path}']");
                return new Actions.Returns.ActionReturn { ReturnType = Actions.Returns.ActionReturn.eReturnType.IconLeft, SetPath = true, Path = path };
            }
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            var scriptParts = actionString.Split(':', 2, System.StringSplitOptions.RemoveEmptyEntries);

            if (scriptParts.Length == 2)
            {
                ActionType = eAction_Type.IconLeft;
                // The path is normalized here at parse time and normalized again after
                // substitution at run time.
                Path = Tools.ReplaceKnownPaths(scriptParts[1].Trim('\"'));
                Path = Tools.FixSeparators(Path);
                if (NoneReferenced(Path, true) || ValueReferencedSyntax(Path, messages, actionString))
                {
                    if (MyLogger.ShouldILog)
                        MyLogger.Log(TracingLevel.DEBUG, $"iconleftAction:Parse [{LogText} Found action {{{actionString}}}]");
                    return true;
                }
                else
                {
                    ActionTools.Log(LogText, messages, "iconleftAction:Parse", $"Something is wrong with the path in action {{{actionString}}}");
                    return false;
                }
            }
            else
            {
                ActionTools.Log(LogText, messages, "iconleftAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }
        }

        internal override bool AllowNoneWithoutHash { get { return true; } }
    }
}
