using StreamDeckLogger;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// Fires on key release, optionally limited to releases after the dial was rotated ("r") or not
    /// rotated ("n").
    /// </summary>
    internal class releaseEvent : IButtonEvent
    {
        internal bool TriggerWhenRotated;
        internal bool TriggerWhenNotRotated;

        public bool WillTriggerCommand(string ContextId, bool isRotated)
        {
            // Single & is a non-short-circuit AND on bools; the result equals &&.
            if (TriggerWhenRotated & isRotated) return true;
            else if (TriggerWhenNotRotated && !isRotated) return true;
            else return false;
        }

        internal override bool IsFulfilled(string contextID, bool keyIsPressed, bool? dialIsRotated = null, uint? state = null)
        {
            // A null dialIsRotated counts as a match for both the rotated and the not-rotated
            // modes.
            if (keyIsPressed && TriggerWhenRotated && (dialIsRotated ?? true)) return true;
            if (keyIsPressed && TriggerWhenNotRotated && (!dialIsRotated ?? true)) return true;
            return false;
        }

        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            EventType = eEvent_Type.Release;
            OriginalString = eventString;

            // With no parameter, both modes are enabled, so any release fires.
            string[] commands = eventString.Split(":".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);
            if (commands.Length > 1)
            {
                // Letters are matched anywhere in the parameter, so "rn" enables both modes and
                // other characters are ignored.
                TriggerWhenRotated = commands[1].ToLowerInvariant().Contains("r");
                TriggerWhenNotRotated = commands[1].ToLowerInvariant().Contains("n");

                if (!TriggerWhenRotated && !TriggerWhenNotRotated)
                {
                    EventTools.Log(LogText, messages, "releaseEvent:Parse", "Parameter in event {" + eventString + "} should be 'n' or 'r'");
                    return false;
                }
            }
            else
            {
                TriggerWhenRotated = true;
                TriggerWhenNotRotated = true;
            }

            if (IsBackgroundScript)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"releaseEvent:Parse [{LogText} Found event ({OriginalString}), but the event will not work since it is in a background script.]");
            }
            else
            {
                if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"releaseEvent:Parse [{LogText} Found event ({OriginalString})]");
            }
            return true;
        }

        public override void SetBuiltinVariables(string ContextId, string CommandId, bool isPressed, bool isRotated)
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"releaseEvent:SetBuiltinVariables [{LogText} rotated=({isRotated})]");
            VariableController.AddReferenceVariable(CommandId, "e_rotated", isRotated ? "yes" : "no");
        }

        public override bool IsSingleTriggerEvent => true;
    }
}
