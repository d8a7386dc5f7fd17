using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System;
using System.Collections.Generic;
using BarRaider.SdTools;
using StreamDeckLogger;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Sets a knob's size. true means full and false means half, and currentState holds the last
    /// size this instance set.
    /// </summary>
    class vpotsizeAction : Script_Action,IAction
    {
        private List<string> knownValues = new List<string>() { "full", "half", "toggle" };
        private bool currentState = false;
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            var ar = new ActionReturn();
            string val = ReplaceReferences(ContextId, this.ValueText, this, scriptEvent.lastEventData.Value);

            // This comparison is case-sensitive, so a reference must resolve to lowercase "full",
            // "half" or "toggle". Any other result returns null without changing the state.
            if (knownValues.Contains(val))
            {
                ar.ReturnType = ActionReturn.eReturnType.VpotSize;
                switch (val)
                {
                    case "full":
                        currentState = true;
                        break;
                    case "half":
                        currentState = false;
                        break;
                    case "toggle":
                        currentState = !currentState;
                        break;
                    default:
                        if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, "vpotsizeAction:Execute [" + LogText + " cannot determine how to set the vpot size]");
                        return null;
                }
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"vpotsizeAction:Execute [{LogText} vpot size: {currentState}]");
                ar.BoolValue = this.currentState;
                return ar;
            }
            else
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, "vpotsizeAction:Execute [" + LogText + " cannot determine how to set the vpot size]");

            }

            return null;
        }

        
        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            string[] parts = actionString.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2)
            {
                this.ActionType = eAction_Type.VpotSize;
                // The value is lowercased here, so literal keywords in any case match knownValues
                // in Execute.
                this.ValueText = parts[1].Trim().ToLowerInvariant();
                if(knownValues.Contains(this.ValueText))
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"vpotsizeAction:Parse [{LogText} Found action {{{actionString}}}]");
                }
                else if (ValueReferencedSyntax_failIfNoHash(ValueText, messages, actionString, false))
                {
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"vpotsizeAction:Parse [{LogText} Found action {{{actionString}}}]");
                }
                else
                {
                    ActionTools.Log(LogText, messages, "vpotsizeAction:Parse", "Something is wrong with the parameter in action {" + actionString + "}");
                    return false;
                }
                
                return true;
            }
            else
            {
                ActionTools.Log(LogText, messages, "vpotsizeAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }
        }
    }
}
