using SkiaSharp;

namespace StreamDeck_Midi.Script.EventsV2
{
    internal class tapEvent : IDialEvent
    {
        private int TapX;
        private int TapY;

        private bool TapPresent = false;

        /// <summary>
        /// Recomputed on every access, so variable-backed areas follow the current variable value.
        /// </summary>
        private SKRect Area
        {
            get => ResolveArea(ContextID);
        }

        /// <summary>
        /// Taps are only edge-triggered; the polled check always clears the last tap and returns
        /// false.
        /// </summary>
        public override bool IsFulfilled(string ContextId, bool isPressed, int tic, int tapX, int tapY)
        {
            TapX = 0;
            TapY = 0;

            TapPresent = false;
            return false;
        }

        public override bool WillTriggerCommand(string ContextId, bool isPressed, int tic, int tapX, int tapY)
        {
            // Tap coordinates are kept only when inside the area, so SetBuiltinVariables publishes
            // nothing for outside taps.
            if (Area.Contains(tapX, tapY))
            {
                TapX = tapX;
                TapY = tapY;

                TapPresent = true;
                return true;
            }

            TapPresent = false;
            TapX = 0;
            TapY = 0;
            return false;
        }

        public override void SetBuiltinVariables(string ContextId, string CommandId)
        {
            if (!TapPresent) return;

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"{nameof(tapEvent)}:{nameof(SetBuiltinVariables)} [{LogText} tapX=({TapX}), tapY=({TapY})]");

            VariableController.AddReferenceVariable(CommandId, "e_tapx", TapX);
            VariableController.AddReferenceVariable(CommandId, "e_tapy", TapY);
        }

        public override bool Parse(string ContextId, string commandString, string eventString, List<string> messages, Script_Config config)
        {
            EventType = eEvent_Type.Tap;
            OriginalString = eventString;

            // Colon and comma both split, so "tap:10,20,30,40" gives five parts and "tap" alone
            // gives one.
            string[] subStrings = eventString.Split(":,".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            bool parsed = false;
            // Full area default, replaced below for l, r or a rectangle.
            EventData.Area = SKRect.Create(0, 0, 200, 100);

            if (subStrings.Length == 1)
            {
                parsed = true;
                SetCharacteristicsLiteral("full");
            }
            else if (subStrings.Length == 2)
            {
                string tap = subStrings[1].Trim();
                string lower = tap.ToLowerInvariant();

                if (lower == "l" || lower == "r")
                {
                    if (lower == "l")
                    {
                        EventData.Area = SKRect.Create(0, 0, 100, 100);
                        SetCharacteristicsLiteral("l");
                    }
                    else
                    {
                        EventData.Area = SKRect.Create(100, 0, 100, 100);
                        SetCharacteristicsLiteral("r");
                    }
                    parsed = true;
                }
                else if (tap.StartsWith("@"))
                {
                    var varDefinition = Validate_Characteristics(tap, 1, false, false, false);
                    if (!varDefinition.isVariableReference || !string.IsNullOrEmpty(varDefinition.message))
                    {
                        EventTools.Log(LogText, messages, $"{nameof(tapEvent)}:{nameof(Parse)}", $"Invalid variable reference in event ({eventString})");
                        return false;
                    }
                    Characteristics_Value = varDefinition;
                    parsed = true;
                }
                else
                {
                    EventTools.Log(LogText, messages, $"{nameof(tapEvent)}:{nameof(Parse)}", $"The parameter in event ({eventString}) should be 'l', 'r' or @variable");
                    return false;
                }
            }
            else if (subStrings.Length == 5)
            {
                if (TryParseRect(subStrings, out var rect, out var adjustMessage, out var error))
                {
                    EventData.Area = rect;
                    SetCharacteristicsLiteral($"{(int)rect.Left},{(int)rect.Top},{(int)rect.Width},{(int)rect.Height}");
                    if (!string.IsNullOrEmpty(adjustMessage))
                    {
                        EventTools.Log(LogText, messages, $"{nameof(tapEvent)}:{nameof(Parse)}", adjustMessage);
                    }
                    parsed = true;
                }
                else
                {
                    EventTools.Log(LogText, messages, $"{nameof(tapEvent)}:{nameof(Parse)}", error ?? $"Parameters must be four integers in event ({eventString})");
                    return false;
                }
            }

            if (!parsed)
            {
                EventTools.Log(LogText, messages, $"{nameof(tapEvent)}:{nameof(Parse)}", $"Wrong number of parameters in event ({eventString})");
                return false;
            }

            if (IsBackgroundScript)
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"{nameof(tapEvent)}:{nameof(Parse)} [{LogText} Found event ({OriginalString}), but the event will not work since it is in a background script.]");
            }
            else
            {
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"{nameof(tapEvent)}:{nameof(Parse)} [{LogText} Found event ({eventString})]");
            }

            return true;
        }

        private void SetCharacteristicsLiteral(string token)
        {
            Characteristics_Value = new Event_characteristics
            {
                EventString = token,
                OriginalString = token,
                lowValue = token,
                highValue = token
            };
        }

        private SKRect ResolveArea(string contextId)
        {
            if (Characteristics_Value?.isVariableReference == true)
            {
                string varName = Characteristics_Value.lowValue?.ToString();
                if (string.IsNullOrWhiteSpace(varName)) return EventData.Area;

                object v = VariableController.GetVariable(contextId, varName);

                string value = v?.ToString()?.Trim() ?? string.Empty;
                if (string.IsNullOrEmpty(value)) return EventData.Area;

                string lower = value.ToLowerInvariant();
                if (lower == "l") return SKRect.Create(0, 0, 100, 100);
                if (lower == "r") return SKRect.Create(100, 0, 100, 100);

                string[] parts = value.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 4 &&
                    int.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int l) &&
                    int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int t) &&
                    int.TryParse(parts[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int w) &&
                    int.TryParse(parts[3], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int h))
                {
                    // Clamped into 200x100; width and height are limited to the space left, e.g.
                    // left 150 with width 100 becomes width 50.
                    int left = Tools.LimitToIntRange(l, 0, 200);
                    int top = Tools.LimitToIntRange(t, 0, 100);
                    int width = Tools.LimitToIntRange(w, 0, 200 - left);
                    int height = Tools.LimitToIntRange(h, 0, 100 - top);
                    return SKRect.Create(left, top, width, height);
                }
                else
                {
                    if (StreamDeckLogger.MyLogger.ShouldILogLevel2)
                        StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"{nameof(tapEvent)}:{nameof(ResolveArea)} [{LogText} Variable @{varName} value '{value}' cannot be parsed]");
                    // An unparsable variable gives an empty area, so no tap can match rather than
                    // falling back to the whole strip.
                    return SKRect.Create(0, 0, 0, 0);
                }
            }
            else
            {
                return EventData.Area;
            }
        }

        private bool TryParseRect(string[] parts, out SKRect rect, out string adjustMessage, out string error)
        {
            rect = SKRect.Create(0, 0, 200, 100);
            adjustMessage = null;
            error = null;

            // Parsed with the current culture, unlike the invariant parse used for variable
            // values.
            if (int.TryParse(parts[1], out int l) &&
                int.TryParse(parts[2], out int t) &&
                int.TryParse(parts[3], out int w) &&
                int.TryParse(parts[4], out int h))
            {
                int left = Tools.LimitToIntRange(l, 0, 200);
                int top = Tools.LimitToIntRange(t, 0, 100);
                int width = Tools.LimitToIntRange(w, 0, 200 - left);
                int height = Tools.LimitToIntRange(h, 0, 100 - top);
                rect = SKRect.Create(left, top, width, height);
                if (left != l || top != t || width != w || height != h)
                {
                    adjustMessage = $"The tap area is adjusted to {left},{top},{width},{height} to keep it within the 200x100 screen space";
                }
                return true;
            }
            else
            {
                error = "Parameters must be four integers";
                return false;
            }
        }

        public override bool IsSingleTriggerEvent { get => true; }
    }
}
