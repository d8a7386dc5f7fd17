using StreamDeck_Midi.Script.Actions.Returns;

namespace StreamDeck_Midi.ScriptJint.Actions
{
    /// <summary>
    /// C# implementation of SendNoteOff, used by JS scripts.
    /// </summary>
    internal class SendNoteOff : JintAction
    {
        /// <summary>
        /// The channel is shifted from 1-based to 0-based, as SendNoteOn does.
        /// </summary>
        private readonly int channel0;
        private readonly int cc;
        private readonly int value;

        public SendNoteOff(int channel1, int note, int velocity)
        {
            this.channel0 = channel1 - 1;
            this.cc = note;
            this.value = velocity;
        }

        internal override object Execute()
        {
            // The note and velocity travel in the fields named cc and value; with no connection
            // the script receives false.
            bool? done = connection?.Send_NoteOff(channel0, cc, value);

            return new ActionReturn()
            {
                ReturnType = ActionReturn.eReturnType.SendResult,
                SendResult = done ?? false,
            };
        }
    }
}
