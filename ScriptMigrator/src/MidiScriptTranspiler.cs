/*
 * Converts MIDI script text to JavaScript in three stages: a lexer turns the text into tokens, a
 * parser turns the tokens into commands, and an emitter writes the commands out as JS. Any
 * exception from these stages is caught and returned as a "Migration failed" string, so callers
 * get text back rather than a throw. The first call also subscribes process-wide crash logging
 * handlers, guarded by a shared flag. With level-3 logging on, it traces each stage's output.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using StreamDeckLogger;
using ScriptMigrator.Core;
using ScriptMigrator.Emit;
using ScriptMigrator.Parser;

namespace ScriptMigrator
{
    public static class MidiScriptTranspiler
    {
        // Install once: log fatal exceptions (out of memory, access violations),
        // unhandled exceptions and unobserved task exceptions.
        private static int          _hooksInstalled;
        /// <summary>
        /// Interlocked.Exchange sets the flag to 1 and returns its old value. Only the first caller
        /// sees 0, so concurrent first calls still subscribe each handler once and do not write
        /// duplicate log lines.
        /// </summary>
        private static void InstallCrashHooksOnce() {
            if (Interlocked.Exchange(ref _hooksInstalled, 1) != 0) return;

            AppDomain.CurrentDomain.FirstChanceException += (_, e) =>
            {
                // Only genuinely fatal native/CLR faults. .NET also raises FirstChance for
                // every handled and internal exception, which swamped the log. (ExecutionEngine
                // and StackOverflow faults bypass FirstChance and are reported by the runtime
                // itself, so we cannot catch those here.)
                if (e.Exception is not (OutOfMemoryException or AccessViolationException)) {
                    return;
                }

                MyLogger.Log(MyLogger.MyTracingLevel.Error,
                    $"FirstChanceException: {e.Exception.GetType().Name}: {e.Exception.Message}");
            };
            // ExceptionObject need not be an Exception, so the message falls back to its own
            // ToString, then to "<null>".
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                MyLogger.Log(MyLogger.MyTracingLevel.Error,
                    $"UnhandledException (IsTerminating={e.IsTerminating}): {(e.ExceptionObject as Exception)?.ToString() ?? e.ExceptionObject?.ToString() ?? "<null>"}");
            TaskScheduler.UnobservedTaskException += (_, e) =>
            {
                MyLogger.Log(MyLogger.MyTracingLevel.Error, $"UnobservedTaskException: {e.Exception}");
                // Marking the exception observed stops the runtime from escalating it under a
                // policy that ends the process on unobserved task exceptions.
                e.SetObserved();
            };
        }

        /// <param name="script">MIDI script text.</param>
        /// <returns>Transpiled JS, or a failure message.</returns>
        public static string Convert(string script)
        {
            InstallCrashHooksOnce();

            // A null script is logged with length -1.
            if (MyLogger.ShouldILogLevel3) MyLogger.Log(MyLogger.MyTracingLevel.Debug, $"Convert enter. scriptLen={script?.Length ?? -1}");
            try
            {
                var lexer    = new Lexer(script);
                var tokens   = lexer.Tokenize();

                // Log a summary of the token list before parsing.
                if (MyLogger.ShouldILogLevel3) {
                    // Single-token lists get their own branch so the same token is not logged as
                    // both first and last.
                    if (tokens.Count == 0) {
                        MyLogger.Log(MyLogger.MyTracingLevel.Debug, "TOKENS total=0");
                    } else if (tokens.Count == 1) {
                        var t = tokens[0];
                        MyLogger.Log(MyLogger.MyTracingLevel.Debug,
                            $"TOKENS total=1 first=({t.Type} \"{t.Value}\" pos={t.Position})");
                    } else {
                        var f = tokens[0];
                        // ^1 indexes from the end, giving the final token.
                        var l = tokens[^1];
                        MyLogger.Log(MyLogger.MyTracingLevel.Debug,
                            $"TOKENS total={tokens.Count} first=({f.Type} \"{f.Value}\" pos={f.Position}) last=({l.Type} \"{l.Value}\" pos={l.Position})");
                    }
                }

                var parser   = new Parser.Parser(tokens);
                var commands = parser.Parse();
                if (MyLogger.ShouldILogLevel3)
                    MyLogger.Log(MyLogger.MyTracingLevel.Debug,
                        $"Parse returned. commands.Count={commands.Count}");

                return JsEmitter.Emit(commands);
            }
            catch (Exception ex)
            {
                if (MyLogger.ShouldILogLevel2) {
                    MyLogger.Log(MyLogger.MyTracingLevel.Debug,
                        $"Convert exception: {ex}");
                }
                // Any failure in lexing, parsing or emitting ends here, and the caller receives
                // this message in place of JS.
                return $"Migration failed: {ex.Message ?? ex.ToString()}";
            }
            finally
            {
                // This runs after either return, so every call logs its end, whether it succeeded
                // or failed.
                if (MyLogger.ShouldILogLevel3)
                {
                    MyLogger.Log(MyLogger.MyTracingLevel.Debug, "Convert finished.");
                }
            }
        }
    }
}
