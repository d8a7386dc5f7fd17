using BarRaider.SdTools;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Xml.Linq;
using System.Xml.Serialization;
using static StreamDeck_Midi.MidiSettings;

namespace StreamDeck_Midi
{
	public class UserSettings
	{
		private static UserData LatestUserData = new UserData();
		private static TSFile TSUserSettingsFile;

		private static string TorreNiaFolder = "Quamemex Spel";
		private static FileSystemWatcher MyDocumentsFolderwatcher = null;

		private static bool IsInitialized = false;
		private static object InitLock = new object();

		/// <summary>
		/// Each getter falls back to its literal when LatestUserData is null, which happens after
		/// CleanUp.
		/// </summary>
		public static int MaxImageUpdatesPerSecond { get { Initialize(); return (UserSettings.LatestUserData?.MaxImageUpdatesPerSecond ?? 120); } }
		public static int MinDelay { get { Initialize(); return (UserSettings.LatestUserData?.MinDelay ?? 50); } }
		public static int MinButtonDelay { get { Initialize(); return (UserSettings.LatestUserData?.MinButtonDelay ?? 50); } }
		public static int TitleDelay { get { Initialize(); return (UserSettings.LatestUserData?.TitleDelay ?? 100); } }
		public static int FaderTimeout { get { Initialize(); return (UserSettings.LatestUserData?.FaderTimeout ?? 250); } }
		public static double MinMidiStepTime { get { Initialize(); return (UserSettings.LatestUserData?.MinMidiStepTime ?? 25); } }
		public static int UseThrottleVersion { get { Initialize(); return (UserSettings.LatestUserData?.UseThrottleVersion ?? 4); } }
		public static double Threshold1 { get { Initialize(); return (UserSettings.LatestUserData?.Threshold1 ?? 0.3f); } }
		public static double Threshold2 { get { Initialize(); return (UserSettings.LatestUserData?.Threshold2 ?? 0.5f); } }
		public static double Threshold3 { get { Initialize(); return (UserSettings.LatestUserData?.Threshold3 ?? 0.75f); } }
		public static double Threshold1Multiplier { get { Initialize(); return (UserSettings.LatestUserData?.Threshold1Multiplier ?? 37.5f); } }
		public static double Threshold2Multiplier { get { Initialize(); return (UserSettings.LatestUserData?.Threshold2Multiplier ?? 60f); } }
		public static double Threshold3Multiplier { get { Initialize(); return (UserSettings.LatestUserData?.Threshold3Multiplier ?? 85f); } }
		public static bool NoDelayUntilMaxed { get { Initialize(); return (UserSettings.LatestUserData?.NoDelayUntilMaxed ?? true); } }
		public static List<bool> IsExtender
		{
			get
			{
				// User's extender preferences are now in Global settings.
				if(GlobalSettings.globalSettings.UserSettings_Migrated)
				{
					return GlobalSettings.globalSettings.selectedMCUMidiPorts.Select(p => p.IsExtender).ToList();
				}

				// Will probably never be reached as we will have a global settings reference by now.
				Initialize();

				if (UserSettings.LatestUserData != null)
				{
					return UserSettings.LatestUserData.IsExtender;
				}
				// Reached only after CleanUp has nulled LatestUserData.
				return UserData.InitializeExtenders();
			}
		}

        public static List<int> DeviceOrder
        {
            get
            {
                Initialize();
                if (UserSettings.LatestUserData != null)
                {
                    return UserSettings.LatestUserData.DeviceOrder;
                }
                return UserData.InitializeDeviceOrder();
            }
        }

		public static int BankStepDelay { get { Initialize(); return (UserSettings.LatestUserData?.BankStepDelay ?? 50); } }
		public static bool RestoreMidiStateOnStart { get { Initialize(); return (UserSettings.LatestUserData?.RestoreMidiStateOnStart ?? false); } }
		/// <summary>
		/// The public name differs from the UserData field and the XML attribute SaveInterval; keep
		/// all three in mind when renaming.
		/// </summary>
		public static int SaveMidiStatePeriod { get { Initialize(); return (UserSettings.LatestUserData?.SaveMidiStateInterval ?? 60); } }
		public static int MidiStateMaxAge { get { Initialize(); return (UserSettings.LatestUserData?.MidiStateMaxAge ?? 24); } }

		private static string TSUserSettingsFilePath { get { return Path.Combine(Tools.TorreNiaPath, "StreamDeckMidiUserSettings.xml"); } }

        public static bool SettingsFileRead { get { Initialize(); return UserSettings.TSUserSettingsFile?.IsFound ?? false; } }

        /// <summary>
        /// Runs its body once per process until CleanUp; every public getter calls it, so the first
        /// getter access triggers file loading and watcher setup under the lock.
        /// </summary>
        public static void Initialize()
		{
			lock (UserSettings.InitLock)
			{
				if (!UserSettings.IsInitialized)
				{
					try
					{
						if (UserSettings.TSUserSettingsFile == null)
						{
							// The third argument tells TSFile whether the folder already exists,
							// so a watcher is only attached to the file when there is a folder to
							// watch.
							UserSettings.TSUserSettingsFile = new TSFile(UserSettings.TSUserSettingsFilePath, true, Directory.Exists(Tools.TorreNiaPath), false);
							TSUserSettingsFile.FileChangedEvent += UserSettingsFile_FileChangedEvent;

							if (UserSettings.TSUserSettingsFile.IsFound)
							{
								UserSettings.LatestUserData = UserSettings.ReadUserSettingsFile(UserSettings.TSUserSettingsFile, true);
							}
						}

						// The Documents watcher lets the file be picked up later if the settings
						// folder is created, renamed or deleted after start.
						if (UserSettings.MyDocumentsFolderwatcher == null) { CreateMyDocumentsFolderWatcher(); }
					}
					catch (Exception ex)
					{
						StreamDeckLogger.MyLogger.Log(TracingLevel.WARN, $"UserSettings:Read [Exception:{ex}]");
					}

					// Set even after an exception, so a failed first load is not retried on later
					// getter calls; the getters then fall back to their defaults.
					UserSettings.IsInitialized = true;
				}
			}
		}

		private static void CreateMyDocumentsFolderWatcher()
		{
			string documentsFolder = Tools.DocumentsPath;

			if (StreamDeckLogger.MyLogger.ShouldILog) { StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"UserSettings:CreateDocWatcher [{documentsFolder}]"); }

			UserSettings.MyDocumentsFolderwatcher = new FileSystemWatcher();
			UserSettings.MyDocumentsFolderwatcher.Path = documentsFolder;
			// Filter is the folder name itself, so only events on that exact entry in Documents
			// reach the handlers below.
			UserSettings.MyDocumentsFolderwatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
			UserSettings.MyDocumentsFolderwatcher.Filter = TorreNiaFolder;
			UserSettings.MyDocumentsFolderwatcher.Created += DocumentsFolderwatcher_Created;
			UserSettings.MyDocumentsFolderwatcher.Deleted += DocumentsFolderwatcher_Deleted;
			UserSettings.MyDocumentsFolderwatcher.Renamed += DocumentsFolderwatcher_Renamed;
			UserSettings.MyDocumentsFolderwatcher.EnableRaisingEvents = true;

			if (StreamDeckLogger.MyLogger.ShouldILog) { StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"UserSettings:CreateDocWatcher [File watcher created for '{Tools.DocumentsPath}']"); }
		}

		private static void DisposeMyDocumentsFolderWatcher()
		{
			if (UserSettings.MyDocumentsFolderwatcher != null)
			{
				UserSettings.MyDocumentsFolderwatcher.EnableRaisingEvents = false;
				UserSettings.MyDocumentsFolderwatcher.Created -= DocumentsFolderwatcher_Created;
				UserSettings.MyDocumentsFolderwatcher.Deleted -= DocumentsFolderwatcher_Deleted;
				UserSettings.MyDocumentsFolderwatcher.Renamed -= DocumentsFolderwatcher_Renamed;
				UserSettings.MyDocumentsFolderwatcher.Dispose();
				UserSettings.MyDocumentsFolderwatcher = null;

				if (StreamDeckLogger.MyLogger.ShouldILog) { StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"UserSettings:DisposeDocWatcher [File watcher disposed for '{Tools.DocumentsPath}']"); }
			}
		}

		private static void DocumentsFolderwatcher_Renamed(object sender, RenamedEventArgs e)
		{
			// Renaming the settings folder away is handled like deleting it, and renaming
			// something to its name like creating it.
			if (e.OldName == TorreNiaFolder)
			{
				if (StreamDeckLogger.MyLogger.ShouldILog) { StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"UserSettings:DocWatcher_Renamed [Changing '{e.OldName}' to '{e.Name}']"); }

				// Folder deleted
				UserSettings.TSUserSettingsFile.DisposeFileWatcher();
				UserSettings.TSUserSettingsFile.Initialize(true, false, false);
				// Settings revert to defaults at once, because the file path no longer exists
				// under the old folder name.
				UserSettings.LatestUserData = new UserData();
			}
			else if (e.Name == TorreNiaFolder)
			{
				if (StreamDeckLogger.MyLogger.ShouldILog) { StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"UserSettings:DocWatcher_Renamed [Changing '{e.OldName}' to '{e.Name}']"); }

				// Folder created
				UserSettings.TSUserSettingsFile.Initialize(true, true, false);
				if (UserSettings.TSUserSettingsFile.IsFound)
				{
					UserSettings.LatestUserData = UserSettings.ReadUserSettingsFile(UserSettings.TSUserSettingsFile);
				}
			}
		}

		private static void DocumentsFolderwatcher_Deleted(object sender, FileSystemEventArgs e)
		{
			if (e.Name == TorreNiaFolder)
			{
				if (StreamDeckLogger.MyLogger.ShouldILog) { StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"UserSettings:DocWatcher_Deleted [{e.Name}]"); }

				UserSettings.TSUserSettingsFile.DisposeFileWatcher();
				UserSettings.TSUserSettingsFile.Initialize(true, false, false);
				UserSettings.LatestUserData = new UserData();
			}
		}

		private static void DocumentsFolderwatcher_Created(object sender, FileSystemEventArgs e)
		{
			if (e.Name == TorreNiaFolder)
			{
				if (StreamDeckLogger.MyLogger.ShouldILog) { StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"UserSettings:DocWatcher_Created [{e.Name}]"); }
				// The file watcher is attached again for the new folder; a newly created folder is
				// usually empty, so the file is read later through FileChangedEvent.
				UserSettings.TSUserSettingsFile.Initialize(true, true, false);
				if (UserSettings.TSUserSettingsFile.IsFound)
				{
					UserSettings.LatestUserData = UserSettings.ReadUserSettingsFile(UserSettings.TSUserSettingsFile);
				}
			}
		}

		/// <summary>
		/// Errors are swallowed so shutdown cannot fail here; afterwards getters return their
		/// defaults because LatestUserData is null and IsInitialized stays true.
		/// </summary>
		public static void CleanUp()
		{
			if (StreamDeckLogger.MyLogger.ShouldILog) { StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, "UserSettings:CleanUp"); }

			try
			{
				if (UserSettings.IsInitialized)
				{
					// Nulling LatestUserData makes every getter fall through to its hard-coded
					// default.
					UserSettings.LatestUserData = null;

					if (UserSettings.TSUserSettingsFile != null)
					{
						TSUserSettingsFile.FileChangedEvent -= UserSettingsFile_FileChangedEvent;
						UserSettings.TSUserSettingsFile.Dispose();
						UserSettings.TSUserSettingsFile = null;
					}
					DisposeMyDocumentsFolderWatcher();
				}
			}
			catch { }
		}

		private static void UserSettingsFile_FileChangedEvent(WatcherChangeTypes ct, string path, string oldFile = "")
		{
			if (StreamDeckLogger.MyLogger.ShouldILog) { StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"UserSettings:FileChangedEvent [File Changed '{path}']"); }

			// IsFound is refreshed before reading because ReadUserSettingsFile skips the file
			// entirely when it is false, so a deleted file resets every setting to its default.
			UserSettings.TSUserSettingsFile.IsFound = File.Exists(UserSettings.TSUserSettingsFile.Path);
			UserSettings.LatestUserData = UserSettings.ReadUserSettingsFile(UserSettings.TSUserSettingsFile);
		}

		/// <summary>
		/// Always returns a fresh UserData and never null: a missing file, an unparsable document
		/// or a missing section leaves the UserData defaults in place for that section.
		/// </summary>
		private static UserData ReadUserSettingsFile(TSFile file, bool calledFromInit = false)
		{
			UserData userSettingsData = new UserData();

			try
			{
				if (file.IsFound)
				{
					string content = file.FileContent ?? file.Read();

					XDocument xmlDoc = new XDocument();
					// A first parse failure is retried once on the character-translated content;
					// if that second parse also throws, the outer catch logs it and the method
					// returns defaults.
					try
					{
						xmlDoc = XDocument.Parse(content);
					}
					catch 
					{
						string newContent = TSFile.TranslateCharacters(content);

						xmlDoc = XDocument.Parse(newContent);
					}
					XElement settingsElement;
					// Each section is optional and read independently, so a missing Throttle
					// element does not stop Timers, Extenders or MidiState from being applied.
					XElement xmlThrottleSettings = xmlDoc?.Element("Settings")?.Element("Throttle");
					if (xmlThrottleSettings != null)
					{
						// Fallback values here match the getter fallbacks above; change both
						// together or a present-but-empty attribute and a null LatestUserData will
						// disagree.
						userSettingsData.MaxImageUpdatesPerSecond = Tools.GetNullableInt(xmlThrottleSettings.Attribute("MaxImageUpdatesPerSecond")?.Value) ?? 120;
						userSettingsData.MinDelay = Tools.GetNullableInt(xmlThrottleSettings.Attribute("MinDelay")?.Value) ?? 50;
						userSettingsData.UseThrottleVersion = Tools.GetNullableInt(xmlThrottleSettings.Attribute("UseVersion")?.Value) ?? 4;
						userSettingsData.Threshold1 = Tools.GetDoubleNumber(xmlThrottleSettings.Attribute("Threshold1")?.Value) ?? 0.3f;
						userSettingsData.Threshold2 = Tools.GetDoubleNumber(xmlThrottleSettings.Attribute("Threshold2")?.Value) ?? 0.5f;
						userSettingsData.Threshold3 = Tools.GetDoubleNumber(xmlThrottleSettings.Attribute("Threshold3")?.Value) ?? 0.75f;
						userSettingsData.Threshold1Multiplier = Tools.GetDoubleNumber(xmlThrottleSettings.Attribute("Threshold1Multiplier")?.Value) ?? 37.5f;
						userSettingsData.Threshold2Multiplier = Tools.GetDoubleNumber(xmlThrottleSettings.Attribute("Threshold2Multiplier")?.Value) ?? 60f;
						userSettingsData.Threshold3Multiplier = Tools.GetDoubleNumber(xmlThrottleSettings.Attribute("Threshold3Multiplier")?.Value) ?? 85f;
						userSettingsData.NoDelayUntilMaxed = Tools.GetBool(xmlThrottleSettings.Attribute("NoDelayUntilMaxed")?.Value) ?? true;
						userSettingsData.MinButtonDelay = Tools.GetNullableInt(xmlThrottleSettings.Attribute("MinButtonDelay")?.Value) ?? 50;
						userSettingsData.TitleDelay = Tools.GetNullableInt(xmlThrottleSettings.Attribute("TitleDelay")?.Value) ?? 100;
						userSettingsData.SendSwitchOffAsSysex = Tools.GetBool(xmlThrottleSettings.Attribute("SendSwitchOffAsSysex")?.Value) ?? false;
					}

					settingsElement = xmlDoc?.Element("Settings")?.Element("Timers");
					if (settingsElement != null)
					{
						userSettingsData.FaderTimeout = Tools.GetNullableInt(settingsElement.Attribute("FaderTimeout")?.Value) ?? 250;
						// MinMidiStepTime is a double, so a fractional value such as 12.5 in the
						// file is kept.
						userSettingsData.MinMidiStepTime = Tools.GetDoubleNumber(settingsElement.Attribute("MinMidiStepTime")?.Value) ?? 25;
						userSettingsData.BankStepDelay = Tools.GetNullableInt(settingsElement.Attribute("BankStepDelay")?.Value) ?? 50;
					}

					XElement xmlExtenders = xmlDoc?.Element("Settings")?.Element("Extenders");
					if (xmlExtenders != null)
					{
						// The list is rebuilt from scratch with exactly eight entries, replacing
						// whatever UserData started with.
						userSettingsData.IsExtender = new List<bool>();
						for (int i = 1; i < 9; i++)
						{
							// Each of the eight slots defaults to extender for Device2 to Device8
							// and to main unit for Device1 when its attribute is missing or
							// unparsable, so a file with only the Extenders element yields [false,
							// true, true, true, true, true, true, true].
							userSettingsData.IsExtender.Add(Tools.GetBool(xmlExtenders.Attribute($"Device{i}IsExtender")?.Value) ?? i > 1);
						}
	                    // Without a readable DeviceOrder attribute the order falls back to
	                    // InitializeDeviceOrder, even when the extender flags were read.
	                    userSettingsData.DeviceOrder = Tools.GetIntList(xmlExtenders.Attribute("DeviceOrder")?.Value) ?? UserData.InitializeDeviceOrder();
                    }

					XElement xmlMidiState = xmlDoc?.Element("Settings")?.Element("MidiState");
					if (xmlMidiState != null)
					{
						userSettingsData.RestoreMidiStateOnStart = Tools.GetBool(xmlMidiState.Attribute("RestoreAtStart")?.Value) ?? false;
						userSettingsData.SaveMidiStateInterval = Tools.GetNullableInt(xmlMidiState.Attribute("SaveInterval")?.Value) ?? 60;
						userSettingsData.MidiStateMaxAge = Tools.GetNullableInt(xmlMidiState.Attribute("MaxAge")?.Value) ?? 24;
					}

					if (StreamDeckLogger.MyLogger.ShouldILog) { StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG,
						$"UserSettings:ReadUserSettingsFile [Custom UserSettings file found - MaxImageUpdatesPerSecond=({userSettingsData.MaxImageUpdatesPerSecond})" +
						$", MinDelay=({userSettingsData.MinDelay})" +
						$", MinButtonDelay=({userSettingsData.MinButtonDelay})" +
						$", TitleDelay=({userSettingsData.TitleDelay})" +
						$", FaderTimeout=({userSettingsData.FaderTimeout})" +
						$", MinMidiStepTime=({userSettingsData.MinMidiStepTime})" +
						$", UseVersion=({userSettingsData.UseThrottleVersion})" +
						$", Threshold1=({userSettingsData.Threshold1})" +
						$", Threshold2=({userSettingsData.Threshold2})" +
						$", Threshold3=({userSettingsData.Threshold3})" +
						$", Threshold1Multiplier=({userSettingsData.Threshold1Multiplier})" +
						$", Threshold2Multiplier=({userSettingsData.Threshold2Multiplier})" +
						$", Threshold3Multiplier=({userSettingsData.Threshold3Multiplier})" +
						$", NoDelayUntilMaxed=({userSettingsData.NoDelayUntilMaxed})" +
						$", IsExtender=({String.Join(',', userSettingsData.IsExtender)})" +
	                    $", DeviceOrder=({String.Join(',', userSettingsData.DeviceOrder)})" +
						$", BankStepDelay=({userSettingsData.BankStepDelay})" +
						$", SendSwitchOffAsSysex=({userSettingsData.SendSwitchOffAsSysex})" +
						$", RestoreMidiStateOnStart=({userSettingsData.RestoreMidiStateOnStart})" +
						$", SaveMidiStateInterval=({userSettingsData.SaveMidiStateInterval})" +
						$", MidiStateMaxAge=({userSettingsData.MidiStateMaxAge})" +
						$"]"); }
				}
				else
				{
					if (StreamDeckLogger.MyLogger.ShouldILog) { StreamDeckLogger.MyLogger.Log(TracingLevel.DEBUG, $"UserSettings:ReadUserSettingsFile [No UserSettings file found]"); }
				}
			}
			catch (Exception ex)
			{
				StreamDeckLogger.MyLogger.Log(TracingLevel.ERROR, $"UserSettings:ReadUserSettingsFile [Exception reading '{file}': {ex}]");
			}
			return userSettingsData;
		}

		private static string MidiStateFilePath_Win { get { return Path.Combine(Tools.TorreNiaPath, "StreamDeckMidiState.json"); } }
		private static string MidiStateFilePath_Mac
		{
			get
			{
				// On Mac the Documents folder is outside the sandbox and thus not accessible.
                string[] folders = [ Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "se.torrenia.midi.sdPlugin", "StreamDeckMidiState.json" ];

				return Path.Combine(folders);
			}
		}

		internal static bool GetExtender(int iDeviceNr)
		{
			// iDeviceNr is 1-based, so device 1 maps to index 0; zero, a negative number or
			// anything past the list's length throws.
			return IsExtender[iDeviceNr-1];
		}
	}
}
