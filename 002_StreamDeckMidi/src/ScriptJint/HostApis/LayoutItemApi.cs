using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime;
using Newtonsoft.Json.Linq;
using StreamDeck_Midi.Script;
using System;
using System.Collections.Generic;


namespace StreamDeck_Midi.ScriptJint.HostApis
{
    // layout
    internal sealed class LayoutItemApi : ObjectInstance
    {
        private readonly ScriptEngine_JavaScript se;
        private readonly string key;

        /// <summary>
        /// Values loaded from the layout JSON; edits go to current, so a read falls back here only
        /// for properties the script has not set.
        /// </summary>
        private readonly Dictionary<string, JsValue> defaults = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, JsValue> current = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Structural fields stay fixed for scripts; a write to them throws even through setAny.
        /// </summary>
        private static readonly HashSet<string> s_ReadOnlyProps = new(StringComparer.OrdinalIgnoreCase)
        {
            "key", "rect", "type"
        };

        /// <summary>
        /// Property whitelist per item type, keyed by schema (snake_case) names; a type missing
        /// from this table skips validation entirely.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> s_AllowedPropsByType =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["bar"] = new(StringComparer.OrdinalIgnoreCase)
                {
                    // generic
                    "key", "rect", "type", "zOrder", "value", "range", "subtype",

                    // styling
                    "border_w", "bar_bg_c", "bar_border_c", "bar_fill_c", "background",

                    // opcional común
                    "enabled", "opacity",
                },

                ["gbar"] = new(StringComparer.OrdinalIgnoreCase)
                {
                    // generic
                    "key", "rect", "type", "zOrder", "value", "range", "subtype",

                    // styling
                    "border_w", "bar_h", "bar_bg_c", "bar_border_c", "bar_fill_c", "background",

                    // opcional común
                    "enabled", "opacity",
                },

                ["pixmap"] = new(StringComparer.OrdinalIgnoreCase)
                {
                    "key", "rect", "type", "zOrder", "value",
                    "background", "enabled", "opacity",
                },

                ["text"] = new(StringComparer.OrdinalIgnoreCase)
                {
                    "key", "rect", "type", "zOrder", "value",

                    // text styling
                    "alignment", "color", "font", "fontsize", "fontweight",
                    "text-overflow",

                    // opcional común
                    "background", "enabled", "opacity",
                },
            };

        /// <summary>
        /// Maps schema name to scripting alias, so "barBgC" resolves back to "bar_bg_c"; lookups
        /// scan values, and an alias counts only if its schema name is allowed for the item's type.
        /// </summary>
        private static readonly Dictionary<string, string> s_PropertyAliases =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["text-overflow"] = "textOverflow",
                ["bar_bg_c"] = "barBgC",
                ["bar_border_c"] = "barBorderC",
                ["bar_fill_c"] = "barFillC",
                ["border_w"] = "borderW",
                ["bar_h"] = "barH",
            };

        private LayoutItemFontApi? fontApi;


        public LayoutItemApi(Engine engine, ScriptEngine_JavaScript se, string key) : base(engine)
        {
            this.se = se;
            this.key = key;
        }

        /// <summary>
        /// Rebuilds defaults from the item's JSON; a null object leaves them empty, so every
        /// non-method read falls through to the "is undefined" error.
        /// </summary>
        internal void LoadDefaultsFromObject(JObject? itemObj)
        {
            defaults.Clear();
            if (itemObj == null)
                return;

            foreach (var p in itemObj.Properties())
            {
                // A JSON null becomes a null JsValue rather than undefined, so such a property
                // still counts as present and reads without error.
                defaults[p.Name] = JsValue.FromObject(Engine, p.Value.Type == JTokenType.Null ? null : p.Value.ToObject<object>());

                // flatten 
                if (p.Name.Equals("font", StringComparison.OrdinalIgnoreCase) && p.Value is JObject font)
                {
                    if (font.TryGetValue("size", StringComparison.OrdinalIgnoreCase, out var size))
                        defaults["fontsize"] = JsValue.FromObject(Engine, size.Type == JTokenType.Null ? null : size.ToObject<object>());

                    if (font.TryGetValue("weight", StringComparison.OrdinalIgnoreCase, out var weight))
                        defaults["fontweight"] = JsValue.FromObject(Engine, weight.Type == JTokenType.Null ? null : weight.ToObject<object>());
                }
            }
        }

        /// <summary>
        /// Lookup order: control methods, font proxy, schema setters, then edited value, then
        /// default; a name matching an earlier step never reaches the stored values.
        /// </summary>
        public override JsValue Get(JsValue property, JsValue receiver)
        {
            var name = property.ToString();
            if (string.IsNullOrWhiteSpace(name))
                throw new JavaScriptException(Engine.Intrinsics.TypeError, $"layout.{key} property name is undefined");

            // control methods
            if (name.Equals("set", StringComparison.OrdinalIgnoreCase))
                return JsValue.FromObject(Engine, (Action<string, JsValue>)((n, v) => this.SetPropStrict(n, v)));

            if (name.Equals("setAny", StringComparison.OrdinalIgnoreCase))
                return JsValue.FromObject(Engine, (Action<string, JsValue>)((n, v) => this.SetPropAny(n, v)));

            // Reading "value" returns a setter function, not the stored value, so a script cannot
            // read the item value back through this property.
            if (name.Equals("value", StringComparison.OrdinalIgnoreCase))
                return JsValue.FromObject(Engine, (Action<JsValue>)(v => this.SetPropStrict("value", v)));

            // The font proxy is created on first access and then reused, so layout.x.font gives
            // the same object every time.
            if (name.Equals("font", StringComparison.OrdinalIgnoreCase))
                return fontApi ??= new LayoutItemFontApi(Engine, this);

            // SetTemplate... / etc.
            if (this.TryResolveSchemaSetter(name, out var schemaPropName))
                return JsValue.FromObject(Engine, (Action<JsValue>)(v => this.SetPropStrict(schemaPropName, v)));

            // value
            if (current.TryGetValue(name, out var cval))
                return cval;

            // defaults
            if (defaults.TryGetValue(name, out var dval))
                return dval;

            // Unknown names throw instead of returning undefined, so typos in scripts fail loudly.
            throw new JavaScriptException(Engine.Intrinsics.TypeError, $"layout.{key}.{name} is undefined");
        }

        /// <summary>
        /// Plain assignment always goes through strict validation; a failing write throws instead
        /// of returning false.
        /// </summary>
        public override bool Set(JsValue property, JsValue value, JsValue receiver)
        {
            this.SetPropStrict(property.ToString(), value);
            return true;
        }

        /// <summary>
        /// Returns false when the type is empty or not in the table, so for untyped items every
        /// name falls through to the stored values.
        /// </summary>
        private bool TryResolveSchemaSetter(string requestedName, out string schemaPropName)
        {
            schemaPropName = string.Empty;

            var typeName = this.GetTypeName();
            if (string.IsNullOrWhiteSpace(typeName))
                return false;

            if (!s_AllowedPropsByType.TryGetValue(typeName, out var allowed))
                return false;

            // direct schema prop
            if (allowed.Contains(requestedName))
            {
                schemaPropName = requestedName;
                return true;
            }

            // alias -> schema
            foreach (var kv in s_PropertyAliases)
            {
                var canonical = kv.Key;          // ej "bar_bg_c"
                var alias = kv.Value;            // ej "barBgC"

                if (!allowed.Contains(canonical))
                    continue;

                if (requestedName.Equals(alias, StringComparison.OrdinalIgnoreCase))
                {
                    schemaPropName = canonical;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Validation only applies once the type is known; an untyped or unknown-typed item accepts
        /// any property name.
        /// </summary>
        private bool IsAllowedProperty(string propName)
        {
            string typeName = GetTypeName();

            // Sin type (o type desconocido) no se puede validar: se permite.
            if (string.IsNullOrWhiteSpace(typeName))
                return true;

            if (!s_AllowedPropsByType.TryGetValue(typeName, out var allowed))
                return true;

            // Acepta el nombre canónico / interno del schema.
            if (allowed.Contains(propName))
                return true;

            // Acepta también los alias de scripting
            foreach (var kv in s_PropertyAliases)
            {
                if (kv.Value.Equals(propName, StringComparison.OrdinalIgnoreCase) &&
                    allowed.Contains(kv.Key))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A string type in current wins over defaults; in practice it comes from defaults, since
        /// "type" is read-only for scripts.
        /// </summary>
        private string GetTypeName()
        {
            if (current.TryGetValue("type", out var ct) && ct.IsString())
                return ct.AsString(); 
            if (defaults.TryGetValue("type", out var dt) && dt.IsString())
                return dt.AsString(); 
            return string.Empty;
        }

        //       ----------------------------------------  PROPS  --------------------------------------------------

        private void SetPropStrict(string propName, JsValue value)
        {
            // Normaliza alias -> nombre de schema
            propName = NormalizePropertyName(propName);

            if (string.IsNullOrWhiteSpace(propName))
                throw new JavaScriptException(Engine.Intrinsics.TypeError, $"layout.{key} property name is undefined");

            // Standard props
            if (s_ReadOnlyProps.Contains(propName))
                throw new JavaScriptException(Engine.Intrinsics.TypeError, $"layout.{key}.{propName} is read-only");

            // If the type is already known, validate it
            if (!IsAllowedProperty(propName))
                throw new JavaScriptException(Engine.Intrinsics.TypeError, $"layout.{key}.{propName} is not supported for type '{GetTypeName()}'");

            SetPropCore(propName, value);
        }

        /// <summary>
        /// Same as SetPropStrict but without the type whitelist; read-only props and blank names
        /// are still rejected.
        /// </summary>
        private void SetPropAny(string propName, JsValue value)
        {
            propName = NormalizePropertyName(propName);

            if (string.IsNullOrWhiteSpace(propName))
                throw new JavaScriptException(Engine.Intrinsics.TypeError,
                    $"layout.{key} property name is undefined");

            if (s_ReadOnlyProps.Contains(propName))
                throw new JavaScriptException(Engine.Intrinsics.TypeError,
                    $"layout.{key}.{propName} is read-only");

            // escape hatch: no valida contra allowed-props del type
            SetPropCore(propName, value);
        }

        /// <summary>
        /// Converts an alias to the canonical schema property name.
        ///
        /// The alias table maps schema names to aliases (e.g. "bar_bg_c" -> "barBgC");
        /// an alias is converted back to its schema name, any other name is returned unchanged.
        /// </summary>
        private string NormalizePropertyName(string propName)
        {
            if (string.IsNullOrWhiteSpace(propName))
                return propName;

            // If the name is the canonical name (key), it is already used.
            // If it's an alias (value), we convert it to the corresponding key.
            foreach (var kv in s_PropertyAliases)
            {
                if (kv.Value.Equals(propName, StringComparison.OrdinalIgnoreCase))
                    return kv.Key;
            }

            return propName;
        }

        /// <summary>
        /// Stores the raw JsValue locally but hands the engine a CLR object, with null standing for
        /// both undefined and null.
        /// </summary>
        private void SetPropCore(string propName, JsValue value)
        {
            // Update our local mirror.
            // Keep undefined/null as-is so the engine can treat it as "remove".
            object? moValue = null;

            if (!value.IsUndefined() && !value.IsNull())
                moValue = value.ToObject();

            // The local copy is stored before the engine call, so later reads show the new value
            // even if publishing fails.
            current[propName] = value;

            // Important:
            // For our schema, "value" is the item-level dynamic value, while all other layout properties live under
            // layout.<key>.<prop>. Keep the established variable naming semantics here.
            se.SetVar(
                propName.Equals("value", StringComparison.OrdinalIgnoreCase)
                    ? key
                    : key + "." + propName,
                moValue);

            // Publish immediately so touch-to-touch interactions can
            // render their own edited frame without waiting for the
            // eventual synchronous end-of-execution publish.
            se.UiRequestShowAfterCommand();
        }

        // layout.item.font.size / weight

        private sealed class LayoutItemFontApi : ObjectInstance
        {
            private readonly LayoutItemApi parent;

            public LayoutItemFontApi(Engine engine, LayoutItemApi parent) : base(engine)
            {
                this.parent = parent;
            }

            public override JsValue Get(JsValue property, JsValue receiver)
            {
                var name = property.ToString();

                if (name.Equals("size", StringComparison.OrdinalIgnoreCase))
                    return parent.current.TryGetValue("fontsize", out var v) ? v : (parent.defaults.TryGetValue("fontsize", out var dv) ? dv : JsValue.Undefined);

                if (name.Equals("weight", StringComparison.OrdinalIgnoreCase))
                    return parent.current.TryGetValue("fontweight", out var v) ? v : (parent.defaults.TryGetValue("fontweight", out var dv) ? dv : JsValue.Undefined);

                // Lets conversion to string or number fall back to default object behaviour
                // instead of throwing.
                if (property.IsSymbol() || name == "toString" || name == "valueOf")
                    return base.Get(property, receiver);

                throw new JavaScriptException(Engine.Intrinsics.TypeError, $"layout.{parent.key}.font.{name} is undefined");
            }

            public override bool Set(JsValue property, JsValue value, JsValue receiver)
            {
                var name = property.ToString();

                if (name.Equals("size", StringComparison.OrdinalIgnoreCase))
                {
                    // Font writes go through the parent's strict path, so the item's type must
                    // allow fontsize/fontweight ("text" only).
                    parent.SetPropStrict("fontsize", value);
                    return true;
                }

                if (name.Equals("weight", StringComparison.OrdinalIgnoreCase))
                {
                    parent.SetPropStrict("fontweight", value);
                    return true;
                }

                throw new JavaScriptException(Engine.Intrinsics.TypeError, $"layout.{parent.key}.font.{name} is not supported");
            }
        }
    }
}
