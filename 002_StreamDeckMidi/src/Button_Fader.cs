using DisplayController.Button;
using SkiaSharp;
using Throttler;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Draws a fader key image. Like the dial displays, it skips the drawing when neither the
    /// configuration nor the state changed since the last image, unless forced.
    /// </summary>
    internal class Button_Fader
    {
        private readonly string ContextId;
        private readonly string ButtonPosition;
        private Button_Fader_ConfigurationItem FaderConfiguration_lastused = null;
        private Button_Fader_StateItem FaderState_lastused = null;

        public Button_Fader(string contextId, string buttonPosition)
        {
            ContextId = contextId;
            ButtonPosition = buttonPosition;
        }

        public void Show(Button_Fader_ConfigurationItem faderConfiguration, Button_Fader_StateItem faderState, ImageThrottler imageThrottler, bool force, bool forceDelay)
        {
            if (!force && faderConfiguration == FaderConfiguration_lastused && faderState == FaderState_lastused) return;

            using (SKBitmap image = Button_Fader_ImageController.GetButtonFaderImage(ContextId, ButtonPosition, faderConfiguration, faderState))
            {
                if (image == null) return;
                imageThrottler?.SetImage(image, forceDelay);
            }
            FaderConfiguration_lastused = faderConfiguration with { };
            FaderState_lastused = faderState with { };
        }
    }
}
