/*
 * Gives scripts math and text helpers by building a formula string for each call and evaluating it
 * on one shared org.matheval Expression. ToExpr turns each argument into a formula literal, so
 * script values never have to be formatted by hand. The helpers that take a path expand folder
 * variables on the host side before the formula is built. Because the single Expression instance
 * is reused, each call replaces the formula set by the previous one.
 */
using System;

namespace StreamDeck_Midi.ScriptJint.HostApis
{
	internal sealed class FuncApi
	{
		private readonly org.matheval.Expression expr = new org.matheval.Expression();

		public object eval(string expression) => expr.SetFomular(expression ?? string.Empty).Eval();
		public object abs(object value) => expr.SetFomular($"abs({ToExpr(value)})").Eval();
		/// <summary>
		/// With decimals omitted the one-argument round form is used; round(2.5, 1) becomes the
		/// formula round(2.5,1).
		/// </summary>
		public object round(object value, object decimals=null)
			=> expr.SetFomular(decimals is null ? $"round({ToExpr(value)})" : $"round({ToExpr(value)},{ToExpr(decimals)})").Eval();
		public object bitget(object value, object bit) => expr.SetFomular($"bitget({ToExpr(value)},{ToExpr(bit)})").Eval();
		public object today() => expr.SetFomular("today()").Eval();
		public object datetime(object value=null) => expr.SetFomular(value is null ? "datetime()" : $"datetime({ToExpr(value)})").Eval();
		public object filesafe(object text)
		{
			string raw = text?.ToString() ?? string.Empty;
			string pre = Tools.ExpandFolderVariablesLeaveSeparators(raw);  // <-- pre-expand $FolderDocuments
			return expr.SetFomular($"filesafe({ToExpr(pre)})").Eval();
		}
		public object loadfile(object path)
		{
			string raw = path?.ToString() ?? string.Empty;
			string pre = Tools.ExpandFolderVariablesLeaveSeparators(raw);  // <-- pre-expand
			return expr.SetFomular($"loadfile({ToExpr(pre)})").Eval();
		}
		public object replace(object text, object find, object replaceWith) => expr.SetFomular($"replace({ToExpr(text)},{ToExpr(find)},{ToExpr(replaceWith)})").Eval();
		public object str(object value) => expr.SetFomular($"str({ToExpr(value)})").Eval();

		/// <summary>
		/// Numbers use the invariant culture, so 1.5 stays 1.5 and not 1,5; any other non-bool
		/// value becomes a quoted string literal.
		/// </summary>
		private static string ToExpr(object value)
		{
			if (value is null) return "null";
			if (value is bool b) return b ? "true" : "false";

			bool isNumber = value is sbyte or byte or short or ushort or int or uint or long or ulong or float or double or decimal;
			if (isNumber) return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "0";

			string s = value.ToString() ?? string.Empty;
			// Backslashes are doubled before quotes are escaped so the backslash added in front of
			// a quote is not doubled again; a"b becomes "a\"b" and C:\x becomes "C:\\x".
			s = s.Replace("\\", "\\\\").Replace("\"", "\\\"");   // escape backslash, then quotes
			return $"\"{s}\"";
		}
	}
}
