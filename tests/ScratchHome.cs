using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Tests
{
    // The plugin keeps its backups and reads its folders under HOME, and the tests put their ports and files in the
    // temp folder: both point into one scratch folder per test process. The process may be killed at the end of a
    // run (the plugin's threads keep it alive), so each run first deletes the folders of processes that are gone.
    static class ScratchHome
    {
        [ModuleInitializer]
        internal static void Init()
        {
            string parent = Path.Combine(Path.GetTempPath(), "streamdeckmidi-tests"), root = Path.Combine(parent, Environment.ProcessId.ToString());
            foreach (string old in Directory.Exists(parent) ? Directory.GetDirectories(parent) : [])
                if (!int.TryParse(Path.GetFileName(old), out int pid) || !Alive(pid))
                    Delete(old);
            string home = Path.Combine(root, "home"), temp = Path.Combine(root, "tmp");
            foreach (string dir in new[] { Path.Combine(home, "Documents"), Path.Combine(home, "Music"), temp })
                Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("HOME", home);
            Environment.SetEnvironmentVariable("TMPDIR", temp);
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Delete(root);
        }

        static bool Alive(int pid)
        {
            try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
            catch (ArgumentException) { return false; }
        }

        static void Delete(string dir)
        {
            try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
