using Newtonsoft.Json;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Settings that carry a log identifier, serialized under the JSON key "id".
    /// </summary>
    interface ILogSettings
    {
        // Unique LogId to identify the logging of the action
        [JsonProperty("id")]
        public string? LogID { get; set; }
    }
}
