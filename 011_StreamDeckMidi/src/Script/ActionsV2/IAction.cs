using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// A single script statement that is parsed once and then executed for each matching event.
    /// </summary>
    public interface IAction
    {
        /// <summary>
        /// Execute Action
        /// </summary>
        /// <param name="midiConnection">the connection to talk to the Midi-Device</param>
        /// <param name="scriptEvent">the Event to call the Command</param>
        /// <returns></returns>
        ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config, List<string> eventChain=null!);

        /// <summary>
        /// Parses the contents of the action string
        /// </summary>
        /// <param name="actionString">contents in the parentheses of the statement</param>
        /// <param name="config">the configured script</param>
        /// <returns></returns>
        bool Parse(string ContextId, string actionString,List<string> messages, Script_Config config);
    }
}
