/*
 * Static helpers for a plugin: they turn stored paths into this machine's folders, convert and
 * clamp values, fit fonts to rectangles, draw text with SkiaSharp and encode bitmaps as base64
 * PNG. ReplaceKnownPaths draws on the folder properties, FixSeparators and ExpandFolderVariables,
 * which uses ReplaceString to substitute the custom %name% tokens. Font fitting steps down from a
 * maximum size until the measured text fits. The button variant and DrawMultilineText both split
 * text with SplitLines and give each line an equal band of the rectangle's height. ImageTimer
 * measures the interval between successive calls.
 */
using BarRaider.SdTools;
using Newtonsoft.Json.Linq;
using StreamDeckLogger;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;


namespace DisplayController
{
	/// <summary>
	/// Interval timer: each GetElapsed call returns the milliseconds since construction or since
	/// the previous call, then restarts from the current time.
	/// </summary>
	internal class ImageTimer
	{
		private DateTime start = DateTime.MinValue;

		public ImageTimer()
		{
			start = System.DateTime.Now;
		}
		public double GetElapsed()
		{
			var elapsedSpan = System.DateTime.Now - start;
			var delta = elapsedSpan.TotalMilliseconds;
			start = System.DateTime.Now;
			return delta;
		}
	}

	public class Tools
	{
		private const string HEADER_PREFIX = @"data:image/png;base64,";

		/// <summary>
		/// On Windows this is the MyDocuments folder itself. On other platforms a "Documents"
		/// segment is appended to what MyDocuments returns.
		/// </summary>
		public static string DocumentsPath
		{
			get
			{
				if (Tools.IsWindows)
					return System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
				else
					return System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),"Documents");
			}
		}

		/// <summary>
		/// On Windows this drops the last segment of the documents folder, so
		/// "C:\Users\name\Documents" gives "C:\Users\name". Elsewhere MyDocuments is returned
		/// unchanged.
		/// </summary>
		private static string TildePath
		{
			get
			{
				if (Tools.IsWindows)
				{
					string s = System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
					s = s.Substring(0, s.LastIndexOf("\\"));
					return s;
				}
				else
					return System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
			}
		}

		/// <summary>
		/// Same base folder as DocumentsPath, with a "TorreNia" segment added.
		/// </summary>
		public static string TorreNiaPath
		{
			get
			{
				if (Tools.IsWindows)
					return System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TorreNia");
				else
					return System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Documents","TorreNia");
			}
		}
		public static string MusicPath
		{
			get
			{
				if (Tools.IsWindows)
					return System.Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
				else
					return System.IO.Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Music");
			}
		}

		/// <summary>
		/// Cuts the path just after the first "sdPlugin", which is 8 characters long, so
		/// "/a/x.sdPlugin/bin" becomes "/a/x.sdPlugin". A match at index 0 or no match leaves the
		/// path untouched.
		/// </summary>
		public static string PluginPath
		{
			get
			{
				var sPath = Tools.IsMacOS ? AppDomain.CurrentDomain.SetupInformation.ApplicationBase : System.Environment.CurrentDirectory;
				var k = sPath.IndexOf("sdPlugin");
				if (k > 0)
				{
					sPath = sPath.Substring(0, k + 8);
				}
				return sPath;
			}
		}

		/// <summary>
		/// Two blank paths count as equal, and one blank path never equals a non-blank one.
		/// Otherwise both are made absolute and compared without regard to case.
		/// </summary>
		public static bool PathEqual(string path1, string path2)
		{
			if (string.IsNullOrWhiteSpace(path1) || string.IsNullOrWhiteSpace(path2))
				return string.IsNullOrWhiteSpace(path1) && string.IsNullOrWhiteSpace(path2);
			
			string fullPath1 = Path.GetFullPath(path1);
			string fullPath2 = Path.GetFullPath(path2);
			return string.Equals(fullPath1, fullPath2, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Rewrites a stored path so it points at this machine's folders. The rules are tried in
		/// this order: a leading "~" (Windows only), an "TorreNia" folder segment, a "Documents"
		/// folder segment, the plugin folder name, and then %variable% expansion. The first rule
		/// that matches returns, and when any step throws, only the variable expansion is applied.
		/// </summary>
		public static string ReplaceKnownPaths(string path, bool log=true)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(path))
					return path;
				// On non-Windows a leading "~" does not return here; the path goes on to the other
				// rules.
				if(path.StartsWith("~"))
				{
					if (Tools.IsWindows)
					{
						var ss = System.IO.Path.Combine(TildePath, path.Substring(1).TrimStart('\\', '/'));
						ss = FixSeparators(ss);
						if (ss != path)
						{
							if (log && MyLogger.ShouldILog)
								MyLogger.Log(TracingLevel.INFO, $"Tools:ReplaceKnownPaths [Path '{path}' changed to '{ss}']");
						}
						return ss;
					}
				}

				// The search runs on an upper-cased copy so the folder names match in any case,
				// while the substrings are taken from the original path.
				var sp = path.ToUpperInvariant();
				var k = sp.IndexOf("/TORRENIA/");
				if (k == -1) k = sp.IndexOf("\\TORRENIA\\");
				// Example: "C:\old\TorreNia\img.png" gives k at "\TORRENIA\", so the result is
				// DocumentsPath joined with "TorreNia\img.png".
				if (k != -1)
				{
					// k points at the separator before "TORRENIA", so k+1 keeps "TorreNia/…" and
					// places it under the documents folder.
					string s = System.IO.Path.Combine(DocumentsPath, path.Substring(k+1));
					s = FixSeparators(s);
					if (s != path)
					{
						if (log && MyLogger.ShouldILog)
							MyLogger.Log(TracingLevel.INFO, $"Tools:ReplaceKnownPaths [Path '{path}' changed to '{s}']");
					}
					return s;
				}

				k = sp.IndexOf("/DOCUMENTS/");
				if (k == -1) k = sp.IndexOf("\\DOCUMENTS\\");
				if (k != -1)
				{
					// 11 is the length of "/DOCUMENTS/", so only the part after the Documents
					// folder is kept and re-rooted under DocumentsPath.
					string s = System.IO.Path.Combine(DocumentsPath, path.Substring(k+11));
					s = FixSeparators(s);
					if (s != path)
					{
						if (log && MyLogger.ShouldILog)
							MyLogger.Log(TracingLevel.INFO, $"Tools:ReplaceKnownPaths [Path '{path}' changed to '{s}']");
					}
					return s;
				}

				// This search is case-sensitive, unlike the two folder checks above.
				k = path.IndexOf("se.torrenia.midi.sdPlugin");
				if (k != -1)
				{
					var s = PluginPath.TrimEnd('\\').TrimEnd('/');
					// 26 is the length of "se.torrenia.midi.sdPlugin" plus one separator. The
					// remainder after the folder name is kept only when something follows it.
					if(k+26 < path.Length) s = System.IO.Path.Join(s,path.Substring(k + 26));
					s = FixSeparators(s);
					if (s != path)
					{
						if (log && MyLogger.ShouldILog)
							MyLogger.Log(TracingLevel.INFO, $"Tools:ReplaceKnownPaths [Path '{path}' changed to '{s}']");
					}
					return s;
				}
			}
			catch (Exception ex)
			{
				if (log && MyLogger.ShouldILog)
					MyLogger.Log(TracingLevel.INFO, $"Tools:ReplaceKnownPaths [Exception when investigating path '{path}': '{ex}']");
			}

			return ExpandFolderVariables(path);

		}

		/// <summary>
		/// Each non-overlapping doubled separator becomes one, so "a//b" gives "a/b" but "///"
		/// still leaves "//". All remaining separators are then turned into the platform's own.
		/// </summary>
		public static string FixSeparators(string path)
		{
			path = path.Replace("//", "/");
			path = path.Replace(@"\\", @"\");
			if (System.IO.Path.DirectorySeparatorChar == '\\') path = path.Replace('/', System.IO.Path.DirectorySeparatorChar);
			if (System.IO.Path.DirectorySeparatorChar == '/') path = path.Replace('\\', System.IO.Path.DirectorySeparatorChar);
			return path;
		}

		/// <summary>
		/// Environment variables are expanded first, then the custom %torrenia%, %music%,
		/// %documents% and %plugin% tokens, and doubled separators are collapsed last. Example:
		/// "%music%/a.mid" becomes MusicPath plus the native separator plus "a.mid".
		/// </summary>
		public static string ExpandFolderVariables(string path)
		{
			if (string.IsNullOrWhiteSpace(path))
				return path;
			var s = System.Environment.ExpandEnvironmentVariables(path);
			s = ReplaceString(s, "%torrenia%", DisplayController.Tools.TorreNiaPath);
			s = ReplaceString(s, "%music%", DisplayController.Tools.MusicPath);
			s = ReplaceString(s, "%documents%", DisplayController.Tools.DocumentsPath);
			s = ReplaceString(s, "%plugin%", DisplayController.Tools.PluginPath);
			s = s.Replace("//", "/");
			s = s.Replace(@"\\", @"\");
			return s;
		}

		/// <summary>
		/// The token is used as a regex pattern. Every occurrence is first lower-cased, and then
		/// one occurrence is replaced per loop pass until none are left.
		/// </summary>
		private static string ReplaceString(string source, string param, string path)
		{
			string s = param.ToLower();
			source = Regex.Replace(source, param, s, RegexOptions.IgnoreCase);
			var regex = new Regex(s);
			var match = Regex.Match(source, s);
			while (match.Success)
			{
				var pos = match.Index + s.Length;
				// A token at the very end of the string gets the bare folder path, with no
				// separator added.
				if (pos >= source.Length)
				{
					source = regex.Replace(source, path, 1);
				}
				else
				{
					char c = source[pos];
					if (c != '/' && c != '\\')
					{
						//Add trailing slash or backslash
						source = regex.Replace(source, path + System.IO.Path.DirectorySeparatorChar, 1);
					}
					else
					{
						// A foreign separator after the token is removed and the native one is
						// supplied. On Windows, "%plugin%/img" becomes PluginPath + "\img".
						if (c != System.IO.Path.DirectorySeparatorChar)
						{
							source = source.Remove(pos, 1);
							source = regex.Replace(source, path + System.IO.Path.DirectorySeparatorChar, 1);
						}
						else
						{
							source = regex.Replace(source, path, 1);
						}
					}
				}
				match = Regex.Match(source, s, RegexOptions.IgnoreCase);
			}
			return source;
		}

		public static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
		public static bool IsMacOS => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);


		/// <summary>
		/// BitConverter gives upper-case byte pairs joined by dashes, for example "0A-FF".
		/// </summary>
		public static string GetHexString(List<byte> message)
		{
			string valueString = BitConverter.ToString(message.ToArray());
			return valueString;
		}

		public static string GetASCIIString(List<byte> message)
		{
			// Bytes above 0x7F are not valid ASCII and decode as '?'.
			return System.Text.Encoding.ASCII.GetString(message.ToArray());
		}

		/// <summary>
		/// Formats with the invariant culture, so the output does not depend on the user's locale.
		/// Booleans come out lower-case, DateTime uses the round-trip "o" format, and null gives an
		/// empty string.
		/// </summary>
		public static string GetString(object value)
		{
			switch (value)
			{
				case string s: return s;
				case int i: return i.ToString(CultureInfo.InvariantCulture);
				case decimal d: return d.ToString("G", CultureInfo.InvariantCulture);
				case bool b: return b ? "true" : "false";
				case double d: return d.ToString("G", CultureInfo.InvariantCulture);
				case float f: return f.ToString("G", CultureInfo.InvariantCulture);
				case long l: return l.ToString(CultureInfo.InvariantCulture);
				case byte b: return b.ToString(CultureInfo.InvariantCulture);
				case short s: return s.ToString(CultureInfo.InvariantCulture);
				case sbyte sb: return sb.ToString(CultureInfo.InvariantCulture);
				case ushort us: return us.ToString(CultureInfo.InvariantCulture);
				case uint ui: return ui.ToString(CultureInfo.InvariantCulture);
				case ulong ul: return ul.ToString(CultureInfo.InvariantCulture);
				case char c: return c.ToString();
				case DateTime dt: return dt.ToString("o", CultureInfo.InvariantCulture);
				case TimeSpan ts: return ts.ToString();
				case SKColor sc: return sc.ToString();
				default: return value?.ToString() ?? string.Empty;
			}
		}

        public static double? GetDoubleNumber(string value)
        {
			if (string.IsNullOrWhiteSpace(value))
				return null;
			// Takes the first number-like run, which has at most one '.' or ',' as the decimal
			// mark. Both marks are then swapped for the current culture's separator, so "vol 3,5
			// dB" parses as 3.5 in any culture.
			var m = Regex.Match(value, @"[+-]?[0-9]*[,\.]?[0-9]+");
			if (m.Success)
			{
				if (double.TryParse(m.Value.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator).Replace(",", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator), out double d))
					return d;
			}
			return null;
		}

		/// <summary>
		/// Returns null on blank or unparsable input. Parsing uses the current culture.
		/// </summary>
		public static int? GetIntNumber(string value)
        {
			if (string.IsNullOrWhiteSpace(value))
				return null;
			if (Int32.TryParse(value, out var i))
				return i;
			return null;
		}
		/// <summary>
		/// Blank or unparsable input gives 0, which cannot be told apart from a real 0.
		/// </summary>
		public static int GetInt(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
				return 0;
			if (Int32.TryParse(value, out var i))
				return i;
			return 0;
		}

        internal static bool? GetBool(string value)
        {
			if (string.IsNullOrWhiteSpace(value))
				return null;
			if (Boolean.TryParse(value, out Boolean o))
				return o;
			return null;
        }
        /// <summary>
        /// Accepts yes/no, true/false in any case, and "1"/"0". Boolean.TryParse then catches
        /// variants such as padded " True ". Blank or unknown input gives defaultValue.
        /// </summary>
        internal static bool StrToBool(string value, bool defaultValue = true)
		{
			if (!string.IsNullOrWhiteSpace(value)) {
				if (value.Equals("yes", StringComparison.CurrentCultureIgnoreCase) || value.Equals(bool.TrueString, StringComparison.CurrentCultureIgnoreCase) || value.Equals("1"))
				{
					return true;
				} else if (value.Equals("no", StringComparison.CurrentCultureIgnoreCase) || value.Equals(bool.FalseString, StringComparison.CurrentCultureIgnoreCase) || value.Equals("0"))
				{
					return false;
				}
				else if (Boolean.TryParse(value.ToString(), out Boolean o))
					return o;
			}
			return defaultValue;
		}


		/// <summary>
		/// Splits on commas and spaces and silently skips entries that are not integers, so "1,
		/// 2,x,3" gives [1,2,3]. Returns null rather than an empty list when nothing parses.
		/// </summary>
		internal static List<int> GetIntList(string value)
		{
			if (string.IsNullOrWhiteSpace(value))
				return null;
			var strl = value.Split(", ".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList<string>();
			List<int> intl = new List<int>();
			foreach (var str in strl)
			{
				if (int.TryParse(str, out int i))
					intl.Add(i);
			}
			if(intl.Count>0)
				return intl;
			return null;
		}

		/// <summary>
		/// Clamps to a 16-channel window starting at firstChannelNumber, for example 1..16 or
		/// 0..15.
		/// </summary>
		internal static int LimitToChannelRange(int channel, int firstChannelNumber)
		{
			if (channel < firstChannelNumber) return firstChannelNumber;
			if (channel > firstChannelNumber+15) return firstChannelNumber+15;
			return channel;
		}
		/// <summary>
		/// Clamps to the 7-bit MIDI data range 0..127.
		/// </summary>
		internal static int LimitTo127Range(int midi)
		{
			if (midi < 0) return 0;
			if (midi > 0x7f) return 0x7f;
			return midi;
		}

		/// <summary>
		/// Clamps to the 14-bit range 0..16383 (0x3FFF).
		/// </summary>
		internal static int LimitToNRPNRange(int midi)
		{
			if (midi < 0) return 0;
			if (midi > 0x3fff) return 0x3fff;
			return midi;
		}

		/// <summary>
		/// min and max may be passed in either order.
		/// </summary>
		internal static int LimitToRange(int midi, int min, int max)
		{
			int mi = Math.Min(min, max);
			int ma = Math.Max(min, max);
			if (midi < mi) return mi;
			if (midi > ma) return ma;
			return midi;
		}

		/// <summary>
		/// Replaces line breaks with '¤' so multi-line text fits on one log line.
		/// </summary>
		internal static object OnOneRow(string text)
		{
			if (String.IsNullOrEmpty(text))
				return text;
			return text.Replace(Environment.NewLine, "¤").Replace("\n", "¤");
		}
		internal static JObject GetImageJson(string image)
		{
			// Relies on Newtonsoft's lenient parser, which accepts the unquoted property names and
			// single-quoted string.
			return JObject.Parse("{ enabled: true, value: '" + image + "'}");
		}
		internal static float GetPercentFrom127(int value)
		{
			// Maps 0..127 to 0..100, so 127 gives 100 and 64 gives about 50.4.
			return 100.0f * value / 0x7f;
		}

		public static int GetAdjustedFontSizeForDial(string contextID, string text, SKRect rect1, int maxSize, int minSize,
			double? luminance = null, string fontName = "Tahoma")
		{
			if (!luminance.HasValue) luminance = 0.5;
			// With the default 0.5 this gives 300 + 1 = 301, so the weight is 400. Only a
			// luminance above about 256 pushes lum past 600 and selects weight 700.
			double lum = 300 + Convert.ToInt32(((double)luminance / 256.0) * 300.0);
			int size = maxSize;

			int weight = lum > 600 ? 700 : 400;
			using (var font1 = SKTypeface.FromFamilyName(fontName, weight, 5, SKFontStyleSlant.Upright))
			{
				using (var f1 = new SKFont(font1, maxSize)) // use maxsize to measure
				{
					using (var f2 = GetAdjustedFontForDial(contextID, text, f1, rect1, maxSize, minSize, true))
					{
						size = Convert.ToInt32(f2.Size);
					}
				}
			}
			return size;
		}

		/// <summary>
		/// Tries each size from MaxFontSize down to MinFontSize. Text fits when the rectangle is at
		/// least 1.05 times the measured width and 1.15 times the measured height; bounds of 40x10
		/// need 42x11.5. Fonts that do not fit are disposed, and the caller owns the returned font.
		/// </summary>
		private static SKFont GetAdjustedFontForDial(string contextID, string text, SKFont OriginalFont, SKRect rect, int MaxFontSize, int MinFontSize, bool SmallestOnFail)
		{
			if (string.IsNullOrWhiteSpace(text))
				return OriginalFont;
			for (int i = MaxFontSize; i >= MinFontSize; i--)
			{
				SKFont f = new SKFont(OriginalFont.Typeface, i);
				var width = f.MeasureText(text, out var bounds);
				var reqw = 1.15 * bounds.Height;  // Extra margin around text height
				var reqh = 1.05 * bounds.Width;  // Extra margin around text width
				if ((rect.Width >= reqh) && (rect.Height >= reqw))
				{
					MyLogger.Log(TracingLevel.INFO, $"Tools:GetAdjustedFont [{contextID} Font size found for text ´{OnOneRow(text)}´: size={i}, available space=(width:{rect.Width},height:{rect.Height}), calculated space=(width:{bounds.Width},height:{reqw})]");
					return f;
				}
				f?.Dispose();
			}
			if (SmallestOnFail)
			{
				MyLogger.Log(TracingLevel.INFO, $"Tools:GetAdjustedFont [No Font size found for text ´{OnOneRow(text)}´, available space=(width:{rect.Width},height:{rect.Height}), returning minsize={MinFontSize}]");
				return new SKFont(OriginalFont.Typeface, MinFontSize);
			}
			MyLogger.Log(TracingLevel.INFO, $"Tools:GetAdjustedFont [No Font size found for text ´{OnOneRow(text)}´, available space=(width:{rect.Width},height:{rect.Height}), returning original size={OriginalFont.Size}]");
			return OriginalFont;
		}
		/// <summary>
		/// Lookup for GetAdjustedFontForButton: keys 1 to 39 give the value used as the font size.
		/// Other sizes fall back to 2.5 times the size, so 40 gives 100.
		/// </summary>
		private static Dictionary<int, int> scaledPixels = new Dictionary<int, int>()
		{
			{1,3 },
			{2,5 },
			{3,8 },
			{4,10 },
			{5,13 },
			{6,18 },
			{7,20 },
			{8,23 },
			{9,26 },
			{10,28 },
			{11,30 },
			{12,32 },
			{13,34 },
			{14,37 },
			{15,40 },
			{16,43 },
			{17,46 },
			{18,49 },
			{19,52 },
			{20,55 },
			{21,58 },
			{22,61 },
			{23,64 },
			{24,67 },
			{25,70 },
			{26,73 },
			{27,76 },
			{28,79 },
			{29,82 },
			{30,85 },
			{31,88 },
			{32,91 },
			{33,94 },
			{34,97 },
			{35,100 },
			{36,103 },
			{37,106 },
			{38,109 },
			{39,112 }
		};


		public static SKFont GetAdjustedFontForButton(string contextID, string text, SKRect rect1, int maxSize, int minSize, SKFontStyle fontStyle, string fontName="Tahoma")
		{
			int minheight = scaledPixels.ContainsKey(minSize) ? scaledPixels[minSize] : Convert.ToInt32(2.5*minSize);
			int maxheight = scaledPixels.ContainsKey(maxSize) ? scaledPixels[maxSize] : Convert.ToInt32(2.5*maxSize);
			// With equal limits no measuring happens; the mapped size is used directly.
			if (minSize == maxSize)
			{
				using (var tf = SKTypeface.FromFamilyName(fontName, fontStyle))
				{
					return new SKFont(tf, minheight);
				}
			}
			var lines = Tools.SplitLines(text);
			// Each line gets an equal share of the height; a 72-pixel rectangle with 3 lines gives
			// 24-pixel bands. The text must not be null, because SplitLines calls Replace on it.
			var r = SKRect.Create(rect1.Left, rect1.Top, rect1.Width, rect1.Height / lines.Length);
			int bestheight = maxheight;
			using (var tf = SKTypeface.FromFamilyName(fontName, fontStyle))
			{

				using (var font = new SKFont(tf, maxheight))
				{
					float smallest = maxheight;
					float measheight = 1000;
					// Keeps the smallest size that fits any line, so all lines are drawn at one
					// size. With no lines the loop never runs and maxheight is kept.
					for (int i = 0; i < lines.Length; i++)
					{
						float size = GetAdjustedFontSizeForButton(contextID, lines[i], font, r, maxheight, minheight, true, out float x);
						if (size < smallest)
						{
							smallest = size;
							measheight = x;
						}
					}
					return new SKFont(tf, smallest, 1f, 0f);
				}
			}
		}
		/// <summary>
		/// The text fits when its measured width is within the rectangle's width and its height is
		/// within 80% of the rectangle's height. The out height is the measured height, or the
		/// original font's x-height when the text is blank or nothing fits.
		/// </summary>
		private static float GetAdjustedFontSizeForButton(string contextID, string GraphicString, SKFont OriginalFont, SKRect rect, int MaxFontSize, int MinFontSize, bool SmallestOnFail, out float height)
		{
			height = OriginalFont.Metrics.XHeight;
			if (string.IsNullOrWhiteSpace(GraphicString))
				return OriginalFont.Size;
			for (int i = MaxFontSize; i >= MinFontSize; i--)
			{
				using (SKFont f1 = new SKFont(OriginalFont.Typeface, i))
				{
					var width = f1.MeasureText(GraphicString, out var mbounds);
					if ((rect.Width >= mbounds.Width) && (0.8*rect.Height >= mbounds.Height))
					{
						MyLogger.Log(TracingLevel.INFO, $"Tools:GetAdjustedFontSize [{contextID} Font size found for text ´{OnOneRow(GraphicString)}´: size={i}, available width={rect.Width}, calculated width={mbounds.Width}, available height={rect.Height}, calculated height={mbounds.Height}]");
						height = mbounds.Height;
						return f1.Size;
					}
				}
			}
			if (SmallestOnFail)
			{
				MyLogger.Log(TracingLevel.INFO, $"Tools:GetAdjustedFontSize [No Font size found, returning minsize={MinFontSize}]");
				return MinFontSize;
			}
			MyLogger.Log(TracingLevel.INFO, $"Tools:GetAdjustedFontSize [No Font size found, returning original size={OriginalFont.Size}]");
			return OriginalFont.Size;
		}

		/// <summary>
		/// Encodes as PNG with no row filtering and zlib level 1. The data-URI prefix is optional,
		/// and a null image gives null.
		/// </summary>
		public static string ImageToBase64(SKBitmap image, bool addHeaderPrefix)
		{
			if ((image == null)) {
				return null;
			} else {
				using (var p = image.PeekPixels())
				{
					using (var data = p.Encode(new SKPngEncoderOptions(SKPngEncoderFilterFlags.None, 1)))
					{
						return (addHeaderPrefix ? HEADER_PREFIX : string.Empty) + Convert.ToBase64String(data.ToArray());
					}
				}
			}
		}

		public static void DrawMultilineText(SKCanvas canvas, string text, SKRect rect, SKPaint paint, SKTextAlign horizontalAlignment, SKFont font)
		{
			float heightinpixels = 0;
			var lines = Tools.SplitLines(text);
			for (int i = 0; i < lines.Length; i++)
			{
				// Bounds are measured on the whole text, not the current line, so every line gets
				// the same vertical offset.
				var textwidth = font.MeasureText(text, out var textbounds);
				SKRect r = SKRect.Create(rect.Left, rect.Top + i * rect.Height / lines.Length, rect.Width, rect.Height / lines.Length);
				// Each line's baseline sits in the middle of its band, pushed down by a bit under
				// half the text height so the glyphs look centred.
				SKPoint pt = new SKPoint(r.MidX, r.MidY + textbounds.Height / (float)2.1);
				if (horizontalAlignment == SKTextAlign.Left)
					pt.X = r.Left + 12;
				else if (horizontalAlignment == SKTextAlign.Right)
					pt.X = r.Right - 12;
				canvas.DrawText(lines[i], pt, horizontalAlignment, font, paint);
				heightinpixels += textbounds.Height;
			}
		}

		/// <summary>
		/// Windows line endings are first reduced to "\n". The text is then split on real newlines
		/// and on the literal two-character sequences backslash-n and backslash-r. Empty entries
		/// are dropped, so blank lines vanish.
		/// </summary>
		public static string[] SplitLines(string text)
		{
			var s = text.Replace(Environment.NewLine, "\n");
			return s.Split(delimiters, System.StringSplitOptions.RemoveEmptyEntries);
		}

		internal static void DrawText(SKCanvas canvas, string text, SKRect rect, SKTextAlign horizontalAlignment, SKFont font,
			SKColor color
			)
		{

			// Solid fill without antialiasing in the given colour; the paint is disposed once the
			// lines are drawn.
			using (SKPaint paint = new SKPaint())
			{
				paint.IsAntialias = false;
				paint.Color = color;
				paint.IsStroke = false;
				Tools.DrawMultilineText(canvas, text, rect, paint, horizontalAlignment, font);
			}
		}

		private static string[] delimiters = new String[] { '\n'.ToString(), "\\n", "\\r" };

	}
}
