/*
 * Parses and runs a script action that sends a MIDI system-exclusive message. Parse keeps the text
 * after the first colon, with surrounding quotes trimmed, in both Sysex and ValueText. Execute
 * resolves references in ValueText against the latest event's value, hands the result to the
 * connection's Send_SysEx, and returns a SendResult telling whether the send succeeded.
 */
using BarRaider.SdTools;
using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using StreamDeckLogger;
using System;

namespace StreamDeck_Midi.Script.ActionsV2
{
    class sysexAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string>? eventChain = null)
        {
            // Quoted strings are preserved and escaped quotes converted during reference
            // replacement, so literal quoted parts of the message survive; the discarded out value
            // is not needed for sending.
            var value = ReplaceReferences(ContextId, ValueText, this, scriptEvent.lastEventData.Value, out _, preserveQuotedString: true, convertEscapedQuotes: true);

            if (MyLogger.ShouldILogLevel2) MyLogger.Log(TracingLevel.DEBUG, $"sysexAction:Execute [{LogText} sending Sysex '{value}']");

            // eventChain and CommandID are forwarded unchanged to the connection together with the
            // resolved message text.
            bool sendResult = midiConnection.Send_SysEx(value, eventChain, CommandID);
            return new ActionReturn()
            {
                ReturnType = ActionReturn.eReturnType.SendResult,
                SendResult = sendResult
            };
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            // Splitting into at most two parts keeps later colons in the message, so "x:ab:cd"
            // gives "x" and "ab:cd"; with RemoveEmptyEntries, "x:" yields one part and is rejected
            // below.
            string[] parts = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 2)
            {
                ActionType = eAction_Type.Sysex;
                Sysex = parts[1].Trim('"');
                ValueText = Sysex;
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"sysexAction:Parse [{LogText} Found action {{{actionString}}}]");
                return true;
            }
            else
            {
                ActionTools.Log(LogText, messages, "sysexAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }
        }
    }
}
