using System;
using System.Collections.Generic;

namespace bravelia.ASAP2.Formulas
{
	/// <summary>
	/// A formula compiled at run time: implemented by the classes A2LFormulaDict generates.
	/// </summary>
	public interface IEvaluator
	{
		double eval(double x);
	}

	/// <summary>
	/// A compiled FORM conversion with its optional inverse.
	/// </summary>
	public sealed class A2LFormula
	{
		private readonly IEvaluator mFormula;
		private readonly IEvaluator mFormulaInv;

		public A2LFormula(IEvaluator formula, IEvaluator formulaInv)
		{
			mFormula = formula;
			mFormulaInv = formulaInv;
		}

		public double toPhysical(double rawValue) => mFormula.eval(rawValue);

		/// <summary>
		/// NaN when the formula has no inverse.
		/// </summary>
		public double toRaw(double physValue) => mFormulaInv != null ? mFormulaInv.eval(physValue) : double.NaN;
	}

	/// <summary>
	/// Maps the C math functions of ASAP2 formulas to System.Math.
	/// </summary>
	public static class CToCSharpMath
	{
		private static readonly Dictionary<string, string> mFunctions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "abs", "Math.Abs" }, { "fabs", "Math.Abs" },
			{ "acos", "Math.Acos" }, { "asin", "Math.Asin" }, { "atan", "Math.Atan" }, { "atan2", "Math.Atan2" },
			{ "ceil", "Math.Ceiling" }, { "floor", "Math.Floor" },
			{ "cos", "Math.Cos" }, { "cosh", "Math.Cosh" }, { "sin", "Math.Sin" }, { "sinh", "Math.Sinh" },
			{ "tan", "Math.Tan" }, { "tanh", "Math.Tanh" },
			{ "exp", "Math.Exp" }, { "log", "Math.Log" }, { "log10", "Math.Log10" },
			{ "pow", "Math.Pow" }, { "sqrt", "Math.Sqrt" },
		};

		/// <summary>
		/// The C# expression of a C function name, null if it is none.
		/// </summary>
		public static string getFunction(string cName)
			=> mFunctions.TryGetValue(cName, out string f) ? f : null;
	}
}
