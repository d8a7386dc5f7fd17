using System;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Marker attribute with no members. Any meaning comes from the code that checks for it.
    /// </summary>
    public class UpdateButtonItemAttribute : Attribute
    {
        public UpdateButtonItemAttribute()
        {
        }
    }
}
