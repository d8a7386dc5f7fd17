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
    /// Script action that loads a layout file or restores the default layout. BoolValue carries the
    /// reset flag through to the return.
    /// </summary>
    internal class layoutAction : Script_Action, IAction
    {
        #region Execution

        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config,
                                    List<String> eventChain = null)
        {
            try
            {
                // Checked before resolving references, and again on the resolved text below, since
                // a reference may itself evaluate to none or default.
                if (NoneReferenced(Path) || TagReferenced("default", Path))
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log("layoutAction:Execute [" + LogText + " restoring default layout]");

                    // An empty Path in the return signals that the default layout should be
                    // restored.
                    return new ActionReturn { ReturnType = ActionReturn.eReturnType.Layout, Path = String.Empty, BoolValue = BoolValue };
                }

                string layoutFilepath = ReplaceReferences(ContextId, Path, this, scriptEvent.lastEventData?.Value);
                layoutFilepath = Tools.ReplaceKnownPaths(layoutFilepath, true);
                layoutFilepath = Tools.FixSeparators(layoutFilepath);
                layoutFilepath = layoutFilepath.Trim();

                if (NoneReferenced(layoutFilepath) || TagReferenced("default", layoutFilepath))
                {
                    if (MyLogger.ShouldILogLevel2) MyLogger.Log("layoutAction:Execute [" + LogText + " restoring default layout]");

                    return new ActionReturn { ReturnType = ActionReturn.eReturnType.Layout, Path = String.Empty, BoolValue = BoolValue };
                }

                if (MyLogger.ShouldILogLevel2) MyLogger.Log($"layoutAction:Execute [{LogText} loading layout file '{layoutFilepath}']");

                return new ActionReturn { ReturnType = ActionReturn.eReturnType.Layout, Path = layoutFilepath, BoolValue = BoolValue };
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.ERROR, $"layoutAction:Execute [{LogText} Exception '{ex}']");
            }

            return new ActionReturn { ReturnType = ActionReturn.eReturnType.SendResult, SendResult = false };
        }

        #endregion

        #region Parsing

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            string[] paramsArr = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);

            if (paramsArr.Length == 2)
            {
                ActionType = eAction_Type.Layout;

                string layoutFilepath = paramsArr[1];

                // A second comma part counts as the reset flag only when it is tagged "reset";
                // otherwise the whole text, commas included, stays the path.
                paramsArr = paramsArr[1].Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                if (paramsArr.Length == 2)
                {
                    BoolValue = TagReferenced("reset", paramsArr[1]);
                    layoutFilepath = BoolValue ? paramsArr[0] : layoutFilepath;
                }

                // Surrounding quotes are stripped here, unlike in launchAction, which keeps them.
                Path = Tools.ReplaceKnownPaths(layoutFilepath.Trim('"'), true);
                Path = Tools.FixSeparators(Path);

                if (NoneReferenced(Path) || ValueReferencedSyntax(Path, messages, actionString))
                {
                    if (MyLogger.ShouldILog) MyLogger.Log($"layoutAction:Parse [{LogText} Found action {{{actionString}}}]");
                    return true;
                }

                ActionTools.Log(LogText, messages, "layoutAction:Parse",
                                "Something is wrong with the path in action {" + actionString + "}");
                return false;
            }

            ActionTools.Log(LogText, messages, "layoutAction:Parse",
                            "Wrong number of parameters in action {" + actionString + "}");
            return false;
        }

        internal override bool AllowNoneWithoutHash => true;

        #endregion
    }
}
