using Midi;
using System;
using System.Collections.Generic;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using BarRaider.SdTools;
using StreamDeckLogger;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Sets the span path shown on a knob. It returns null for background scripts and for buttons
    /// whose type does not contain "Pot" or "knob".
    /// </summary>
    class vpotspanAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            if (this.IsBackgroundScript)
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, "vpotspan:Execute [" + LogText + " ignoring vpot span action since script is run in background]");
                return null;
            }

            // Ignore unless showing on Vpot
            if(ButtonType?.Contains("Pot") == true || ButtonType?.Contains("knob") == true)
            {
                try
                {
                    // A "none" value clears the span by sending the literal path "None".
                    if (NoneReferenced(this.Path))
                    {
                        if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, "vpotspan:Execute [" + LogText + " setting vpot span = None]");
                        return new ActionReturn() { ReturnType = ActionReturn.eReturnType.VpotSpan, Path = "None" };
                    }


                    // The knob's current value is passed to ReplaceReferences, so the path can
                    // depend on that value.
                    int val = GetIntValue(ContextId, 16383);
                    string path = (ReplaceReferences(ContextId, Path, this, val));
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"vpotspan:Execute [{LogText} setting vpot span = '{path}']");
                    return new ActionReturn() { ReturnType = ActionReturn.eReturnType.VpotSpan, Path = path };
                }
                catch
                {
                }
            }
            else
            {
                if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, "vpotspan:Execute [" + LogText + " ignoring vpot span action since it isn't a vpot]");
            }
            return null;
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            try
            {
                // The split is limited to two parts, so the path may itself contain ':'.
                string[] parts = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                {
                    this.ActionType = eAction_Type.VpotSpan;
                    this.Path = parts[1].Trim();

                    if (NoneReferenced(this.Path) || ValueReferencedSyntax(this.Path, messages, actionString, false))
                    {
                        if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"vpotspan:Parse [{LogText} Found action {{{actionString}}}]");

                        return true;
                    }

                    ActionTools.Log(LogText, messages, "vpotspan:Parse", "Something is wrong with the parameter in action {" + actionString + "}");

                    return false;
                }
                else
                {
                    ActionTools.Log(LogText, messages, "vpotspan:Parse", "Wrong number of parameters in action {" + actionString + "}");

                    return false;
                }
            }
            catch
            {
            }

            return false;
        }
    }
}
