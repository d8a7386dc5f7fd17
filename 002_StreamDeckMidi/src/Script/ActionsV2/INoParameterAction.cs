namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Marks an action written without a parameter part, e.g. {hidelist}; ActionTools parses it
    /// from the bare name.
    /// </summary>
    internal interface INoParameterAction
    {
    }
}
