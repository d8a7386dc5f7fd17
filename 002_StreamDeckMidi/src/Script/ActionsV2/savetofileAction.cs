using BarRaider.SdTools;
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
using System.Linq;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Writes expanded text to a file. Parse expects three comma-separated parameters: mode, path
    /// and text.
    /// </summary>
    class savetofileAction : Script_Action, IAction
    {
        /// <summary>
        /// Mode names are compared after lowercasing, so "Append" and "R" are also valid.
        /// </summary>
        private List<string> ValidFileActions = new List<string>() { "a", "append", "r", "replace" };

        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            string fileAction = ReplaceReferences(ContextId, ValueText, this, scriptEvent.lastEventData?.Value);
            bool append = (fileAction.ToLower() == "a" || fileAction.ToLower() == "append");
            if (!ValidFileActions.Contains(fileAction.ToLower()))
            {
                if (ShouldILog) Log("savetofileAction:Execute [" + LogText + " Invalid file action '" + fileAction + "', assuming 'append']", TracingLevel.WARN);
                // An unknown mode falls back to append, so existing file content is never replaced
                // by mistake.
                append = true;
            }

            string text = ReplaceReferences(ContextId, StringValue, this, scriptEvent.lastEventData?.Value);
            string path = ReplaceReferences(ContextId, Path, this, scriptEvent.lastEventData?.Value);
            // Known path placeholders are expanded before separators are normalised and whitespace
            // is trimmed, so the trim also covers expanded text.
            path = Tools.ReplaceKnownPaths(path, true);
            path = Tools.FixSeparators(path, false);
            path = path.Trim();
            if (ShouldILog)
            {
                if (append)
                    Log("savetofileAction:Execute [" + LogText + " Appending text '" + Tools.OnOneRow(text) + "' to file '" + path + "']");
                else
                    Log("savetofileAction:Execute [" + LogText + " Replacing file '" + path + "' with text '" + Tools.OnOneRow(text) + "']");
            }

            // Write failures such as a missing directory or a locked file are only logged. The
            // action always returns null.
            try
            {
                if (append)
                    File.AppendAllText(path, text);
                else
                    File.WriteAllText(path, text);

            }
            catch (Exception ex)
            {
                if (ShouldILog) Log("savetofileAction:Execute [" + LogText + " Exception '" + ex + "']", TracingLevel.WARN);
            }

            return null;
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            string[] paramParts = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (paramParts.Length != 2)
            {
                ActionTools.Log(LogText, messages, "savetofileAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }

            // The split is limited to three parts, so commas in the text part are kept. Commas in
            // the mode or path are not, because the path is the second field.
            paramParts = paramParts[1].Split(",".ToCharArray(), 3, StringSplitOptions.RemoveEmptyEntries);
            if (paramParts.Length != 3)
            {
                ActionTools.Log(LogText, messages, "savetofileAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
                return false;
            }

            ActionType = eAction_Type.SaveToFile;

            ValueText = paramParts[0].Trim('"');   // Remove enclosing quotes
            Path = paramParts[1].Trim('"');   // Remove enclosing quotes
            StringValue = paramParts[2].Trim('"');   // Remove enclosing quotes

            // Only the mode and text are syntax-checked. The path gets no check.
            if (ValueReferencedSyntax(ValueText, messages, actionString, IsTimeCommand) && ValueReferencedSyntax(StringValue, messages, actionString, IsTimeCommand))
            {
                if (ShouldILog) Log("savetofileAction:Parse [" + LogText + " Found action {" + actionString + "}]");
                return true;
            }

            ActionTools.Log(LogText, messages, "savetofileAction:Parse", "Something is wrong with the text field in action {" + actionString + "}");
            return false;
        }
    }
}
