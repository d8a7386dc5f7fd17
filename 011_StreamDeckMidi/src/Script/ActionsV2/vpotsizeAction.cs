/*
 * Sets a pot's size and returns it as a VpotSize ActionReturn whose BoolValue is true for full and
 * false for half. Parse lower-cases the parameter and accepts full, half, toggle or a
 * hash-delimited reference. Execute resolves ValueText through ReplaceReferences, literal words
 * included, and compares the result against the same word list. currentState keeps the last size
 * for each instance so toggle alternates.
 */
using BarRaider.SdTools;
using BarRaider.SdTools.Wrappers;
using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using static StreamDeck_Midi.Script.ActionsV2.vpotsizeAction;

namespace StreamDeck_Midi.Script.ActionsV2
{
    internal class vpotsizeAction : Script_Action, IAction
    {
        private bool currentState = false;
        /// <summary>
        /// Lower-case words; Execute's lookup is case-sensitive, so the resolved text must match
        /// exactly.
        /// </summary>
        private List<string> knownValues = new List<string>() { "full", "half", "toggle" };

        public ActionReturn Execute(string ContextId, Midi.Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            var rtn = new ActionReturn();
            string ourVal = ReplaceReferences(ContextId, ValueText, this, scriptEvent.lastEventData.Value);
            // Unknown resolved text returns null and leaves currentState as it was.
            if (knownValues.Contains(ourVal))
            {
                rtn.ReturnType = ActionReturn.eReturnType.VpotSize;
                switch (ourVal)
                {
                    case "full": currentState = true; break;
                    case "half": currentState = false; break;
                    // Example: starting at half (false), toggle gives full, and a second toggle
                    // gives half again.
                    case "toggle": currentState = !currentState; break;
                    default:
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"vpotsizeAction:Execute [{LogText} cannot determine how to set the vpot size]");
                        return null;
                }
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"vpotsizeAction:Execute [{LogText} vpot size: {currentState}]");
                rtn.BoolValue = currentState;
                return rtn;
            } else {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"vpotsizeAction:Execute [{LogText} cannot determine how to set the vpot size]");
                return null;
            }
        }
        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            // Splits at every colon, so exactly one colon is accepted.
            string[] parameters = actionString.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (parameters.Length == 2)
            {
                ActionType = eAction_Type.VpotSize;
                // Trimmed and lower-cased here so " Full " or "HALF" parse as known words.
                ValueText = parameters[1].Trim().ToLowerInvariant();
                if (knownValues.Contains(ValueText))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"vpotsizeAction:Parse [{LogText} Found action {{{actionString}}}]");
                    return true;
                } else if (ValueReferencedSyntax_failIfNoHash(ValueText, messages, actionString, false))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"vpotsizeAction:Parse [{LogText} Found action {{{actionString}}}]");
                    return true;
                }
                else
                {
                    ActionTools.Log(LogText, messages, "vpotsizeAction:Parse", $"Something is wrong with the parameter in action {{{actionString}}}");
                    return false;
                }
            }
            else
            {
                ActionTools.Log(LogText, messages, "vpotsizeAction:Parse", $"Wrong number of parameters in action {{{actionString}}}");
                return false;
            }
        }
    }
}
