/*
 * Sets whether a pot behaves as endless and returns that to the caller as a VpotEndless
 * ActionReturn carrying a boolean. Parse stores a literal boolean in BoolValue, or keeps a toggle
 * keyword or reference expression in ValueText. Execute returns the fixed boolean when ValueText
 * is blank, and otherwise flips or resolves the state. currentState holds the last flipped or
 * resolved value for each action instance, so successive toggles alternate.
 */
using BarRaider.SdTools;
using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System;
using System.Collections.Generic;
using static StreamDeck_Midi.Script.ActionsV2.vpotendlessAction;

namespace StreamDeck_Midi.Script.ActionsV2
{
    internal class vpotendlessAction : Script_Action, IAction
    {
        /// <summary>
        /// Starts false, so the first toggle yields true. Executions with a fixed boolean do not
        /// update it.
        /// </summary>
        private bool currentState = false;

        public ActionReturn Execute(string ContextId, Midi.Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            var rtn = new ActionReturn();
            // Blank ValueText means Parse found a literal boolean.
            if (string.IsNullOrWhiteSpace(ValueText))
            {
                rtn.ReturnType = ActionReturn.eReturnType.VpotEndless;
                rtn.BoolValue = BoolValue;
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"vpotendlessAction:Execute [{LogText} vpot endless: {rtn.BoolValue}]");
                return rtn;
            } else
            {
                bool? bv = null;
                // Example: with currentState false, two toggles return true, then false.
                if (TagReferenced("toggle", ValueText, true))
                {
                    bv = !currentState;
                } else
                {
                    string rtnText = ReplaceReferences(ContextId, ValueText, this, scriptEvent.lastEventData.Value);
                    // Resolved text that StrToBoolOrNull cannot read gives null, so the action
                    // returns null and currentState is left unchanged.
                    bv = Tools.StrToBoolOrNull(rtnText);
                }
                if (bv != null)
                {
                    rtn.ReturnType = ActionReturn.eReturnType.VpotEndless;
                    rtn.BoolValue = (bool)bv;
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"vpotendlessAction:Execute [{LogText} vpot endless: {rtn.BoolValue}]");
                    currentState = (bool)bv;
                    return rtn;
                } else {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"vpotendlessAction:Execute [{LogText} cannot determine how to set the vpot endless state]");
                    return null;
                }
            }
        }
        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            // Splits at every colon, so exactly one colon is accepted.
            string[] parameters = actionString.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (parameters.Length == 2)
            {
                ActionType = eAction_Type.VpotEndless;
                var bv = Tools.StrToBoolOrNull(parameters[1]);
                // A literal boolean returns without the debug log written for the other accepted
                // forms.
                if (bv != null)
                {
                    this.BoolValue = (bool)bv;
                    return true;
                } else
                {
                    ValueText = parameters[1].Trim();
                    // Both toggle and #toggle# are accepted, in any letter case.
                    if (ValueText.ToLowerInvariant() == "toggle" || ValueText.ToLowerInvariant() == "#toggle#")
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"vpotendlessAction:Parse [{LogText} Found action {{{actionString}}}]");
                        return true;
                    } else if (ValueReferencedSyntax_failIfNoHash(ValueText, messages, actionString, false))
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"vpotendlessAction:Parse [{LogText} Found action {{{actionString}}}]");
                        return true;
                    } else
                    {
                        ActionTools.Log(LogText, messages, "vpotendlessAction:Parse", $"Something is wrong with the parameter in action {{{actionString}}}");
                        return false;
                    }
                }
            }
            else
            {
                ActionTools.Log(LogText, messages, "vpotendlessAction:Parse", $"Wrong number of parameters in action {{{actionString}}}");
                return false;
            }
        }
    }
}
