using System;
using System.Linq;
using System.Text;

namespace StreamDeck_Midi
{
    public static class StringExtensions
    {
        /// <summary>
        /// Null and empty input both return an empty string. An escaped "\N" is lowered to "\n"
        /// first, so both forms become a real line break.
        /// </summary>
        public static string EnsureProperLinefeed(this string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return text.Replace("\\N", "\\n").Replace("\\n", Environment.NewLine);
        }


        /// <summary>
        /// Windows line endings must be replaced before a bare "\n". Otherwise "\r\n" would leave a
        /// stray "\r". Each break becomes "¤".
        /// </summary>
        public static string OnOneRow(this string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return text.Replace("\r\n", "¤").Replace("\n", "¤");
        }


        /// <summary>
        /// Collapses "##" to "#" while an even number of single hashes precede it, and keeps "##"
        /// after an odd count. For example, "a##b" gives "a#b", while "#x##" stays unchanged.
        /// </summary>
        public static string StripDoubleHash(this string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;

            var result = text;
            var sb = new StringBuilder();
            var hashCounter = 0;
            var i = 0;
            while (i < result.Length)
            {
                if (result[i] == '#')
                {
                    // Check if it's a double hash
                    if (i + 1 < result.Length && result[i + 1] == '#')
                    {
                        // It's a double hash
                        if (hashCounter % 2 == 0)
                        {
                            // Keep only one
                            sb.Append("#");
                        }
                        else
                        {
                            // Keep both
                            sb.Append("##");
                        }
                        i += 2; // Skip the second hash
                    }
                    else
                    {
                        // Only single hashes change the count, so a "##" pair never flips the
                        // parity.
                        hashCounter++;
                        sb.Append(result[i]);
                        i++;
                    }
                }
                else
                {
                    sb.Append(result[i]);
                    i++;
                }
            }
            result = sb.ToString();


            return result;
        }




        
    }
}
