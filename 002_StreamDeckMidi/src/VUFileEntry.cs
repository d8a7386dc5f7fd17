using System;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Pairs a skin file with its parsed item and a cached thumbnail string.
    /// </summary>
    internal class VUFileEntry : IDisposable
    {
        private bool disposedValue;

        public TSFile File { get; set; }
        public string Name => Item?.Name;
        public DisplayController.Data.VUItem Item { get; set; }

        public string Thumbnail { get; set; }

        public VUFileEntry()
        {
        }

        /// <summary>
        /// Only the file handle is released; the item and thumbnail are left as they are.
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
        // Dispose of the object and clean up resources
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Copies only needle geometry, images, shadow and built-in flag into the dial
        /// configuration; peak hold and texts are not copied. A null item gives a default
        /// configuration.
        /// </summary>
        internal DisplayController.Dial.Dial_VUConfigurationItem ToDial_VUConfig()
        {
            DisplayController.Data.VUItem i = Item;
            if (i == null) return new DisplayController.Dial.Dial_VUConfigurationItem();
            else return new DisplayController.Dial.Dial_VUConfigurationItem()
            {
                MaxAngle = i.MaxAngle,
                MinAngle = i.MinAngle,
                BackgroundImage = i.BackgroundImage,
                NeedleImage = i.NeedleImage,
                NeedleShadow = i.NeedleShadow,
                PivotX = i.Needle_Pivotpoint.X,
                PivotY = i.Needle_Pivotpoint.Y,
                ForgroundImage = i.ForgroundImage,
                IsBuiltIn = i.IsBuiltIn,
            };
        }

        /// <summary>
        /// Fixed preview state at 40 percent, used for thumbnails.
        /// </summary>
        public DisplayController.Dial.Dial_VUStateItem ToDial_VUState()
         => new DisplayController.Dial.Dial_VUStateItem()
         {
              Percent = 40, 
         };
    }
}
