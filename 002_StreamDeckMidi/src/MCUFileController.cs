/*
 * Loads every layout file of the MCU folder into MCUFileEntry objects and keeps them in step with
 * a FileSystemWatcher. All actions share a single static event, so each handler hears of changes
 * to every layout and must check the file name itself. Loading happens lazily on the first
 * AttachToMCUFile or GetLoadedLayouts, and CleanUp lets it happen again.
 */
using BarRaider.SdTools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace StreamDeck_Midi
{
	/// <summary>
	/// The Mackie layout files (*.xml in the plugin's MCU folder), read once and kept up to date by a watcher.
	/// Actions attach by file name and hear of every change through their FilesChanged handler.
	/// </summary>
	internal static class MCUFileController
	{
		public static string MCUFolder = "MCU";
		public delegate void FilesChanged(WatcherChangeTypes ct, string file, string oldFile);
		private static event FilesChanged FilesChangedEvent;

		private static readonly List<MCUFileEntry> MCUFiles = new List<MCUFileEntry>();
		private static FileSystemWatcher watcher;
		private static bool IsInitialized = false;
		private static readonly object fileLock = new object();

		private static string FolderPath => Path.Combine(Tools.PluginPath, MCUFolder);

		public static void InitializeMCUFiles()
		{
			lock (fileLock)
			{
				if (IsInitialized)
					return;
				// Set before the folder check, so a missing folder is logged once and not looked
				// for again until CleanUp resets the flag.
				IsInitialized = true;
				if (!Directory.Exists(FolderPath))
				{
					StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"MCUFileCtrl:InitializeMCUFiles [Folder ({FolderPath}) not found]");
					return;
				}
				foreach (string path in Directory.GetFiles(FolderPath, "*.xml"))
					AddEntry(path);

				// The watcher raises its events on thread-pool threads, so FileChanged takes
				// fileLock itself.
				watcher = new FileSystemWatcher(FolderPath, "*.xml");
				watcher.Created += (s, e) => FileChanged(e.ChangeType, e.FullPath, string.Empty);
				watcher.Deleted += (s, e) => FileChanged(e.ChangeType, e.FullPath, string.Empty);
				watcher.Changed += (s, e) => FileChanged(e.ChangeType, e.FullPath, string.Empty);
				watcher.Renamed += (s, e) => FileChanged(e.ChangeType, e.FullPath, e.OldFullPath);
				watcher.EnableRaisingEvents = true;
			}
		}

		/// <summary>
		/// Reads a layout: a root with a Name attribute holding Area elements (Name, optional Track) of Command
		/// elements. Null if the file cannot be read.
		/// </summary>
		public static MCUFile2 ReadLayout(string path)
		{
			try
			{
				XElement root = XDocument.Load(path).Root;
				MCUFile2 layout = new MCUFile2 { Name = root.Attribute("Name")?.Value ?? Path.GetFileNameWithoutExtension(path), Path = path };
				foreach (XElement area in root.Elements("Area"))
				{
					int? track = int.TryParse(area.Attribute("Track")?.Value, out int t) ? t : null;
					foreach (XElement command in area.Elements("Command"))
						layout.Commands.Add(MCUButtonCommand.FromXml(command, area.Attribute("Name")?.Value, track));
				}
				return layout;
			}
			catch (Exception ex)
			{
				StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"MCUFileCtrl:ReadLayout [Failed to read ({path}): {ex.Message}]");
				return null;
			}
		}

		/// <summary>
		/// A file that cannot be parsed is not added and returns null, so it is missing from the
		/// layouts until a later watcher event reads it successfully.
		/// </summary>
		private static MCUFileEntry AddEntry(string path)
		{
			MCUFileEntry entry = new MCUFileEntry { File = new MCUFile(path) };
			if (!Read(entry))
				return null;
			MCUFiles.Add(entry);
			return entry;
		}

		private static bool Read(MCUFileEntry entry)
		{
			MCUFile2 layout = ReadLayout(entry.File.Path);
			if (layout == null)
				return false;
			entry.Name = layout.Name;
			entry.Commands = layout.Commands;
			entry.CommandReadAt = DateTime.Now;
			return true;
		}

		private static void FileChanged(WatcherChangeTypes ct, string path, string oldPath)
		{
			lock (fileLock)
			{
				// A rename is matched by its old path and every other change by the current path.
				// An unknown path on a non-delete event is treated as new, which also covers files
				// that failed to load earlier.
				MCUFileEntry entry = MCUFiles.FirstOrDefault(e => Tools.PathEqual(e.File.Path, string.IsNullOrEmpty(oldPath) ? path : oldPath));
				if (ct == WatcherChangeTypes.Deleted)
				{
					if (entry != null)
					{
						MCUFiles.Remove(entry);
						entry.Dispose();
					}
				}
				else if (entry == null)
					AddEntry(path);
				else
				{
					// The path is updated first so a renamed entry is re-read from its new name.
					// If that read fails, Read returns false and the entry keeps its previous name
					// and commands.
					entry.File.Path = path;
					Read(entry);
				}
			}
			StreamDeckLogger.MyLogger.Log(TracingLevel.INFO, $"MCUFileCtrl:FileChanged [{ct} ({path})]");
			// The event is raised outside the lock and carries bare file names, the same form that
			// AttachToMCUFile matches against.
			FilesChangedEvent?.Invoke(ct, Path.GetFileName(path), string.IsNullOrEmpty(oldPath) ? string.Empty : Path.GetFileName(oldPath));
		}

		/// <summary>
		/// The loaded layout with this file name, or null when there is none; the handler hears of all layout changes.
		/// </summary>
		public static MCUFileEntry AttachToMCUFile(string contextID, string fileName, FilesChanged changedEvent)
		{
			InitializeMCUFiles();
			// Removing before adding keeps a handler from being subscribed twice when an action
			// attaches again.
			FilesChangedEvent -= changedEvent;
			FilesChangedEvent += changedEvent;
			lock (fileLock)
			{
				// File names are compared with ==, so the match is exact and case-sensitive.
				MCUFileEntry entry = MCUFiles.FirstOrDefault(e => e.File.FileName == fileName);
				if (StreamDeckLogger.MyLogger.ShouldILog)
					StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"MCUFileCtrl:AttachToMCUFile [{contextID} ({fileName}) found({entry != null})]");
				return entry;
			}
		}

		public static void DetachFromMCUFile(string contextID, string fileName, FilesChanged changedEvent)
		{
			FilesChangedEvent -= changedEvent;
		}

		public static List<DisplayMidiItem> GetLoadedLayouts()
		{
			InitializeMCUFiles();
			lock (fileLock)
				return MCUFiles.OrderBy(e => e.Name).Select(e => new DisplayMidiItem(e.File.FileName, e.Name, "")).ToList();
		}

		public static void CleanUp()
		{
			lock (fileLock)
			{
				watcher?.Dispose();
				watcher = null;
				MCUFiles.ForEach(e => e.Dispose());
				MCUFiles.Clear();
				// The handlers in FilesChangedEvent stay subscribed, and the next attach reloads
				// the folder.
				IsInitialized = false;
			}
		}
	}
}
