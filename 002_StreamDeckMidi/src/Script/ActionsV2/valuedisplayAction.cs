using BarRaider.SdTools;
using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Action that picks the value display shown for fader, pot, knob, horizontal or pan controls.
    /// </summary>
    class valuedisplayAction : Script_Action, IAction
    {
        /// <summary>
        /// True when the parameter had a "p," or "u," prefix. Both prefixes set the same flag.
        /// </summary>
        private bool PressedOrUpper;

        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            if (IsBackgroundScript)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"valdisplayAction:Execute [{LogText} ignoring valuedisplay action since script is run in background]");

                return null;
            }

            // Only "fader" is matched without regard to case. "Pot", "knob", "horizontal" and
            // "pan" must match case exactly.
            if (ButtonType?.ToLower().Contains("fader") == true
            || ButtonType?.Contains("Pot") == true
            || ButtonType?.Contains("knob") == true
            || ButtonType?.Contains("horizontal") == true
            || ButtonType ?.Contains("pan") == true )
            {
                try
                {
                    // A "none" reference returns the literal "None" as the path instead of an
                    // empty string.
                    if (NoneReferenced(Path))
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                            StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"valdisplayAction:Execute [{LogText} setting valuedisplay = None, WhilePressed={PressedOrUpper}]");

                        return new ActionReturn { ReturnType = ActionReturn.eReturnType.ValueDisplay, Path = "None", ForWhilePressed = PressedOrUpper };
                    }
                    // The value is read with an upper bound of 16383, the largest 14-bit value.
                    int value = GetIntValue(ContextId, 16383);
                    string expandedPath = Path;
                    // Only paths holding an expression or a value reference are resolved. Other
                    // paths are passed on unchanged.
                    if (IsExpressionOrValueReference (expandedPath, out string _, "value"))
                    {
                        expandedPath = ReplaceReferences(ContextId, Path, this, value);
                    }

                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"valdisplayAction:Execute [{LogText} setting valuedisplay = '{expandedPath}', WhilePressed={PressedOrUpper}]");

                    return new ActionReturn { ReturnType = ActionReturn.eReturnType.ValueDisplay, Path = expandedPath, ForWhilePressed = PressedOrUpper };
                }
                catch (System.Exception ex)
                {
                    StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"valdisplayAction:Execute [{LogText} failed to set valuedisplay: {ex}]");
                }
            }
            else
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"valdisplayAction:Execute [{LogText} ignoring valuedisplay action since it isn't a fader or vpot]");

            }
            return null;
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            try
            {
                var arrayCommand = actionString.Split(":".ToCharArray(), 2, System.StringSplitOptions.RemoveEmptyEntries);
                if (arrayCommand.Length == 2)
                {
                    ActionType = eAction_Type.ValueDisplay;
                    Path = arrayCommand[1].Trim();

                    // The prefix is removed before validation, so the syntax check sees only the
                    // path.
                    if (Path.StartsWith("p,") || Path.StartsWith("u,"))
                    {
                        // Mode prefix detected: p, for press, u, for change (upper) handleed the same way
                        PressedOrUpper = true;
                        Path = Path.Substring(2).Trim(); // Remove "p," or "u," prefix
                    }
                    
                    if(NoneReferenced(Path) || ValueReferencedSyntax(Path, messages, actionString, false))
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog)
                            StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"valdisplayAction:Parse [{LogText} Found action {{{actionString}}}]");
                        return true;
                    }

                   ActionTools.Log(LogText, messages, "valdisplayAction:Parse", $"Something is wrong with the parameter in action {{{actionString}}}");
                    return false;
                }

                ActionTools.Log(LogText, messages, "valdisplayAction:Parse", $"Wrong number of parameters in action {{{actionString}}}");
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
