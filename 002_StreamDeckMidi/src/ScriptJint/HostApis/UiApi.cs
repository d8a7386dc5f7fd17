using System;
using Jint;
using Jint.Native;
using StreamDeck_Midi.Script.Actions.Returns;
using StreamDeck_Midi.Script.Events;

namespace StreamDeck_Midi.ScriptJint.HostApis
{
    /// <summary>
    /// Button display commands for scripts. vpot and fader expose subsets of the same calls, which
    /// forward to the same engine methods as the top-level ones.
    /// </summary>
    internal sealed class UiApi
    {
        private readonly ScriptEngine_JavaScript se;

        public UiApi(ScriptEngine_JavaScript se)
        {
            this.se = se;
            this.vpot = new VpotApi(se);
            this.fader = new FaderApi(se);
        }

        public VpotApi vpot { get; }

        public FaderApi fader { get; }

        public void text(string value, bool upper = false) => se.UiShowText(value, upper);
        public void title(string value) => se.UiShowTitle(value);
        public string gettag() => se.InvokeGetTag();
        /// <summary>
        /// Folder variables in paths are expanded before the call, and separators are left as
        /// written. The same happens for every path argument below.
        /// </summary>
        public void design(string path) => se.UiShowDesign(Tools.ExpandFolderVariablesLeaveSeparators(path));
        public void image(string path) => se.UiShowImage(Tools.ExpandFolderVariablesLeaveSeparators(path));
        public void state(uint state) => se.UiSetState(state);
        public void value(int value, bool forWhilePressed = false) => se.UiShowValue(value, forWhilePressed);
        public void vu(int value, string text = null) => se.UiShowVu(value, text);
        public void vuscale(string value) => se.UiSetVUScale(value);
        public void vpotspan(string value) => se.UiSetVpotSpan(value);
        public void minmax(int min, int max, bool forWhilePressed = false) => se.UiSetMinMax(min, max, forWhilePressed);
        public void speed(int value) => se.UiSetSpeed(value);
        public void titlevalueposition(string value) => se.UiSetTitlePosition(value);
        public void iconleft(string path) => se.UiShowLeftIcon(Tools.ExpandFolderVariablesLeaveSeparators(path));
        public void iconright(string path) => se.UiShowRightIcon(Tools.ExpandFolderVariablesLeaveSeparators(path));
        public void display(string value, bool forWhilePressed = false) => se.UiShowDisplay(value, forWhilePressed);
        public void largeicons(bool value) => se.UiShowLargeIcons(value);
        public void vpotsizefull(bool value) => se.UiSetVpotSize(value);
        public void vpotendless(bool value) => se.UiSetVpotEndless(value);
        public void avoidfader(string path) => se.UiSetAvoidFader(Tools.ExpandFolderVariablesLeaveSeparators(path));
        public void step(string algorithm, bool forWhilePressed = false) => se.UiSetStep(algorithm, null, forWhilePressed);
        public void step(string algorithm, int stepsize, bool forWhilePressed = false) => se.UiSetStep(algorithm, stepsize, forWhilePressed);
        /// <summary>
        /// A blank value or a "none" marker is normalised to the literal "None" before it is passed
        /// on.
        /// </summary>
        public void valuedisplay(string value, bool forWhilePressedOrUpper = false) => se.UiSetValueDisplay(
            !string.IsNullOrWhiteSpace(value) && !IsNone(value) ? value : "None",
            forWhilePressedOrUpper
        );

        public void icon(string path, int? size = null, int? x = null, int? y = null, bool upper = false)
        {
            se.UiShowIcon(BuildIconReturn(Tools.ExpandFolderVariablesLeaveSeparators(path), size, x, y, upper));
        }

        /// <summary>
        /// Accepts either a path string or an object { path, size, x, y, upper }. Any other value
        /// is ignored without a message.
        /// </summary>
        public void icon(JsValue options)
        {
            if (options.IsString())
            {
                icon(options.AsString());
                return;
            }

            if (!options.IsObject())
            {
                return;
            }

            var o = options.AsObject();

            var path = GetString(o, "path");
            var size = GetNullableInt(o, "size");
            var x = GetNullableInt(o, "x");
            var y = GetNullableInt(o, "y");
            var upper = GetBool(o, "upper");

            // A missing path becomes null here and is turned into an empty string in
            // BuildIconReturn.
            path = Tools.ExpandFolderVariablesLeaveSeparators(path);
            se.UiShowIcon(BuildIconReturn(path, size, x, y, upper));
        }

        /// <summary>
        /// "none" or "#none#" in any case clears the icon by setting an empty path. Size and
        /// position are then not set.
        /// </summary>
        private static ActionReturn BuildIconReturn(string path, int? size, int? x, int? y, bool upper)
        {
            path = path ?? string.Empty;
            if (IsNone(path))
            {
                return new ActionReturn
                {
                    ReturnType = ActionReturn.eReturnType.Icon,
                    SetPath = true,
                    Path = string.Empty,
                    IsUpper = upper,
                };
            }

            return new ActionReturn
            {
                ReturnType = ActionReturn.eReturnType.Icon,
                SetPath = true,
                Path = path,
                SetSize = size.HasValue,
                Size = size ?? default(int),
                SetPosition = x.HasValue && y.HasValue,
                X = x ?? default(int),
                Y = y ?? default(int),
                IsUpper = upper,
            };
        }

        /// <summary>
        /// Trims the value and compares it without regard to case. The value must not be null.
        /// </summary>
        private static bool IsNone(string value) => value.Trim().Equals("none", StringComparison.OrdinalIgnoreCase) || value.Trim().Equals("#none#", StringComparison.OrdinalIgnoreCase);

        private static string GetString(Jint.Native.Object.ObjectInstance o, string name)
        {
            var p = o.Get(name);
            return p.IsUndefined() || p.IsNull() ? null : p.ToString();
        }

        private static int? GetNullableInt(Jint.Native.Object.ObjectInstance o, string name)
        {
            var p = o.Get(name);
            if (p.IsUndefined() || p.IsNull()) return null;
            // Numbers are truncated toward zero. Strings are parsed as integers, and text that
            // does not parse gives null.
            if (p.IsNumber()) return (int)p.AsNumber();
            return int.TryParse(p.ToString(), out var v) ? v : (int?)null;
        }

        private static bool GetBool(Jint.Native.Object.ObjectInstance o, string name)
        {
            var p = o.Get(name);
            if (p.IsUndefined() || p.IsNull()) return false;
            // Strings are accepted only as "true" or "false", in any case. Any other value is
            // false.
            return p.IsBoolean() ? p.AsBoolean() : (bool.TryParse(p.ToString(), out var v) && v);
        }

        internal sealed class VpotApi
        {
            private readonly ScriptEngine_JavaScript se;

            public VpotApi(ScriptEngine_JavaScript se) => this.se = se;

            public void endless(bool value) => se.UiSetVpotEndless(value);
            public void sizefull(bool value) => se.UiSetVpotSize(value);
            public void span(string value) => se.UiSetVpotSpan(value);
            public void minmax(int min, int max, bool forWhilePressed = false) => se.UiSetMinMax(min, max, forWhilePressed);
            public void speed(int value) => se.UiSetSpeed(value);
            public void design(string path) => se.UiShowDesign(Tools.ExpandFolderVariablesLeaveSeparators(path));
            public void step(string algorithm, bool forWhilePressed = false) => se.UiSetStep(algorithm, null, forWhilePressed);
            public void step(string algorithm, int stepsize, bool forWhilePressed = false) => se.UiSetStep(algorithm, stepsize, forWhilePressed);
            public void value(int value, bool forWhilePressed = false) => se.UiShowValue(value, forWhilePressed);
        }

        internal sealed class FaderApi
        {
            private readonly ScriptEngine_JavaScript se;

            public FaderApi(ScriptEngine_JavaScript se) => this.se = se;
            
            public void minmax(int min, int max, bool forWhilePressed = false) => se.UiSetMinMax(min, max, forWhilePressed);
            public void speed(int value) => se.UiSetSpeed(value);
            public void design(string path) => se.UiShowDesign(Tools.ExpandFolderVariablesLeaveSeparators(path));
            public void step(string algorithm, bool forWhilePressed = false) => se.UiSetStep(algorithm, null, forWhilePressed);
            public void step(string algorithm, int stepsize, bool forWhilePressed = false) => se.UiSetStep(algorithm, stepsize, forWhilePressed);
            public void value(int value, bool forWhilePressed = false) => se.UiShowValue(value, forWhilePressed);
        }
    }
}
