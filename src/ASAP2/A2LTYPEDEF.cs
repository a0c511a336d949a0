using bravelia.ASAP2.Helpers;
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using static bravelia.ASAP2.CONSTANTS;

namespace bravelia.ASAP2
{
	/// <summary>
	/// Base of the type definitions that an INSTANCE places at an address; reads the name and
	/// the description, subclasses go on at startIndex + 2.
	/// </summary>
	public abstract class A2LTYPEDEF : A2LNAMEDNODE, IA2LDescription
	{
		#region Constructor

		internal A2LTYPEDEF(int startLine) : base(startLine) { }

		#endregion

		#region Properties

		[XmlAttribute, Category(CAT_DATA)]
		public string Description { get; set; }

		#endregion

		#region Override

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			Name = parameterList[startIndex];
			Description = parameterList[startIndex + 1].unescapeStr();
			return true;
		}

		public string getDescriptionAndAnnotation(bool addUserObjects, int maxLines)
			=> getDescriptionAndAnnotation(Description, addUserObjects, maxLines);

		#endregion
	}

	/// <summary>
	/// Base of the type definitions with a conversion (measurement, characteristic, axis):
	/// conversion, limits, format, unit and byte order.
	/// </summary>
	public abstract class A2LTYPEDEF_CONVERSION_REF : A2LTYPEDEF
	{
		#region Constructor

		internal A2LTYPEDEF_CONVERSION_REF(int startLine) : base(startLine) { }

		#endregion

		#region Properties

		[XmlAttribute, Category(CAT_DATA), TypeConverter(typeof(TCConversionRef))]
		public string Conversion { get; set; }

		[XmlAttribute, Category(CAT_DATA_LIMIT)]
		public double LowerLimit { get; set; }

		[XmlAttribute, Category(CAT_DATA_LIMIT)]
		public double UpperLimit { get; set; }

		[XmlAttribute, Category(CAT_DATA), TypeConverter(typeof(TCFormatRef)), DefaultValue(null)]
		public string Format { get; set; }

		[XmlAttribute, Category(CAT_DATA), TypeConverter(typeof(TCUnitRef)), DefaultValue(null)]
		public string PhysUnit { get; set; }

		[XmlAttribute, Category(CAT_DATA), TypeConverter(typeof(TCByteOrderWithNotSet)), DefaultValue(BYTEORDER_TYPE.NOT_SET)]
		public BYTEORDER_TYPE ByteOrder { get; set; }

		#endregion
	}

	/// <summary>
	/// Base of the type definitions stored through a record layout (characteristic, axis).
	/// </summary>
	public abstract class A2LTYPEDEF_RECORDLAYOUT_REF : A2LTYPEDEF_CONVERSION_REF
	{
		#region Constructor

		internal A2LTYPEDEF_RECORDLAYOUT_REF(int startLine) : base(startLine) { }

		#endregion

		#region Properties

		[XmlAttribute, Category(CAT_DATA)]
		public string RecordLayout { get; set; }

		[XmlAttribute, Category(CAT_DATA), DefaultValue(0.0)]
		public double MaxDiff { get; set; }

		[XmlAttribute, Category(CAT_DATA_LIMIT)]
		public double LowerLimitEx { get; set; }

		[XmlAttribute, Category(CAT_DATA_LIMIT)]
		public double UpperLimitEx { get; set; }

		/// <summary>
		/// NaN marks that no STEP_SIZE was given.
		/// </summary>
		[XmlAttribute, Category(CAT_DATA)]
		public double StepSize { get; set; } = double.NaN;

		#endregion
	}

	/// <summary>
	/// Axis points type definition; the positional fields follow the ones of AXIS_PTS without
	/// the address.
	/// </summary>
	public sealed class A2LTYPEDEF_AXIS : A2LTYPEDEF_RECORDLAYOUT_REF
	{
		#region Constructor

		internal A2LTYPEDEF_AXIS(int startLine) : base(startLine) { }

		#endregion

		#region Properties

		[XmlAttribute, Category(CAT_DATA), TypeConverter(typeof(TCMeasurementRef))]
		public string InputQuantity { get; set; }

		[XmlAttribute, Category(CAT_DATA)]
		public int MaxAxisPoints { get; set; }

		[XmlAttribute, Category(CAT_DATA), DefaultValue(MONOTONY_TYPE.NotSet)]
		public MONOTONY_TYPE Monotony { get; set; }

		/// <summary>
		/// NotSet lets the axis points take the MOD_COMMON deposit.
		/// </summary>
		[XmlAttribute, Category(CAT_DATA), DefaultValue(DEPOSIT_TYPE.NotSet)]
		public DEPOSIT_TYPE Deposit { get; set; }

		#endregion

		#region Override

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			base.onInitFromParameter(parser, ref parameterList, startIndex);
			int i = startIndex + 2;
			InputQuantity = parameterList[i++];
			RecordLayout = parameterList[i++];
			MaxDiff = parameterList[i++].parse2DoubleVal();
			Conversion = parameterList[i++];
			MaxAxisPoints = (int)parameterList[i++].parse2IntVal();
			double limit1 = parameterList[i++].parse2DoubleVal();
			double limit2 = parameterList[i++].parse2DoubleVal();
			LowerLimitEx = LowerLimit = Math.Min(limit1, limit2);
			UpperLimitEx = UpperLimit = Math.Max(limit1, limit2);
			while (i < parameterList.Count)
			{
				switch (parameterList[i++])
				{
					case A2LC_ByteOrder:
						ByteOrder = parameterList[i++].parseEnum<BYTEORDER_TYPE>(parser, this, true);
						break;
					case A2LC_Deposit:
						Deposit = parameterList[i++].parseEnum<DEPOSIT_TYPE>(parser, this);
						break;
					case A2LC_ExLimits:
						limit1 = parameterList[i++].parse2DoubleVal();
						limit2 = parameterList[i++].parse2DoubleVal();
						LowerLimitEx = Math.Min(limit1, limit2);
						UpperLimitEx = Math.Max(limit1, limit2);
						break;
					case A2LC_Format:
						Format = parameterList[i++];
						break;
					case A2LC_Monotony:
						Monotony = parameterList[i++].parseEnum<MONOTONY_TYPE>(parser, this);
						break;
					case A2LC_PhysUnit:
						PhysUnit = parameterList[i++];
						break;
					case A2LC_StepSize:
						StepSize = parameterList[i++].parse2DoubleVal();
						break;
				}
			}
			return true;
		}

		#endregion
	}

	/// <summary>
	/// Measurement type definition; the positional fields follow the ones of MEASUREMENT, the
	/// bit operation is a BIT_OPERATION child.
	/// </summary>
	public sealed class A2LTYPEDEF_MEASUREMENT : A2LTYPEDEF_CONVERSION_REF
	{
		#region Constructor

		internal A2LTYPEDEF_MEASUREMENT(int startLine) : base(startLine) { }

		#endregion

		#region Properties

		[XmlAttribute, Category(CAT_DATA)]
		public DATA_TYPE DataType { get; set; }

		[XmlAttribute, Category(CAT_DATA)]
		public int Resolution { get; set; }

		[XmlAttribute, Category(CAT_DATA)]
		public double Accuracy { get; set; }

		[XmlAttribute, Category(CAT_DATA), DefaultValue(ADDR_TYPE.DIRECT)]
		public ADDR_TYPE AddrType { get; set; }

		/// <summary>
		/// All bits set means no mask applies.
		/// </summary>
		[XmlAttribute, Category(CAT_DATA), DefaultValue(typeof(ulong), "0xFFFFFFFFFFFFFFFF"), TypeConverter(typeof(TCHexType))]
		public ulong Bitmask { get; set; } = ulong.MaxValue;

		[XmlAttribute, Category(CAT_DATA), DefaultValue(false)]
		public bool Discrete { get; set; }

		[XmlAttribute, Category(CAT_DATA), DefaultValue(typeof(ulong), "0"), TypeConverter(typeof(TCHexType))]
		public ulong ErrorMask { get; set; }

		[XmlAttribute, Category(CAT_DATA), DefaultValue(INDEX_MODE.NotSet)]
		public INDEX_MODE Layout { get; set; }

		[Category(CAT_DATA)]
		public int[] MatrixDim { get; set; }

		#endregion

		#region Override

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			base.onInitFromParameter(parser, ref parameterList, startIndex);
			int i = startIndex + 2;
			DataType = parameterList[i++].parseEnum<DATA_TYPE>(parser, this);
			Conversion = parameterList[i++];
			Resolution = (int)parameterList[i++].parse2IntVal();
			Accuracy = parameterList[i++].parse2DoubleVal();
			double limit1 = parameterList[i++].parse2DoubleVal();
			double limit2 = parameterList[i++].parse2DoubleVal();
			LowerLimit = Math.Min(limit1, limit2);
			UpperLimit = Math.Max(limit1, limit2);
			while (i < parameterList.Count)
			{
				switch (parameterList[i++])
				{
					case A2LC_ADDRESS_TYPE:
						AddrType = parameterList[i++].parseEnum<ADDR_TYPE>(parser, this);
						break;
					case A2LC_BitMask:
						Bitmask = (ulong)parameterList[i++].parse2IntVal();
						break;
					case A2LC_ByteOrder:
						ByteOrder = parameterList[i++].parseEnum<BYTEORDER_TYPE>(parser, this, true);
						break;
					case A2LC_Discrete:
						Discrete = true;
						break;
					case A2LC_ErrorMask:
						ErrorMask = (ulong)parameterList[i++].parse2IntVal();
						break;
					case A2LC_Format:
						Format = parameterList[i++];
						break;
					case A2LC_Layout:
						Layout = parameterList[i++].parseEnum<INDEX_MODE>(parser, this);
						break;
					case A2LC_MatrixDim:
						MatrixDim = A2LParser.parseMatrixDim(ref i, ref parameterList);
						break;
					case A2LC_PhysUnit:
						PhysUnit = parameterList[i++];
						break;
				}
			}
			return true;
		}

		#endregion
	}

	/// <summary>
	/// Blob type definition: its size and address type.
	/// </summary>
	public sealed class A2LTYPEDEF_BLOB : A2LTYPEDEF
	{
		#region Constructor

		internal A2LTYPEDEF_BLOB(int startLine) : base(startLine) { }

		#endregion

		#region Properties

		[XmlAttribute, Category(CAT_DATA), TypeConverter(typeof(TCHexType))]
		public uint Size { get; set; }

		[XmlAttribute, Category(CAT_DATA), DefaultValue(ADDR_TYPE.DIRECT)]
		public ADDR_TYPE AddrType { get; set; }

		#endregion

		#region Override

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			base.onInitFromParameter(parser, ref parameterList, startIndex);
			int i = startIndex + 2;
			Size = (uint)parameterList[i++].parse2IntVal();
			while (i < parameterList.Count)
			{
				switch (parameterList[i++])
				{
					case A2LC_ADDRESS_TYPE:
						AddrType = parameterList[i++].parseEnum<ADDR_TYPE>(parser, this);
						break;
				}
			}
			return true;
		}

		#endregion
	}

	/// <summary>
	/// Structure type definition: its size; the components are STRUCTURE_COMPONENT children.
	/// </summary>
	public sealed class A2LTYPEDEF_STRUCTURE : A2LTYPEDEF
	{
		#region Constructor

		internal A2LTYPEDEF_STRUCTURE(int startLine) : base(startLine) { }

		#endregion

		#region Properties

		[XmlAttribute, Category(CAT_DATA), TypeConverter(typeof(TCHexType))]
		public uint Size { get; set; }

		[XmlAttribute, Category(CAT_DATA), DefaultValue(ADDR_TYPE.DIRECT)]
		public ADDR_TYPE AddrType { get; set; }

		[XmlAttribute, Category(CAT_DATA), DefaultValue(false)]
		public bool ConsistentExchange { get; set; }

		[XmlAttribute, Category(CAT_DATA_LINK), DefaultValue(null)]
		public string SymbolTypeLink { get; set; }

		#endregion

		#region Override

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			base.onInitFromParameter(parser, ref parameterList, startIndex);
			int i = startIndex + 2;
			Size = (uint)parameterList[i++].parse2IntVal();
			while (i < parameterList.Count)
			{
				switch (parameterList[i++])
				{
					case A2LC_ADDRESS_TYPE:
						AddrType = parameterList[i++].parseEnum<ADDR_TYPE>(parser, this);
						break;
					case A2LC_CONSISTENT_EXCHANGE:
						ConsistentExchange = true;
						break;
					case A2LC_SymbolTypeLink:
						SymbolTypeLink = parameterList[i++];
						break;
				}
			}
			return true;
		}

		#endregion
	}
}
