/*
 * Script object for one layout item: a read returns the value the script set, else the item's
 * default from the layout JSON, else undefined. Writes, made by assignment or through the set and
 * value functions, store the value here and push it into the engine's variables, with the item's
 * value under its bare key and other properties under key.prop. Property names ignore case, and
 * key, rect and type cannot be written.
 */
using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace StreamDeck_Midi.ScriptJint.HostApis
{
    internal sealed class LayoutItemApi : ObjectInstance
    {
        private readonly ScriptEngine se;
        private readonly string key;
        private readonly Dictionary<string, JsValue> defaults = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, JsValue> current = new(StringComparer.OrdinalIgnoreCase);

        // immutable properties that users cannot alter
        private static readonly HashSet<string> s_ReadOnlyProps =
            new(StringComparer.OrdinalIgnoreCase) { "key", "rect", "type" };

        public LayoutItemApi(Engine engine, ScriptEngine se, string key) : base(engine)
        {
            this.se = se;
            this.key = key;
        }

        internal void LoadDefaultsFromObject(JObject itemObj)
        {
            defaults.Clear();
            if (itemObj is null) return;
            // Each JSON property becomes a default, and a JSON null is kept as a JS null.
            foreach (var kv in itemObj.Properties())
                defaults[kv.Name] = JsValue.FromObject(Engine, kv.Value.Type == JTokenType.Null ? null : kv.Value.ToObject<object>());
        }

        public override JsValue Get(JsValue property, JsValue receiver)
        {
            string p = property.ToString();

            if (string.IsNullOrWhiteSpace(p))
                throw new JavaScriptException(Engine.Intrinsics.TypeError, $"layout.{key} property name is undefined");

            // set and value are returned as functions, so layout.k.set("color", x) and
            // layout.k.value(5) both go through SetProp; reading .value therefore gives the
            // function, not the stored value.
            if (p.Equals("set", StringComparison.OrdinalIgnoreCase))
                return JsValue.FromObject(Engine, new Action<string, JsValue>((n, v) => SetProp(n, v)));

            if (p.Equals("value", StringComparison.OrdinalIgnoreCase))
                return JsValue.FromObject(Engine, new Action<JsValue>(v => SetProp("value", v)));

            if (current.TryGetValue(p, out var v)) return v;
            if (defaults.TryGetValue(p, out var d)) return d;

            // any other property is undefined
            return JsValue.Undefined;
        }

        public override bool Set(JsValue property, JsValue value, JsValue receiver)
        {
            SetProp(property.ToString(), value);
            // Always reports success; a read-only or blank name throws rather than returning
            // false.
            return true;
        }

        private void SetProp(string propName, JsValue value)
        {
            if (string.IsNullOrWhiteSpace(propName))
                throw new JavaScriptException(Engine.Intrinsics.TypeError, $"layout.{key} property name is undefined");

            if (s_ReadOnlyProps.Contains(propName))
                throw new JavaScriptException(Engine.Intrinsics.TypeError, $"layout.{key}.{propName} is read-only");

            // undefined and null both reach the engine as null, while the stored JsValue keeps
            // which of the two it was.
            object? raw = (value.IsUndefined() || value.IsNull()) ? null : value.ToObject();
            current[propName] = value;

            // key for 'value', or if not value 'key.prop'
            string target = propName.Equals("value", StringComparison.OrdinalIgnoreCase) ? key : $"{key}.{propName}";
            // For key "fader1", a value of 64 sets variable fader1 and color "red" sets
            // fader1.color.
            se.SetVar(target, raw);
        }
    }
}
