using bravelia.Helpers;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;

namespace bravelia.ASAP2
{
	/// <summary>
	/// Base class of the addressed nodes that have a conversion: limits, format, unit, byte order
	/// and the referenced compu method.
	/// </summary>
	public abstract class A2LCONVERSION_REF : A2LADDRESS
	{
		#region fields
		protected string mConversion;
		protected string mFormat;
		protected string mPhysUnit;
		protected string mMemorySegmentRef;
		protected BYTEORDER_TYPE mByteOrder;
		private BYTEORDER_TYPE mByteOrderCache;
		private A2LCOMPU_METHOD mCompuMethod;
		#endregion

		#region constructors
		protected A2LCONVERSION_REF(int startLine) : base(startLine) { }

		/// <summary>
		/// A node created from an instance of a type definition: takes the definition's
		/// conversion, format, unit, byte order, limits and a copy of its children (e.g. the
		/// AXIS_DESCRs); an OVERWRITE of the instance for axis 0 replaces them.
		/// </summary>
		protected A2LCONVERSION_REF(A2LMODULE module, A2LINSTANCE instance, A2LTYPEDEF typedef) : base(module, instance)
		{
			if (typedef is A2LTYPEDEF_RECORDLAYOUT_REF td)
			{
				mConversion = td.Conversion;
				mFormat = td.Format;
				mPhysUnit = td.PhysUnit;
				mByteOrder = td.ByteOrder;
				LowerLimit = td.LowerLimit;
				UpperLimit = td.UpperLimit;
			}
			if (typedef.Childs != null)
			{
				foreach (A2LNODE child in typedef.Childs)
					addChild(child.cloneNode(this), false);
			}
			foreach (var ow in instance.getNodeList<A2LOVERWRITE>(false))
			{
				if (ow.AxisNo > 0)
					continue;
				if (!string.IsNullOrEmpty(ow.Conversion)) mConversion = ow.Conversion;
				if (!string.IsNullOrEmpty(ow.Format)) mFormat = ow.Format;
				if (!string.IsNullOrEmpty(ow.PhysUnit)) mPhysUnit = ow.PhysUnit;
				if (!double.IsNaN(ow.LowerLimit) && !double.IsNaN(ow.UpperLimit))
				{
					LowerLimit = ow.LowerLimit;
					UpperLimit = ow.UpperLimit;
				}
			}
		}
		#endregion

		#region properties
		[XmlAttribute, Category(CONSTANTS.CAT_DATA), TypeConverter(typeof(TCConversionRef))]
		public string Conversion
		{
			get => mConversion;
			set
			{
				mConversion = value;
				mCompuMethod = null;
			}
		}

		[XmlAttribute, Category(CONSTANTS.CAT_DATA_LIMIT)]
		public double LowerLimit { get; set; }

		[XmlAttribute, Category(CONSTANTS.CAT_DATA_LIMIT)]
		public double UpperLimit { get; set; }

		/// <summary>
		/// The own FORMAT, else the format of the compu method.
		/// </summary>
		[XmlAttribute, Category(CONSTANTS.CAT_DATA), TypeConverter(typeof(TCFormatRef))]
		public string Format
		{
			get => string.IsNullOrEmpty(mFormat) ? RefCompuMethod?.Format : mFormat;
			set => mFormat = value;
		}

		/// <summary>
		/// The number of decimals given by Format, -1 if it gives none.
		/// </summary>
		[XmlIgnore, Category(CONSTANTS.CAT_DATA), ReadOnly(true)]
		public int DecimalCount => getDecimalCount(Format);

		/// <summary>
		/// The own PHYS_UNIT, else the unit of the compu method.
		/// </summary>
		[XmlAttribute, Category(CONSTANTS.CAT_DATA), TypeConverter(typeof(TCUnitRef))]
		public string Unit
		{
			get => string.IsNullOrEmpty(mPhysUnit) ? RefCompuMethod?.Unit : mPhysUnit;
			set => mPhysUnit = value;
		}

		/// <summary>
		/// The own BYTE_ORDER, else the one of the module's MOD_COMMON.
		/// </summary>
		[XmlAttribute, Category(CONSTANTS.CAT_DATA), TypeConverter(typeof(TCByteOrderWithNotSet)), Description("If not explicitly set, the value from " + nameof(A2LMOD_COMMON) + " is taken.")]
		public BYTEORDER_TYPE ByteOrder
		{
			get
			{
				if (mByteOrderCache == BYTEORDER_TYPE.NOT_SET)
				{
					mByteOrderCache = mByteOrder;
					if (mByteOrderCache == BYTEORDER_TYPE.NOT_SET)
						mByteOrderCache = getParent<A2LMODULE>()?.RefModCommon?.BYTE_ORDER ?? BYTEORDER_TYPE.NOT_SET;
				}
				return mByteOrderCache;
			}
			set
			{
				mByteOrder = value;
				mByteOrderCache = BYTEORDER_TYPE.NOT_SET;
			}
		}

		[XmlAttribute, Category(CONSTANTS.CAT_DATA), DefaultValue(null)]
		public string MemorySegmentRef
		{
			get => mMemorySegmentRef;
			set => mMemorySegmentRef = value;
		}

		/// <summary>
		/// The compu method named by Conversion; never null (see getCompuMethod).
		/// </summary>
		[XmlIgnore, Category(CONSTANTS.CAT_DATA), ReadOnly(true)]
		public A2LCOMPU_METHOD RefCompuMethod
		{
			get
			{
				if (mCompuMethod == null)
				{
					var prj = getParent<A2LPROJECT>();
					if (prj == null)
						return string.IsNullOrEmpty(mConversion) || mConversion == NoCompuMethod ? mDefaultCompuMethod : mReplaceCompuMethod;
					getCompuMethod(prj.CompDict, mConversion, out mCompuMethod);
				}
				return mCompuMethod;
			}
		}
		#endregion

		#region methods
		/// <summary>
		/// Called when MOD_COMMON's byte order changes, so the next read resolves again.
		/// </summary>
		internal void reset()
		{
			mByteOrderCache = BYTEORDER_TYPE.NOT_SET;
		}

		/// <summary>
		/// The decimals of an ASAP2 format "%Length.Layout" (e.g. "%8.3" gives 3); -1 if the
		/// format gives none.
		/// </summary>
		public static int getDecimalCount(string format)
		{
			if (string.IsNullOrEmpty(format))
				return -1;
			int idx = format.IndexOf('.');
			if (idx < 0)
				return -1;
			int end = idx + 1;
			while (end < format.Length && char.IsDigit(format[end]))
				end++;
			return int.TryParse(format.Substring(idx + 1, end - idx - 1), NumberStyles.None, CultureInfo.InvariantCulture, out int decimals) ? decimals : -1;
		}

		/// <summary>
		/// The text of a raw value: the raw number (integer types without decimals) or the
		/// physical value with decimalCount decimals (all significant digits if negative), or the
		/// verbal text for TAB_VERB. The limits are checked against the physical value.
		/// </summary>
		public static string toStringValue(double rawValue, ValueObjectFormat format, DATA_TYPE dt, A2LCOMPU_METHOD compuMethod, int decimalCount,
			double lowerLimit, double upperLimit, out bool lowerLimitViolated, out bool upperLimitViolated)
		{
			double physValue = compuMethod.toPhysical(rawValue);
			lowerLimitViolated = physValue < lowerLimit;
			upperLimitViolated = physValue > upperLimit;

			if (format == ValueObjectFormat.Raw)
			{
				switch (dt)
				{
					case DATA_TYPE.FLOAT16_IEEE:
					case DATA_TYPE.FLOAT32_IEEE:
					case DATA_TYPE.FLOAT64_IEEE:
						return rawValue.ToString("R", CultureInfo.InvariantCulture);
					default:
						return Math.Round(rawValue).ToString("F0", CultureInfo.InvariantCulture);
				}
			}

			if (compuMethod.ConversionType == CONVERSION_TYPE.TAB_VERB)
				return compuMethod.toStringValue(rawValue);

			if (double.IsNaN(physValue) || double.IsInfinity(physValue))
				return physValue.ToString(CultureInfo.InvariantCulture);
			return decimalCount < 0
				? physValue.ToString("R", CultureInfo.InvariantCulture)
				: physValue.ToString("F" + decimalCount, CultureInfo.InvariantCulture);
		}
		#endregion
	}
}
