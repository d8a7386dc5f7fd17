using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using BarRaider.SdTools;
using Midi;
using Midi.Messages;
using Newtonsoft.Json.Linq;
using StreamDeck_Midi.Script;
using static StreamDeck_Midi.Script.EventsV2.EventTools;

namespace StreamDeck_Midi.Script.EventsV2
{
    /// <summary>
    /// Dial rotate event, filtered by a bit mask over direction and press state, and by a value
    /// condition in the range 0..16383.
    /// </summary>
    internal class rotateEvent: IDialEvent
    {
        private const int LEFT = 1;
        private const int RIGHT = 2;
        private const int PRESSED = 4;
        private const int NOT_PRESSED = 8;
        /// <summary>
        /// ALL equals 15, meaning any direction and either press state.
        /// </summary>
        private const int ALL = LEFT | RIGHT | PRESSED | NOT_PRESSED;

        private int Tics = 0;
        private int Value = 0;
        private bool ValuesPresent = false;

        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            EventType = eEvent_Type.Rotate;
            OriginalString = eventString;
            // Defaults apply before the parameters are parsed: any direction, any press state, and
            // any value ("*").
            Characteristics_Control = BuildFixedMaskCharacteristics(ALL, "lrpn");
            Characteristics_Value = Validate_Characteristics("*", 16383, true, true, false);

            // Splits on both ':' and ','; for example, "rotate:lp,10" gives 3 parts, meaning a
            // direction token and a value token.
            string[] parts = eventString.Split(":,".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            int extraParts = parts.Length - 1;
            if (extraParts <= 0)
            {
                // no extra parameters -> keep the defaults
            }
            else if (extraParts == 1)
            {
                string token = parts[1].Trim();
                bool handled = false;
                if (token.StartsWith("@"))
                {
                    handled = TryParseValueToken(token);
                }
                else
                {
                    // A single token made only of l, r, p and n is read as a direction first, and
                    // is then retried as a value.
                    if (LooksLikeDirection(token))
                    {
                        handled = TryParseDirectionToken(token);
                    }
                    if (!handled)
                    {
                        handled = TryParseValueToken(token);
                        if (!handled && LooksLikeDirection(token))
                            handled = TryParseDirectionToken(token);
                    }
                }

                if (!handled)
                {
                    messages.Add($"Event {eventString} cannot parse parameter '{token}'");
                    return false;
                }
            }
            else if (extraParts == 2)
            {
                string directionToken = parts[1].Trim();
                string valueToken = parts[2].Trim();
                if (!TryParseDirectionToken(directionToken))
                {
                    messages.Add($"Event {eventString} invalid direction '{directionToken}' (expected combination of l,r,p,n or @var)");
                    return false;
                }
                if (!TryParseValueToken(valueToken))
                {
                    messages.Add($"Event {eventString} invalid value '{valueToken}'");
                    return false;
                }
            }
            else
            {
                messages.Add("Event " + eventString + " has too many parameters");
                return false;
            }

            if (IsBackgroundScript)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"rotateEvent:Parse [{LogText} Found event ({OriginalString}), but it will not work in a background script.]");
                
            }
            else
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"rotateEvent:Parse [{LogText} Found event ({eventString})]");
            }

            return true;
        }

        /// <summary>
        /// True only when every character is one of l, r, p or n and the token is not blank.
        /// </summary>
        private static bool LooksLikeDirection(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return false;
            bool hasDirChar = false;
            string lower = token.ToLowerInvariant();
            foreach (char c in lower)
            {
                if ("lrpn".IndexOf(c) >= 0)
                {
                    hasDirChar = true;
                }
                else
                    return false;
            }
            return hasDirChar;
        }

        private Event_characteristics BuildFixedMaskCharacteristics(int mask, string original) => new Event_characteristics
        {
            EventString = original,
            OriginalString = original,
            lowValue = mask,
            highValue = mask
        };

        private bool TryParseDirectionToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return false;
            if (token.StartsWith("@"))
            {
                var varChar = Validate_Characteristics(token, null, false, false, false);
                if (!string.IsNullOrEmpty(varChar.message)) return false;
                Characteristics_Control = varChar;
                return true;
            }

            string lower = token.ToLowerInvariant();
            if (!LooksLikeDirection(lower))
                return false;

            int mask = 0;
            if (lower.Contains("l")) mask |= LEFT;
            if (lower.Contains("r")) mask |= RIGHT;
            if (lower.Contains("p")) mask |= PRESSED;
            if (lower.Contains("n")) mask |= NOT_PRESSED;

            // ensure there is at least one rotation and one pressed selector
            if ((mask & (LEFT | RIGHT)) == 0) mask |= (LEFT | RIGHT);
            if ((mask & (PRESSED | NOT_PRESSED)) == 0) mask |= (PRESSED | NOT_PRESSED);

            Characteristics_Control = BuildFixedMaskCharacteristics(mask, token);
            return true;
        }

        private bool TryParseValueToken(string token)
        {
            var valueChar = Validate_Characteristics(token, 16383, true, true, false);
            if (!string.IsNullOrEmpty(valueChar.message)) return false;
            Characteristics_Value = valueChar;
            return true;
        }

        private int ResolveDirectionMask()
        {
            if (Characteristics_Control?.isVariableReference ?? false)
            {
                string varName = Characteristics_Control.lowValue?.ToString();
                if (string.IsNullOrWhiteSpace(varName)) return 0;
                // A variable holding a number is taken as a mask; any other value is scanned for
                // the letters l, r, p and n.
                object varValue = VariableController.GetVariable(ContextID, varName);
                if (varValue == null) return 0;
                if (varValue is int i) return NormalizeMask(i);
                if (varValue is decimal d) return NormalizeMask((int)d);
                string s = varValue.ToString()?.ToLowerInvariant() ?? string.Empty;
                int mask = 0;
                if (s.Contains("l")) mask |= LEFT;
                if (s.Contains("r")) mask |= RIGHT;
                if (s.Contains("p")) mask |= PRESSED;
                if (s.Contains("n")) mask |= NOT_PRESSED;
                return NormalizeMask(mask);
            }

            if (Characteristics_Control?.lowValue is int fixedMask)
                return NormalizeMask(fixedMask);
            if (Characteristics_Control?.lowValue is decimal fixedDecimalMask)
                return NormalizeMask((int)fixedDecimalMask);

            return ALL;
        }

        /// <summary>
        /// Fills any empty axis, then drops bits above 15; for example, 0 becomes 15 and 1 becomes
        /// 13.
        /// </summary>
        private static int NormalizeMask(int mask)
        {
            if ((mask & (LEFT | RIGHT)) == 0) mask |= (LEFT | RIGHT);
            if ((mask & (PRESSED | NOT_PRESSED)) == 0) mask |= (PRESSED | NOT_PRESSED);
            return mask & ALL;
        }

        public bool PressAllowed(bool isPressed)
        {
            int mask = ResolveDirectionMask();
            // After normalisation the mask is never 0, so this line guards only the raw variable
            // results.
            if (mask == 0) return false;
            if (isPressed && (mask & PRESSED) == 0) return false;
            if (!isPressed && (mask & NOT_PRESSED) == 0) return false;
            return true;
        }

        public bool DirectionAllowed(int ticks)
        {
            // Zero ticks, for example a button press, skip the direction check.
            if (ticks == 0) return true;
            int mask = ResolveDirectionMask();
            if (mask == 0) return false;
            // Negative ticks count as left and positive ticks as right.
            if (ticks < 0 && (mask & LEFT) == 0) return false;
            if (ticks > 0 && (mask & RIGHT) == 0) return false;
            return true;
        }

        public override bool IsFulfilled(string ContextId, bool isPressed, int tic, int tapX, int tapY)
        {
            // The captured values are reset on every check, so SetBuiltinVariables reports nothing
            // after a failed match.
            Tics = 0;
            Value = 0;
            ValuesPresent = false;

            // button pressed events dispatch with ticks=0, do not require direction matching for button-style events
            if (!PressAllowed(isPressed)) return false;

            // Transition value conditions need a previous value, which this path does not supply,
            // so they never match here.
            if(Characteristics_Value?.isTransitionUp ?? false) return false;
            if (Characteristics_Value?.isTransitionDown ?? false) return false;

            ControllerValue value = ValueController.GetValue(ContextId);
            if (value == null) return false;
            bool fulfilled = Are_Characteristics_Fulfilled(Characteristics_Value, null, value.Value, true, true);
            if (fulfilled)
            {
                Tics = 0;
                Value = value.Value;
                ValuesPresent = true;
            }
            return fulfilled;
        }

        public override bool WillTriggerCommand(string ContextId, bool isPressed, int ticks, int tapX, int tapY)
        {
            Tics = 0;
            Value = 0;
            ValuesPresent = false;

            if (!PressAllowed(isPressed)) return false;
            if (!DirectionAllowed(ticks)) return false;

            ControllerValue value = ValueController.GetValue(ContextId);
            if (value == null) return false;

            // Unlike IsFulfilled, this passes the previous value, so transition conditions can
            // match on rotation.
            var fulfilled = Are_Characteristics_Fulfilled(Characteristics_Value, value.PreviousValue, value.Value, true, true);
            if (fulfilled)
            {
                Tics = ticks;
                Value = value.Value;
                ValuesPresent = true;
            }
            return fulfilled;
        }

        public override void SetBuiltinVariables(string ContextId, string CommandId)
        {
            // Without a successful match beforehand, no script variables are written.
            if (!ValuesPresent) return;
            
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"rotateEvent:SetBuiltinVariables [{LogText} tics=({Tics}), value=({Value})]");
            VariableController.AddReferenceVariable(CommandId, "e_tics", Tics);
            VariableController.AddReferenceVariable(CommandId, "e_value", Value);
            VariableController.AddReferenceVariable(CommandId, "e_rotatevalue", Value);
        }

        public override void SetValueVariables(string ContextId, string CommandId, string MidiIn, string MidiOut, Script_Config config)
        {
            if (!ValuesPresent) return;

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"rotateEvent:SetValueVariables [{LogText} value=({Value})]");
            VariableController.AddValueVariable(CommandId, VariableController.ValueValue, Value);
        }

        public override bool IsSingleTriggerEvent => true;
    }
}
