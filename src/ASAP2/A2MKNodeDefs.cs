/*
 * Classes for parsed A2L nodes: a characteristic typedef, a blob, an instance, an overwrite, a
 * structure component, a transformer with its in and out object lists, and an AR component. Each
 * onInitFromParameter reads a token list in two phases. First come positional fields at fixed
 * offsets from startIndex, then a loop that matches keyword tokens and consumes each keyword's
 * arguments by advancing the shared index. Tokens that match no keyword are passed over one at a
 * time. Typedef and inverse transformer links are resolved lazily through project dictionaries and
 * cached until the name setter clears the cache.
 */
using bravelia.ASAP2.Helpers;
using bravelia.Helpers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using static bravelia.ASAP2.CONSTANTS;

namespace bravelia.ASAP2
{
	public sealed class A2LTYPEDEF_CHARACTERISTIC : A2LTYPEDEF_RECORDLAYOUT_REF
	{
		#region Constructor

		internal A2LTYPEDEF_CHARACTERISTIC(int startLine) : base(startLine) { }

		/// <summary>
		/// Defaults to all ones, matching DefaultValue, so XmlSerializer leaves the attribute out
		/// while the mask is unchanged.
		/// </summary>
		[XmlAttribute, Category(CAT_DATA), DefaultValue(typeof(ulong), "0xFFFFFFFFFFFFFFFF"), TypeConverter(typeof(TCHexType))]
		public ulong Bitmask { get; set; } = ulong.MaxValue;

		#endregion

		#region Override

		[XmlAttribute, Category(CAT_DATA)]
		public CHAR_TYPE CharType { get; set; }

		[XmlAttribute, Category(CAT_DATA), DefaultValue(0)]
		public int Number { get; set; }

		[XmlAttribute, Category(CAT_DATA), DefaultValue(false)]
		public bool Discrete { get; set; }

		[Category(CAT_DATA), DefaultValue(EncodingType.ASCII), Description("Encoding to use for ASCII-typed characteristics.")]
		public EncodingType Encoding { get; set; }

		[Category(CAT_DATA)]
		public int[] MatrixDim { get; set; }

		/// <summary>
		/// Calls the base parser first, then reads the fixed fields two tokens past startIndex in
		/// the order char type, record layout, max diff, conversion, lower and upper limit, before
		/// the optional keywords.
		/// </summary>
		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			base.onInitFromParameter(parser, ref parameterList, startIndex);
			int i = startIndex + 2;
			CharType = parameterList[i++].parseEnum<CHAR_TYPE>(parser, this);
			RecordLayout = parameterList[i++];
			MaxDiff = parameterList[i++].parse2DoubleVal();
			Conversion = parameterList[i++];
			double limit1 = parameterList[i++].parse2DoubleVal();
			double limit2 = parameterList[i++].parse2DoubleVal();
			// The two limit tokens are ordered with Min and Max, so "100" then "-5" gives
			// LowerLimit -5 and UpperLimit 100; the extended limits start equal to these and
			// change only if A2LC_ExLimits follows.
			LowerLimitEx = LowerLimit = Math.Min(limit1, limit2);
			UpperLimitEx = UpperLimit = Math.Max(limit1, limit2);
			// Each case advances i past its own arguments; a keyword placed last without its value
			// makes the list indexer throw.
			while (i < parameterList.Count)
			{
				switch (parameterList[i++])
				{
					case A2LC_Discrete:
						Discrete = true;
						break;
					case A2LC_Format:
						Format = parameterList[i++];
						break;
					case A2LC_PhysUnit:
						PhysUnit = parameterList[i++];
						break;
					case A2LC_ByteOrder:
						ByteOrder = parameterList[i++].parseEnum<BYTEORDER_TYPE>(parser, this, true);
						break;
					case A2LC_StepSize:
						StepSize = parameterList[i++].parse2DoubleVal();
						break;
					case A2LC_ENCODING:
						Encoding = parameterList[i++].parseEnum<EncodingType>(parser, this);
						break;
					case A2LC_ExLimits:
						limit1 = parameterList[i++].parse2DoubleVal();
						limit2 = parameterList[i++].parse2DoubleVal();
						LowerLimitEx = Math.Min(limit1, limit2);
						UpperLimitEx = Math.Max(limit1, limit2);
						break;
					case A2LC_Number:
						Number = (int)parameterList[i++].parse2IntVal();
						break;
					case A2LC_BitMask:
						Bitmask = (ulong)parameterList[i++].parse2IntVal();
						break;
					case A2LC_DisplayId:
						DisplayName = parameterList[i++];
						break;
					case A2LC_MatrixDim:
						// parseMatrixDim takes i by reference because it consumes a variable
						// number of dimension tokens and leaves i on the token after them.
						MatrixDim = A2LParser.parseMatrixDim(ref i, ref parameterList);
						break;
				}
			}
			return true;
		}
		#endregion
	}

	public sealed class A2LBLOB : A2LADDRESS
	{
		#region Constructor

		internal A2LBLOB(int startLine) : base(startLine) { }

		/// <summary>
		/// Builds a blob from an instance and its blob typedef: Size and AddrType come from the
		/// typedef, and the blob is then stored under its Name in the project's BlobDict, replacing
		/// any blob already registered under that name.
		/// </summary>
		internal A2LBLOB(A2LMODULE module, A2LINSTANCE instance, A2LTYPEDEF_BLOB tdBlob) : base(module, instance)
		{
			Size = tdBlob.Size;
			AddrType = tdBlob.AddrType;
			addFromInstance(module, A2LType.BLOB, tdBlob);
			A2LPROJECT prj = module.getParent<A2LPROJECT>();
			prj.BlobDict[Name] = this;
		}
		#endregion

		#region Override

		[XmlAttribute, Category(CAT_DATA), TypeConverter(typeof(TCHexType))]
		public uint Size { get; set; }

		[XmlAttribute, Category(CAT_DATA), DefaultValue(ADDR_TYPE.DIRECT)]
		public ADDR_TYPE AddrType { get; set; }

		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			base.onInitFromParameter(parser, ref parameterList, startIndex);
			// Address and Size are positional and follow the tokens handled by the base parser.
			int i = startIndex + 2;
			Address = (uint)parameterList[i++].parse2IntVal();
			Size = (uint)parameterList[i++].parse2IntVal();
			while (i < parameterList.Count)
			{
				switch (parameterList[i++])
				{
					case A2LC_EcuAdrExt:
						AddressExtension = (int)parameterList[i++].parse2IntVal();
						break;
					case A2LC_DisplayId:
						mDisplayName = parameterList[i++];
						break;
					// This keyword takes two arguments, the scaling unit first and then the rate.
					case A2LC_MaxRefresh:
						MaxRefreshUnit = (ScalingUnits)(int)parameterList[i++].parse2IntVal();
						MaxRefreshRate = (int)parameterList[i++].parse2IntVal();
						break;
					// The symbol name is followed by its offset, so two tokens are consumed.
					case A2LC_SymbolLink:
						SymbolLink = parameterList[i++];
						SymbolOffset = (int)parameterList[i++].parse2IntVal();
						break;
					case A2LC_ModelLink:
						ModelLink = parameterList[i++];
						break;
					case A2LC_CalAccess:
						CalibAccess = parameterList[i++].parseEnum<CALIBRATION_ACCESS>(parser, this);
						break;
					case A2LC_ADDRESS_TYPE:
						AddrType = parameterList[i++].parseEnum<ADDR_TYPE>(parser, this);
						break;
				}
			}
			return true;
		}

		/// <summary>
		/// Convert.ToInt32 throws OverflowException for sizes above int.MaxValue.
		/// </summary>
		public override int getMemorySize() => Convert.ToInt32(Size);

		#endregion
	}

	public sealed class A2LINSTANCE : A2LADDRESS
	{
		#region Constructor

		internal A2LINSTANCE(int startLine) : base(startLine) { }

		#endregion

		#region Implement

		/// <summary>
		/// Name of the referenced typedef and the resolved typedef cached from the project
		/// dictionary.
		/// </summary>
		private string mTypedefName;
		private A2LTYPEDEF mTypeDef;

		[XmlAttribute, Category(CAT_DATA), TypeConverter(typeof(TCTypedefRef))]
		public string TypedefName
		{
			get => mTypedefName;
			// Clearing the cache makes the next RefTypedef read look up the new name.
			set
			{
				mTypedefName = value;
				mTypeDef = null;
			}
		}

		[XmlAttribute, Category(CAT_DATA), DefaultValue(INDEX_MODE.NotSet)]
		public INDEX_MODE Layout { get; set; }

		[XmlAttribute, Category(CAT_DATA), DefaultValue(false)]
		public bool ReadWrite { get; set; }

		[Category(CAT_DATA)]
		public int[] MatrixDim { get; set; }

		[XmlIgnore, ReadOnly(true), Category(CAT_DATA)]
		public A2LTYPEDEF RefTypedef
		{
			get
			{
				// When the name is not in the dictionary, TryGetValue leaves the cache null, so
				// the lookup is repeated on every access.
				if (mTypeDef == null)
				{
					A2LPROJECT prj = getParent<A2LPROJECT>();
					prj.TypeDefDict.TryGetValue(mTypedefName, out mTypeDef);
				}
				return mTypeDef;
			}
		}


		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			base.onInitFromParameter(parser, ref parameterList, startIndex);
			int i = startIndex + 2;
			// Written to the field directly; the cache is still null at parse time, so RefTypedef
			// resolves the name on first use.
			mTypedefName = parameterList[i++];
			Address = (uint)parameterList[i++].parse2IntVal();
			while (i < parameterList.Count)
			{
				switch (parameterList[i++])
				{
					case A2LC_Layout:
						Layout = parameterList[i++].parseEnum<INDEX_MODE>(parser, this);
						break;
					case A2LC_EcuAdrExt:
						AddressExtension = (int)parameterList[i++].parse2IntVal();
						break;
					case A2LC_DisplayId:
						mDisplayName = parameterList[i++];
						break;
					case A2LC_MaxRefresh:
						MaxRefreshUnit = (ScalingUnits)(int)parameterList[i++].parse2IntVal();
						MaxRefreshRate = (int)parameterList[i++].parse2IntVal();
						break;
					case A2LC_SymbolLink:
						SymbolLink = parameterList[i++];
						SymbolOffset = (int)parameterList[i++].parse2IntVal();
						break;
					case A2LC_ModelLink:
						ModelLink = parameterList[i++];
						break;
					case A2LC_CalAccess:
						CalibAccess = parameterList[i++].parseEnum<CALIBRATION_ACCESS>(parser, this);
						break;
					case A2LC_ReadWrite:
						ReadWrite = true;
						break;
					case A2LC_MatrixDim:
						MatrixDim = A2LParser.parseMatrixDim(ref i, ref parameterList);
						break;
				}
			}
			return true;
		}

		public override int getMemorySize()
		{
			return 0;
		}

		/// <summary>
		/// Falls back to the typedef's description when the instance's own is null or empty; if the
		/// typedef cannot be resolved, the instance's own value is returned.
		/// </summary>
		private string getDescription()
		{
			string ret = Description;
			if (string.IsNullOrEmpty(ret))
			{
				if (RefTypedef != null)
					return RefTypedef.Description;
			}
			return ret;
		}

		/// <summary>
		/// Scans the direct children of every module in the project and collects the instanced ones
		/// whose RefInstance is this instance. Every child flagged IsInstanced must be an
		/// A2LADDRESS, or the cast throws.
		/// </summary>
		public sealed override IEnumerable<A2LNODE> getRefNodes()
		{
			List<A2LNODE> references = [];
			A2LPROJECT prj = getParent<A2LPROJECT>();
			foreach (A2LMODULE m in prj.getNodeList<A2LMODULE>(false))
			{
				foreach (A2LNODE c in m.Childs)
				{
					if (c.IsInstanced)
					{
						A2LADDRESS a = (A2LADDRESS)c;
						if (a.RefInstance == this)
						{
							references.Add(c);
						}
					}
				}
			}
			return references;
		}

		public override string getDescriptionAndAnnotation(bool addUserObjects, int maxLines)
		{
			// Passes the typedef fallback description, so an instance with no text of its own
			// shows its typedef's description.
			return getDescriptionAndAnnotation(getDescription(), addUserObjects, maxLines);
		}
		#endregion
	}

	public sealed class A2LOVERWRITE : A2LNAMEDNODE
	{
		#region Constructor

		internal A2LOVERWRITE(int startLine) : base(startLine) { }

		#endregion

		#region Override

		[XmlAttribute, Category(CAT_DATA), DefaultValue(typeof(ushort), "0")]
		public ushort AxisNo { get; set; }

		[XmlAttribute, Category(CAT_DATA), TypeConverter(typeof(TCConversionRef))]
		public string Conversion { get; set; }

		[XmlAttribute, Category(CAT_DATA)]
		public string Format { get; set; }

		[XmlAttribute, Category(CAT_DATA)]
		public string InputQuantity { get; set; }

		/// <summary>
		/// NaN marks the limits as unset until an A2LC_LIMITS keyword supplies them, while the
		/// extended limits default to 0.
		/// </summary>
		[XmlAttribute, Category(CAT_DATA_LIMIT)]
		public double LowerLimit { get; set; } = double.NaN;

		[XmlAttribute, Category(CAT_DATA_LIMIT)]
		public double LowerLimitEx { get; set; }

		[XmlAttribute, Category(CAT_DATA_LIMIT)]
		public double UpperLimit { get; set; } = double.NaN;

		[XmlAttribute, Category(CAT_DATA_LIMIT)]
		public double UpperLimitEx { get; set; }

		[XmlAttribute, Category(CAT_DATA), TypeConverter(typeof(TCUnitRef))]
		public string PhysUnit { get; set; }

		[XmlAttribute, Category(CAT_DATA), DefaultValue(MONOTONY_TYPE.NotSet)]
		public MONOTONY_TYPE Monotony { get; set; }


		/// <summary>
		/// Does not call the base parser: the name and the axis number are the first two tokens,
		/// read directly from startIndex.
		/// </summary>
		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			int i = startIndex;
			Name = parameterList[i++];
			AxisNo = (ushort)parameterList[i++].parse2IntVal();
			while (i < parameterList.Count)
			{
				switch (parameterList[i++])
				{
					case A2LC_CONVERSION:
						Conversion = parameterList[i++];
						break;
					case A2LC_Format:
						Format = parameterList[i++];
						break;
					case A2LC_PhysUnit:
						PhysUnit = parameterList[i++];
						break;
					case A2LC_INPUT_QUANTITY:
						InputQuantity = parameterList[i++];
						break;
					case A2LC_Monotony:
						Monotony = parameterList[i++].parseEnum<MONOTONY_TYPE>(parser, this);
						break;
					case A2LC_LIMITS:
						// limit1 and limit2 are declared in this case and assigned again in the
						// next one, because all switch sections share one scope.
						double limit1 = parameterList[i++].parse2DoubleVal();
						double limit2 = parameterList[i++].parse2DoubleVal();
						LowerLimit = Math.Min(limit1, limit2);
						UpperLimit = Math.Max(limit1, limit2);
						break;
					case A2LC_ExLimits:
						limit1 = parameterList[i++].parse2DoubleVal();
						limit2 = parameterList[i++].parse2DoubleVal();
						LowerLimitEx = Math.Min(limit1, limit2);
						UpperLimitEx = Math.Max(limit1, limit2);
						break;
				}
			}
			return true;
		}
		#endregion
	}

	public sealed class A2LSTRUCTURE_COMPONENT : A2LNAMEDNODE
	{
		#region Constructor

		internal A2LSTRUCTURE_COMPONENT(int startLine) : base(startLine) { }

		#endregion

		#region Implement

		/// <summary>
		/// uint.MaxValue is both the initial value and the DefaultValue, so an offset left unset is
		/// not serialized.
		/// </summary>
		[XmlAttribute, Category(CAT_DATA), DefaultValue(typeof(uint), "0xFFFFFFFF"), TypeConverter(typeof(TCHexType))]
		public uint AddressOffset { get; set; } = uint.MaxValue;

		[XmlAttribute, Category(CAT_DATA), TypeConverter(typeof(TCTypedefRef))]
		public string TypedefName
		{
			get => mTypedefName;
			set
			{
				mTypedefName = value;
				mTypeDef = null;
			}
		}

		[XmlAttribute, Category(CAT_DATA), DefaultValue(INDEX_MODE.NotSet)]
		public INDEX_MODE Layout { get; set; }

		[Category(CAT_DATA)]
		public int[] MatrixDim { get; set; }

		/// <summary>
		/// Same lazy, cached lookup as in A2LINSTANCE; the TypedefName setter clears the cache.
		/// </summary>
		[XmlIgnore, ReadOnly(true), Category(CAT_DATA)]
		public A2LTYPEDEF RefTypedef
		{
			get
			{
				if (mTypeDef == null)
				{
					A2LPROJECT prj = getParent<A2LPROJECT>();
					prj.TypeDefDict.TryGetValue(mTypedefName, out mTypeDef);
				}
				return mTypeDef;
			}
		}

		[XmlAttribute, Category(CAT_DATA_LINK)]
		public string SymbolTypeLink { get; set; }


		#endregion

		#region Override

		private string mTypedefName;
		private A2LTYPEDEF mTypeDef;

		/// <summary>
		/// Reads name, typedef name and address offset positionally from startIndex without calling
		/// the base parser, then the optional keywords.
		/// </summary>
		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			int i = startIndex;
			Name = parameterList[i++];
			mTypedefName = parameterList[i++];
			AddressOffset = (uint)parameterList[i++].parse2IntVal();
			while (i < parameterList.Count)
			{
				switch (parameterList[i++])
				{
					case A2LC_Layout:
						Layout = parameterList[i++].parseEnum<INDEX_MODE>(parser, this);
						break;
					case A2LC_MatrixDim:
						MatrixDim = A2LParser.parseMatrixDim(ref i, ref parameterList);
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

	/// <summary>
	/// Lets a property grid expand the transformer's properties inline.
	/// </summary>
	[TypeConverter(typeof(ExpandableObjectConverter))]
	public sealed class A2LTRANSFORMER : A2LNAMEDNODE
	{
		#region Constructor
		internal A2LTRANSFORMER(int startLine) : base(startLine) { }

		#endregion

		#region Implement

		private string mInverseTransformer;
		private A2LTRANSFORMER mRefInverseTransformer;

		[XmlAttribute, Category(CAT_DATA)]
		public string Version { get; set; }

		[XmlAttribute, Category(CAT_DATA)]
		public string Executable32 { get; set; }

		[XmlAttribute, Category(CAT_DATA)]
		public string Executable64 { get; set; }

		[XmlAttribute, Category(CAT_DATA), DefaultValue(typeof(uint), "0")]
		public uint Timeout { get; set; }

		[XmlAttribute, Category(CAT_DATA)]
		public TriggerType Trigger { get; set; }

		[XmlAttribute, Category(CAT_DATA), TypeConverter(typeof(TCTransformerRef))]
		public string InverseTransformer
		{
			get => mInverseTransformer;
			set
			{
				mInverseTransformer = value;
				mRefInverseTransformer = null;
			}
		}

		[XmlIgnore, ReadOnly(true), Category(CAT_DATA)]
		public A2LTRANSFORMER RefInverseTransormer
		{
			// Returns null without a lookup when no inverse is named or the name equals the
			// mNoInverseTransformer marker; otherwise resolves once through the project's
			// TransformerDict and caches the result.
			get
			{
				if (string.IsNullOrEmpty(InverseTransformer) || InverseTransformer == mNoInverseTransformer)
					return null;
				if (mRefInverseTransformer == null)
				{
					A2LPROJECT prj = getParent<A2LPROJECT>();
					prj.TransformerDict.TryGetValue(InverseTransformer, out mRefInverseTransformer);
				}
				return mRefInverseTransformer;
			}
		}


		/// <summary>
		/// A transformer has exactly seven positional fields and no keywords; any further tokens
		/// are ignored. InverseTransformer goes through its setter, so the cached reference is
		/// cleared.
		/// </summary>
		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			int i = startIndex;
			Name = parameterList[i++];
			Version = parameterList[i++];
			Executable32 = parameterList[i++];
			Executable64 = parameterList[i++];
			Timeout = (uint)parameterList[i++].parse2IntVal();
			Trigger = parameterList[i++].parseEnum<TriggerType>(parser, this);
			InverseTransformer = parameterList[i++];
			return true;
		}
		#endregion

		/// <summary>
		/// The list holds the inverse transformer when one resolves and is empty otherwise.
		/// </summary>
		public override IEnumerable<A2LNODE> getRefNodes()
		{
			List<A2LNODE> references = [];
			if (RefInverseTransormer != null)
			{
				references.Add(RefInverseTransormer);
			}
			return references;
		}
	}

	public sealed class A2LTRANSFORMER_IN_OBJECTS : A2LREFERENCE
	{
		#region Constructor

		internal A2LTRANSFORMER_IN_OBJECTS(int startLine) : base(startLine) { }

		#endregion
	}

	public sealed class A2LTRANSFORMER_OUT_OBJECTS : A2LREFERENCE
	{
		#region Constructor

		internal A2LTRANSFORMER_OUT_OBJECTS(int startLine) : base(startLine) { }
		#endregion
	}

	public sealed class A2LAR_COMPONENT : A2LNODE
	{
		#region Constructor

		[XmlAttribute, Category(CAT_DATA)]
		public string ComponentType { get; set; }

		[XmlAttribute, Category(CAT_DATA)]
		public string PrototypeOf { get; set; }

		internal A2LAR_COMPONENT(int startLine) : base(startLine)
		{ }
		#endregion

		#region Override

		/// <summary>
		/// The loop stops one token before the end, so a matching keyword always has a value after
		/// it. With the tokens "T", the A2LC_AR_PROTOTYPE_OF keyword and "P" at startIndex 0,
		/// ComponentType is "T", i moves to 1, the keyword matches and PrototypeOf becomes "P".
		/// </summary>
		internal override bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex)
		{
			int i = startIndex;
			ComponentType = parameterList[i++];
			while (i < parameterList.Count - 1)
			{
				if (parameterList[i++] == A2LC_AR_PROTOTYPE_OF)
				{
					PrototypeOf = parameterList[i++];
				}
			}
			return true;
		}
		#endregion
	}

}
