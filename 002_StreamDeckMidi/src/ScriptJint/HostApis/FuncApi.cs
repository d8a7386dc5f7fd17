using System;
using System.Globalization;
using org.matheval;

namespace StreamDeck_Midi.ScriptJint.HostApis
{
	/// <summary>
	/// Script functions that build a formula string and evaluate it with one shared expression
	/// object, so calls are not reentrant.
	/// </summary>
	internal sealed class FuncApi
	{
		/// <summary>
		/// Reused across calls; each method replaces the formula before evaluating.
		/// </summary>
		private readonly Expression expr = new Expression();
		public object eval(string expression) => this.expr.SetFomular(expression ?? string.Empty).Eval();

		public object abs(object value) =>
			this.expr.SetFomular("abs(" + ToExpr(value) + ")").Eval();

		/// <summary>
		/// A null decimals argument yields the one-argument round form.
		/// </summary>
		public object round(object value, object decimals = null) =>
			this.expr.SetFomular(decimals == null
				? "round(" + ToExpr(value) + ")"
				: $"round({ToExpr(value)},{ToExpr(decimals)})").Eval();

		public object bitget(object value, object bit) =>
			this.expr.SetFomular($"bitget({ToExpr(value)},{ToExpr(bit)})").Eval();

		public object today() =>
			this.expr.SetFomular("today()").Eval();

		public object datetime(object value = null) =>
			this.expr.SetFomular(value == null ? "datetime()" : "datetime(" + ToExpr(value) + ")").Eval();

		public object filesafe(object text)
		{
			string rawText = text?.ToString() ?? string.Empty;
			// Folder variables are expanded before quoting, so the formula receives a concrete
			// path.
			var expandedText = Tools.ExpandFolderVariablesLeaveSeparators(rawText);
			return this.expr.SetFomular("filesafe(" + ToExpr(expandedText) + ")").Eval();
		}

		public object loadfile(object path)
		{
			string rawPath = path?.ToString() ?? string.Empty;
			var expandedPath = Tools.ExpandFolderVariablesLeaveSeparators(rawPath);
			return this.expr.SetFomular("loadfile(" + ToExpr(expandedPath) + ")").Eval();
		}

		public object replace(object text, object find, object replaceWith) =>
			this.expr.SetFomular($"replace({ToExpr(text)},{ToExpr(find)},{ToExpr(replaceWith)})").Eval();

		public object str(object value) =>
			this.expr.SetFomular("str(" + ToExpr(value) + ")").Eval();

		/// <summary>
		/// Turns a value into formula text: null and booleans as literals, numbers in invariant
		/// form, anything else quoted.
		/// </summary>
		private static string ToExpr(object value)
		{
			if (value == null)
				return "null";

			if (value is bool b) return b ? "true" : "false";
			if (value is sbyte || value is byte || value is short || value is ushort ||
				value is int || value is uint || value is long || value is ulong ||
				value is float || value is double || value is decimal)
			{
				return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "0";
			}
			string s = value.ToString() ?? string.Empty;
			// Backslashes are escaped before quotes; reversing the order would double the
			// backslash added for each quote.
			s = s.Replace("\\", "\\\\").Replace("\"", "\\\"");
			return "\"" + s + "\"";
		}
	}
}
