/*
 * Sends a MIDI Control Change message over the action's connection and returns a SendResult that
 * tells the script whether it went out.
 */
using StreamDeck_Midi.Script.Actions.Returns;

namespace StreamDeck_Midi.ScriptJint.Actions
{
    /// <summary>
    /// C# implementation of SendCC, used by JS scripts.
    /// </summary>
    internal class SendCC : JintAction
    {
        private readonly int channel0;
        private readonly int cc;
        private readonly int value;

        public SendCC(int channel1, int cc, int value)
        {
            channel0 = channel1 - 1; // to Midi.Avalanche use 0-15 (instead of 1-16)
            this.cc = cc;
            this.value = value;
        }

        internal override object Execute()
        {
            // With no connection, the null-conditional call yields null, which the return reports
            // as a failed send (false).
            bool? done = connection?.Send_ControlChange(channel0, cc, value);

            return new ActionReturn()
            {
                ReturnType = ActionReturn.eReturnType.SendResult,
                SendResult = done ?? false,
            };
        }
    }
}
