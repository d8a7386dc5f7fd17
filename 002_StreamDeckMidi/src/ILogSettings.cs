namespace StreamDeck_Midi {
    /// <summary>
    /// Settings that carry a log identifier, serialized by Newtonsoft.Json.
    /// </summary>
    internal interface ILogSettings {
        /// <summary>
        /// The JSON key is "id", so renaming the property leaves stored settings readable.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("id")]
        string LogID { get; set; }

    }
}
