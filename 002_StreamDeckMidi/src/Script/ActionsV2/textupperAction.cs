using BarRaider.SdTools;
using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Same as textAction, but the result is flagged IsUpper, so it goes to the upper text slot.
    /// </summary>
    class textupperAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            if (IsBackgroundScript)
            {
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"textupperAction:Execute [{CommandID} ignoring text action since script is run in background]");

                return null;
            }

            try
            {
                // Time code events skip reference replacement and show the formatted time.
                if (scriptEvent.EventType == eEvent_Type.TimeCode)
                {
                    string ok = ReplaceTimeCodeReferences(ValueText).EnsureProperLinefeed();
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"textupperAction:Execute [{CommandID} showing time '{Tools.OnOneRow(ok)}']");
                    return new ActionReturn { ReturnType = ActionReturn.eReturnType.Text, Text = ok, IsUpper = true };
                }

                if (NoneReferenced(ValueText))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"textupperAction:Execute [{CommandID} removing text]");
                    return new ActionReturn { ReturnType = ActionReturn.eReturnType.Text, Text = string.Empty, IsUpper = true };
                }

                // Unlike textAction, this has no explicit string path and always replaces
                // references.
                string ok1 = ReplaceReferences(ContextId, ValueText, this, scriptEvent.lastEventData.Value);
                ok1 = Script_Action.StripDoubleHash(ok1);
                if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"textupperAction:Execute [{CommandID} showing text '{Tools.OnOneRow(ok1)}']");
                return new ActionReturn { ReturnType = ActionReturn.eReturnType.Text, Text = ok1, IsUpper = true };
            }
            catch (System.Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"textupperAction:Execute [{CommandID} failed to build text: {ex.Message}]");
            }
            return null;
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            var arrayCommand = actionString.Split(":".ToCharArray(), 2, System.StringSplitOptions.RemoveEmptyEntries);
            if (arrayCommand.Length == 2)
            {
                ActionType = eAction_Type.TextUpper;
                // Only the outer double quotes are removed. A literal "\n" in the script then
                // becomes a real newline.
                ValueText = arrayCommand[1].Trim('"');
                ValueText = ValueText.Replace("\\n", System.Environment.NewLine);

                // The text is accepted when it is "none" or when its references pass the syntax
                // check, time commands included.
                if (NoneReferenced(ValueText) || ValueReferencedSyntax(ValueText, messages, actionString, IsTimeCommand))
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog)
                        StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"textupperAction:Parse [{CommandID} Found action {{{actionString}}}]");
                    return true;
                }

                ActionTools.Log(CommandID, messages, "textupperAction:Parse", $"Something is wrong with the text field in action {{{actionString}}}");
                return false;
            }

            ActionTools.Log(CommandID, messages, "textupperAction:Parse", $"Wrong number of parameters in action {{{actionString}}}");
            return false;
        }
    }
}
