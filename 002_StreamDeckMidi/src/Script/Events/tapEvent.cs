using SkiaSharp;

namespace StreamDeck_Midi.Script.Events {
    /// <summary>
    /// Event that fires when a tap falls inside a rectangle of the 200x100 touch strip area.
    /// </summary>
    class tapEvent : IDialEvent {
        /* ------------------------------------------------------------------------------- */
        /* Interfaces to other classes                                                     */
        /* ------------------------------------------------------------------------------- */

        int TapX = 0;
        int TapY = 0;

        /// <summary>
        /// Taps are one-shot, so there is no standing state; the stored tap is cleared and false is
        /// returned.
        /// </summary>
        public override bool IsFulfilled(string ContextId, bool isPressed, int tic, int tapX, int tapY) {
            this.TapX = 0;
            this.TapY = 0;
            TapPresent = false;
            return false;
        }

        /// <summary>
        /// TapPresent and the coordinates are kept until the next call, for SetBuiltinVariables to
        /// read.
        /// </summary>
        public override bool WillTriggerCommand(string ContextId, bool isPressed, int tic, int tapX, int tapY) {

            // The point is tested against the SKRect built in Parse.
            if (EventData.Area.Contains(tapX, tapY)) {
                this.TapX = tapX;
                this.TapY = tapY;
                TapPresent = true;
                return true;
            }
            TapPresent = false;
            TapX = 0;
            TapY = 0;
            return false;
        }

        bool TapPresent = false;
        public override void SetBuiltinVariables(string ContextId, string CommandId) {

            // Variables are set only when the last WillTriggerCommand call hit the area.
            if (false == TapPresent) { return; }

            if (StreamDeckLogger.MyLogger.ShouldILogLevel2) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"tapEvent:SetBuiltinVariables [{LogText} tapX=({TapX}), tapY=({TapY})]");
            VariableController.AddReferenceVariable(CommandId, "e_tapx", TapX);
            VariableController.AddReferenceVariable(CommandId, "e_tapy", TapY);
        }

        public override bool Parse(string ContextId, String commandString, String eventString, List<string> messages, Script_Config config) {

            EventType = eEvent_Type.Tap;
            OriginalString = eventString;

            // Both ':' and ',' split the text, so "tap:10,10,80,80" gives 5 items and a plain
            // "tap" gives 1.
            string[] textValues = eventString.Split(":,".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            bool foundGoodValues = false;
            if (textValues.Length == 1) {
                // No parameters means the whole 200x100 strip.
                EventData.Area = SKRect.Create(0, 0, 200, 100);
                foundGoodValues = true;
            }
            if (textValues.Length == 2) {
                if (textValues[1].ToLowerInvariant() == "l") {
                    // "l" is the left half and "r" is the right half, each 100x100.
                    EventData.Area = SKRect.Create(0, 0, 100, 100);
                    foundGoodValues = true;
                }
                else if(textValues[1].ToLowerInvariant() == "r") {
                    EventData.Area = SKRect.Create(100, 0, 100, 100);
                    foundGoodValues = true;
                }
                else {
                    EventTools.Log(this.LogText, messages, "tapEvent:Parse", "The parameter in event (" + eventString + ") should be 'l' or 'r'");
                    return false;
                }
            }
            if (textValues.Length == 5) {
                //"tap:10,10,80,80" (X, Y, W, H)

                int tapX;
                int tapY;
                int width;
                int height;
                if (int.TryParse(textValues[1], out tapX) && int.TryParse(textValues[2], out tapY) && int.TryParse(textValues[3], out width) && int.TryParse(textValues[4], out height)) {
                    // Clamps position first and then size, so the rectangle stays inside the
                    // strip. For example, 150,0,100,50 becomes 150,0,50,50.
                    int limitTapX = Tools.LimitToIntRange(tapX, 0, 200);
                    int limitTapY = Tools.LimitToIntRange(tapY, 0, 100);
                    int limitWidth = Tools.LimitToIntRange(width, 0, 200 - limitTapX);
                    int limitHeight = Tools.LimitToIntRange(height, 0, 100 - limitTapY);
                    EventData.Area =SKRect.Create(limitTapX, limitTapY, limitWidth, limitHeight);
                    // The area was adjusted to fit the screen
                    if (width != limitWidth || height != limitHeight) {
                        EventTools.Log(this.LogText, messages, "tapEvent:Parse", $"The tap area in event ({eventString}) is adjusted to {limitTapX},{limitTapY},{limitWidth},{limitHeight} to keep it within the 200x100 screen space");
                    }
                    foundGoodValues = true;
                }
                else
                {
                    EventTools.Log(this.LogText, messages, "tapEvent:Parse", "Parameters must be four integers in event (" + eventString + ")");
                    return false;
                }

            }

            // Counts of 3 or 4 items, or more than 5, fall through to the error below.
            if (foundGoodValues) {

                // Still returns true in background scripts, where only a warning is logged.
                if (this.IsBackgroundScript) {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.WARN, $"tapEvent:Parse [{LogText} Found event ({OriginalString}), but the event will not work since it is in a background script.]");
                }
                else {
                    if (StreamDeckLogger.MyLogger.ShouldILog) StreamDeckLogger.MyLogger.Log(BarRaider.SdTools.TracingLevel.DEBUG, $"tapEvent:Parse [{LogText} Found event ({eventString})]");
                }
                return true;
            }
            EventTools.Log(this.LogText, messages, "tapEvent:Parse", "Wrong number of parameters in event (" + eventString + ")");
            return false;
        }

        /// <summary>
        /// This event is one time only. It will not respond to something being true
        /// </summary>
        public override bool IsSingleTriggerEvent { get { return true; } }
    }
}
