/*
 * Types the stored text through the shared KeyboardController instance when a script runs it, then
 * gives the script null.
 */
using TextCopy;

namespace StreamDeck_Midi.ScriptJint.Actions
{
    internal class Keystroke : JintAction
    {
        private readonly string data;

        public Keystroke(string data)
        {
            this.data = data;
        }

        internal override object Execute()
        {
            KeyboardController.Instance.TypeText(data);
            return null;
        }
    }
}
