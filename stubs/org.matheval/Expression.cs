// Stand-in for org.matheval's Expression (formula evaluator): the formula is handed to the served NCalc (NCalcSync) package;
// the few functions the plugin's formulas name that NCalc lacks are added here.
using System.Globalization;
using NCalc.Handlers;

namespace org.matheval
{
	public class Expression
	{
		private string formula;
		private readonly Dictionary<string, object> bindings = new Dictionary<string, object>();

		public Expression() : this(string.Empty) { }

		public Expression(string formula) => this.formula = formula ?? string.Empty;

		public Expression SetFomular(string formula)
		{
			this.formula = formula ?? string.Empty;
			return this;
		}

		public Expression Bind(string name, object value)
		{
			bindings[name] = value;
			return this;
		}

		public object Eval()
		{
			var expression = new NCalc.Expression(formula, CultureInfo.InvariantCulture)
			{
				Options = NCalc.ExpressionOptions.IgnoreCaseAtBuiltInFunctions | NCalc.ExpressionOptions.DecimalAsDefault
					| NCalc.ExpressionOptions.AllowNullParameter | NCalc.ExpressionOptions.NoCache
			};
			foreach (var pair in bindings)
				expression.Parameters[pair.Key] = pair.Value is int i ? (decimal)i : pair.Value;
			expression.EvaluateFunction += EvaluateFunction;
			if (expression.HasErrors())
				throw new InvalidOperationException($"Formula '{formula}' is invalid: {expression.Error?.Message}");
			return expression.Evaluate();
		}

		public bool Validate(ref List<string> errors, bool throwException)
		{
			try
			{
				Eval();
				return true;
			}
			catch (Exception ex)
			{
				if (throwException)
					throw;
				errors ??= new List<string>();
				errors.Add(ex.Message);
				return false;
			}
		}

		private static void EvaluateFunction(string name, FunctionEventArgs args)
		{
			var p = args.Parameters;
			object Arg(int i) => p.Evaluate(i);
			string Text(int i) => Convert.ToString(Arg(i), CultureInfo.InvariantCulture) ?? string.Empty;
			decimal Number(int i) => Convert.ToDecimal(Arg(i), CultureInfo.InvariantCulture);
			switch (name.ToLowerInvariant())
			{
				case "round":
					args.Result = Math.Round(Number(0), p.Count > 1 ? (int)Number(1) : 0, MidpointRounding.AwayFromZero);
					break;
				case "int":
					args.Result = Math.Truncate(Number(0));
					break;
				case "fp":
				case "decimals":
					args.Result = Number(0);
					break;
				case "str":
					args.Result = Text(0);
					break;
				case "bitget":
					args.Result = (decimal)(((long)Number(0) >> (int)Number(1)) & 1);
					break;
				case "replace":
					args.Result = Text(0).Replace(Text(1), Text(2));
					break;
				case "today":
					args.Result = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
					break;
				case "datetime":
					args.Result = DateTime.Now.ToString(p.Count > 0 ? Text(0) : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
					break;
				case "filesafe":
					args.Result = string.Concat(Text(0).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
					break;
				case "loadfile":
					args.Result = File.ReadAllText(Text(0));
					break;
			}
		}
	}
}
