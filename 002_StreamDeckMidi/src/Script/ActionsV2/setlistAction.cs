using BarRaider.SdTools;
using Jint;
using Midi;
using System.Runtime.InteropServices;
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
    /// Builds a list string and stores it in l_torrenia_list for a later showlist action.
    /// </summary>
    class setlistAction : Script_Action, IAction
    {
        internal override bool AllowNoneWithoutHash { get { return true; } }

        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null)
        {
            try
            {
                // References are expanded twice. A reference can expand to text that itself holds
                // a reference, and the second pass resolves that inner one.
                string text = ReplaceReferences(ContextId, ValueText, this, 0);     // Jump over _ value part of list
                text = ReplaceReferences(ContextId, text, this, 0);     // Finish by expanding references within reference (should only be done for "value" references)

                // Double hashes are stripped only after both expansion passes, so they do not
                // affect reference parsing.
                text = StripDoubleHash(text);
                VariableController.SetStringVariable(ContextId, "l_torrenia_list", text, null);
                return new ActionReturn() { ReturnType = ActionReturn.eReturnType.SendResult, SendResult = true };
            }
            catch (Exception ex)
            {
                if (ShouldILog) Log("setlistAction:Execute [" + LogText + " Exception '" + ex + "']", TracingLevel.WARN);
            }
            // Any exception during expansion or storing gives a false send result instead of
            // propagating.
            return new ActionReturn() { ReturnType = ActionReturn.eReturnType.SendResult, SendResult = false };
        }

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            string[] paramParts = actionString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
            if (paramParts.Length == 2)
            {
                ActionType = eAction_Type.ListOptions;
                ValueText = paramParts[1];
                if (ShouldILog) Log("setlistAction:Parse [" + LogText + " Found action {" + actionString + "}]");
                return true;
            }
            ActionTools.Log(LogText, messages, "setlistAction:Parse", "Wrong number of parameters in action {" + actionString + "}");
            return false;
        }
    }
}
