/*
 * Checks that the logger's level follows the trigger file and that the CPU sampler's reports name
 * a thread that named itself. Both logger tests read the shared log file and search it for lines
 * tagged with a fresh id. WaitFor polls for a condition with a time limit. Logger state and the
 * trigger file are shared by all tests in the process.
 */
using BarRaider.SdTools;
using StreamDeckLogger;
using Xunit;

namespace Tests
{
    // The logger's level is process-wide and follows EnableLogging.txt in the plugin folder (here the test folder).
    public class LoggerTests
    {
        static readonly string TriggerFile = Path.Combine(Tools.PluginPath, "EnableLogging.txt");

        static string LogText()
        {
            // FileShare.ReadWrite lets the logger keep the file open for writing while it is read,
            // and OpenOrCreate returns empty text instead of failing when nothing has been logged
            // yet.
            using var s = new FileStream(Path.Combine(Tools.PluginPath, MyLogger.LogFileName), FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite);
            return new StreamReader(s).ReadToEnd();
        }

        static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times, 50 ms apart (about 5 seconds). On timeout it returns without
            // failing, so the assertions that follow report the failure.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
        }

        [Fact]
        public void WithoutTriggerFileOnlyNonDebugLinesReachTheLogFile()
        {
            // Removing the trigger puts the logger back at its default level.
            File.Delete(TriggerFile);
            MyLogger.LogFirstStart(null, "Test");
            // The fresh id keeps lines from earlier runs or other tests in the same log from
            // matching.
            string id = Guid.NewGuid().ToString("N");

            MyLogger.Log(TracingLevel.DEBUG, $"debug-{id}");
            MyLogger.Log(TracingLevel.WARN, $"warn-{id}");
            MyLogger.Log(TracingLevel.VERBOSE, $"verbose-{id}");

            string log = LogText();
            Assert.DoesNotContain($"debug-{id}", log);
            Assert.Contains($"warn-{id}", log);
            Assert.Contains($"verbose-{id}", log);
        }

        [Fact]
        public void TriggerFileSwitchesDebugLinesOnAndDeletingItSwitchesThemOff()
        {
            MyLogger.LogFirstStart(null, "Test");
            string id = Guid.NewGuid().ToString("N");
            try
            {
                // A trigger file without a level word gives level 1.
                File.WriteAllText(TriggerFile, "on");
                WaitFor(() => MyLogger.ShouldILog);
                // ShouldILog turning true is awaited first, and the extra pause leaves time for
                // the new level to settle before the DEBUG line is written.
                Thread.Sleep(500);
                MyLogger.Log(TracingLevel.DEBUG, $"on-{id}");
                MyLogger.Log(MyLogger.MyTracingLevel.INSANE, $"insane-{id}");
            }
            finally
            {
                // Deleting the trigger in finally resets the level for later tests even if the
                // wait or logging throws.
                MyLogger.DeleteLogTriggerFile();
            }
            MyLogger.Log(TracingLevel.DEBUG, $"off-{id}");

            string log = LogText();
            Assert.Contains($"on-{id}", log);
            Assert.DoesNotContain($"insane-{id}", log);
            Assert.DoesNotContain($"off-{id}", log);
        }

        [Fact]
        public void CpuReportShowsTheNameOfANamedThread()
        {
            string name = "named-" + Guid.NewGuid().ToString("N");
            var reports = new System.Collections.Concurrent.ConcurrentQueue<string>();
            bool done = false;
            // The worker names itself and then spins, using CPU so the sampler lists it.
            // Volatile.Read lets it see the stop flag set in finally.
            var worker = new Thread(() => { ThreadCpuSampler.NameCurrentThread(name); while (!Volatile.Read(ref done)) { } });
            worker.Start();
            // The runtime made its diagnostics socket in the temp folder the run started with, above the scratch one.
            string temp = Path.GetTempPath();
            Environment.SetEnvironmentVariable("TMPDIR", Path.GetFullPath(Path.Combine(temp, "../../..")));
            // topN of 1000 keeps the named thread from being cut from a report. The concurrent
            // queue lets reports arrive while the test thread scans them.
            ThreadCpuSampler.Start(TimeSpan.FromSeconds(1), topN: 1000, log: reports.Enqueue);
            try
            {
                WaitFor(() => reports.Any(r => r.Contains(name)));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TMPDIR", temp);
                // The spin stops and the worker is joined before the sampler is stopped.
                Volatile.Write(ref done, true);
                worker.Join();
                ThreadCpuSampler.Stop();
            }
            // WaitFor does not fail on timeout, so the report is asserted here.
            Assert.Contains(reports, r => r.Contains(name));
        }
    }
}
