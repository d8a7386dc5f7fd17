/*
 * Wraps the BarRaider SdTools Logger with a verbosity level controlled by a trigger file in the
 * plugin folder. The file's presence turns on level 1, and the words level2 to level5 or cpu in
 * its contents raise the level or start ThreadCpuSampler. LogFirstStart sets this up once: it
 * reads the file and installs a FileSystemWatcher whose created, deleted, renamed and changed
 * events update the shared static logLevel. CheckContent rereads the file, logs any transition and
 * pushes the level into the library logger via UpdateBarRaiderLogger. CleanUp disposes the watcher
 * and stops the sampler.
 */
using BarRaider.SdTools;

namespace StreamDeckLogger;

public class MyLogger
{
    /// <summary>
    /// Only this exact name in Tools.PluginPath is watched and read, and its contents select the
    /// level.
    /// </summary>
    private static string LogTriggerFileName = "EnableLogging.txt";
    public static string LogFileName = "pluginlog.txt";

    /// <summary>
    /// Set once the one-time setup in LogFirstStart has run, under FirstLock.
    /// </summary>
    private static bool firstStartLogged = false;
    private static string pluginVersion;
    private static DateTime? _lastTimeStamp = null;

    /// <summary>
    /// When true, every ShouldILog property returns true regardless of logLevel.
    /// </summary>
    private static bool testMode = false;

    private static ExtendedLogLevel logLevel = ExtendedLogLevel.Off;
    /// <summary>
    /// True while the trigger file mentions cpu. It drives the sampler and is passed with every
    /// library Log call.
    /// </summary>
    private static bool ThreadCountRunning = false;
    private static string LogName;

    /// <summary>
    /// There is one lock per entry point, so CheckContent, EndExtendedLog, the created handler and
    /// LogFirstStart each serialize only against themselves.
    /// </summary>
    private static object TimeLock = new object();
    private static object FirstLock = new object();
    private static object CreatedLock = new object();
    private static object EndLock = new object();
    private static object CheckLock = new object();

    private static FileSystemWatcher triggerWatcher = null!;
    /// <summary>
    /// Time of the last CheckContent run that did work, used for its 300 ms debounce.
    /// </summary>
    private static DateTime lastCheck = DateTime.MinValue;

    /// <summary>
    /// Level n is on when logLevel is n or higher. For example, Level3 makes ShouldILog,
    /// ShouldILogLevel2 and ShouldILogLevel3 true and the two higher ones false.
    /// </summary>
    public static bool ShouldILog => ((int)logLevel >= 1) || testMode;
    public static bool ShouldILogLevel2 => ((int)logLevel >= 2) || testMode;

    public static bool ShouldILogLevel3 => ((int)logLevel >= 3) || testMode;

    public static bool ShouldILogLevel4 => ((int)logLevel >= 4) || testMode;

    public static bool ShouldILogLevel5 => ((int)logLevel >= 5) || testMode;

    private enum ExtendedLogLevel
    {
        Off = 0,
        Level1 = 1,
        Level2 = 2,
        Level3 = 3,
        Level4 = 4,
        Level5 = 5
    }

    /// <summary>
    /// Values 0 to 4 are cast to the library TracingLevel by number, and INSANE is handled
    /// separately in Log. Debug, Error and Exception are aliases, so Exception logs as ERROR.
    /// </summary>
    public enum MyTracingLevel
    {
        DEBUG = 0,
        INFO = 1,
        WARN = 2,
        ERROR = 3,
        FATAL = 4,
        Debug = DEBUG, Error = ERROR, Exception = ERROR,
        INSANE = 5
    }

    /// <summary>
    /// INSANE messages become DEBUG entries and are written only from level 2 up. Every other value
    /// is cast to TracingLevel and goes through the filtering overload below.
    /// </summary>
    public static void Log(MyTracingLevel level, string text)
    {
        if (level == MyTracingLevel.INSANE)
        {
            if (ShouldILogLevel2)
                Log(MyTracingLevel.DEBUG, ObscureUserID(text));
        }
        else
        {
            Log((TracingLevel)level, ObscureUserID(text));
        }
    }
    public static void Log(string text) => Log(TracingLevel.INFO, text);
    public static void Log(string text, TracingLevel level) => Log(level, text);
    /// <summary>
    /// DEBUG messages pass only when logging is on (level 1 or test mode), while INFO and above are
    /// always written.
    /// </summary>
    public static void Log(TracingLevel level, string text)
    {
        if (ShouldILog || level != TracingLevel.DEBUG)
        {
            LogMessage(level, ObscureUserID(text));
        }
    }

    /// <summary>
    /// Returns the text unchanged, and every Log path runs messages through it.
    /// </summary>
    private static string ObscureUserID(string text)
    {
        return text;
    }

    /// <summary>
    /// Builds a timestamp plus the milliseconds since the previous call, padded to 9 characters.
    /// The first call compares the time with itself and reports 0.00ms, and a call 1.5 s later
    /// reports 1500.00ms.
    /// </summary>
    private static string ElapsedTime()
    {
        lock (TimeLock)
        {
            var currentTime = DateTime.Now;
            var lastTime = _lastTimeStamp ?? currentTime;
            var ts = currentTime - lastTime;
            var elapsedTime = $"{ts.TotalMilliseconds:f2}".PadLeft(9);
            _lastTimeStamp = currentTime;
            return $"{currentTime.ToString("yyyy-MM-dd HH:mm:ss.ffff")} {elapsedTime}ms";
        }
    }

    /// <summary>
    /// pluginVersion is refreshed on every call that has a payload, but the watcher and logger
    /// setup run only on the first call. CreateFileWatchers comes before UpdateBarRaiderLogger so
    /// the library logger gets the level read from the trigger file.
    /// </summary>
    public static void LogFirstStart(InitialPayload payload, string logName)
    {
        lock (FirstLock)
        {
            if (payload != null)
                pluginVersion = payload.DeviceInfo.Plugin.Version;
            if (!firstStartLogged)
            {
                LogName = logName;
                Logger.Instance.Layout = "${message}";
                CreateFileWatchers();
                UpdateBarRaiderLogger();
                Log(MyTracingLevel.INFO, $"{LogName}:Logger [Started, {Tools.CPU}]");
                firstStartLogged = true;
            }
        }
    }

    private static void LogMessage(TracingLevel Level, string Message)
    {
        Logger.Instance.Log(Level, Message, ThreadCountRunning);
    }

    /// <summary>
    /// Keywords are tested from level5 down, so the highest one present wins: "level2 and level4"
    /// gives Level4. An existing file with no keyword, or one that still can't be read after Read's
    /// retries, gives Level1, and no file gives Off.
    /// </summary>
    private static ExtendedLogLevel ReadLogLevelFromFile()
    {
        try
        {
            var cont = Read(Path.Combine(Tools.PluginPath, LogTriggerFileName)).ToLowerInvariant();

            if (cont.Contains("level5"))
                return ExtendedLogLevel.Level5;
            else if (cont.Contains("level4"))
                return ExtendedLogLevel.Level4;
            else if (cont.Contains("level3"))
                return ExtendedLogLevel.Level3;
            else if (cont.Contains("level2"))
                return ExtendedLogLevel.Level2;
            else if (File.Exists(Path.Combine(Tools.PluginPath, LogTriggerFileName)))
                return ExtendedLogLevel.Level1;
        }
        catch { }
        return File.Exists(Path.Combine(Tools.PluginPath, LogTriggerFileName)) ? ExtendedLogLevel.Level1 : ExtendedLogLevel.Off;
    }

    /// <summary>
    /// Logs the end of the old level and the start of the new one, skipping a side that is Off and
    /// doing nothing when the two match. For example, 1 to 3 logs "level 1 ended" then "level 3
    /// started".
    /// </summary>
    private static void LogLevelTransition(ExtendedLogLevel oldLevel, ExtendedLogLevel newLevel, string version, string suffix)
    {
        if (oldLevel == newLevel)
            return;
        if (oldLevel != ExtendedLogLevel.Off)
            Log(MyTracingLevel.INFO, $"{LogName}:Logger [logging level {(int)oldLevel} ended{suffix}]");
        if (newLevel != ExtendedLogLevel.Off)
            Log(MyTracingLevel.INFO, $"{LogName}:Logger [logging level {(int)newLevel} started{version}{suffix}]");
    }

    /// <summary>
    /// The file's presence gives a provisional Level1 or Off, and CheckContent then refines it from
    /// the contents and logs the change from the earlier value. This runs before the watcher
    /// exists, so no event can overlap the first check.
    /// </summary>
    private static void CreateFileWatchers()
    {
        var old = logLevel;

        logLevel = File.Exists(Path.Combine(Tools.PluginPath, LogTriggerFileName)) ? ExtendedLogLevel.Level1 : ExtendedLogLevel.Off;

        CheckContent(old);
        // Create a new FileSystemWatcher and set its properties.
        triggerWatcher = new FileSystemWatcher();

        triggerWatcher.Path = Tools.PluginPath;

        // Only watch log trigger file.
        triggerWatcher.Filter = LogTriggerFileName;

        // Add event handlers.
        triggerWatcher.Created += Watcher_Created;
        triggerWatcher.Deleted += Watcher_Deleted;
        triggerWatcher.Renamed += Watcher_Renamed;
        triggerWatcher.Changed += Watcher_Changed;

        // Begin watching.
        triggerWatcher.EnableRaisingEvents = true;
    }

    /// <summary>
    /// The check runs on a pool task so Read's retry sleeps don't hold up the watcher's event
    /// thread.
    /// </summary>
    private static void Watcher_Changed(object sender, FileSystemEventArgs e)
    {
        Task.Factory.StartNew(() =>
        {
            CheckContent(logLevel);
        });
    }

    /// <summary>
    /// Fires when a file is renamed to or from the trigger name, and whether the file now exists
    /// decides which. If it appeared, Level1 is logged at once and refined by CheckContent; if it
    /// is gone, the end is logged and the library logger updated.
    /// </summary>
    private static void Watcher_Renamed(object sender, RenamedEventArgs e)
    {
        var previousLevel = logLevel;
        logLevel = File.Exists(Path.Combine(Tools.PluginPath, LogTriggerFileName)) ? ExtendedLogLevel.Level1 : ExtendedLogLevel.Off;
        if (logLevel != ExtendedLogLevel.Off)
        {
            Log(MyTracingLevel.INFO, $"{LogName}:Logger [logging level {LogLevel()} started ({pluginVersion}) (rename)]");
            Task.Factory.StartNew(() =>
            {
                CheckContent(previousLevel);
            });
        }
        else
        {
            Log(MyTracingLevel.INFO, $"{LogName}:Logger [logging level {(int)previousLevel} ended (rename)]");
            UpdateBarRaiderLogger();
        }
    }

    private static string LogLevel()
    {
        return ((int)logLevel).ToString();
    }

    /// <summary>
    /// Level1 is set and logged at once. The contents are read afterwards on a pool task, compared
    /// against the level held before the event.
    /// </summary>
    private static void Watcher_Created(object sender, FileSystemEventArgs e)
    {
        lock (CreatedLock)
        {
            var currentLevel = logLevel;
            var previousLevel = currentLevel;
            logLevel = ExtendedLogLevel.Level1;
            Log(MyTracingLevel.INFO, $"{LogName}:Logger [logging level {LogLevel()} started ({pluginVersion}) (create)]");
            Task.Factory.StartNew(() =>
            {
                CheckContent(previousLevel);
            });
        }
    }

    private static void Watcher_Deleted(object sender, FileSystemEventArgs e)
    {
        EndExtendedLog();
    }

    /// <summary>
    /// Returns early when already Off. Otherwise the end is logged, the level is set to Off under
    /// EndLock and then applied to the library logger.
    /// </summary>
    private static void EndExtendedLog()
    {
        lock (EndLock)
        {
            if (logLevel == ExtendedLogLevel.Off)
                return;
            Log(MyTracingLevel.INFO, $"{LogName}:Logger [logging level {LogLevel()} ended (delete)]");
            logLevel = ExtendedLogLevel.Off;
            UpdateBarRaiderLogger();
        }
    }

    /// <summary>
    /// A call within 300 ms of the last effective run does nothing, so for events at 0, 100 and 250
    /// ms only the first runs. The base for comparison is the higher of the current and passed-in
    /// level: after Watcher_Created moved Off to Level1, a file saying level3 logs "level 1 ended"
    /// then "level 3 started".
    /// </summary>
    private static void CheckContent(ExtendedLogLevel previousLevel)
    {
        lock (CheckLock)
        if (DateTime.Now - TimeSpan.FromMilliseconds(300) > lastCheck)
        {
            string version = $" ({pluginVersion})";
            lastCheck = DateTime.Now;

            var oldLevel = logLevel > previousLevel ? logLevel : previousLevel;
            var newLevel = ReadLogLevelFromFile();

            // The flag is cleared before the read, so a read failure counts as no cpu. wasRunning
            // keeps the prior value so the sampler is started or stopped only on a change.
            var wasRunning = ThreadCountRunning;
            ThreadCountRunning = false;

            try
            {
                // Check if file contains cpu
                var cont = Read(Path.Combine(Tools.PluginPath, LogTriggerFileName)).ToLowerInvariant();

                if (cont.Contains("cpu") == true)
                    ThreadCountRunning = true;
                else
                    ThreadCountRunning = false;
            }
            catch { ThreadCountRunning = false; }

            // When the level also changes in the same check, both the level and the sampler are
            // updated.
            if (oldLevel != newLevel)
            {
                // Level has changed
                logLevel = newLevel;

                LogLevelTransition(oldLevel, newLevel, version, " (change)");
            }
            if (wasRunning != ThreadCountRunning)
            {
                // Thread count has changed
                if (ThreadCountRunning != false)
                {
                    if (ShouldILog)
                        Log(MyTracingLevel.DEBUG, $"{LogName}:Logger [Thread count started (change)]");
                    // Reports the five busiest threads every 10 s as DEBUG entries, which are
                    // written only while ShouldILog holds.
                    ThreadCpuSampler.Start(TimeSpan.FromSeconds(10), topN: 5, log: s => Log(TracingLevel.DEBUG, s));
                }
                else
                {
                    if (ShouldILog)
                        Log(MyTracingLevel.DEBUG, $"{LogName}:Logger [Thread count stopped (change)]");
                    ThreadCpuSampler.Stop();
                }
            }

            // Runs even when nothing changed, keeping the library level in step with logLevel.
            UpdateBarRaiderLogger();
        }
    }

    /// <summary>
    /// Retries up to five reads, 100 ms apart, when the file is missing or in use, which means at
    /// most 400 ms of sleeping. The last failure is rethrown and other exceptions propagate at
    /// once. A blank path returns an empty string without touching the disk.
    /// </summary>
    private static string Read(string path)
    {
        const int maxRetries = 5;
        const int delayMs = 100;

        if (!string.IsNullOrWhiteSpace(path))
        {
            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    return File.ReadAllText(path);
                }
                catch (FileNotFoundException)
                {
                    if (i == maxRetries - 1)
                        throw;
                    Thread.Sleep(delayMs);
                }
                catch (IOException ex) when (ex.HResult == unchecked((int)0x80070020))
                {
                    // Sharing violation - file is in use
                    if (i == maxRetries - 1)
                        throw;
                    Thread.Sleep(delayMs);
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Events are turned off first so no handler starts during disposal. All exceptions are
    /// swallowed, so a second call does not throw.
    /// </summary>
    public static void DisposeFileWatcher()
    {
        try
        {
            if (triggerWatcher != null)
            {
                triggerWatcher.EnableRaisingEvents = false;
                triggerWatcher.Created -= Watcher_Created;
                triggerWatcher.Deleted -= Watcher_Deleted;
                triggerWatcher.Renamed -= Watcher_Renamed;
                triggerWatcher.Changed -= Watcher_Changed;

                triggerWatcher.Dispose();
            }
        }
        catch { }
    }

    /// <summary>
    /// Creates the file only if it is absent. Its text contains level2, so once the watcher reads
    /// it the level becomes 2. Failures are swallowed.
    /// </summary>
    public static void CreateLogTriggerFile()
    {
        // Create log trigger file
        try
        {
            if (File.Exists(Path.Combine(Tools.PluginPath, LogTriggerFileName)) == false)
            {
                using (FileStream fs = File.Create(Path.Combine(Tools.PluginPath, LogTriggerFileName)))
                {
                    byte[] info = new System.Text.UTF8Encoding(true).GetBytes("Auto created trigger file for level2 logging.");
                    fs.Write(info, 0, info.Length);
                    fs.Close();
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Ends the extended log directly instead of waiting for the Deleted event, and the Off check
    /// in EndExtendedLog keeps that later event from logging the end twice.
    /// </summary>
    public static void DeleteLogTriggerFile()
    {
        // Delete log trigger file
        try
        {
            if (File.Exists(Path.Combine(Tools.PluginPath, LogTriggerFileName)) == true)
            {
                File.Delete(Path.Combine(Tools.PluginPath, LogTriggerFileName));
                EndExtendedLog();
            }
        }
        catch { }
    }

    /// <summary>
    /// UseShellExecute has the OS open the log with its associated application. Failures such as a
    /// missing file are swallowed.
    /// </summary>
    public static void OpenLogFile()
    {
        // Open log file
        try
        {
            using (System.Diagnostics.Process p = new System.Diagnostics.Process())
            {
                p.StartInfo = new System.Diagnostics.ProcessStartInfo(Path.Combine(Tools.PluginPath, LogFileName))
                {
                    UseShellExecute = true
                };
                p.Start();
            }
        }
        catch { }
    }

    /// <summary>
    /// The message is composed before truncation so it can report the active level, and it is
    /// logged after the file is emptied.
    /// </summary>
    public static void ClearLogFile()
    {
        // Clear log file
        try
        {
            string message = $"{LogName}:Logger [Logfile cleared";
            if (ShouldILog)
                message += $", logging level {LogLevel()} active]";
            else
                message += "]";
            File.WriteAllText(Path.Combine(Tools.PluginPath, LogFileName), String.Empty);
            Log(MyTracingLevel.INFO, message);
        }
        catch { }
    }

    /// <summary>
    /// Maps each level to the library level of the same name. Off has no branch, so the library
    /// logger keeps the last level set.
    /// </summary>
    private static void UpdateBarRaiderLogger()
    {
        if (logLevel == ExtendedLogLevel.Level5)
            Logger.Instance.SetLogLevel("level5");
        else if (logLevel == ExtendedLogLevel.Level4)
            Logger.Instance.SetLogLevel("level4");
        else if (logLevel == ExtendedLogLevel.Level3)
            Logger.Instance.SetLogLevel("level3");
        else if (logLevel == ExtendedLogLevel.Level2)
            Logger.Instance.SetLogLevel("level2");
        else if (logLevel == ExtendedLogLevel.Level1)
            Logger.Instance.SetLogLevel("level1");
    }

    /// <summary>
    /// The watcher is disposed before the sampler is stopped so no later trigger-file event arrives
    /// during shutdown. The sampler is stopped only if the cpu keyword had started it.
    /// </summary>
    public static void CleanUp()
    {
        if (ShouldILog)
            Log(MyTracingLevel.DEBUG, $"{LogName}:Logger [CleanUp started]");
        DisposeFileWatcher();
        if (ThreadCountRunning)
        {
            if (ShouldILog)
                Log(MyTracingLevel.DEBUG, $"{LogName}:Logger [Thread count stopped]");
            ThreadCpuSampler.Stop();
        }
        if (ShouldILog)
            Log(MyTracingLevel.DEBUG, $"{LogName}:Logger [CleanUp finished]");
    }
}
