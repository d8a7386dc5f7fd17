using BarRaider.SdTools;
using StreamDeckLogger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace StreamDeck_Midi
{
    /// <summary>
    /// Static cache of translation step files shared by all buttons. One entry per full path, with
    /// the context IDs that use it.
    /// </summary>
    internal static class TranslationController
    {
        public delegate void FileChanged(WatcherChangeTypes ct, string path, string oldFile = "");

        /// <summary>
        /// Guards TranslationFiles and each entry's Subscribers list. CleanUp reads the list
        /// without taking it.
        /// </summary>
        private static object usageLock;
        public static List<TranslationFileEntry> TranslationFiles;
        public static event FileChanged FileChangedEvent;

        static TranslationController()
        {
            usageLock = new object();
            TranslationFiles = new List<TranslationFileEntry>();
        }

        /// <summary>
        /// Moves contextID onto fullPath, creating and loading the entry if no button uses that
        /// file yet. Calling it again with the same context and path adds no duplicate subscriber.
        /// The handler is added to the static event on every call, though, so the caller must pair
        /// it with a detach.
        /// </summary>
        public static TranslationFileEntry AttachToTranslationFile(string contextID, string fullPath, FileChanged fileChanged = null)
        {
            // This runs before the lock, because DetachFromTranslationFile takes the same lock.
            // The lock is not reentrant-safe across this ordering if it were moved inside.
            DetachFromPreviousFile(contextID, fullPath, fileChanged);

            if (fileChanged != null) FileChangedEvent += fileChanged;

            lock (usageLock)
            {
                // If we're switching to an existing file entry here we want to re-use it
                TranslationFileEntry tf = TranslationFiles.Where(t => t.File.Path == fullPath).FirstOrDefault();

                // Create a new entry if not found
                if (tf == null)
                {
                    tf = new TranslationFileEntry();

                    // The file entry is created before it is added to the list, so a lookup by
                    // path never sees a half-built entry.
                    tf.File = new TSFile(fullPath, true, true, true);
                    tf.Steps = new StepConverter(fullPath);
                    tf.Subscribers = new List<string>();

                    // The file entry will have the file now
                    tf.File.FileChangedEvent += TS_FileChangedEvent;
                    TranslationFiles.Add(tf);
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"TranslationCtrl:AttachToFile [Translation file ({tf.File.Path}) added to translation file cache]");
                    // Loads the steps once, when the entry is first created. Later loads come from
                    // the file change handler.
                    tf.Steps.GetFile(contextID);
                }

                // To ease cleanup later we'll also store the context in the file entry
                if (!tf.Subscribers.Contains(contextID))
                {
                    tf.Subscribers.Add(contextID);
                    if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"TranslationCtrl:AttachToFile [{contextID} attached to translation file ({tf.File.Path})]");
                }

                return tf;
            }
        }

        public static TranslationFileEntry GetTranslationFile(string fullPath)
        {
            lock(usageLock)
            {
                return TranslationFiles.Where(t => t.File.Path == fullPath).FirstOrDefault();
            }
        }

        /// <summary>
        /// Removes the context from the entry for this path. A missing entry or a context that is
        /// not subscribed is ignored. The entry itself stays in the cache even when it has no
        /// subscribers left.
        /// </summary>
        public static void DetachFromTranslationFile(string contextID, string file, FileChanged fileChanged = null)
        {
            lock (usageLock)
            {
                TranslationFileEntry tf = TranslationFiles.Where(t => t.File.Path == file).FirstOrDefault();

                // This is normal if file change in wizard and the change event has already been done
                if (tf != null)
                {
                    // Remove from file entry
                    if (tf.Subscribers.Contains(contextID))
                    {
                        tf.Subscribers.Remove(contextID);
                        MyLogger.Log(TracingLevel.DEBUG, $"TranslationCtrl:DetachFromFile [{contextID} detached from translation file ({tf.File.Path})]");
                    }
                }
                
                // Always remove even if entry is missing
                if (fileChanged != null) FileChangedEvent -= fileChanged;
            }
        }

        /// <summary>
        /// Detach if the PI is switching to another file
        /// </summary>
        private static void DetachFromPreviousFile(string contextID, string file, FileChanged fileChanged = null)
        {
            // Assume that we're starting a new attachment
            // If sending settings from the PI the file is empty so we can't check if previous is the same
            if (string.IsNullOrWhiteSpace(file)) return;

            // Finds the first other file this context still subscribes to. Only that one is
            // detached, so a context listed under several files loses just one of them per call.
            TranslationFileEntry tf = TranslationFiles.Where(t =>
                // File is not the same as previously
                t.File.Path != file 
                // Context was found as subscriber
                && t.Subscribers.Contains(contextID)).FirstOrDefault();
            if (tf != null)
            {
                DetachFromTranslationFile(contextID, tf.File.Path, fileChanged);
            }
        }

        /// <summary>
        /// Runs on the watcher's thread. It reloads the steps before notifying subscribers, so
        /// handlers see the new content. Exceptions are logged rather than rethrown, so a failing
        /// handler cannot stop the watcher.
        /// </summary>
        private static void TS_FileChangedEvent(WatcherChangeTypes ct, string path, string oldFile = "")
        {
            try
            {
                if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"TranslationCtrl:FileChangedEvent [Translation file({path}) changed]");
                TranslationFileEntry tf;
                lock (usageLock) tf = TranslationFiles.FirstOrDefault(x => x.File?.Path == path);
                if (tf != null)
                {
                    // Get the file again
                    tf.Steps.GetFile("");
                }

                FileChangedEvent?.Invoke(ct, path, oldFile);
            }
            catch (Exception ex)
            {
                MyLogger.Log(TracingLevel.WARN, $"TranslationCtrl:FileChangedEvent Exception [{ex}]");
            }
        }

        /// <summary>
        /// Unhooks and disposes every watched file and logs the contexts still attached. The
        /// entries themselves stay in the list.
        /// </summary>
        public static void CleanUp()
        {
            int totalSubscribers = 0;
            string subscribers = string.Empty;
            foreach (var tf in TranslationFiles)
            {
                if (tf.Subscribers.Count > 0)
                {
                    subscribers += $"[{tf.File?.Path}: {string.Join(',', tf.Subscribers)}] ";
                }
                totalSubscribers += tf.Subscribers.Count;
                if (tf.File != null) tf.File.FileChangedEvent -= TS_FileChangedEvent;
                tf.File?.Dispose();
            }

            if (MyLogger.ShouldILog) MyLogger.Log(TracingLevel.DEBUG, $"TranslationCtrl:CleanUp [Remaining entries({TranslationFiles?.Count}) subscribers({totalSubscribers}) {subscribers}]");
        }
    }
}
