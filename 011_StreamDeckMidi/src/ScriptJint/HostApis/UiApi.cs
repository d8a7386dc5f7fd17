/*
 * Script-facing ui object that forwards display calls to the ScriptEngine's Ui methods, expanding
 * folder variables in path arguments first. The vpot and fader sub-objects are created in the
 * constructor and offer a subset of the same calls under control-specific names, reaching the same
 * engine methods as the top-level ones. icon takes either positional arguments or an options
 * object, and both routes build one ActionReturn describing the icon. A path of "none" or "#none#"
 * clears the icon.
 */
using Jint;
using Jint.Native;
using Jint.Native.Object;
using StreamDeck_Midi.Script.Actions.Returns;
using System;
using System.Collections.Generic;

namespace StreamDeck_Midi.ScriptJint.HostApis
{
	internal sealed class UiApi
	{
		private readonly ScriptEngine se;

		/// <summary>
		/// All three objects share this engine, so ui.vpot.speed(3) and ui.speed(3) have the same
		/// effect.
		/// </summary>
		public UiApi(ScriptEngine se) { this.se = se; vpot = new VpotApi(se); fader = new FaderApi(se); }

		public VpotApi vpot { get; }
		public FaderApi fader { get; }

		public void text(string value, bool upper = false) => se.UiShowText(value, upper);
		public void title(string value) => se.UiShowTitle(value);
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

		/// <summary>
		/// Without a size, null is passed so the engine gets no step size; the overload below
		/// passes the size through.
		/// </summary>
		public void step(string type, bool forWhilePressed = false) => se.UiSetStep(type, null, forWhilePressed);
		public void step(string type, int size, bool forWhilePressed = false) => se.UiSetStep(type, size, forWhilePressed);
		
		/// <summary>
		/// Blank, "none" and "#none#" are all turned into "None" before reaching the engine.
		/// </summary>
		public void valuedisplay(string value, bool forWhilePressedOrUpper = false) => se.UiSetValueDisplay(string.IsNullOrWhiteSpace(value) || IsNone(value) ? "None" : value, forWhilePressedOrUpper);

		public void icon(string path, int? size = null, int? x = null, int? y = null, bool upper = false)
		{
			path = Tools.ExpandFolderVariablesLeaveSeparators(path);
			se.UiShowIcon(BuildIconReturn(path, size, x, y, upper));
		}

		/// <summary>
		/// A bare string is used as the path; values that are neither strings nor objects, such as
		/// numbers, are ignored without error.
		/// </summary>
		public void icon(JsValue options)
		{
			if (options.IsString())
			{
				icon(options.AsString());
				return;
			}
			if (!options.IsObject()) return;

			var o = options.AsObject();
			// String fields are parsed, so { path: "a.png", size: "32", upper: "true" } gives size
			// 32 and upper true.
			string path = GetString(o, "path");
			int? size = GetNullableInt(o, "size");
			int? x = GetNullableInt(o, "x");
			int? y = GetNullableInt(o, "y");
			bool upper = GetBool(o, "upper");

			path = Tools.ExpandFolderVariablesLeaveSeparators(path);
			se.UiShowIcon(BuildIconReturn(path, size, x, y, upper));
		}

		// helpers
		private static ActionReturn BuildIconReturn(string path, int? size, int? x, int? y, bool upper)
		{
			// Clear request (explicit or via "none")
			path ??= string.Empty;
			// The clear branch leaves SetSize and SetPosition unset, so only the path and the
			// upper flag change.
			if (IsNone(path))
			{
				return new ActionReturn
				{
					ReturnType = ActionReturn.eReturnType.Icon,
					SetPath = true,
					Path = string.Empty,   // tell your controller: clear path
					IsUpper = upper
				};
			}

			// A position is sent only when both x and y are given; x alone is dropped, while size
			// is applied on its own.
			return new ActionReturn
			{
				ReturnType = ActionReturn.eReturnType.Icon,
				SetPath = true,
				Path = path,
				SetSize = size.HasValue,
				Size = size.GetValueOrDefault(),
				SetPosition = x.HasValue && y.HasValue,
				X = x.GetValueOrDefault(),
				Y = y.GetValueOrDefault(),
				IsUpper = upper
			};
		}

		// "none" (case-insensitive) means 'show no icon'
		private static bool IsNone(string value) => value.Trim().Equals("none", StringComparison.OrdinalIgnoreCase) || value.Trim().Equals("#none#", StringComparison.OrdinalIgnoreCase);

		private static string? GetString(ObjectInstance o, string name)
		{
			var v = o.Get(name);
			return v.IsUndefined() || v.IsNull() ? null : v.ToString();
		}
		private static int? GetNullableInt(ObjectInstance o, string name)
		{
			var v = o.Get(name);
			if (v.IsUndefined() || v.IsNull()) return null;
			// The cast truncates toward zero, so 12.9 gives 12; a string that does not parse gives
			// null, meaning not set.
			if (v.IsNumber()) return (int)v.AsNumber();
			return int.TryParse(v.ToString(), out int r) ? r : (int?)null;
		}
		private static bool GetBool(ObjectInstance o, string name)
		{
			var v = o.Get(name);
			if (v.IsUndefined() || v.IsNull()) return false;
			if (v.IsBoolean()) return v.AsBoolean();
			// Only the text true, in any case, counts as true; anything else, "1" included, is
			// false.
			return bool.TryParse(v.ToString(), out bool b) && b;
		}

		/// <summary>
		/// Vpot names for calls also found on UiApi; endless and sizefull map to UiSetVpotEndless
		/// and UiSetVpotSize.
		/// </summary>
		internal sealed class VpotApi
		{
			private readonly ScriptEngine se;
			public VpotApi(ScriptEngine se) => this.se = se;

			public void endless(bool value) => se.UiSetVpotEndless(value);
			public void sizefull(bool value) => se.UiSetVpotSize(value);
			public void span(string value) => se.UiSetVpotSpan(value);
			public void minmax(int min, int max, bool forWhilePressed = false) => se.UiSetMinMax(min, max, forWhilePressed);
			public void speed(int value) => se.UiSetSpeed(value);
			public void design(string path) => se.UiShowDesign(Tools.ExpandFolderVariablesLeaveSeparators(path));
			public void step(string type, bool forWhilePressed = false) => se.UiSetStep(type, null, forWhilePressed);
			public void step(string type, int size, bool forWhilePressed = false) => se.UiSetStep(type, size, forWhilePressed);
			public void value(int value, bool forWhilePressed = false) => se.UiShowValue(value, forWhilePressed);
		}

		/// <summary>
		/// Fader subset of the shared calls, without endless, size or span settings.
		/// </summary>
		internal sealed class FaderApi
		{
			private readonly ScriptEngine se;
			public FaderApi(ScriptEngine se) => this.se = se;

			public void minmax(int min, int max, bool forWhilePressed = false) => se.UiSetMinMax(min, max, forWhilePressed);
			public void speed(int value) => se.UiSetSpeed(value);
			public void design(string path) => se.UiShowDesign(Tools.ExpandFolderVariablesLeaveSeparators(path));
			public void step(string type, bool forWhilePressed = false) => se.UiSetStep(type, null, forWhilePressed);
			public void step(string type, int size, bool forWhilePressed = false) => se.UiSetStep(type, size, forWhilePressed);
			public void value(int value, bool forWhilePressed = false) => se.UiShowValue(value, forWhilePressed);
		}
	}
}
