using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using Midi;
using Midi.Messages;
using StreamDeck_Midi.Script;
using static StreamDeck_Midi.Script.EventsV2.EventTools;
using BarRaider.SdTools;

namespace StreamDeck_Midi.Script.EventsV2
{
    /// <summary>
    /// Release event, optionally conditioned on the dial: "r" means it was rotated, "n" means it
    /// was not, and a blank token means unconditional.
    /// </summary>
    internal class releaseEvent : IButtonEvent
    {
        /// <summary>
        /// Normalizes user/variable input to canonical single-character tokens:
        /// recognizes r and n.
        /// </summary>
        private static string NormalizeLiteral(string s)
        {
            // Blank input maps to the unconditional token " ", while any unrecognised text maps to
            // null, which is invalid.
            if (string.IsNullOrWhiteSpace(s)) return " ";
            s = s.Trim().ToLowerInvariant();

            return s switch
            {
                "r" => "r",
                "n" => "n",
                _ => null
            };
        }

        /// <summary>
        /// Resolves the configured token for runtime checks. Returns null when invalid.
        /// Returns " " (blank literal) when a variable currently contains nothing.
        /// </summary>
        private string ResolveToken(string contextId)
        {
            // Returns null before Parse has set the characteristics, so such an event never
            // triggers.
            if (Characteristics_Value == null) return null;

            if (Characteristics_Value.isVariableReference)
            {
                string varName = Characteristics_Value.lowValue?.ToString();
                if (string.IsNullOrWhiteSpace(varName)) return null;

                string raw = VariableController.GetVariable(contextId, varName)?.ToString();

                // Unwritten variables are allowed and treated as blank literal
                if (string.IsNullOrWhiteSpace(raw)) return " ";

                return NormalizeLiteral(raw);
            }

            // A literal was normalised at parse time, so only "r", "n" or " " can appear here.
            return Characteristics_Value.lowValue as string;
        }

        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            EventType = eEvent_Type.Release;
            OriginalString = eventString;

            // The split is limited to 2 pieces, so everything after the first colon stays in one
            // parameter.
            string[] parts = eventString.Split(":".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length == 1)
            {
                // bare release -> unconditional literal
                Characteristics_Value = new Event_characteristics
                {
                    EventString = " ",
                    OriginalString = " ",
                    lowValue = " ",
                    highValue = " "
                };
            }
            else if (parts.Length == 2)
            {
                string content = parts[1].Trim();

                // A parameter starting with "@" is a variable, read at check time rather than at
                // parse time.
                if (content.StartsWith("@"))
                {
                    // variable reference
                    var ch = Validate_Characteristics(content, 1, false, false, false);
                    if (!ch.isVariableReference || !string.IsNullOrEmpty(ch.message))
                    {
                        EventTools.Log(LogText, messages, "releaseEvent:Parse",
                            "Invalid variable reference in event {" + eventString + "}");
                        return false;
                    }
                    Characteristics_Value = ch;
                }
                else
                {
                    // Treat explicit r/n tokens; both or none means unconditional.
                    bool hasR = content.IndexOf('r', StringComparison.OrdinalIgnoreCase) >= 0;
                    bool hasN = content.IndexOf('n', StringComparison.OrdinalIgnoreCase) >= 0;

                    string token = (hasR, hasN) switch
                    {
                        (true, true) => " ",
                        (true, false) => "r",
                        (false, true) => "n",
                        _ when string.IsNullOrWhiteSpace(content) => " ",
                        _ => null
                    };
                    if (token == null)
                    {
                        EventTools.Log(LogText, messages, "releaseEvent:Parse",
                            "Parameter in event {" + eventString +
                            "} should be 'r', 'n', 'rn' or a @variable");
                        return false;
                    }

                    Characteristics_Value = new Event_characteristics
                    {
                        EventString = token,
                        OriginalString = content,
                        lowValue = token,
                        highValue = token
                    };
                }
            }
            else
            {
                EventTools.Log(LogText, messages, "releaseEvent:Parse",
                    "Wrong number of parameters in event {" + eventString + "}");
                return false;
            }

            if (StreamDeckLogger.MyLogger.ShouldILog)
                StreamDeckLogger.MyLogger.Log(
                    TracingLevel.DEBUG,
                    $"releaseEvent:Parse [{LogText} Found event ({OriginalString}) token=({Characteristics_Value.lowValue})]");
            return true;
        }

        /// <summary>
        /// Uses the same tokens as IsFulfilled, but does not check whether the key is pressed.
        /// </summary>
        public bool WillTriggerCommand(string ContextId, bool isRotated)
        {
            string token = ResolveToken(ContextId);
            if (token == null) return false;

            // canonical tokens: "r", "n", " "
            return token switch
            {
                "r" => isRotated,
                "n" => !isRotated,
                " " => true,
                _ => false
            };
        }

        internal override bool IsFulfilled(string contextID, bool keyIsPressed, bool? dialIsRotated = null, uint? state = null)
        {
            // Here keyIsPressed being false means no trigger, so callers must pass true for the
            // release case.
            if (!keyIsPressed) return false;

            string token = ResolveToken(contextID);
            if (token == null) return false;

            if (token == " ") return true; // unconditional

            // If rotation state is unavailable, don't trigger conditional release events.
            if (!dialIsRotated.HasValue) return false;

            return (token == "r" && dialIsRotated.Value) ||
                   (token == "n" && !dialIsRotated.Value);
        }

        public override void SetBuiltinVariables(string ContextId, string CommandId, bool isPressed, bool isRotated)
        {
            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"releaseEvent:SetBuiltinVariables [{LogText} rotated=({isRotated})]");
            // Exposed to scripts as the strings "yes" or "no", not as a boolean.
            VariableController.AddReferenceVariable(CommandId, "e_rotated", isRotated ? "yes" : "no");
        }

        public override bool IsSingleTriggerEvent => true;
    }
}
