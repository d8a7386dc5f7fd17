using BarRaider.SdTools;
using DisplayController.Dial;
using System;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Pairs a watched file with its parsed knob settings and a preview image; disposing the entry
    /// also disposes the file.
    /// </summary>
    class VPotFileEntry : IDisposable
    {
        private bool disposedValue;

        public TSFile File { get; set; }
        public string Name
        {
            get { return Item?.Name; }
        }
        public string Thumbnail { get; set; }
        public DisplayController.Data.VPotItem Item { get; set; }

        public VPotFileEntry()
        {
        }

        /// <summary>
        /// An entry without an item gives a default configuration, so thumbnails can still be drawn
        /// for files that failed to load.
        /// </summary>
        public Dial_VPotConfigurationItem ToDial_VPotConfig()
        {
            DisplayController.Data.VPotItem cItem = Item;
            if (cItem == null)
                return new Dial_VPotConfigurationItem();

            return new Dial_VPotConfigurationItem
            {
                // Size
                MaxAngle = cItem.MaxAngle,
                MinWidth = cItem.MinWidth,
                // Components
                BackgroundImage_Dial = cItem.BackgroundImage_Dial, // Required
                RotaryImage = cItem.RotaryImage, // Required
                RingImage = cItem.RingImage,
                // Direction
                FixedImageCW = cItem.FixedImageCW,
                FixedImageCCW = cItem.FixedImageCCW,
                RotatingImageCW = cItem.RotatingImageCW,
                RotatingImageCCW = cItem.RotatingImageCCW,

                PotType = DisplayController.Data.VPotItem.eType.Rotary,
            };
        }

        /// <summary>
        /// Previews are always drawn at 40 percent of the knob's range.
        /// </summary>
        public Dial_VPotStateItem ToDial_VpotState()
        {
            return new Dial_VPotStateItem
            {
                PositionPercent = 40f,
            };
        }

        /// <summary>
        /// Disposal runs once; a repeat call does nothing, and the file is released only when
        /// called from Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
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
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        public override string ToString()
        {
            return Name;
        }
    }
}
