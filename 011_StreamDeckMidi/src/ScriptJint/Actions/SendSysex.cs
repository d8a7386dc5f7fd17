/*
 * Passes a SysEx string to the connection's Send_SysEx and reports the outcome as a SendResult,
 * which is false when there is no connection.
 */
using StreamDeck_Midi.Script.Actions.Returns;

namespace StreamDeck_Midi.ScriptJint.Actions
{
    /// <summary>
    /// C# implementation of SendSysex, used by JS scripts.
    /// </summary>
    internal class SendSysex : JintAction
    {
        /// <summary>
        /// Stored exactly as the script gave it; any reading of its contents happens inside
        /// Send_SysEx.
        /// </summary>
        private readonly string sysex;

        public SendSysex(string sysex)
        {
            this.sysex = sysex;
        }

        internal override object Execute()
        {
            bool? done = connection?.Send_SysEx(sysex);

            return new ActionReturn()
            {
                ReturnType = ActionReturn.eReturnType.SendResult,
                SendResult = done ?? false,
            };
        }
    }
}
