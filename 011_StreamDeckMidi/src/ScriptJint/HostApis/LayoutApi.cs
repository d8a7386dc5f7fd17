/*
 * Script-side layout object: load sends a layout to the engine's UI, either as a path or as
 * serialized JSON, and then rebuilds an index of its items keyed by each item's key. Property
 * reads on the layout resolve to those LayoutItemApi objects, so after a load a script can write
 * to layout.someKey. The UI receives the layout before indexing starts, so an indexing error is
 * thrown after the UI call has already been made. Index failures reach the script as TypeErrors.
 */
using Jint;
using Jint.Native;
using Jint.Runtime;
using Jint.Native.Object;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;

namespace StreamDeck_Midi.ScriptJint.HostApis
{
	internal sealed class LayoutApi : ObjectInstance
	{
		private readonly ScriptEngine se;
		/// <summary>
		/// Rebuilt on each load; lookups ignore case, so "Knob1" and "knob1" name the same item,
		/// and a later duplicate key replaces the earlier one.
		/// </summary>
		private readonly Dictionary<string, LayoutItemApi> items = new(StringComparer.OrdinalIgnoreCase);

		public LayoutApi(Engine engine, ScriptEngine se) : base(engine)
		{
			this.se = se;
		}

		public void load(string path, bool reset = false)
		{
			string full = Tools.ExpandFolderVariablesLeaveSeparators(path ?? string.Empty);  // <-- pre-expand before host
			se.UiSetLayout(full, reset);
			IndexKeysFromLayoutJson(full);
		}

		public void load(JsValue layoutObject, bool reset = false)
		{
			// A string argument is treated as a path and handled by the path overload.
			if (layoutObject.IsString())
			{
				load(layoutObject.AsString(), reset);
				return;
			}
			if (!layoutObject.IsObject())
				throw new JavaScriptException(Engine.Intrinsics.TypeError, "layout.load(...) expects a path string or a layout object");

			// The script object is converted to plain .NET values and sent as a JSON string
			// through the same engine call that the path overload uses for a file path.
			string json = JsonConvert.SerializeObject(layoutObject.ToObject());
			se.UiSetLayout(json, reset);
			IndexKeysFromLayoutObject(layoutObject);
		}

		/// <summary>
		/// Unknown names throw instead of returning undefined so a mistyped item key surfaces
		/// immediately; only symbols, load, toString, valueOf and toJSON fall through.
		/// </summary>
		public override JsValue Get(JsValue property, JsValue receiver)
		{
			// Item keys are checked before the built-in members, so an item keyed "load" hides the
			// load method.
			string name = property.ToString();
			if (items.TryGetValue(name, out var item)) return item;
			if (property.IsSymbol() || name is "load" or "toString" or "valueOf" or "toJSON") return base.Get(property, receiver);
			throw new JavaScriptException(Engine.Intrinsics.TypeError, $"layout item '{name}' is undefined (did you call layout.load(...)?)");
		}

		// ---------- indexing ----------
		private void IndexKeysFromLayoutJson(string? fullPath)
		{
			try
			{
				// An empty path skips indexing without error and keeps the previous index
				// unchanged.
				if (string.IsNullOrWhiteSpace(fullPath)) return;
				if (!File.Exists(fullPath))
					throw new JavaScriptException(Engine.Intrinsics.TypeError, $"layout file not found: '{fullPath}'");

				string text = File.ReadAllText(fullPath);  // <-- BOM-handling reader
				JObject root = JObject.Parse(text);
				IndexKeysFromJObject(root);
			}
			catch (JavaScriptException) { throw; }
			catch (Exception ex)
			{
				// Other failures, such as invalid JSON, are wrapped as a TypeError; the rethrow
				// above keeps the not-found message as it is.
				throw new JavaScriptException(Engine.Intrinsics.TypeError, "layout file parse error: " + ex.Message);
			}
		}

		/// <summary>
		/// Parse errors are reported as on the file path, and a missing 'items' array still
		/// throws from IndexKeysFromJObject.
		/// </summary>
		private void IndexKeysFromLayoutObject(JsValue layoutObject)
		{
			try
			{
				var jobj = JObject.FromObject(layoutObject.ToObject());  // preserve structure
				IndexKeysFromJObject(jobj);
			}
			catch (JavaScriptException) { throw; }
			catch (Exception ex)
			{
				throw new JavaScriptException(Engine.Intrinsics.TypeError, "layout object parse error: " + ex.Message);
			}
		}

		private void IndexKeysFromJObject(JObject root)
		{
			// The index is cleared before the items array is checked, so a layout without one
			// leaves no item reachable.
			items.Clear();

			// REQUIRE items
			if (root?["items"] is not JArray itemsArray)
				throw new JavaScriptException(Engine.Intrinsics.TypeError, "layout JSON missing required property 'items'");

			foreach (var itemToken in itemsArray)
			{
				// Entries that are not objects, and items with a missing or blank key, are skipped
				// without failing the load.
				if (itemToken is not JObject itemObj) continue;

				string? key = itemObj["key"]?.ToString();
				if (string.IsNullOrWhiteSpace(key)) continue;

				var li = new LayoutItemApi(Engine, se, key!);
				li.LoadDefaultsFromObject(itemObj);
				items[key!] = li;
			}
		}
	}
}
