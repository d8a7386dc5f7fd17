/*
 * Writes script-supplied text to a file path, either replacing the file's contents or appending to
 * them, and always returns null to the script.
 */
using System.IO;

namespace StreamDeck_Midi.ScriptJint.Actions
{
    internal class SaveToFile : JintAction
    {
        private readonly string text;
        private readonly string path;
        private readonly bool replace;

        /// <summary>
        /// The constructor takes the path before the text. Since replace defaults to false, the
        /// default behaviour is to append.
        /// </summary>
        public SaveToFile(string _path, string _text, bool _replace = false)
        {
            text = _text;
            path = _path;
            replace = _replace;
        }

        internal override object Execute()
        {
            try
            {
                if (replace)
                {
                    File.WriteAllText(path, text);
                }
                else
                {
                    File.AppendAllText(path, text);
                }
            }
            catch 
            {
                // Silently ignore exceptions to avoid breaking script execution
                // if file operations fail
            }
            return null;
        }
    }
}
