/*
 * Opens a file or program, with an optional parameter string, through ActionTools.LaunchFile.
 * Whether that call succeeded goes back to the script as a SendResult return.
 */
using BarRaider.SdTools;
using StreamDeckLogger;

namespace StreamDeck_Midi.ScriptJint.Actions
{
    internal class Launch : JintAction
    {
        private readonly string app;
        private readonly string parameter;

        /// <summary>
        /// The parameter defaults to an empty string, so a script can launch with only a path.
        /// </summary>
        public Launch(string _app, string _parameter = "")
        {
            app = _app;
            parameter = _parameter;
        }

        internal override object Execute()
        {
            bool done = StreamDeck_Midi.Script.ActionsV2.ActionTools.LaunchFile(app, parameter, contextId, "launch:Execute");

            return new StreamDeck_Midi.Script.Actions.Returns.ActionReturn()
            {
                ReturnType = StreamDeck_Midi.Script.Actions.Returns.ActionReturn.eReturnType.SendResult,
                SendResult = done,
            };
        }
    }
}
