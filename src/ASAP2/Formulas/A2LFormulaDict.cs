/*
 * Turns conversion formula text from an A2L project into compiled evaluators, keyed by identifier.
 * Both add overloads normalize each formula and its optional inverse, check the brackets, and
 * stage them in two temporary maps. Every identifier whose formula text is identical reuses one
 * staged entry. buildAssembly then writes C# source with one evaluator class per distinct formula
 * or inverse text, optionally preceded by a class of system constants, compiles it in memory and
 * fills the dictionary with A2LFormula objects. All add calls must come before buildAssembly,
 * which empties the staged maps when it ends, even after a failure.
 */
using Microsoft.CSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using bravelia.ASAP2.Helpers;
using bravelia.ASAP2.Properties;
using bravelia.Helpers;
using static bravelia.Helpers.Extensions;

namespace bravelia.ASAP2.Formulas
{
    public sealed class A2LFormulaDict : Dictionary<string, A2LFormula>
    {
        /// <summary>
        /// Staged formula text with an optional inverse. One instance can be shared by several
        /// identifiers, so setting FormulaInv on it changes the inverse for all of them.
        /// </summary>
        private sealed class TempFormulaData
        {
            internal readonly string Formula;
            internal string FormulaInv;
            internal TempFormulaData(string formula)
            {
                Formula = formula;
                FormulaInv = null;
            }
            internal TempFormulaData(string formula, string formulaInv)
            {
                Formula = formula;
                FormulaInv = formulaInv;
            }
        }

        /// <summary>
        /// Matches an identifier that starts with a letter or underscore and may carry array
        /// indexes such as "[3]", ignoring case.
        /// </summary>
        private static readonly Regex mIdentifierMatch = new Regex(@"([A-Z_]+[A-Z0-9_]*(\[\d+\])*)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches "$(NAME)" and captures NAME in group 1, in the same identifier form as
        /// mIdentifierMatch.
        /// </summary>
        private static readonly Regex mSysConstMatch = new Regex(@"\$\(([A-Z_]+[A-Z0-9_]*(\[\d+\])*)\)", RegexOptions.IgnoreCase);
        /// <summary>
        /// Maps normalized formula text to the first identifier that staged it, so that later
        /// identical text can find the shared entry.
        /// </summary>
        private readonly IDictionary<string, string> mFormulaToIdent = new Dictionary<string, string>();
        /// <summary>
        /// Staged entries per identifier. They are read by buildAssembly and cleared when it
        /// finishes.
        /// </summary>
        private readonly IDictionary<string, TempFormulaData> mTempFormulas = new Dictionary<string, TempFormulaData>();

        /// <summary>
        /// Opens the namespace brace, which buildAssembly closes with the final "}".
        /// </summary>
        private const string strFormulaAssemblyHeader = "using System;\r\nusing bravelia.ASAP2;\r\nnamespace bravelia.ASAP2.Formulas\r\n{";
        /// <summary>
        /// Generated classes are named __cf_0, __cf_1 and so on from a counter; the same pattern is
        /// used later to look the types up.
        /// </summary>
        private const string strFormulaName = "__cf_{0}";

        private const string strConstantsAssemblyHeader = "static class Constants\r\n{";
        private const string strConstantsAssemblyEntry = "internal static readonly double {0} = {1};\r\n";

        private const string strFormulaNS = "bravelia.ASAP2.Formulas.";
        /// <summary>
        /// The doubled braces are format escapes that yield a single "{", which the text from
        /// buildFunction closes.
        /// </summary>
        private const string strFormulaClass = "public sealed class {0} : IEvaluator{{";
        private const string strFormulaConstRef = "Constants.{0}";

        /// <summary>
        /// strictParsing chooses ordinal or case-insensitive matching for identifier keys of the
        /// finished dictionary; the staged maps always compare ordinally.
        /// </summary>
        public A2LFormulaDict(bool strictParsing = true)
            : base(strictParsing ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase)
        { }

        public void add(A2LParser parser, string ident, string _formula)
        {
            string formula = normalize(_formula);
            // Text that is empty after normalize is dropped without any message.
            if (string.IsNullOrEmpty(formula))
                return;

            // The bracket check runs only when a parser is given, because the error goes out
            // through it; with a null parser an unbalanced formula is staged as is.
            if (parser != null && -1 != findUnbalancedBracket(formula))
            {
                parser.onParserMessage(new ParserEventArgs(parser.Project, MessageType.Error,
                    string.Format(Resources.strFailedSCBracketsCount, formula)));
                return;
            }

            // Identical text reuses the staged object already held by the first identifier, so
            // buildAssembly generates just one class for it.
            if (mFormulaToIdent.TryGetValue(formula, out string existingIdent))
                mTempFormulas[ident] = mTempFormulas[existingIdent];
            else
            {
                mTempFormulas[ident] = new TempFormulaData(formula);
                mFormulaToIdent[formula] = ident;
            }
        }
        public void add(A2LParser parser, A2LFORMULA formula)
        {
            var node = formula.Parent;
            // The identifier is the Name of the formula's parent node.
            string ident = node.Name;
            string f = normalize(formula.Formula);

            if (string.IsNullOrEmpty(f))
                return;

            if (-1 != findUnbalancedBracket(f))
            {
                parser.onParserMessage(new ParserEventArgs(node, MessageType.Error,
                    string.Format(Resources.strFailedBracketsCount, string.Empty)));
                return;
            }

            string finv = null;
            if (!string.IsNullOrEmpty(formula.FormulaInv))
            {
                finv = normalize(formula.FormulaInv);
                // An inverse that is present but becomes empty after normalize drops the whole
                // formula, forward part included.
                if (string.IsNullOrEmpty(finv))
                    return;

                if (-1 != findUnbalancedBracket(finv))
                {
                    parser.onParserMessage(new ParserEventArgs(node, MessageType.Error,
                        string.Format(Resources.strFailedBracketsCount, "inverse ")));
                    return;
                }
            }

            if (mFormulaToIdent.TryGetValue(f, out string existingIdent))
            {
                var existingData = mTempFormulas[existingIdent];
                // Only the first inverse given for a shared text is kept, and it becomes visible
                // to every identifier sharing that entry.
                if (existingData.FormulaInv == null)
                    existingData.FormulaInv = finv;
                mTempFormulas[ident] = existingData;
            }
            else
            {
                mTempFormulas[ident] = new TempFormulaData(f, finv);
                mFormulaToIdent[f] = ident;
            }
        }

        //compile dictionary function strings to classes
        private static Assembly createAssembly(string csSource, A2LParser parser = null)
        {
            var ar = Assembly.GetExecutingAssembly();
            // The temporary path is computed on every call, but the source is written there only
            // when compilation fails, so the reported errors can point into a real file.
            string fn = Path.ChangeExtension(Path.GetRandomFileName(), ".cs");
            string tempFn = Path.Combine(Path.GetTempPath(), fn);
            // asap2if.dll is referenced from the folder of the executing assembly, which lets
            // generated classes implement IEvaluator.
            string gacPath = Path.GetDirectoryName(new Uri(ar.EscapedCodeBase).LocalPath);

            using (var provider = new CSharpCodeProvider())
            {
                var parameters = new System.CodeDom.Compiler.CompilerParameters
                {
                    TreatWarningsAsErrors = false,
                    IncludeDebugInformation = false,
                    GenerateInMemory = true
                };
                parameters.ReferencedAssemblies.AddRange(new[] { "System.dll", Path.Combine(gacPath, "asap2if.dll") });

                var results = provider.CompileAssemblyFromSource(parameters, csSource);
                if (results.Errors?.HasErrors == true)
                {
                    File.WriteAllText(tempFn, csSource);
                    if (parser != null)
                        parser.TmpFormulaFileName = tempFn;

                    foreach (System.CodeDom.Compiler.CompilerError err in results.Errors)
                        parser?.onParserMessage(new ParserEventArgs(
                            parser.Project, MessageType.Error,
                            string.Format(Resources.strFormulaCompError,
                            err.ErrorText, err.Line, err.Column, tempFn)));
                    // On failure every compiler error has been reported and null is returned; the
                    // caller then leaves the dictionary untouched.
                    return null;
                }

                return results.CompiledAssembly;
            }
        }

        private static string buildFunction(string code)
        {
            // Any exception during evaluation yields NaN. The three closing braces end the catch
            // block, the eval method and the class opened by strFormulaClass.
            return "public double eval(double x){try{return " + code + ";} catch {return double.NaN;}}}";
        }

        private static string buildFunctionParm(string parm, string code)
        {
            // Same as buildFunction, except the parameter is named after the identifier found in
            // the formula.
            return "public double eval(double " + parm + "){try{return " + code + ";} catch {return double.NaN;}}}";
        }

        public void buildAssembly(A2LParser parser = null, IDictionary<string, string> systemConstants = null)
        {
            try
            {
                int time = Environment.TickCount;

                //formula data
                StringBuilder formulaClassString = new StringBuilder();

                //add constants
                if (systemConstants != null)
                    buildSystemConstantsClass(formulaClassString, systemConstants);

                // Keyed by formula or inverse text, with the class counter as value. The second
                // pass uses it to find which __cf_ class belongs to each identifier.
                var formulaCache = new Dictionary<string, string>(); //map formula to name
                int formCounter = 0;
                foreach (var fd in mTempFormulas)
                {
                    var tfd = fd.Value;
                    if (!formulaCache.ContainsKey(tfd.Formula))
                    {
                        // The header is added only if nothing was written yet, because a constants
                        // class already starts with it.
                        if (formulaClassString.Length == 0)
                            formulaClassString.AppendLine(strFormulaAssemblyHeader);
                        string f = tfd.Formula;
                        var refConsts = getIdentifierList(ref f); //string-match check
                        // A formula that is exactly one identifier after rewriting gets no class.
                        // Example: "x" gives ["x"], which equals the formula, so its identifiers
                        // never enter the dictionary.
                        if (refConsts.Length == 1 && refConsts[0] == f) //no execution required -> string constant
                            continue;

                        formulaClassString.AppendFormat(strFormulaClass, string.Format(strFormulaName, formCounter));
                        formulaCache[tfd.Formula] = formCounter.ToString();
                        formCounter++;

                        // With no identifiers, eval takes an unused x. Otherwise the first
                        // identifier becomes the parameter: "2*y+1" gives ["y"] and eval(double
                        // y).
                        if (refConsts.Length == 0)
                            formulaClassString.AppendLine(buildFunction(f));
                        else
                            formulaClassString.AppendLine(buildFunctionParm(refConsts[0], f));

                        // An inverse gets its own class only if its text has no class yet;
                        // otherwise the existing class is reused in the second pass.
                        if (tfd.FormulaInv != null && !formulaCache.ContainsKey(tfd.FormulaInv))
                        {
                            f = tfd.FormulaInv;
                            refConsts = getIdentifierList(ref f);
                            formulaClassString.AppendFormat(strFormulaClass, string.Format(strFormulaName, formCounter));
                            formulaCache[tfd.FormulaInv] = formCounter.ToString();
                            formCounter++;

                            if (refConsts.Length == 0)
                                formulaClassString.AppendLine(buildFunction(f));
                            else
                                formulaClassString.AppendLine(buildFunctionParm(refConsts[0], f));
                        }
                    }
                }

                // Nothing was generated, so there is nothing to compile.
                if (formulaClassString.Length == 0)
                    return;

                // Closes the namespace opened by strFormulaAssemblyHeader.
                formulaClassString.Append("}");

                //compile and create instances
                var a = createAssembly(formulaClassString.ToString(), parser);
                if (a == null)
                    return;

                // The second pass maps every staged identifier, including those sharing an entry,
                // to fresh instances of the compiled classes.
                foreach (var fd in mTempFormulas)
                {
                    string ident = fd.Key;
                    var tfd = fd.Value;
                    //get formula instance
                    if (formulaCache.TryGetValue(tfd.Formula, out string classNo))
                    {
                        var func = (IEvaluator)Activator.CreateInstance(
                            a.GetType(string.Format(strFormulaNS + strFormulaName, classNo)));
                        IEvaluator funcInv = null;

                        //get Inverse formula instance
                        if (tfd.FormulaInv != null)
                        {
                            formulaCache.TryGetValue(tfd.FormulaInv, out classNo);
                            funcInv = (IEvaluator)Activator.CreateInstance(
                                a.GetType(string.Format(strFormulaNS + strFormulaName, classNo)));
                        }
                        // Overwrites any formula already held under the same key.
                        this[ident] = new A2LFormula(func, funcInv);
                    }
                }

                if (parser == null)
                    return;

                // Reports the elapsed milliseconds measured from the TickCount taken at the start.
                parser.onParserMessage(new ParserEventArgs(
                    parser.Project, MessageType.Info,
                    string.Format(Resources.strFormulaCompileMsg, Environment.TickCount - time)));
            }
            finally
            {
                // Staged data is dropped even when compilation fails, so another buildAssembly
                // call without new add calls produces nothing.
                mTempFormulas.Clear();
                mFormulaToIdent.Clear();
            }
        }

        /// <summary>
        /// Rewrites the formula in place and returns the free identifiers, in order of appearance
        /// and with repeats. Example: "$(K)*x+1" becomes "Constants.K*x+1" and returns ["x"],
        /// because "Constants", "K" and "Constants.K" were marked as known first.
        /// </summary>
        private static string[] getIdentifierList(ref string nFormula)
        {
            List<string> lst = new List<string>();
            StringBuilder newFormula = new StringBuilder(nFormula);
            var contConsts = new Dictionary<string, object>();

            var mtSC = mSysConstMatch.Matches(nFormula);
            for (int i = 0; i < mtSC.Count; i++)
            {
                string c = mtSC[i].Groups[1].Value;
                string rc = string.Format(strFormulaConstRef, c);
                _ = newFormula.Replace("$(" + c + ")", rc);
                contConsts[rc] = contConsts[c] = contConsts["Constants"] = null; // the regex below matches "Constants" and the name apart
            }
            nFormula = newFormula.ToString();

            var mt = mIdentifierMatch.Matches(nFormula);
            for (int i = 0; i < mt.Count; i++)
            {
                string c = mt[i].Groups[1].Value;
                if (!contConsts.ContainsKey(c))
                {
                    string f;
                    // Names that CToCSharpMath maps to a function are replaced in the text and not
                    // returned. The lone identifier "e" is never returned either.
                    if (!string.IsNullOrEmpty(f = CToCSharpMath.getFunction(c)))
                    {
                        _ = newFormula.Replace(c, f);
                        contConsts[c] = null;
                    }
                    else if (!c.Equals("e", StringComparison.OrdinalIgnoreCase))
                        lst.Add(c);
                }
            }
            nFormula = newFormula.ToString();
            return lst.ToArray();
        }

        /// <summary>
        /// Removes spaces, tabs and line breaks and turns every comma into a period, so that
        /// identical formulas written differently compare equal as keys.
        /// </summary>
        private static string normalize(string formula)
        {
            StringBuilder sb = new StringBuilder(formula);
            _ = sb.Replace(" ", string.Empty);
            _ = sb.Replace("\t", string.Empty);
            _ = sb.Replace("\r", string.Empty);
            _ = sb.Replace("\n", string.Empty);
            _ = sb.Replace(',', '.');
            return sb.ToString();
        }

        /// <summary>
        /// Returns the index of the first ")" with no matching "(", the last index if "(" remain
        /// open, or -1 if balanced. Examples: "(x))" gives 3, "((x)" gives 3, "(x)" gives -1.
        /// </summary>
        private static int findUnbalancedBracket(string nFormula)
        {
            int bCount = 0;
            for (int i = 0; i < nFormula.Length; i++)
            {
                if (nFormula[i] == '(')
                    bCount++;
                else if (nFormula[i] == ')')
                    bCount--;
                if (bCount < 0)
                    return i;
            }
            return bCount != 0 ? nFormula.Length - 1 : -1;
        }

        /// <summary>
        /// Writes a Constants class of double fields into sb, which the caller passes empty, so sb
        /// only holds entries until the header is inserted.
        /// </summary>
        private static void buildSystemConstantsClass(StringBuilder sb, IDictionary<string, string> systemConstants)
        {
            StringBuilder constantsBld = new StringBuilder();
            _ = constantsBld.AppendLine(strFormulaAssemblyHeader);
            _ = constantsBld.AppendLine(strConstantsAssemblyHeader);

            foreach (var kvp in systemConstants)
            {
                var mt = mIdentifierMatch.Match(kvp.Key);
                // Keys that are not a complete identifier are skipped.
                if (mt.Success && mt.Length == kvp.Key.Length)
                {
                    // Numbers are written with the invariant culture, so the decimal point does
                    // not depend on the locale.
                    if (tryParse2DoubleVal(kvp.Value, out double val))
                        _ = sb.AppendFormat(CultureInfo.InvariantCulture, strConstantsAssemblyEntry, kvp.Key, val);
                    else
                    {
                        string v = kvp.Value;
                        var vl = getIdentifierList(ref v);
                        StringBuilder vlb = new StringBuilder();
                        foreach (string vli in vl)
                            _ = vlb.Append(vli);
                        // A non-numeric value is emitted as an expression unless it consists only
                        // of identifiers. Example: "2*A" gives identifiers "A", which differs from
                        // the value, so "K = 2*A" is written; the value "A" alone is skipped.
                        if (vlb.Length == 0 || vlb.ToString() != v.Replace(" ", string.Empty).Replace("\t", string.Empty))
                        {
                            string skn = kvp.Key.Trim().Replace(" ", "_0_").Replace("\t", "_0_");
                            _ = sb.AppendFormat(strConstantsAssemblyEntry, skn, v);
                        }
                    }
                }
            }

            // The header is inserted only when at least one entry was written. Only the class is
            // closed; the namespace stays open for the formula classes that follow.
            if (sb.Length > 0)
            {
                _ = sb.Insert(0, constantsBld);
                _ = sb.AppendLine("}");
            }
        }
    }
}
