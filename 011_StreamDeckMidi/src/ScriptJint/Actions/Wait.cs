/*
 * Blocks the executing thread for the given number of milliseconds, then returns null.
 */
using System.Threading;

namespace StreamDeck_Midi.ScriptJint.Actions
{
    internal class Wait : JintAction
    {
        private readonly int ms;

        public Wait(int ms)
        {
            this.ms = ms;
        }

        internal override object Execute()
        {
            Thread.Sleep(ms);
            return null;
        }
    }
}
