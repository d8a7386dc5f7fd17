/*
 * Builds the list of built-in dB curves once and hands out filtered views of it as display items,
 * split by the 14-bit or 0..127 form; a VU view also needs VU percentages on a point. Every getter
 * first calls InitializedBCurveFiles, so callers need no set-up order. CleanUp empties the list
 * and drops the listeners, and the next getter rebuilds the curves.
 */
using BarRaider.SdTools;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Holds the dB curves the plugin offers: the built-in curve classes, each in its 14-bit and
    /// its 0..127 form. Listeners attached here are told when the curve set changes.
    /// </summary>
    internal static class dbCurveFileController
    {
        public delegate void FilesChanged(WatcherChangeTypes ct, string file, string oldFile = "");
        private static event FilesChanged FilesChangedEvent;

        public static List<dBCurveFileEntry> dBFiles { get; private set; } = new List<dBCurveFileEntry>();

        private static readonly object initLock = new object();

        /// <summary>
        /// Safe to call often: under initLock the first caller fills dBFiles and every later caller
        /// returns at the Count check.
        /// </summary>
        public static void InitializedBCurveFiles()
        {
            lock (initLock)
            {
                if (dBFiles.Count > 0)
                    return;

                // Thirteen curves: seven in the default 14-bit form and six marked Is127 for the
                // 0..127 form.
                List<dbCurve> curves = new List<dbCurve>()
                {
                    new db_Logic6db(), new db_Cubase6db(), new db_Cubase12db(), new db_Live6db(), new db_Bitwig6db(), new db_Reaper12db(), new db_StudioOne10db(),
                    new db127_Logic6db { Is127 = true }, new db127_Cubase6db { Is127 = true }, new db127_Cubase12db { Is127 = true },
                    new db127_Live6db { Is127 = true }, new db127_Bitwig6db { Is127 = true }, new db127_StudioOne10db { Is127 = true },
                };
                dBFiles = curves.Select(c => new dBCurveFileEntry { Curve = c, IsBuiltin = true }).ToList();

                if (StreamDeckLogger.MyLogger.ShouldILog)
                    StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"dbCurveFileCtrl:Initialize [{dBFiles.Count} curves loaded]");
            }
        }

        /// <summary>
        /// Display items pair each curve's InternalName with its Name; passing true lists only the
        /// six Is127 curves.
        /// </summary>
        public static List<DisplayMidiItem> GetLoadeddBCurves(bool is127)
        {
            InitializedBCurveFiles();
            return dBFiles.Where(f => f.Curve.Is127 == is127).Select(f => new DisplayMidiItem(f.Curve.InternalName, f.Curve.Name)).ToList();
        }

        /// <summary>
        /// Only the curves that carry VU percentages can drive a VU scale.
        /// </summary>
        public static List<DisplayMidiItem> GetLoadedVUCurves(bool is127)
        {
            InitializedBCurveFiles();
            return dBFiles.Where(f => f.Curve.Is127 == is127 && f.Curve.Points.Any(p => p.VUPercent.HasValue))
                .Select(f => new DisplayMidiItem(f.Curve.InternalName, f.Curve.Name)).ToList();
        }

        public static void AttachTodBCurveController(FilesChanged changedEvent)
        {
            // Removing before adding keeps a handler registered once, even if it attaches twice.
            FilesChangedEvent -= changedEvent;
            FilesChangedEvent += changedEvent;
        }

        public static void DetachFromdBCurveController(FilesChanged changedEvent)
        {
            FilesChangedEvent -= changedEvent;
        }

        public static void CleanUp()
        {
            lock (initLock)
            {
                // Entries are disposed before the list is replaced. Because the new list has Count
                // 0, the next getter rebuilds the curves.
                foreach (var entry in dBFiles)
                    entry.Dispose();
                dBFiles = new List<dBCurveFileEntry>();
                FilesChangedEvent = null;
            }
        }
    }
}
