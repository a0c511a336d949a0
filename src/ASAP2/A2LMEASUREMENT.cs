/*
 * Holds a MEASUREMENT read from the parser's token list and answers size and layout questions
 * about it. onInitFromParameter calls the base initialisation, reads six fixed fields in order and
 * then walks the optional keywords. getArraySize, getMemorySize and getAddressOffset derive the
 * element count, byte size and per-element offset from DataType, MatrixDim and Layout.
 */
using bravelia.ASAP2.Helpers;
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.ASAP2
{
	/// <summary>
	/// ASAP2 element for measurements (values read from the ECU, not calibrated).
	/// </summary>
	public sealed class A2LMEASUREMENT : A2LCONVERSION_REF
	{
		#region constructor
		internal A2LMEASUREMENT(int startLine) : base(startLine) { }
		#endregion

		#region properties
		[XmlAttribute, Category(CONSTANTS.CAT_DATA)]
		public DATA_TYPE DataType { get; set; }

		[XmlAttribute, Category(CONSTANTS.CAT_DATA)]
		public int Resolution { get; set; }

		[XmlAttribute, Category(CONSTANTS.CAT_DATA)]
		public double Accuracy { get; set; }

		/// <summary>
		/// All bits set means no mask applies.
		/// </summary>
		[XmlAttribute, Category(CONSTANTS.CAT_DATA), TypeConverter(typeof(TCHexType)), DefaultValue(typeof(ulong), "0xFFFFFFFFFFFFFFFF")]
		public ulong BitMask { get; set; } = ulong.MaxValue;

		[XmlAttribute, Category(CONSTANTS.CAT_DATA), TypeConverter(typeof(TCHexType)), DefaultValue(typeof(ulong), "0")]
		public ulong ErrorMask { get; set; }

		[XmlAttribute, Category(CONSTANTS.CAT_DATA), DefaultValue(false)]
		public bool Discrete { get; set; }

		[XmlAttribute, Category(CONSTANTS.CAT_DATA), DefaultValue(false)]
		public bool ReadWrite { get; set; }

		[XmlAttribute, Category(CONSTANTS.CAT_DATA), DefaultValue(INDEX_MODE.NotSet)]
		public INDEX_MODE Layout { get; set; }

		/// <summary>
		/// Dimensions of an array measurement (MATRIX_DIM, or ARRAY_SIZE as one dimension);
		/// null for a single value.
		/// </summary>
		[Category(CONSTANTS.CAT_DATA), DefaultValue(null)]
		public int[] MatrixDim { get; set; }
		#endregion

		#region methods
		/// <summary>
		/// The number of elements: the product of the dimensions, 1 for a single value.
		/// </summary>
		public int getArraySize()
		{
			// Starting at 1 makes a measurement without MatrixDim count as one element; MatrixDim
			// {3, 4} gives 12, and a zero dimension gives 0.
			int size = 1;
			if (MatrixDim != null)
			{
				foreach (int dim in MatrixDim)
					size *= dim;
			}
			return size;
		}

		/// <summary>
		/// Element size times element count: a 2-byte type with MatrixDim {3, 4} takes 24 bytes.
		/// </summary>
		public override int getMemorySize() => DataType.getSizeInByte() * getArraySize();

		/// <summary>
		/// The byte offset of element [x, y] from Address: C order (last index fastest) for
		/// ROW_DIR or no layout, first index fastest for COLUMN_DIR.
		/// </summary>
		public uint getAddressOffset(int x, int y)
		{
			// A missing dimension counts as 1, so a one-dimensional array has dimY 1 and any
			// dimension past the second is ignored.
			int dimX = MatrixDim != null && MatrixDim.Length > 0 ? MatrixDim[0] : 1;
			int dimY = MatrixDim != null && MatrixDim.Length > 1 ? MatrixDim[1] : 1;
			// With MatrixDim {3, 4} and element [1, 2], ROW_DIR gives 1*4+2 = 6 and COLUMN_DIR
			// gives 2*3+1 = 7. The result is then scaled by the element size.
			int idx = Layout == INDEX_MODE.COLUMN_DIR ? y * dimX + x : x * dimY + y;
			return (uint)(idx * DataType.getSizeInByte());
		}

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			base.onInitFromParameter(parser, ref parameterList, startIndex);
			// The fixed fields start two tokens past startIndex and come in this order: data type,
			// conversion name, resolution, accuracy, lower limit, upper limit.
			int i = startIndex + 2;
			DataType = parameterList[i++].parseEnum<DATA_TYPE>(parser, this);
			mConversion = parameterList[i++];
			Resolution = (int)parameterList[i++].parse2IntVal();
			Accuracy = parameterList[i++].parse2DoubleVal(false);
			double lower = parameterList[i++].parse2DoubleVal(false);
			double upper = parameterList[i++].parse2DoubleVal(false);
			// Limits given in reverse are swapped, so LowerLimit never exceeds UpperLimit: 100 and
			// -40 become -40 and 100.
			LowerLimit = Math.Min(lower, upper);
			UpperLimit = Math.Max(lower, upper);
			while (i < parameterList.Count)
			{
				// Keywords without arguments consume only themselves; unknown tokens are skipped.
				switch (parameterList[i++])
				{
					case "ARRAY_SIZE":
						// ARRAY_SIZE and MATRIX_DIM both set MatrixDim, so whichever comes last in
						// the token list wins.
						MatrixDim = new int[] { (int)parameterList[i++].parse2IntVal() };
						break;
					case A2LC_BitMask:
						BitMask = (ulong)parameterList[i++].parse2IntVal();
						break;
					case A2LC_ByteOrder:
						mByteOrder = parameterList[i++].parseEnum<BYTEORDER_TYPE>(parser, this, true);
						break;
					case A2LC_Discrete:
						Discrete = true;
						break;
					case A2LC_DisplayId:
						mDisplayName = parameterList[i++];
						break;
					case A2LC_EcuAdr:
						Address = (uint)parameterList[i++].parse2IntVal();
						break;
					case A2LC_EcuAdrExt:
						AddressExtension = (int)parameterList[i++].parse2IntVal();
						break;
					case A2LC_ErrorMask:
						ErrorMask = (ulong)parameterList[i++].parse2IntVal();
						break;
					case A2LC_Format:
						mFormat = parameterList[i++];
						break;
					case A2LC_Layout:
						Layout = parameterList[i++].parseEnum<INDEX_MODE>(parser, this);
						break;
					case A2LC_MatrixDim:
						// parseMatrixDim takes i by reference and moves it past the dimension
						// tokens it reads.
						MatrixDim = A2LParser.parseMatrixDim(ref i, ref parameterList);
						break;
					case A2LC_MaxRefresh:
						// MAX_REFRESH takes two tokens: the scaling unit code, then the rate in
						// that unit.
						MaxRefreshUnit = (ScalingUnits)parameterList[i++].parse2IntVal();
						MaxRefreshRate = (int)parameterList[i++].parse2IntVal();
						break;
					case A2LC_ModelLink:
						ModelLink = parameterList[i++];
						break;
					case A2LC_PhysUnit:
						mPhysUnit = parameterList[i++];
						break;
					case A2LC_ReadWrite:
						ReadWrite = true;
						break;
					case A2LC_RefMemSeg:
						mMemorySegmentRef = parameterList[i++];
						break;
					case A2LC_SymbolLink:
						SymbolLink = parameterList[i++];
						// SYMBOL_LINK takes two tokens: the symbol name, then its offset.
						SymbolOffset = (int)parameterList[i++].parse2IntVal();
						break;
				}
			}
			return true;
		}
		#endregion
	}
}
