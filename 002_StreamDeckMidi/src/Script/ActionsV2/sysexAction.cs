using BarRaider.SdTools;
using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Action that sends a raw system-exclusive message whose text may contain references resolved
    /// at trigger time.
    /// </summary>
    class sysexAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            // References are resolved on every run, so the bytes sent can follow the value of the
            // event that triggered the script.
            string test = ReplaceReferences(
                ContextId, 
                ValueText, 
                this,
                scriptEvent.lastEventData.Value, out _, true, true
                );
   
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"sysexAction:Execute [{LogText} sending Sysex '{test}']");
            // The send result is passed back to the caller rather than logged here.
            bool sendMidiResult = midiConnection.Send_SysEx(test, eventChain, CommandID);

            return new ActionReturn { ReturnType = ActionReturn.eReturnType.SendResult, SendResult = sendMidiResult };
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            // Splitting on the first colon only keeps any later colons inside the message text.
            var arrayCommand = actionString.Split(":".ToCharArray(), 2, System.StringSplitOptions.RemoveEmptyEntries);
            if (arrayCommand.Length == 2)
            {
                ActionType = eAction_Type.Sysex;
                // Surrounding double quotes are removed, but inner quotes are kept.
                Sysex = arrayCommand[1].Trim('"');
                ValueText = Sysex;

                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"sysexAction:Parse [{LogText} Found action {{{actionString}}}]");

                return true;
            }

            ActionTools.Log(LogText, messages, "sysexAction:Parse", $"Wrong number of parameters in action {{{actionString}}}");
            return false;
        }
    }
}
