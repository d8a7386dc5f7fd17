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
    /// Turns a knob's endless mode on or off. currentState belongs to this action instance and
    /// remembers the last value sent, which is what toggle flips.
    /// </summary>
    class vpotendlessAction : Script_Action, IAction
    {
        private bool currentState = false;
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            var ar = new ActionReturn();

            // A literal on/off from Parse is returned as is and does not update currentState, so a
            // later toggle in this instance flips from its own last state.
            if (string.IsNullOrWhiteSpace(ValueText))
            {
                ar.ReturnType = ActionReturn.eReturnType.VpotEndless;
                ar.BoolValue = this.BoolValue;
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"vpotendlessAction:Execute [{LogText} vpot endless: {ar.BoolValue}]");

                return ar;
            }
            
            bool? onoff = null;
            // Toggle flips the state this instance last sent, starting from false, so the first
            // toggle turns endless on.
            if(TagReferenced("toggle", ValueText))
            {
                onoff = !currentState;
            }
            else
            {
                string str = ReplaceReferences(ContextId, this.ValueText, this, scriptEvent.lastEventData.Value);
                // A reference that does not resolve to a boolean gives null, and then no result is
                // returned.
                onoff = Tools.StrToBoolOrNull(str);
            }

            if (onoff.HasValue)
            {
                ar.ReturnType = ActionReturn.eReturnType.VpotEndless;
                ar.BoolValue = onoff.Value;
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"vpotendlessAction:Execute [{LogText} vpot endless: {ar.BoolValue}]");
                currentState = onoff.Value;

                return ar;
            }
            else
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, "vpotendlessAction:Execute [" + LogText + " cannot determine how to set the vpot endless state]");

            }

            return null;
        }

        
        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            string[] parts = actionString.Split(":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2)
            {
                this.ActionType = eAction_Type.VpotEndless;
                bool? onoff = Tools.StrToBoolOrNull(parts[1]);
                if (onoff.HasValue)
                {
                    this.BoolValue = onoff.Value;
                }
                else
                {
                    this.ValueText = parts[1].Trim();
                    // "toggle" is accepted with or without hash signs and in any case.
                    if (ValueText.ToLowerInvariant() == "toggle" || ValueText.ToLowerInvariant() == "#toggle#")
                    {
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"vpotendlessAction:Parse [{LogText} Found action {{{actionString}}}]");
                    }
                    else if (ValueReferencedSyntax_failIfNoHash(ValueText, messages, actionString, false))
                    {
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"vpotendlessAction:Parse [{LogText} Found action {{{actionString}}}]");
                    }
                    else
                    {
                        ActionTools.Log(LogText, messages, "vpotendlessAction:Parse", "Something is wrong with the parameter in action {" + actionString + "}");
                        return false;
                    }
                    
                }

                return true;
            }
            else
            {
                ActionTools.Log(LogText, messages, "vpotendlessAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }
        }
    }
}
