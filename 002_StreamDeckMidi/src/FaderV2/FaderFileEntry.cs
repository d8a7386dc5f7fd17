using DisplayController.Button;
using DisplayController.Dial;
using DisplayController.Data;

namespace StreamDeck_Midi.FaderV2
{
    /// <summary>
    /// Wraps one fader skin entry and builds preview thumbnails from its FaderItem; disposing it
    /// disposes the attached TSFile.
    /// </summary>
    internal class FaderFileEntry : IDisposable
    {
        private bool disposedValue;

        public TSFile? File { get; set; }
        /// <summary>
        /// Null while no FaderItem is set, and ToString returns this same value, so an empty entry
        /// has no display text.
        /// </summary>
        public string? Name => Item?.Name;
        public string? Thumbnail { get; set; }
        public string? DialThumbnail { get; set; }
        public string? ButtonThumbnail { get; set; }

        public DisplayController.Data.FaderItem? Item { get; set; }

        public FaderFileEntry()
        {
        }

        public Dial_FaderConfigurationItem ToDialFaderConfig()
        {
            // A missing Item yields a default configuration rather than null, so thumbnail
            // rendering still gets an object to draw from.
            FaderItem? config = Item;
            if (config == null)
                return new Dial_FaderConfigurationItem();

            return new Dial_FaderConfigurationItem
            {
                Name = config.Name,
                BackgroundImage_Dial = config.BackgroundImage_Dial,
                BackgroundImage_VerticalDial = config.BackgroundImage_VerticalDial,
                VUImage_Dial = config.VUImage_Dial,
                VUImage_DialFront = config.VUImage_DialFront,
                VUImage_VerticalDial = config.VUImage_VerticalDial,
                HandleImage_Dial = config.HandleImage_Dial,
                HandleBarImage_Dial = config.HandleBarImage_Dial,
                HandleImage_VerticalDial = config.HandleImage_VerticalDial,
                HandleImageVisualCenter = config.HandleImageVisualCenter,
                HandleShadow_Dial = config.HandleShadow_Dial,
                BackgroundImage_Dial_Muted = config.BackgroundImage_Dial_Muted,
                HandleImage_Dial_Muted = config.HandleImage_Dial_Muted,
                Usage_Button = config.Usage_Button,
                Usage_DialHorizontal = config.Usage_DialHorizontal,
                Usage_DialVertical = config.Usage_DialVertical,
                IsBuiltIn = config.IsBuiltIn
            };
        }

        /// <summary>
        /// Fixed sample state for previews: handle at 70 percent and VU at 25 percent, so every
        /// skin is shown at the same position.
        /// </summary>
        public Dial_FaderStateItem ToDialFaderState() => new()
        {
            PositionPercent = 70,
            VUPercent = 25
        };

        private Button_Fader_ConfigurationItem ToButtonFaderConfig()
        {
            FaderItem? config = Item;
            if (config == null)
                return new Button_Fader_ConfigurationItem();

            // The button preview is always vertical, normal type, with no padding and a shown,
            // uncolorized handle shadow, whatever the skin says.
            return new Button_Fader_ConfigurationItem
            {
                Name = config.Name,
                IsVertical = true,
                FaderButtonType = Button_Fader_ConfigurationItem.eFaderButtonType.Normal,
                BackgroundImage = config.BackgroundImage_Button,
                VUImage = config.VUImage_Button,
                VUImage_Front = config.VUImage_ButtonFront,
                HandleImage = config.HandleImage,
                HandleBarImage = config.HandleBarImage,
                Texts = config.Texts,
                TextSize = config.TextSize,
                TextFont = config.TextFont,
                TextColor = config.TextColor,
                TextColorOnVU = config.TextColorOnVU,
                PaddingTop = new Padding { Size = 0 },
                PaddingBottom = new Padding { Size = 0 },
                Show_Handle_Shadow = true,
                Handle_Colorize = false,
                IsBuiltIn = config.IsBuiltIn
            };
        }

        private Button_Fader_StateItem ToButtonFaderState() => new()
        {
            PositionPercent = 70,
            VUPercent = 25,
            IsMuted = false,
            ValueText = string.Empty
        };


        /// <summary>
        /// Only Thumbnail and ButtonThumbnail are refreshed here; DialThumbnail is left as it was.
        /// </summary>
        public void UpdateThumbnails()
        {
            Thumbnail = Dial_Fader.GetThumbnail(string.Empty, string.Empty, ToDialFaderConfig(), ToDialFaderState());
            ButtonThumbnail = Button_Fader_ImageController.GetThumbnail(string.Empty, string.Empty, ToButtonFaderConfig(), ToButtonFaderState());
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls harmless, so File is disposed at most once.
            if (!disposedValue)
            {
                if (disposing)
                {
                    File?.Dispose();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public override string? ToString() => Name;

    }
}
