using StreamDeckLogger;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.Events
{
    /// <summary>
    /// Dial trigger filtered by turn direction, by whether the dial is pressed, and by a value
    /// range or threshold crossing.
    /// </summary>
    internal class rotateEvent : IDialEvent
    {
        internal bool TriggerLeft = false;
        internal bool TriggerRight = false;
        internal bool WhilePressed = false;
        internal bool WhileNotPressed = false;

        /// <summary>
        /// These hold the last matching rotation for SetBuiltinVariables; every check resets them,
        /// so a failed check publishes nothing.
        /// </summary>
        private int Tics = 0;
        private int Value = 0;
        private bool ValuesPresent = false;

        public override bool IsFulfilled(string ContextId, bool isPressed, int tic, int tapX, int tapY)
        {
            Tics = 0; Value = 0; ValuesPresent = false;
            if (isPressed && !WhilePressed) return false;
            if (!isPressed && !WhileNotPressed) return false;
            // Crossings need a previous value taken at the moment of rotation, so IsFulfilled
            // never fires for transition events.
            if (EventData.IsTransitionEvent) return false;

            ControllerValue info = ValueController.GetValue(ContextId);
            bool isFullfilled = false;
            if (info.Value >= EventData.ValueInt && info.Value <= EventData.HighValueInt) isFullfilled = true;

            if (isFullfilled) { Tics = 0; Value = info.Value; ValuesPresent = true; }
            return isFullfilled;
        }

        public override bool WillTriggerCommand(string ContextId, bool isPressed, int ticks, int tapX, int tapY)
        {
            Tics = 0; Value = 0; ValuesPresent = false;
            if (isPressed && !WhilePressed) return false;
            if (!isPressed && !WhileNotPressed) return false;
            // A tick count of zero passes both direction checks.
            if (ticks < 0 && !TriggerLeft) return false;
            if (ticks > 0 && !TriggerRight) return false;

            ControllerValue info = ValueController.GetValue(ContextId);
            bool isFullfilled = false;
            if (EventData.IsTransitionEvent)
            {
                if (EventData.IsTransitionUp)
                {
                    if (info.PreviousValue < EventData.ValueInt && info.Value >= EventData.ValueInt) isFullfilled = true;
                }
                else if (EventData.IsTransitionDown)
                {
                    if (info.PreviousValue > EventData.ValueInt && info.Value <= EventData.ValueInt) isFullfilled = true;
                }
            }
            else
            {
                if (info.Value >= EventData.ValueInt && info.Value <= EventData.HighValueInt) isFullfilled = true;
            }

            if (isFullfilled) { Tics = ticks; Value = info.Value; ValuesPresent = true; }
            return isFullfilled;
        }

        public override void SetBuiltinVariables(string ContextId, string CommandId)
        {
            if (!ValuesPresent) return;

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"rotateEvent:SetBuiltinVariables [{LogText} tics=({Tics}), value=({Value})]");
            VariableController.AddReferenceVariable(CommandId, "e_tics", Tics);
            VariableController.AddReferenceVariable(CommandId, "e_value", Value);
            VariableController.AddReferenceVariable(CommandId, "e_rotatevalue", Value);
        }

        public override void SetValueVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {

            if (!ValuesPresent) return;

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"rotateEvent:SetValueVariables [{LogText} value=({Value})]");
            VariableController.AddValueVariable(CommandId, VariableController.ValueValue, Value);
        }

        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            EventType = eEvent_Type.Rotate;
            OriginalString = eventString;
            string[] commands = eventString.Split(":,".ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);

            TriggerLeft = false;
            TriggerRight = false;
            WhilePressed = false;
            WhileNotPressed = false;

            EventData.Value = 0;
            // With no numbers given, the range is 0..int.MaxValue, so every value matches.
            EventData.HighValue = int.MaxValue;

            bool parsedOK = false;
            if (commands.Length == 1)
            {
                TriggerLeft = true;
                TriggerRight = true;
                WhilePressed = true;
                WhileNotPressed = true;
                parsedOK = true;
            }
            else if (commands.Length == 2)
            {
                // With one parameter, direction letters are tried first, silently; if none are
                // found, it is parsed as a number range.
                if (Getdirection(commands[1], ContextId, eventString, messages, mustBe: false))
                {
                    parsedOK = true;
                }
                else if (GetNumbers(commands[1], ContextId, eventString, messages, mustBe: true))
                {
                    TriggerLeft = true;
                    TriggerRight = true;
                    WhilePressed = true;
                    WhileNotPressed = true;
                    parsedOK = true;
                }
            }
            else if (commands.Length == 3)
            {
                if (Getdirection(commands[1], ContextId, eventString, messages, mustBe: true))
                {
                    if (GetNumbers(commands[2], ContextId, eventString, messages, mustBe: true))
                    {
                        parsedOK = true;
                    }
                }
            }

            if (parsedOK)
            {
                if (IsBackgroundScript)
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"rotateEvent:Parse [{LogText} Found event ({OriginalString}), but the event will not work since it is in a background script.]");
                }
                else
                {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"rotateEvent:Parse [{LogText} Found event ({eventString})]");
                }
                return true;
            }
            else
            {
                EventTools.Log(LogText, messages, "rotateEvent:Parse", "Cannot understand parameters in event (" + eventString + ")");
                return false;
            }
        }

        private bool GetNumbers(string part, string contextId, string eventString, List<string> messages, bool mustBe)
        {

            // Values may go up to 0x3FFF, far wider than a 7-bit MIDI value.
            EventTools.SplitEntry(part, 0x3FFF, out int value, out int hvalue, out bool isTransitionUp, out bool isTransitionDown, out string otherErr, out string err, out _);
            // When mustBe is false, errors are ignored and whatever values were parsed are stored.
            if ((!string.IsNullOrEmpty(err) || !string.IsNullOrEmpty(otherErr)) && mustBe)
            {
                messages.Add($"Event {eventString} {err}");
                return false;
            }

            EventData.Value = value;
            EventData.HighValue = hvalue;
            EventData.IsTransitionDown = isTransitionDown;
            EventData.IsTransitionUp = isTransitionUp;
            return true;
        }

        private bool Getdirection(string part, string ContextId, string eventString, List<string> messages, bool mustBe)
        {

            TriggerLeft = part.ToLowerInvariant().Contains("l");
            TriggerRight = part.ToLowerInvariant().Contains("r");
            WhilePressed = part.ToLowerInvariant().Contains("p");
            WhileNotPressed = part.ToLowerInvariant().Contains("n");
            if (!TriggerLeft && !TriggerRight && !WhilePressed && !WhileNotPressed)
            {
                if (mustBe) EventTools.Log(LogText, messages, "rotateEvent:Parse", "Allowed parameters in event (" + eventString + ") are \'l\', \'r\', \'n\' and \'p\'");
                return false;
            }
            else
            {
                // Setting only press letters enables both directions, and setting only direction
                // letters enables both press states.
                if (!TriggerLeft && !TriggerRight)
                {
                    TriggerLeft = true;
                    TriggerRight = true;
                }
                if (!WhilePressed && !WhileNotPressed)
                {
                    WhilePressed = true;
                    WhileNotPressed = true;
                }
                return true;
            }
        }

        public override bool IsSingleTriggerEvent => true;
    }
}
