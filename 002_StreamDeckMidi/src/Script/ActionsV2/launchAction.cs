using System;
using System.Collections.Generic;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System.IO;
using BarRaider.SdTools;
using Midi;
using StreamDeckLogger;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Script action that launches a file with optional parameters. The path and parameters may
    /// hold references that are resolved at execution time.
    /// </summary>
    internal class launchAction : Script_Action, IAction
    {
        #region Execution

        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config,
                                    List<String> eventChain = null)
        {
            try
            {
                // Each part is resolved, then known path names are expanded and separators fixed,
                // in that order, so that expanded paths also get fixed separators.
                string execPath = ReplaceReferences(ContextId, Path, this, scriptEvent.lastEventData?.Value);
                execPath = Tools.ReplaceKnownPaths(execPath, true);
                execPath = Tools.FixSeparators(execPath);
                execPath = execPath.Trim();

                string execParams = ReplaceReferences(ContextId, ValueText, this, scriptEvent.lastEventData?.Value);
                execParams = Tools.ReplaceKnownPaths(execParams, true);
                execParams = Tools.FixSeparators(execParams);
                execParams = execParams.Trim();

                if (MyLogger.ShouldILogLevel2) MyLogger.Log($"launchAction:Execute [{LogText} launching file '{execPath}' with parameters '{execParams}']");

                bool result = ActionTools.LaunchFile(execPath, execParams, LogText, "launchAction:Execute");

                return new ActionReturn { ReturnType = ActionReturn.eReturnType.SendResult, SendResult = result };
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, $"launchAction:Execute [{LogText} Exception '{ex}']");
            }

            // Reached only after an exception, and reported as a failed send instead of null.
            return new ActionReturn { ReturnType = ActionReturn.eReturnType.SendResult, SendResult = false };
        }

        #endregion

        #region Parsing

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            // The limit of 2 keeps colons in the path, for example "C:\x.exe", inside the second
            // part.
            string[] paramsArr = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);

            if (paramsArr.Length == 2)
            {
                ActionType = eAction_Type.Launch;

                Path = paramsArr[1].Trim();
                ValueText = String.Empty;

                // A quoted path may contain commas; everything after the closing quote is treated
                // as parameters. For example "\"a,b.exe\" -x" gives path "\"a,b.exe\"" and
                // parameters "-x".
                if (Path.StartsWith("\""))
                {
                    int pos = Path.IndexOf('"', 1);

                    if (pos != -1 && pos + 1 < Path.Length)
                    {
                        ValueText = Path.Substring(pos + 1).Trim(" ,".ToCharArray());
                        Path = Path.Substring(0, pos + 1).Trim(" ,".ToCharArray());
                    }
                }
                else
                {
                    // An unquoted path ends at its first comma, so it cannot contain one.
                    int pos = Path.IndexOf(",");

                    if (pos != -1 && pos + 1 < Path.Length)
                    {
                        ValueText = Path.Substring(pos + 1).Trim(" ,".ToCharArray());
                        Path = Path.Substring(0, pos).Trim(" ,".ToCharArray());
                    }

                    // Quoted here so that Path is always quoted after parsing, in both branches.
                    Path = "\"" + Path + "\"";
                }

                if (ValueReferencedSyntax(Path, messages, actionString) && ValueReferencedSyntax(ValueText, messages, actionString))
                {
                    if (MyLogger.ShouldILog) MyLogger.Log($"launchAction:Parse [{LogText} Found action {{{actionString}}}]");
                    return true;
                }

                ActionTools.Log(LogText, messages, "launchAction:Parse",
                                "Something is wrong with the paremeters in action {" + actionString + "}");
                return false;

            }

            ActionTools.Log(LogText, messages, "launchAction:Parse",
                            "Wrong number of parameters in action {" + actionString + "}");
            return false;
        }

        internal override bool AllowNoneWithoutHash => true;

        #endregion
    }
}
