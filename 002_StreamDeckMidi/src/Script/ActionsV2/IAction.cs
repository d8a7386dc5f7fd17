using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.ActionsV2 {
    /// <summary>
    /// One script action: parsed once from its text, then executed per event.
    /// </summary>
    public interface IAction {
        /// <summary>
        /// eventChain carries the events already handled so that messages sent here do not loop
        /// back.
        /// </summary>
        ActionReturn Execute(string ContextId, Midi.Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain = null);
        /// <summary>
        /// Returns false on failure; problems are added to messages for display.
        /// </summary>
        bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config);
    }
}
