using bravelia.ASAP2.Formulas;
using bravelia.ASAP2.Helpers;
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace bravelia.ASAP2
{
	/// <summary>
	/// Conversion between raw (ECU internal) and physical values.
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public sealed class A2LCOMPU_METHOD : A2LNAMEDNODE, IA2LDescription
	{
		#region fields
				/// <summary>
		/// RAT_FUNC as written in the file: int = (a·p² + b·p + c) / (d·p² + e·p + f), p physical.
		/// </summary>
		private double[] mRatFunc;
		private string mCompuTabRef;
		private A2LCOMPU_TAB_BASE mRefCompuTab;
		private A2LFormula mFormula;
		#endregion

		#region constructors
		internal A2LCOMPU_METHOD(int startLine) : base(startLine) { }

		/// <summary>
		/// An identical conversion outside the model (see A2LNODE.mDefaultCompuMethod).
		/// </summary>
		internal A2LCOMPU_METHOD(string name)
		{
			Type = A2LType.COMPU_METHOD;
			Name = name;
			ConversionType = CONVERSION_TYPE.IDENTICAL;
		}
		#endregion

		#region properties
		[XmlAttribute, Category(CONSTANTS.CAT_DATA)]
		public string Description { get; set; }

		[XmlAttribute, Category(CONSTANTS.CAT_DATA)]
		public CONVERSION_TYPE ConversionType { get; set; }

		[XmlAttribute, Category(CONSTANTS.CAT_DATA), TypeConverter(typeof(TCFormatRef))]
		public string Format { get; set; }

		[XmlAttribute, Category(CONSTANTS.CAT_DATA)]
		public string Unit { get; set; }

		[XmlAttribute, Category(CONSTANTS.CAT_DATA), TypeConverter(typeof(TCUnitRef)), DefaultValue(null)]
		public string RefUnit { get; set; }

		[XmlAttribute, Category(CONSTANTS.CAT_DATA), DefaultValue(null)]
		public string StatusStringRef { get; set; }

		/// <summary>
		/// The coefficients of LINEAR and RAT_FUNC, null for other types. RAT_FUNC holds them as the
		/// A2L gives them, physical to raw (raw = (c0·p² + c1·p + c2) / (c3·p² + c4·p + c5), p
		/// physical); LINEAR a b is { 0, a, b, 0, 0, 1 }, raw to physical (phys = a·x + b, x raw).
		/// </summary>
		[XmlIgnore, Category(CONSTANTS.CAT_DATA), DefaultValue(null)]
		public RationalCoeffs Coeffs { get; private set; }

		[XmlAttribute, Category(CONSTANTS.CAT_DATA), DefaultValue(null)]
		public string CompuTabRef
		{
			get => mCompuTabRef;
			set
			{
				mCompuTabRef = value;
				mRefCompuTab = null;
			}
		}

		/// <summary>
		/// The conversion table named by COMPU_TAB_REF, looked up in the module.
		/// </summary>
		[XmlIgnore, Category(CONSTANTS.CAT_DATA), ReadOnly(true)]
		public A2LCOMPU_TAB_BASE RefCompuTab
		{
			get
			{
				if (mRefCompuTab == null && !string.IsNullOrEmpty(mCompuTabRef))
					mRefCompuTab = getParent<A2LMODULE>()?.getNodeList<A2LCOMPU_TAB_BASE>().FirstOrDefault(x => x.Name == mCompuTabRef);
				return mRefCompuTab;
			}
		}
		#endregion

		#region methods
		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			int i = startIndex;
			Name = parameterList[i++];
			Description = parameterList[i++].unescapeStr();
			ConversionType = parameterList[i++].parseEnum<CONVERSION_TYPE>(parser, this);
			Format = parameterList[i++];
			Unit = parameterList[i++].unescapeStr();
			while (i < parameterList.Count)
			{
				switch (parameterList[i++])
				{
					case A2LC_Coeffs:
						mRatFunc = new double[6];
						for (int j = 0; j < 6; j++)
							mRatFunc[j] = parameterList[i++].parse2DoubleVal(false);
						// As the A2L gives them (physical -> raw); MDFWriter turns them round itself.
						Coeffs = new RationalCoeffs(mRatFunc);
						break;
					case A2LC_CoeffsLinear:
						double a = parameterList[i++].parse2DoubleVal(false);
						double b = parameterList[i++].parse2DoubleVal(false);
						Coeffs = new RationalCoeffs(new double[] { 0, a, b, 0, 0, 1 });
						break;
					case A2LC_CompuTabRef:
						mCompuTabRef = parameterList[i++];
						break;
					case A2LC_RefUnit:
						RefUnit = parameterList[i++];
						break;
					case A2LC_StatStrRef:
						StatusStringRef = parameterList[i++];
						break;
				}
			}
			return true;
		}

		private A2LFormula getFormula()
		{
			if (mFormula == null)
				getParent<A2LPROJECT>()?.FormulaDict.TryGetValue(Name, out mFormula);
			return mFormula;
		}

		/// <summary>
		/// Converts a raw value into its physical value. TAB_VERB returns the raw value (its text
		/// comes from toStringValue); a FORM that was not compiled gives NaN.
		/// </summary>
		public double toPhysical(double rawValue)
		{
			switch (ConversionType)
			{
				case CONVERSION_TYPE.LINEAR:
					return calcRational((Coeffs?.Coeffs ?? RationalCoeffs.IdentityCoeffs), rawValue);
				case CONVERSION_TYPE.RAT_FUNC:
					if (mRatFunc == null)
						return rawValue;
					// (a - d·x)·p² + (b - e·x)·p + (c - f·x) = 0
					double qa = mRatFunc[0] - mRatFunc[3] * rawValue;
					double qb = mRatFunc[1] - mRatFunc[4] * rawValue;
					double qc = mRatFunc[2] - mRatFunc[5] * rawValue;
					if (qa == 0)
						return -qc / qb;
					return (-qb + Math.Sqrt(qb * qb - 4 * qa * qc)) / (2 * qa);
				case CONVERSION_TYPE.TAB_INTP:
				case CONVERSION_TYPE.TAB_NOINTP:
					return RefCompuTab is A2LCOMPU_TAB tab ? tab.toPhysical(rawValue, ConversionType == CONVERSION_TYPE.TAB_INTP) : rawValue;
				case CONVERSION_TYPE.FORM:
					return getFormula()?.toPhysical(rawValue) ?? double.NaN;
				default:
					return rawValue;
			}
		}

		/// <summary>
		/// Converts a physical value into its raw value (the inverse of toPhysical); a FORM
		/// without FORMULA_INV gives NaN.
		/// </summary>
		public double toRaw(double physValue)
		{
			switch (ConversionType)
			{
				case CONVERSION_TYPE.LINEAR:
					var c = Coeffs?.Coeffs ?? RationalCoeffs.IdentityCoeffs;
					return (physValue - c[2]) / c[1];
				case CONVERSION_TYPE.RAT_FUNC:
					if (mRatFunc == null)
						return physValue;
					return (mRatFunc[0] * physValue * physValue + mRatFunc[1] * physValue + mRatFunc[2])
						/ (mRatFunc[3] * physValue * physValue + mRatFunc[4] * physValue + mRatFunc[5]);
				case CONVERSION_TYPE.TAB_INTP:
				case CONVERSION_TYPE.TAB_NOINTP:
					return RefCompuTab is A2LCOMPU_TAB tab ? tab.toRaw(physValue, ConversionType == CONVERSION_TYPE.TAB_INTP) : physValue;
				case CONVERSION_TYPE.FORM:
					return getFormula()?.toRaw(physValue) ?? double.NaN;
				default:
					return physValue;
			}
		}

		/// <summary>
		/// The text of a raw value: the verbal text for TAB_VERB (the table's default value, else
		/// the number, when no entry holds it), else the physical value in Format.
		/// </summary>
		public string toStringValue(double rawValue)
		{
			if (ConversionType == CONVERSION_TYPE.TAB_VERB)
			{
				string text = null;
				switch (RefCompuTab)
				{
					case A2LCOMPU_VTAB vtab: text = vtab.toStringValue(rawValue); break;
					case A2LCOMPU_VTAB_RANGE rtab: text = rtab.toStringValue(rawValue); break;
				}
				return text ?? RefCompuTab?.DefaultValue ?? rawValue.ToString(CultureInfo.InvariantCulture);
			}
			double phys = toPhysical(rawValue);
			int decimals = A2LCONVERSION_REF.getDecimalCount(Format);
			return decimals < 0 ? phys.ToString("R", CultureInfo.InvariantCulture) : phys.ToString("F" + decimals, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The physical step of one raw increment at the lower limit (integer data types) or
		/// the step given by the decimals (floating point types, 0 if none given).
		/// </summary>
		public double getMinIncrement(double lowerLimit, double upperLimit, int decimalCount, DATA_TYPE dataType)
		{
			switch (dataType)
			{
				case DATA_TYPE.FLOAT16_IEEE:
				case DATA_TYPE.FLOAT32_IEEE:
				case DATA_TYPE.FLOAT64_IEEE:
					return decimalCount >= 0 ? Math.Pow(10, -decimalCount) : 0;
			}
			double raw = Math.Round(toRaw(lowerLimit));
			if (double.IsNaN(raw) || double.IsInfinity(raw))
				raw = 0;
			return Math.Abs(toPhysical(raw + 1) - toPhysical(raw));
		}

		private static double calcRational(double[] c, double x)
			=> (c[0] * x * x + c[1] * x + c[2]) / (c[3] * x * x + c[4] * x + c[5]);

		/// <summary>
		/// The measurements, characteristics and axis points converted by this method.
		/// </summary>
		public override IEnumerable<A2LNODE> getRefNodes()
		{
			var prj = getParent<A2LPROJECT>();
			return prj.MeasDict.Values.Where(x => x.RefCompuMethod == this).Cast<A2LNODE>()
				.Concat(prj.CharDict.Values.Where(x => x.RefCompuMethod == this));
		}

		public string getDescriptionAndAnnotation(bool addUserObjects, int maxLines)
			=> getDescriptionAndAnnotation(Description, addUserObjects, maxLines);
		#endregion
	}

	/// <summary>
	/// The formula of a FORM compu method, in the syntax of the standard (X1 for the raw value,
	/// C math functions, $(NAME) for a system constant).
	/// </summary>
	public sealed class A2LFORMULA : A2LNODE
	{
		internal A2LFORMULA(int startLine) : base(startLine) { }

		[XmlAttribute, Category(CONSTANTS.CAT_DATA)]
		public string Formula { get; set; }

		[XmlAttribute, Category(CONSTANTS.CAT_DATA), DefaultValue(null)]
		public string FormulaInv { get; set; }

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			int i = startIndex;
			Formula = parameterList[i++].unescapeStr();
			while (i < parameterList.Count)
			{
				if (parameterList[i++] == A2LC_FormulaInv && i < parameterList.Count)
					FormulaInv = parameterList[i++].unescapeStr();
			}
			return true;
		}
	}
}
