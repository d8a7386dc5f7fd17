using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.ActionsV2;
using StreamDeck_Midi.Script.EventsV2;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Reflection.PortableExecutable;
using System.Runtime.Intrinsics.X86;
using System.Text.Json;
using Midi.Enums;

namespace StreamDeck_Midi.Script.ActionsV2
{
    class avoidfaderAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Midi.Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
 
            // Background scripts have no control to apply this to, so the action does nothing and
            // returns null.
            if (IsBackgroundScript)
            {
                if(StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "avoidfader:Execute [" + CommandID + " ignoring avoidfader action since script is run in background]");
                return null;
            }

            // Only controls whose ButtonType contains "fader", in any case, take this action; for
            // all others it returns null.
            if(ButtonType?.ToLower().Contains("fader") ?? false)
            {
                try
                {
                    // The "None" keyword is returned as the literal path "None" without resolving
                    // any reference.
                    if (NoneReferenced(Path, false))
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "avoidfader:Execute [" + CommandID + " setting avoidfader = None]");
                        return new ActionReturn() { ReturnType = ActionReturn.eReturnType.AvoidFader, Path = "None" };
                    }

                    // The value used for references is bounded by HighRange, the 14-bit maximum of
                    // 16383, not by the 7-bit 127.
                    int value = GetIntValue(ContextId, ActionTools.HighRange);
                    string path = ReplaceReferences(ContextId, Path, this, value);


                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"avoidfader:Execute [{CommandID} setting avoidfader = '{path}']");
                    return new ActionReturn() { ReturnType = ActionReturn.eReturnType.AvoidFader, Path = path };
                }
                catch (Exception ex) { StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.ERROR, $"avoidfader:Execute [{CommandID} failed to resolve avoidfader path: {ex.Message}]"); }

            }
            else
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, "avoidfader:Execute [" + CommandID + " ignoring avoidfader action since it isn't a fader]");
            }
            return null;

        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {

            try
            {
                // Splits only on ':', so a path containing ',' stays whole.
                string[] split = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);


                if (split.Length == 2)
                {

                    ActionType = eAction_Type.AvoidFader;

                    Path = split[1].Trim();
               
                    // The parameter must be the None keyword or valid value-reference syntax;
                    // anything else is rejected.
                    if (NoneReferenced(Path, false) || ValueReferencedSyntax(Path,messages, actionString, false))
                    {
                        if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.INFO, $"avoidfader:Parse [{CommandID} Found action {{{actionString}}}]");
                        return true;
                    }
                    ActionTools.Log(CommandID, messages, "avoidfader:Parse", "Something is wrong with the parameter in action {" + actionString + "}");

                }
                else
                {
                    ActionTools.Log(CommandID, messages, "avoidfader:Parse", "Wrong number of parameters in action {" + actionString + "}");
                }

                return false;
            }
            catch { return false; }

        }
    }
}
