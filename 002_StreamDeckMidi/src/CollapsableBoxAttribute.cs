using System;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Marks the bool settings that open or close a section of the property inspector; read by
    /// CollapsableBoxHandler.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class CollapsableBoxAttribute : Attribute
    {
    }
}
