using BarRaider.SdTools;
using Midi;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.EventsV2;
using System.Collections.Generic;

namespace StreamDeck_Midi.Script.ActionsV2
{
    /// <summary>
    /// Script action that does nothing. It accepts any text and produces no return.
    /// </summary>
    internal class noactionAction : Script_Action, IAction, INoParameterAction
    {
        #region Execution

        public ActionReturn Execute(string ContextId, Connection midiConnection, Script_Event scriptEvent, Script_Config config,
                                    List<string> eventChain = null)
        {
            // Null tells the caller there is no result to process.
            return null;
        }

        #endregion

        #region Parsing

        public bool Parse(string ContextId, string actionString, List<string> messages, Script_Config config)
        {
            return true;
        }

        #endregion
    }
}
