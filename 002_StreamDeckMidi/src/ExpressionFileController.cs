using BarRaider.SdTools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace StreamDeck_Midi
{
    /// <summary>
    /// One articulation of an expression map: its ID, name and the key (note) that selects it.
    /// </summary>
    public class ExpressionItem
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string? Key { get; set; }
    }

    /// <summary>
    /// A watched expression map file ("ACub" Cubase/Nuendo expression map, "ALog" Logic
    /// articulation set) with the articulations read from it; re-read when the file changes.
    /// </summary>
    public class ExpressionFile : IDisposable
    {
        public delegate void FileChanged(ExpressionFile ef);
        public event FileChanged FileChangedEvent;

        public string FullPath { get; }
        public string Type { get; private set; }
        public List<ExpressionItem> Items { get; private set; } = new List<ExpressionItem>();
        public List<string> Subscribers { get; } = new List<string>();
        private readonly TSFile file;

        public ExpressionFile(string type, string fullPath)
        {
            FullPath = fullPath;
            Load(type);
            file = new TSFile(fullPath, true, false, false);
            file.FileChangedEvent += File_FileChangedEvent;
        }

        private void Load(string type)
        {
            Type = type;
            ExpressionMaps.VerifyFile(type, FullPath, out List<ExpressionItem> items);
            Items = items;
        }

        /// <summary>
        /// The articulations as dropdown items; the value is "key.ID", of which the plugin sends
        /// the key as note number.
        /// </summary>
        public List<DisplayMidiItem> GetDisplayItems(string type)
        {
            if (type != Type)
                Load(type);
            return Items.Select(i => new DisplayMidiItem($"{i.Key}.{i.ID}", i.Name)).ToList();
        }

        private void File_FileChangedEvent(WatcherChangeTypes ct, string path, string oldFile = "")
        {
            try
            {
                Load(Type);
                FileChangedEvent?.Invoke(this);
            }
            catch (Exception ex)
            {
                StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"ExpressionFile:FileChanged ['{FullPath}' Exception:{ex}]");
            }
        }

        public void Dispose()
        {
            file.FileChangedEvent -= File_FileChangedEvent;
            file.Dispose();
        }
    }

    /// <summary>
    /// Shares one ExpressionFile per path between the actions that use it.
    /// </summary>
    internal static class ExpressionFileController
    {
        private static readonly List<ExpressionFile> files = new List<ExpressionFile>();

        /// <summary>
        /// Returns null for an empty path.
        /// </summary>
        public static ExpressionFile AttachToExpressionFile(string contextID, string type, string fullPath, ExpressionFile.FileChanged changedEvent)
        {
            if (string.IsNullOrWhiteSpace(fullPath))
                return null;
            lock (files)
            {
                foreach (ExpressionFile other in files.Where(f => f.FullPath != fullPath && f.Subscribers.Contains(contextID)).ToList())
                    DetachFromExpressionFile(contextID, other.FullPath, changedEvent);

                ExpressionFile ef = files.FirstOrDefault(f => f.FullPath == fullPath);
                if (ef == null)
                {
                    ef = new ExpressionFile(type, fullPath);
                    files.Add(ef);
                }
                if (!ef.Subscribers.Contains(contextID))
                    ef.Subscribers.Add(contextID);
                ef.FileChangedEvent -= changedEvent;
                ef.FileChangedEvent += changedEvent;
                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"ExpressionFileCtrl:Attach [{contextID} attached to '{fullPath}' ({ef.Items.Count} items)]");
                return ef;
            }
        }

        /// <summary>
        /// The file is closed when its last user leaves.
        /// </summary>
        public static void DetachFromExpressionFile(string contextID, string fullPath, ExpressionFile.FileChanged changedEvent)
        {
            lock (files)
            {
                ExpressionFile ef = files.FirstOrDefault(f => f.FullPath == fullPath);
                if (ef == null)
                    return;
                ef.Subscribers.Remove(contextID);
                ef.FileChangedEvent -= changedEvent;
                if (ef.Subscribers.Count == 0)
                {
                    files.Remove(ef);
                    ef.Dispose();
                }
            }
        }
    }
}
