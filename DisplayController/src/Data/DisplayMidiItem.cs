/*
 * Holds one selectable MIDI entry that Newtonsoft.Json stores under its property names; it is
 * shown by Name and sorted by InternalName.
 */
using System;
using Newtonsoft.Json;

namespace DisplayController.Data
{
    /// <summary>
    /// A selectable MIDI entry. ToString shows Name, while ordering uses InternalName. Disabled
    /// starts false.
    /// </summary>
    public class DisplayMidiItem : IComparable
    {
        public DisplayMidiItem(string internalName, string name, string optgroup = "")
        {
            this.Name = name;
            this.InternalName = internalName;
            this.OptGroup = optgroup;
            this.Disabled = false;
        }

        [JsonProperty(PropertyName = "Name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "InternalName")]
        public string InternalName { get; set; }

        [JsonProperty(PropertyName = "OptGroup")]
        public string OptGroup { get; set; }

        [JsonProperty(PropertyName = "Disabled")]
        public bool Disabled { get; set; }

        public override string ToString()
        {
            return Name;
        }

        public int CompareTo(object obj)
        {
            var other = obj as DisplayMidiItem;
            // Another item is compared by its InternalName. Any other object goes straight to
            // string.CompareTo, so null sorts before this item and a non-string argument throws
            // ArgumentException.
            return InternalName.CompareTo(other != null ? (object)other.InternalName : obj);
        }
    }
}
