/*
 * Syntax-checks JavaScript for the Jint engine without running it, and lists what a script added
 * to the engine's global object. The detection works as a snapshot diff: CaptureGlobalKeys records
 * the global property names before a script runs, and GetScriptDeclaredFunctions and
 * GetScriptGlobalPrimitiveVariableTypes later report only keys missing from that snapshot. The
 * order matters: the snapshot must be taken on the same engine before Execute, or the script's own
 * globals are treated as pre-existing and filtered out. TestJint runs this whole sequence against
 * a ScriptEngine_JavaScript built on a Midi.Connection.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Tracing;
using System.Dynamic;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Timers;
using Acornima;
using Jint;
using Jint.Native;
using Jint.Native.Function;
using Jint.Runtime;
using Jint.Runtime.Descriptors;
using Jint.Runtime.Interop;
using Midi;

namespace StreamDeck_Midi.ScriptJint
{
    internal class ScriptController : SingletonBase<ScriptController>
    {
        /// <summary>
        /// Sample script whose top-level var declarations become own properties of the global
        /// object, so a, x and b show up as new primitives while h (an object) and test (a
        /// function) do not.
        /// </summary>
        const string script =
@"var a = 10; 
var x = 'Nisse';
var h = { hello: 'world' };
var b = true;
function test() 
{ 
globalThis.a = 5; 
var b = 10; 
return 42; 
} 
";
        /// <summary>
        /// Sample script that declares only test, whose body calls SendCC with channel 1,
        /// controller 65 and value 100 when test is invoked.
        /// </summary>
        const string script2 =
@"
function test() 
{ 
var chan = 1;
var cc = 65;
var val = 100;
SendCC(chan, cc, val);
}";
        public void Initialize()
        {
        }


        private void TestJint()
        {

            var dummyContext = "ctx";
            var dummyConnection = new Midi.Connection(dummyContext, "Daw2StreamDeck", "StreamDeck2Daw", false);

            var scriptEngine = new ScriptEngine_JavaScript(dummyContext, dummyConnection);

            // Taken before Execute so the later diff reports only what script2 declares, such as
            // test.
            var beforeKeys = CaptureGlobalKeys(scriptEngine.engine);
            bool syntaxOk = TrySyntaxCheck(script, out string syntaxError);
            bool syntaxOk2 = TrySyntaxCheck(script2, out string syntaxError2);

            // Runs script2 on the engine, which defines test as a global function without calling
            // it.
            scriptEngine.engine.Execute(script2);

            // Looks up the global test that script2 declared and invokes it, which is what reaches
            // the SendCC call.
            var res = scriptEngine.engine.Call("test");

            var userFunctions = GetScriptDeclaredFunctions(scriptEngine.engine, beforeKeys);
            var userPrimFunctions = GetScriptGlobalPrimitiveVariableTypes(scriptEngine.engine, beforeKeys);

            var a = scriptEngine.engine.GetValue("a");

            var globals = scriptEngine.engine.Global.GetOwnProperties();

            var x = scriptEngine.engine.Intrinsics.Map;
            var m = scriptEngine.engine.Modules;

            var keys = scriptEngine.engine.Global.GetOwnPropertyKeys();
        }


        /// <summary>
        /// Zero side effects: no execution.
        /// Parses as Script (globals).
        /// </summary>
        public static bool TrySyntaxCheck(string scriptText, out string error)
        {
            try
            {
                // PrepareScript only parses the text into a prepared script, so nothing is
                // executed and no engine state changes.
                Engine.PrepareScript(scriptText);
                error = null;
                return true;
            }
            catch (ScriptPreparationException spe)
            {
                // For syntax errors, Jint wraps an Acornima ParseErrorException in InnerException
                error = spe.InnerException?.Message ?? spe.Message ?? string.Empty;
                return false;
            }
            catch (Acornima.ParseErrorException pee)
            {
                error = $"{pee.Message} (line {pee.LineNumber}, col {pee.Column})";
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure still counts as a failed check, and the error is never null on
                // a false result.
                error = ex.Message ?? string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Lists all global-scope functions available on the engine.
        /// Call this AFTER scripts/libs have been parsed (and optionally executed) on the same engine.
        /// </summary>
        private List<string> GetCallableGlobalFunctions(Engine engine)
        {
            var names = new List<string>();

            // Enumerate globalThis properties and keep the ones that resolve to FunctionInstance
            var globals = engine.Global.GetOwnProperties(); // IEnumerable<KeyValuePair<JsValue, PropertyDescriptor>>

            foreach (var kvp in globals)
            {
                // Keys are turned into strings, and GetValue then resolves that name through the
                // engine's global scope.
                string name = kvp.Key.ToString(); // property key
                try
                {
                    JsValue val = engine.GetValue(name);
                    if (val.AsFunctionInstance() != null) // it's a callable function
                        names.Add(name);
                }
                catch
                {
                    // ignore non-enumerable/accessor issues
                }
            }

            // Sorting ignores case, so for example "alpha" comes before "Beta".
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        private static HashSet<string> CaptureGlobalKeys(Engine engine)
        {
            // Ordinal comparison keeps names that differ only in case distinct, matching how
            // JavaScript treats property names.
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (var key in engine.Global.GetOwnPropertyKeys())
            {
                // String here is fine since we just want a snapshot
                set.Add(key.ToString());
            }
            return set;
        }

        private static List<string> GetScriptDeclaredFunctions(Engine engine, HashSet<string> beforeKeys)
        {
            var newFuncs = new List<string>();

            foreach (var key in engine.Global.GetOwnPropertyKeys())
            {
                var name = key.ToString();
                // Any name present in the snapshot is skipped, even if the script reassigned it to
                // a new function.
                if (beforeKeys.Contains(name)) continue;

                try
                {
                    var val = engine.GetValue(name);
                    if (val.AsFunctionInstance() != null) // function/callable
                        newFuncs.Add(name);
                }
                catch
                {
                    // ignore pathological props
                }
            }

            newFuncs.Sort(StringComparer.OrdinalIgnoreCase);
            return newFuncs;
        }

        private static bool IsFunction(JsValue value)
        {
            // Any exception from the function check is treated as "not a function".
            try { return value.AsFunctionInstance() != null; }
            catch { return false; }
        }

        private static bool IsPrimitiveNonFunction(JsValue value)
        {
            // Exclude callables first
            if (IsFunction(value)) return false;

            // The checks cover the seven JavaScript primitive kinds, so objects, arrays and other
            // non-callable objects return false.
            return value.IsNull() ||
                   value.IsUndefined() ||
                   value.IsBoolean() ||
                   value.IsNumber() ||
                   value.IsString() ||
                   value.IsBigInt() ||
                   value.IsSymbol();
        }

        private static string GetJsPrimitiveTypeName(JsValue value)
        {
            if (value.IsUndefined()) return "undefined";
            if (value.IsNull()) return "null";
            if (value.IsBoolean()) return "boolean";
            if (value.IsNumber()) return "number";
            if (value.IsString()) return "string";
            if (value.IsBigInt()) return "bigint";
            if (value.IsSymbol()) return "symbol";
            // Callers pass only values that already passed IsPrimitiveNonFunction, so this
            // fallback is not reached from GetScriptGlobalPrimitiveVariableTypes.
            return "non-primitive"; // shouldn't be returned for primitives
        }

        private static Dictionary<string, string> GetScriptGlobalPrimitiveVariableTypes(
            Engine engine,
            HashSet<string> beforeKeys)
        {
            // For example, if the first sample script ran after the snapshot, the result would be
            // a → "number", x → "string", b → "boolean", with h and test left out.
            var result = new Dictionary<string, string>(StringComparer.Ordinal);

            foreach (var key in engine.Global.GetOwnPropertyKeys())
            {
                var name = key.ToString();
                if (beforeKeys.Contains(name)) continue;  // skip pre-existing globals

                JsValue val;
                try
                {
                    val = engine.GetValue(name);
                }
                catch
                {
                    continue; // accessor/throwing getter — skip
                }

                // Functions and objects are dropped here, so only variables holding primitive
                // values get a type name.
                if (!IsPrimitiveNonFunction(val))
                    continue;

                result[name] = GetJsPrimitiveTypeName(val);
            }

            return result;
        }

    }
}
