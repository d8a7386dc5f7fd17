using System;
using System.Collections.Generic;
using System.IO;
using Jint;
using Jint.Native;
using Jint.Native.Object;
using Jint.Runtime;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StreamDeck_Midi.ScriptJint.HostApis
{
	/// <summary>
	/// Script-visible layout object: load and refresh are methods, and any other name is a key from
	/// the loaded layout.
	/// </summary>
	internal sealed class LayoutApi : ObjectInstance
	{
		private readonly ScriptEngine_JavaScript se;
		/// <summary>
		/// Item keys are looked up case-insensitively; a later duplicate key replaces the earlier
		/// item.
		/// </summary>
		private readonly Dictionary<string, LayoutItemApi> items = new Dictionary<string, LayoutItemApi>(StringComparer.OrdinalIgnoreCase);

		public LayoutApi(Engine engine, ScriptEngine_JavaScript se)
			: base(engine)
		{
			this.se = se;
		}

		public void load(string path, bool reset = false)
		{
			// A blank path clears the layout and then indexes the editor's layout file when one is
			// available.
			if (string.IsNullOrWhiteSpace(path))
			{
				se.UiSetLayout(string.Empty, reset);
				items.Clear();
				if (se.TryGetEditorLayoutPath(out var editorLayoutPath) && !string.IsNullOrWhiteSpace(editorLayoutPath))
				{
					IndexKeysFromLayoutJson(editorLayoutPath);
				}
				return;
			}
			else
			{
				var fullPath = Tools.ExpandFolderVariablesLeaveSeparators(path ?? string.Empty);
				se.UiSetLayout(fullPath, reset);
				IndexKeysFromLayoutJson(fullPath);
			}
		}

		public void load(JsValue layoutObject, bool reset = false)
		{
			if (layoutObject.IsString())
			{
				load(layoutObject.AsString(), reset);
			}
			else if (layoutObject.IsObject())
			{
				// A layout object is passed on as JSON text, so the same setter accepts a path or
				// inline JSON.
				var json = JsonConvert.SerializeObject(layoutObject.ToObject());
				se.UiSetLayout(json, reset);
				// Indexing an inline object ignores errors, unlike a file, which throws on a
				// missing file or bad JSON.
				IndexKeysFromLayoutObject(layoutObject);
			}
			else
			{
				throw new JavaScriptException(Engine.Intrinsics.TypeError, "layout.load(...) expects a path string or a layout object");
			}
		}

		public override JsValue Get(JsValue property, JsValue receiver)
		{
			var name = property.ToString();
			// Resolved here because Get is overridden and never falls through to registered
			// members for these names.
			if (name == "load")
			{
				return JsValue.FromObject(Engine, new Action<JsValue, bool>(load));
			}
			else if (name == "refresh")
			{
				return JsValue.FromObject(Engine, new Action(() =>
				{
					if (se.TryGetEditorLayoutPath(out var editorLayoutPath) && !string.IsNullOrWhiteSpace(editorLayoutPath))
					{
						IndexKeysFromLayoutJson(editorLayoutPath);
					}
				}));
			}
			else if (items.TryGetValue(name, out var item))
			{
				return item;
			}
			else if (property.IsSymbol() || name == "toString" || name == "valueOf" || name == "toJSON")
			{
				return base.Get(property, receiver);
			}
			// Unknown names throw instead of returning undefined, so a typo or a missing load
			// fails loudly.
			throw new JavaScriptException(Engine.Intrinsics.TypeError, $"layout item '{name}' is undefined (did you call layout.load(...)?)");
		}

		public void IndexKeysFromLayoutJson(string fullPath)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(fullPath)) return;
				if (!File.Exists(fullPath))
					throw new JavaScriptException(Engine.Intrinsics.TypeError, $"layout file not found: '{fullPath}'");

				var json = File.ReadAllText(fullPath);
				var root = JObject.Parse(json);
				IndexKeysFromJObject(root);
			}
			catch (JavaScriptException)
			{
				// Rethrown as is so the not-found message is not rewrapped as a parse error.
				throw;
			}
			catch (Exception ex)
			{
				throw new JavaScriptException(Engine.Intrinsics.TypeError, $"layout file parse error: {ex.Message}");
			}
		}

		private void IndexKeysFromLayoutObject(JsValue layoutObject)
		{
			try
			{
				var obj = layoutObject.ToObject();
				var root = JObject.FromObject(obj);
				IndexKeysFromJObject(root);
			}
			catch
			{
				// ignore, this is a best-effort indexing
			}
		}

		private void IndexKeysFromJObject(JObject root)
		{
			// Cleared first, so a layout without items leaves no keys from the previous load.
			items.Clear();

			if (!(root?["items"] is JArray arr))
				throw new JavaScriptException(Engine.Intrinsics.TypeError, "layout JSON missing required property 'items'");

			foreach (var tok in arr)
			{
				// Non-object entries and entries without a key are skipped.
				if (!(tok is JObject item))
					continue;

				var key = item["key"]?.ToString();
				if (string.IsNullOrWhiteSpace(key))
					continue;

				var wrapper = new LayoutItemApi(Engine, se, key);
				wrapper.LoadDefaultsFromObject(item);
				items[key] = wrapper;
			}
		}
	}
}
