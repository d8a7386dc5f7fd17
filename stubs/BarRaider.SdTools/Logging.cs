// Stand-in for the host-connection SDK library (BarRaider.SdTools): log levels and the plugin log file.
namespace BarRaider.SdTools;

// DEBUG..FATAL keep the numbers 0..4 (StreamDeckLogger casts its own levels by number); the rest are extra names the code logs with.
public enum TracingLevel { DEBUG, INFO, WARN, ERROR, FATAL, VERBOSE, TRACE, FINE, OFF, ALL, APP }

/// <summary>Writes every line it is given to pluginlog.txt in the plugin folder; callers filter by level.</summary>
public class Logger
{
	public static Logger Instance { get; } = new Logger();

	private readonly object fileLock = new object();
	private readonly string logFile = Path.Combine(PluginFolder(), "pluginlog.txt");
	private int extendedLevel;
	private bool shutDown;

	/// <summary>Line layout; ${longdate}, ${level} and ${message} are filled in.</summary>
	public string Layout { get; set; } = "${longdate}|${level}|${message}";

	/// <summary>True at the top extended level ("level5").</summary>
	public bool ShouldILogExtreme => extendedLevel >= 5;

	/// <summary>Takes "level1".."level5"; other text leaves the level as it is.</summary>
	public void SetLogLevel(string level)
	{
		if (level != null && level.StartsWith("level") && int.TryParse(level.Substring(5), out int n))
			extendedLevel = n;
	}

	public void Log(TracingLevel level, string message) => Log(level, message, false);

	/// <summary>threadInfo adds the managed thread id in front of the message.</summary>
	public void Log(TracingLevel level, string message, bool threadInfo)
	{
		if (threadInfo)
			message = $"[{Environment.CurrentManagedThreadId}] {message}";
		string line = Layout.Replace("${longdate}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffff"))
			.Replace("${level}", level.ToString()).Replace("${message}", message);
		lock (fileLock)
		{
			if (shutDown)
				return;
			try { File.AppendAllText(logFile, line + Environment.NewLine); }
			catch (IOException) { }
		}
	}

	// The working folder, cut after "sdPlugin" as the plugin's own path helpers do.
	private static string PluginFolder()
	{
		var dir = Environment.CurrentDirectory;
		int i = dir.IndexOf("sdPlugin");
		return i > 0 ? dir.Substring(0, i + 8) : dir;
	}

	/// <summary>Stops writing; later lines are dropped.</summary>
	public void ShutDown()
	{
		lock (fileLock)
			shutDown = true;
	}
}
