using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime;
using StreamDeck_Midi.Script;
using System;
using System.Collections.Generic;

namespace StreamDeck_Midi.ScriptJint.HostApis
{
    internal sealed class VarsApi
    {
        private readonly ScriptEngine_JavaScript se;

        public VarsApi(ScriptEngine_JavaScript se) => this.se = se;

        public object get(string name)
        {
            // Every access goes to the shared "global" scope, so all scripts see the same
            // variables.
            return VariableController.GetVariable("global", name);
        }

        public void set(string name, object value)
        {
            // The current bus event chain is copied, so later changes to the static chain do not
            // change what is recorded with this write.
            List<string> parents = ScriptEngine_JavaScript.CurrentBusEventChain == null ? new List<string>() : new List<string>(ScriptEngine_JavaScript.CurrentBusEventChain);
            VariableController.SetVariable("global", name, value, parents);
        }

        public void remove(string name)
        {
            VariableController.DeleteVariable("global", "global", name);
        }

        public bool exists(string name)
        {
            return VariableController.VariableExists("global", name);
        }
    }

    /// <summary>
    /// Exposes global variables as properties, so "$vars.Foo = 1" and "$vars.Foo" work. Own
    /// properties and the method names get, set, remove and exists, in any case, take priority over
    /// variables with those names.
    /// </summary>
    internal sealed class VarsApiObject : ObjectInstance
    {
        private readonly VarsApi api;

        public VarsApiObject(Engine engine, ScriptEngine_JavaScript se)
            : base(engine)
        {
            api = new VarsApi(se);
        }

        public override JsValue Get(JsValue property, JsValue receiver)
        {
            if (property.IsSymbol())
            {
                return base.Get(property, receiver);
            }

            // Existing own properties are checked first, so a method name that was overwritten
            // through Set keeps the script's value.
            if (base.HasProperty(property))
            {
                return base.Get(property, receiver);
            }

            var name = TypeConverter.ToString(property);
            if (string.Equals(name, "get", StringComparison.OrdinalIgnoreCase))
            {
                return JsValue.FromObject(base.Engine, new Func<string, object>(api.get));
            }

            if (string.Equals(name, "set", StringComparison.OrdinalIgnoreCase))
            {
                return JsValue.FromObject(base.Engine, new Action<string, object>(api.set));
            }

            if (string.Equals(name, "remove", StringComparison.OrdinalIgnoreCase))
            {
                return JsValue.FromObject(base.Engine, new Action<string>(api.remove));
            }

            if (string.Equals(name, "exists", StringComparison.OrdinalIgnoreCase))
            {
                return JsValue.FromObject(base.Engine, new Func<string, bool>(api.exists));
            }

            // Allow "$vars.Foo" as an alias for "$vars.get('Foo')".
            return JsValue.FromObject(base.Engine, api.get(name));
        }

        public override bool Set(JsValue property, JsValue value, JsValue receiver)
        {
            if (property.IsSymbol())
            {
                return base.Set(property, value, receiver);
            }

            if (base.HasProperty(property))
            {
                return base.Set(property, value, receiver);
            }

            var name = TypeConverter.ToString(property);
            // Assigning to a method name stores an own property and does not create a global
            // variable.
            if (string.Equals(name, "get", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "set", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "remove", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "exists", StringComparison.OrdinalIgnoreCase))
            {
                return base.Set(property, value, receiver);
            }

            // The JS value is converted to a CLR object before it is stored, so it is kept in that
            // form rather than as a live JS value.
            api.set(name, value.ToObject());
            return true;
        }

        public override bool HasProperty(JsValue property)
        {
            if (property.IsSymbol())
            {
                return base.HasProperty(property);
            }

            if (base.HasProperty(property))
            {
                return true;
            }

            var name = TypeConverter.ToString(property);
            if (string.Equals(name, "get", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "set", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "remove", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(name, "exists", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Makes "'Foo' in $vars" report whether the global variable exists.
            return api.exists(name);
        }
    }
}
