namespace StreamDeck_Midi
{
    /// <summary>
    /// Holds one property value by name between ContentSaver's save and restore steps.
    /// </summary>
    internal class SavedItem
    {
        public object Item { get; set; }
        public string Name { get; set; }

        public override string ToString()
        {
            return $"{this.Name}, {this.Item}";
        }
    }
}
