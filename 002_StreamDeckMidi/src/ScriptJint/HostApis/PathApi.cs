using StreamDeck_Midi.Script;
using System;
using System.IO;

namespace StreamDeck_Midi.ScriptJint.HostApis
{
    // path.torrenia / path.music / path.documents / path.plugin / path.expand(str)
    internal sealed class PathApi
    {
        public string torrenia => EnsureTrailingSeparator(Tools.TorreNiaPath);
        public string music => EnsureTrailingSeparator(Tools.MusicPath);
        public string documents => EnsureTrailingSeparator(Tools.DocumentsPath);
        public string plugin => EnsureTrailingSeparator(Tools.PluginPath);

        public string expand(string path) => EnsureTrailingSeparator(Tools.ExpandFolderVariablesLeaveSeparators(path ?? string.Empty));

        private static string EnsureTrailingSeparator(string path)
        {
            // Null or blank input is returned unchanged, never turned into a bare separator.
            if (string.IsNullOrWhiteSpace(path))
            {
                return path;
            }

            // Either slash style counts as a separator, so "C:/x/" is left as it is.
            return path.EndsWith(Path.DirectorySeparatorChar) ||
                   path.EndsWith('/') ||
                   path.EndsWith('\\')
                ? path
                : path + Path.DirectorySeparatorChar;
        }
    }
}
