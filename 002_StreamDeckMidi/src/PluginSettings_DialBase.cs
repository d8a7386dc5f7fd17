namespace StreamDeck_Midi
{
    /// <summary>
    /// Common base of the dial settings (PluginSettings_Dial, _DialMCU, _DialScript), so
    /// Dial_Common can hold any of them.
    /// </summary>
    internal abstract class PluginSettings_DialBase
    {
    }

    /// <summary>
    /// Common base of the mixer settings (PluginSettings_Multi, _MultiMCU), so Multi_Common can
    /// hold either of them.
    /// </summary>
    internal abstract class PluginSettings_MultiBase
    {
    }
}
