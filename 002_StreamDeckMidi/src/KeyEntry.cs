using Newtonsoft.Json;

public class KeyEntry
{
    public string Key;
    public string Velocity;
    public bool ShowMidiKey;
    public bool ShowMidiKeyAdd;
    public bool ShowMidiKeyRemove;

    /// <summary>
    /// Copies every field by value; the two string fields end up referring to the same instances as
    /// the source.
    /// </summary>
    public void Copy(KeyEntry org)
    {
        Key = org.Key;
        Velocity = org.Velocity;
        ShowMidiKey = org.ShowMidiKey;
        ShowMidiKeyAdd = org.ShowMidiKeyAdd;
        ShowMidiKeyRemove = org.ShowMidiKeyRemove;
    }
}

public class NoteEntry
{
    /// <summary>
    /// Serialized under the short names "sv" and "sn", so renaming the properties keeps the stored
    /// JSON compatible.
    /// </summary>
    [JsonProperty(PropertyName = "sv")]
    public string SelectedVelocity { get; set; }

    [JsonProperty(PropertyName = "sn")]
    public string SelectedNote { get; set; }
}
