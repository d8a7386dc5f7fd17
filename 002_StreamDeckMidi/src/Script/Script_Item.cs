namespace StreamDeck_Midi.Script
{
    internal class Script_Item
    {
        public string Category { get; set; }
        public string Name { get; set; }
        public string Script { get; set; }

        /// <summary>
        /// Quotes the name so empty or space-padded names stay visible in logs.
        /// </summary>
        public override string ToString()
        {
            return "'"+Name+"'";
        }
    }
}
