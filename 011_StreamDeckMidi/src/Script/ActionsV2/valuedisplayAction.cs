/*
 * Turns a value-display action into an ActionReturn that tells the caller what text a control
 * should show. Parse runs first. It splits the action text at its first colon, strips an optional
 * "p," or "u," prefix into PressedOrUpper and checks the rest. Execute later uses the stored Path
 * and resolves value references against the control's current integer value. Execute returns null
 * for background scripts, for button types that are not fader, pot, knob, horizontal or pan
 * controls, and when resolving throws.
 */
using Midi;
using StreamDeck_Midi.Script;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System;
using System.Collections.Generic;
using System.Linq;
using static StreamDeck_Midi.Script.ActionsV2.valuedisplayAction;

namespace StreamDeck_Midi.Script.ActionsV2
{
    internal class valuedisplayAction : Script_Action, IAction
    {
        /// <summary>
        /// Set by Parse when the path carried a "p," or "u," prefix, and copied into every returned
        /// ActionReturn as ForWhilePressed; it stays false otherwise.
        /// </summary>
        private bool PressedOrUpper = false;

        public ActionReturn Execute(string ContextId, Midi.Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            if (IsBackgroundScript)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"valdisplayAction:Execute [{LogText} ignoring valuedisplay action since script is run in background]");
                return null;
            }
            // Only "fader" is matched regardless of case; "Pot", "knob", "horizontal" and "pan"
            // must appear with exactly this casing. A null ButtonType fails every test and ends in
            // the else branch.
            if ((ButtonType?.ToLower().Contains("fader") ?? false) || (ButtonType?.Contains("Pot") ?? false) || (ButtonType?.Contains("knob") ?? false) || (ButtonType?.Contains("horizontal") ?? false) || (ButtonType?.Contains("pan") ?? false))
            {
                try
                {
                    // The none keyword skips resolution and is passed on as the literal path
                    // "None".
                    if (NoneReferenced(Path, false))
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"valdisplayAction:Execute [{LogText} setting valuedisplay = None, WhilePressed={PressedOrUpper}]");
                        return new ActionReturn()
                        {
                            ReturnType = ActionReturn.eReturnType.ValueDisplay,
                            Path = "None",
                            ForWhilePressed = PressedOrUpper
                        };
                    }
                    // The current value is read before the reference check, so it is fetched even
                    // when the path turns out to be plain text.
                    int tmpValue = GetIntValue(ContextId, 16383);
                    string p = Path;
                    string t;
                    // Only paths containing an expression or value reference are rewritten; a
                    // plain text path is returned exactly as Parse stored it.
                    if (IsExpressionOrValueReference(p, out t, "value"))
                    {
                        p = ReplaceReferences(ContextId, Path, this, tmpValue);
                    }
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"valdisplayAction:Execute [{LogText} setting valuedisplay = '{p}', WhilePressed={PressedOrUpper}]");
                    return new ActionReturn()
                    {
                        ReturnType = ActionReturn.eReturnType.ValueDisplay,
                        Path = p,
                        ForWhilePressed = PressedOrUpper
                    };
                } catch (Exception ex)
                {
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"valdisplayAction:Execute [{LogText} failed to set valuedisplay: {ex}]");
                }
            } else
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"valdisplayAction:Execute [{LogText} ignoring valuedisplay action since it isn't a fader or vpot]");
            }
            // Also reached when resolving throws, after the exception is logged.
            return null;
        }
        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            try
            {
                // A limit of 2 splits only at the first colon, so colons inside the path survive.
                // With RemoveEmptyEntries, an action with nothing after the colon yields one part
                // and fails the count check.
                string[] parameters = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
                if (parameters.Length == 2)
                {
                    ActionType = eAction_Type.ValueDisplay;
                    Path = parameters[1].Trim();
                    // Example: a parameter of " p, #value#" is trimmed to "p, #value#", then gives
                    // Path "#value#" and PressedOrUpper true.
                    if (Path.StartsWith("p,") || Path.StartsWith("u,"))
                    {
                        PressedOrUpper = true;
                        Path = Path.Substring(2).Trim();
                    }
                    // The path is accepted if it is the none keyword or passes the value-reference
                    // syntax check, which may add its own messages.
                    if (NoneReferenced(Path, false) || ValueReferencedSyntax(Path, messages, actionString, false))
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"valdisplayAction:Parse [{LogText} Found action {{{actionString}}}]");
                        return true;
                    }
                    else
                    {
                        ActionTools.Log(LogText, messages, "valdisplayAction:Parse", $"Something is wrong with the parameter in action {{{actionString}}}");
                        return false;
                    }
                }
                else
                {
                    ActionTools.Log(LogText, messages, "valdisplayAction:Parse", $"Wrong number of parameters in action {{{actionString}}}");
                    return false;
                }
            }
            catch { }
            return false;
        }
    }
}
