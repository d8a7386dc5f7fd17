using Jint;
using Midi;
using SharpHook.Native;
using StreamDeckLogger;
using StreamDeck_Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using TextCopy;
using static StreamDeckLogger.MyLogger;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Expands references in the stored text and puts the result on the system clipboard.
    /// </summary>
    class savetoclipboardAction : Script_Action, IAction
    {
        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            // Unlike savetofile, lastEventData is dereferenced here without a null check, so an
            // event with no data throws.
            string result = ReplaceReferences(ContextId, ValueText, this, scriptEvent.lastEventData.Value);
            if (ShouldILog) Log("savetocbAction:Execute [" + LogText + " Saving text '" + Tools.OnOneRow(result) + "']");
            ClipboardService.SetText(result);
            return null;
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            string[] paramParts = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (paramParts.Length == 2)
            {
                ActionType = eAction_Type.SaveToClipboard;
                // Trim removes every leading and trailing quote character, not just one enclosing
                // pair.
                ValueText = paramParts[1].Trim('"');   // Remove enclosing quotes
                // A literal backslash-n in the script becomes a real line break in the clipboard
                // text.
                ValueText = ValueText.Replace("\\n", Environment.NewLine);
                if (ValueReferencedSyntax(ValueText, messages, actionString, IsTimeCommand))
                {
                    if (ShouldILog) Log("savetocbAction:Parse [" + LogText + " Found action {" + actionString + "}]");
                    return true;
                }
                ActionTools.Log(LogText, messages, "savetocbAction:Parse", "Something is wrong with the text field in action {" + actionString + "}");
                return false;
            }
            ActionTools.Log(LogText, messages, "savetocbAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
            return false;
        }
    }
}
