using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using StreamDeckLogger;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Script action that hands a fader its meter scale path, or "None" to clear it.
    /// </summary>
    internal class vuscaleAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            // Background scripts have no button to draw on, so the action yields no return at all.
            if (IsBackgroundScript)
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"vuscaleAction:Execute [{LogText} ignoring vuscale action since script is run in background]");
                return null;
            }
            // Only fader button types take a scale; a null ButtonType counts as not a fader.
            if (ButtonType?.ToLower().Contains("fader") ?? false)
            {
                try
                {
                    // A "None" path skips value lookup and reference replacement entirely.
                    if (NoneReferenced(Path))
                    {
                        if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"vuscaleAction:Execute [{LogText} setting vuscale = None]");
                        return new ActionReturn { ReturnType = ActionReturn.eReturnType.VUScale, Path = "None" };
                    }

                    // The current value is read first so ReplaceReferences can substitute it into
                    // the path.
                    int value = GetIntValue(ContextId, 16383);
                    string fullName = ReplaceReferences(ContextId, Path, this, value);

                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"vuscaleAction:Execute [{LogText} setting vuscale = '{fullName}']");
                    return new ActionReturn { ReturnType = ActionReturn.eReturnType.VUScale, Path = fullName };
                }
                catch (Exception ex)
                {
                    MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"vuscaleAction:Execute [{LogText} failed to build vuscale path '{Path}': {ex}]");
                }
            }
            else
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"vuscaleAction:Execute [{LogText} ignoring vuscale action since it isn't a fader]");
            }
            return null;
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            try
            {
                // The split limit of 2 keeps any further colons inside the path, so "vuscale:a:b"
                // gives the path "a:b".
                var Parts = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
                if (Parts.Length == 2)
                {
                    ActionType = eAction_Type.VUScale;
                    Path = Parts[1].Trim();

                    // The path must be "None" or pass the value-reference syntax check; otherwise
                    // parsing fails with a message.
                    if (NoneReferenced(Path) || ValueReferencedSyntax(Path, messages, actionString))
                    {
                        if (MyLogger.ShouldILog) MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"vuscaleAction:Parse [{LogText} Found action {{{actionString}}}]");
                        return true;
                    }
                    ActionTools.Log(LogText, messages, "vuscaleAction:Parse", $"Something is wrong with the parameter in action {{{actionString}}}");
                    return false;
                }

                ActionTools.Log(LogText, messages, "vuscaleAction:Parse", $"Wrong number of parameters in action {{{actionString}}}");
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
