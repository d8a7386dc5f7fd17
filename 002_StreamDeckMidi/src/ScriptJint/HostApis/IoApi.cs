using System;
using System.IO;
using System.Web;
using Midi;
using TextCopy;
using StreamDeck_Midi.Script.ActionsV2;

namespace StreamDeck_Midi.ScriptJint.HostApis
{
	/// <summary>
	/// Keyboard, process, clipboard and file access for scripts; paths and parameters have folder
	/// variables expanded first.
	/// </summary>
	internal sealed class IoApi
	{
		private readonly ScriptEngine_JavaScript se;
		public IoApi(ScriptEngine_JavaScript se) => this.se = se;

		public void key(string text) => KeyboardController.Instance.TypeText(text ?? string.Empty);

		public bool launch(string path, string parameters = "") => ActionTools.LaunchFile( Tools.ExpandFolderVariablesLeaveSeparators(path ?? string.Empty), Tools.ExpandFolderVariablesLeaveSeparators(parameters ?? string.Empty), se.ContextId, "IoApi.launch");

		/// <summary>
		/// Opens a web page carrying the id and labels as query parameters so the user can send
		/// input back.
		/// </summary>
		public bool requestInput(string id, string part2Label = "", string part3Label = "") => ActionTools.LaunchFile(BuildInputUrl(id, part2Label, part3Label), string.Empty, se.ContextId, "IoApi.input");

		public void saveToClipboard(string text) => ClipboardService.SetText(text ?? string.Empty);

		public void saveFile(string action, string path, string text) => SaveFile(action, Tools.ExpandFolderVariablesLeaveSeparators(path ?? string.Empty), text);
		public string loadFile(string path, int? line = null) => ReadFromFileInternal(Tools.ExpandFolderVariablesLeaveSeparators(path ?? string.Empty), line);

		public ActionTools.LaunchProcessResult run(string path, bool waitForExit = true, string parameters = "")
			=> ActionTools.LaunchFileSilent(Tools.ExpandFolderVariablesLeaveSeparators(path ?? string.Empty), Tools.ExpandFolderVariablesLeaveSeparators(parameters ?? string.Empty), se.ContextId, "IoApi.run", waitForExit);

		private static string ReadFromFileInternal(string path, int? line)
		{
			try
			{
				// Surrounding whitespace and quotes are stripped so pasted quoted paths still
				// resolve.
				path = (path ?? string.Empty).Trim().Trim('"');
				if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
					return string.Empty;

				// No line number returns the whole file; line numbers are 1-based, and zero,
				// negatives or past the end give an empty string.
				if (!line.HasValue)
					return File.ReadAllText(path);

				if (line <= 0)
					return string.Empty;

				int current = 0;
				foreach (var l in File.ReadLines(path))
				{
					current++;
					if (current == line.Value)
						return l;
				}
				return string.Empty;
			}
			catch
			{
				// Read errors also return an empty string, so scripts cannot tell a missing file
				// from an empty one.
				return string.Empty;
			}
		}

		/// <summary>
		/// The first non-empty part gets "?" and later ones "&amp;"; e.g. only part2 "x" gives
		/// "...html?part2=x".
		/// </summary>
		private static string BuildInputUrl(string part1, string part2, string part3)
		{
			const string BaseUrl = "https://torrenia.se/streamdeck/midi/SendDeepLink.html";
			string encodedPart1 = string.IsNullOrEmpty(part1) ? "" : "part1=" + HttpUtility.UrlEncode(part1);
			string encodedPart2 = string.IsNullOrEmpty(part2) ? "" : "part2=" + HttpUtility.UrlEncode(part2);
			string encodedPart3 = string.IsNullOrEmpty(part3) ? "" : "part3=" + HttpUtility.UrlEncode(part3);
			string separator = "?";

			// Only empty parts were left out above, so every part encoded gets a separator here.
			if (!string.IsNullOrEmpty(part1))
			{
				encodedPart1 = separator + encodedPart1;
				separator = "&";
			}

			if (!string.IsNullOrEmpty(part2))
			{
				encodedPart2 = separator + encodedPart2;
				separator = "&";
			}

			if (!string.IsNullOrEmpty(part3))
			{
				encodedPart3 = separator + encodedPart3;
			}

			return BaseUrl + encodedPart1 + encodedPart2 + encodedPart3;
		}

		private static void SaveFile(string action, string path, string text)
		{
			action = (action ?? string.Empty).Trim().ToLowerInvariant();
			if (text == null) text = string.Empty;
			// Only "a" or "append", in any case, appends; every other action overwrites the file.
			bool appendMode = action is "a" or "append";
			if (appendMode)
				System.IO.File.AppendAllText(path, text);
			else
				System.IO.File.WriteAllText(path, text);
		}

	}
}
