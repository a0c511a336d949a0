/*
 * Builds and maintains the ASAP2 object tree, in which each parsed keyword block becomes a node
 * with a parent, an ordered child list and the source line range it came from. For each block,
 * create picks the concrete node class from the keyword. Inside IF_DATA it also uses the protocol
 * name of the enclosing IF_DATA block, and it attaches the node to its parent without raising
 * change events. Lookup helpers walk the same Parent and Childs links, either up to the nearest
 * ancestor of a type or depth-first through descendants. Later edits go through addChild, the
 * ChangedType setter and deleteFromModel, which notify the enclosing A2LPROJECT; deletion also
 * purges the project's name dictionaries and cross references.
 */
using bravelia.ASAP2.Helpers;
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.ComponentModel;

namespace bravelia.ASAP2
{
	/// <summary>
	/// Base class for all ASAP2 nodes.
	/// </summary>
	public abstract partial class A2LNODE
	{
		#region CONSTANTS
		/// <summary>
		/// Regex with two groups: a run of digits, then one or more word characters. Because \w
		/// also matches digits, "100ms" splits into "100" and "ms", while "100" alone still matches
		/// by backtracking to "10" and "0".
		/// </summary>
		protected internal const string RESOLUTION_MATCH = @"(\d+)(\w+)";
		/// <summary>
		/// Tokens of the A2L text format that mark an include directive and bracket a block between
		/// /begin and /end.
		/// </summary>
		internal const string INCLUDE_STR = "/include";
		internal const string BEGIN_STR = "/begin";
		internal const string END_STR = "/end";
		#region Params
		/// <summary>
		/// Keyword spellings of optional parameters and protocol entries, shared by all node
		/// classes so each keyword is written once. A few entries hold the same text under two
		/// names, such as A2LC_EcuCalOffs and A2LC_ECU_CAL_OFFSET.
		/// </summary>
		protected internal const string A2LC_ByteOrder = "BYTE_ORDER";
		protected internal const string A2LC_Deposit = "DEPOSIT";
		protected internal const string A2LC_DataSize = "DATA_SIZE";
		protected internal const string A2LC_Format = "FORMAT";
		protected internal const string A2LC_DisplayId = "DISPLAY_IDENTIFIER";
		protected internal const string A2LC_ReadOnly = "READ_ONLY";
		protected internal const string A2LC_PhysUnit = "PHYS_UNIT";
		protected internal const string A2LC_StepSize = "STEP_SIZE";
		protected internal const string A2LC_Monotony = "MONOTONY";
		protected internal const string A2LC_GuardRails = "GUARD_RAILS";
		protected internal const string A2LC_AdrExt = "ADDRESS_EXTENSION";
		protected internal const string A2LC_EcuAdrExt = "ECU_ADDRESS_EXTENSION";
		protected internal const string A2LC_BitMask = "BIT_MASK";
		protected internal const string A2LC_MatrixDim = "MATRIX_DIM";
		protected internal const string A2LC_RefMemSeg = "REF_MEMORY_SEGMENT";
		protected internal const string A2LC_SymbolLink = "SYMBOL_LINK";
		protected internal const string A2LC_SymbolTypeLink = "SYMBOL_TYPE_LINK";
		protected internal const string A2LC_ModelLink = "MODEL_LINK";
		protected internal const string A2LC_ExLimits = "EXTENDED_LIMITS";
		protected internal const string A2LC_MaxRefresh = "MAX_REFRESH";
		protected internal const string A2LC_Discrete = "DISCRETE";
		protected internal const string A2LC_AlByte = "ALIGNMENT_BYTE";
		protected internal const string A2LC_AlWord = "ALIGNMENT_WORD";
		protected internal const string A2LC_AlLong = "ALIGNMENT_LONG";
		protected internal const string A2LC_AlFloat16 = "ALIGNMENT_FLOAT16_IEEE";
		protected internal const string A2LC_AlFloat32 = "ALIGNMENT_FLOAT32_IEEE";
		protected internal const string A2LC_AlFloat64 = "ALIGNMENT_FLOAT64_IEEE";
		protected internal const string A2LC_AlInt64 = "ALIGNMENT_INT64";
		protected internal const string A2LC_RefUnit = "REF_UNIT";
		protected internal const string A2LC_UnitConv = "UNIT_CONVERSION";
		protected internal const string A2LC_SIExponents = "SI_EXPONENTS";
		protected internal const string A2LC_MaxGrad = "MAX_GRAD";
		protected internal const string A2LC_AxisPtsRef = "AXIS_PTS_REF";
		protected internal const string A2LC_CurveAxisRef = "CURVE_AXIS_REF";
		protected internal const string A2LC_FixAxisPar = "FIX_AXIS_PAR";
		protected internal const string A2LC_FixAxisParDist = "FIX_AXIS_PAR_DIST";
		protected internal const string A2LC_Number = "NUMBER";
		protected internal const string A2LC_CalAccess = "CALIBRATION_ACCESS";
		protected internal const string A2LC_CoeffsLinear = "COEFFS_LINEAR";
		protected internal const string A2LC_CompuTabRef = "COMPU_TAB_REF";
		protected internal const string A2LC_Coeffs = "COEFFS";
		protected internal const string A2LC_StatStrRef = "STATUS_STRING_REF";
		protected internal const string A2LC_Layout = "LAYOUT";
		protected internal const string A2LC_EcuAdr = "ECU_ADDRESS";
		protected internal const string A2LC_ErrorMask = "ERROR_MASK";
		protected internal const string A2LC_ReadWrite = "READ_WRITE";
		protected internal const string A2LC_SignExtend = "SIGN_EXTEND";
		protected internal const string A2LC_Version = "VERSION";
		protected internal const string A2LC_Supplier = "SUPPLIER";
		protected internal const string A2LC_Customer = "CUSTOMER";
		protected internal const string A2LC_CustomerNo = "CUSTOMER_NO";
		protected internal const string A2LC_User = "USER";
		protected internal const string A2LC_PhoneNo = "PHONE_NO";
		protected internal const string A2LC_Ecu = "ECU";
		protected internal const string A2LC_CpuType = "CPU_TYPE";
		protected internal const string A2LC_NoOfIFs = "NO_OF_INTERFACES";
		protected internal const string A2LC_Epk = "EPK";
		protected internal const string A2LC_AddrEpk = "ADDR_EPK";
		protected internal const string A2LC_EcuCalOffs = "ECU_CALIBRATION_OFFSET";
		protected internal const string A2LC_SysConst = "SYSTEM_CONSTANT";
		protected internal const string A2LC_FormulaInv = "FORMULA_INV";
		protected internal const string A2LC_DefaultValue = "DEFAULT_VALUE";
		protected internal const string A2LC_DefaultValueNum = "DEFAULT_VALUE_NUMERIC";
		protected internal const string A2LC_ProjectNo = "PROJECT_NO";
		protected internal const string A2LC_PAGE_CODE = "PAGE_CODE";
		protected internal const string A2LC_ESCAPE_CODE_PARA_SET = "ESCAPE_CODE_PARA_SET";
		protected internal const string A2LC_ESCAPE_CODE_PARA_GET = "ESCAPE_CODE_PARA_GET";
		protected internal const string A2LC_RNC_RESULT = "RNC_RESULT";
		protected internal const string A2LC_COPY_FRAME = "COPY_FRAME";
		protected internal const string A2LC_COPY_PARA = "COPY_PARA";
		protected internal const string A2LC_SECURITY_ACCESS = "SECURITY_ACCESS";
		protected internal const string A2LC_DATA_ACCESS = "DATA_ACCESS";
		protected internal const string A2LC_KLINE = "K_LINE";
		protected internal const string A2LC_STIMULATION5BAUD = "Stimulation_5Baud";
		protected internal const string A2LC_DATA_SERAM = "SERAM";
		protected internal const string A2LC_BAUD_DEF = "BAUD_DEF";
		protected internal const string A2LC_TIME_DEF = "TIME_DEF";
		protected internal const string A2LC_QP_BLOB = "QP_BLOB";
		protected internal const string A2LC_NETWORK_LIMITS = "NETWORK_LIMITS";
		protected internal const string A2LC_START_STOP = "START_STOP";
		protected internal const string A2LC_COMM_MODE_SUPPORTED = "COMMUNICATION_MODE_SUPPORTED";
		protected internal const string A2LC_MAX_BUS_LOAD = "MAX_BUS_LOAD";
		protected internal const string A2LC_MAX_BIT_RATE = "MAX_BIT_RATE";
		protected internal const string A2LC_MEASUREMENT_SPLIT_ALLOWED = "MEASUREMENT_SPLIT_ALLOWED";
		protected internal const string A2LC_IPV6 = "IPV6";
		protected internal const string A2LC_ADDRESS = "ADDRESS";
		protected internal const string A2LC_FIXED = "FIXED";
		protected internal const string A2LC_EVENT = "EVENT";
		protected internal const string A2LC_ODT_ENTRY = "ODT_ENTRY";
		protected internal const string A2LC_FIXED_EVENT_LIST = "FIXED_EVENT_LIST";
		protected internal const string A2LC_VARIABLE = "VARIABLE";
		protected internal const string A2LC_HOST_NAME = "HOST_NAME";
		protected internal const string A2LC_TRANSPORT_LAYER_INSTANCE = "TRANSPORT_LAYER_INSTANCE";
		protected internal const string A2LC_PGMMODE_ABS = "PGM_MODE_ABSOLUTE";
		protected internal const string A2LC_PGMMODE_FUNC = "PGM_MODE_FUNCTIONAL";
		protected internal const string A2LC_PGMMODE_ABS_FUNC = "PGM_MODE_ABSOLUTE_AND_FUNCTIONAL";
		protected internal const string A2LC_MTA_BLOCK_SIZE_ALIGN = "MTA_BLOCK_SIZE_ALIGN";
		protected internal const string A2LC_EXTERNAL_FUNCTION = "EXTERNAL_FUNCTION";
		protected internal const string A2LC_SK_EXT_FUNC = "SEED_AND_KEY_EXTERNAL_FUNCTION";
		protected internal const string A2LC_MSB_FIRST = "BYTE_ORDER_MSB_FIRST";
		protected internal const string A2LC_MSB_LAST = "BYTE_ORDER_MSB_LAST";
		protected internal const string A2LC_ADR_GRAN_WORD = "ADDRESS_GRANULARITY_WORD";
		protected internal const string A2LC_ADR_GRAN_DWORD = "ADDRESS_GRANULARITY_DWORD";
		protected internal const string A2LC_ADR_GRAN_BYTE = "ADDRESS_GRANULARITY_BYTE";
		protected internal const string A2LC_OPTIONAL_CMD = "OPTIONAL_CMD";
		protected internal const string A2LC_OPTIONAL_TL_SUBCMD = "OPTIONAL_TL_SUBCMD";
		protected internal const string A2LC_CAN_ID_MASTER = "CAN_ID_MASTER";
		protected internal const string A2LC_CAN_ID_MASTER_INCREMENTAL = "CAN_ID_MASTER_INCREMENTAL";
		protected internal const string A2LC_CAN_ID_SLAVE = "CAN_ID_SLAVE";
		protected internal const string A2LC_CAN_ID_BROADCAST = "CAN_ID_BROADCAST";
		protected internal const string A2LC_CAN_ID_GET_DAQ_CLOCK_MULTICAST = "CAN_ID_GET_DAQ_CLOCK_MULTICAST";
		protected internal const string A2LC_BAUDRATE = "BAUDRATE";
		protected internal const string A2LC_CAN_FD_DATA_TRANSFER_BAUDRATE = "CAN_FD_DATA_TRANSFER_BAUDRATE";
		protected internal const string A2LC_SAMPLE_POINT = "SAMPLE_POINT";
		protected internal const string A2LC_SAMPLE_RATE = "SAMPLE_RATE";
		protected internal const string A2LC_SECONDARY_SAMPLE_POINT = "SECONDARY_SAMPLE_POINT";
		protected internal const string A2LC_MAX_DLC = "MAX_DLC";
		protected internal const string A2LC_BTL_CYCLES = "BTL_CYCLES";
		protected internal const string A2LC_SJW = "SJW";
		protected internal const string A2LC_SYNC_EDGE = "SYNC_EDGE";
		protected internal const string A2LC_MAX_DLC_REQUIRED = "MAX_DLC_REQUIRED";
		protected internal const string A2LC_TRANSCEIVER_DELAY_COMPENSATION = "TRANSCEIVER_DELAY_COMPENSATION";
		protected internal const string A2LC_MAX_DTO_STIM = "MAX_DTO_STIM";
		protected internal const string A2LC_DAQ_ALTERNATING_SUPPORTED = "DAQ_ALTERNATING_SUPPORTED";
		protected internal const string A2LC_PRESCALER_SUPPORTED = "PRESCALER_SUPPORTED";
		protected internal const string A2LC_RESUME_SUPPORTED = "RESUME_SUPPORTED";
		protected internal const string A2LC_STORE_DAQ_SUPPORTED = "STORE_DAQ_SUPPORTED";
		protected internal const string A2LC_DTO_CTR_FIELD_SUPPORTED = "DTO_CTR_FIELD_SUPPORTED";
		protected internal const string A2LC_PID_OFF_SUPPORTED = "PID_OFF_SUPPORTED";
		protected internal const string A2LC_MAX_DAQ_TOTAL = "MAX_DAQ_TOTAL";
		protected internal const string A2LC_MAX_ODT_TOTAL = "MAX_ODT_TOTAL";
		protected internal const string A2LC_MAX_ODT_DAQ_TOTAL = "MAX_ODT_DAQ_TOTAL";
		protected internal const string A2LC_MAX_ODT_STIM_TOTAL = "MAX_ODT_STIM_TOTAL";
		protected internal const string A2LC_MAX_ODT_ENTRIES_TOTAL = "MAX_ODT_ENTRIES_TOTAL";
		protected internal const string A2LC_MAX_ODT_ENTRIES_DAQ_TOTAL = "MAX_ODT_ENTRIES_DAQ_TOTAL";
		protected internal const string A2LC_MAX_ODT_ENTRIES_STIM_TOTAL = "MAX_ODT_ENTRIES_STIM_TOTAL";
		protected internal const string A2LC_CPU_LOAD_MAX_TOTAL = "CPU_LOAD_MAX_TOTAL";
		protected internal const string A2LC_CORE_LOAD_MAX_TOTAL = "CORE_LOAD_MAX_TOTAL";
		protected internal const string A2LC_VAR_SEPARATOR = "VAR_SEPARATOR";
		protected internal const string A2LC_VAR_NAMING = "VAR_NAMING";
		protected internal const string A2LC_ADDRESS_TYPE = "ADDRESS_TYPE";
		protected internal const string A2LC_CONSISTENT_EXCHANGE = "CONSISTENT_EXCHANGE";
		protected internal const string A2LC_ENCODING = "ENCODING";
		protected internal const string A2LC_VAR_MEASUREMENT = "VAR_MEASUREMENT";
		protected internal const string A2LC_VAR_SELECTION_CHARACTERISTIC = "VAR_SELECTION_CHARACTERISTIC";
		protected internal const string A2LC_CONVERSION = "CONVERSION";
		protected internal const string A2LC_LIMITS = "LIMITS";
		protected internal const string A2LC_INPUT_QUANTITY = "INPUT_QUANTITY";
		protected internal const string A2LC_STATIC_RECORD_LAYOUT = "STATIC_RECORD_LAYOUT";
		protected internal const string A2LC_STATIC_ADDRESS_OFFSETS = "STATIC_ADDRESS_OFFSETS";
		protected internal const string A2LC_PGM_VERIFY = "PGM_VERIFY";
		protected internal const string A2LC_MAX_ODT = "MAX_ODT";
		protected internal const string A2LC_MAX_ODT_ENTRIES = "MAX_ODT_ENTRIES";
		protected internal const string A2LC_DAQ_LIST_TYPE = "DAQ_LIST_TYPE";
		protected internal const string A2LC_EVENT_FIXED = "EVENT_FIXED";
		protected internal const string A2LC_FIRST_PID = "FIRST_PID";
		protected internal const string A2LC_PACKED_MODE_SUPPORTED = "DAQ_PACKED_MODE_SUPPORTED";
		protected internal const string A2LC_CAN_ID_VARIABLE = "CAN_ID_VARIABLE";
		protected internal const string A2LC_CAN_ID_FIXED = "CAN_ID_FIXED";
		protected internal const string A2LC_INTERFACE_STRING_DESCRIPTOR = "INTERFACE_STRING_DESCRIPTOR";
		protected internal const string A2LC_ALTERNATE_SETTING_NO = "ALTERNATE_SETTING_NO";
		protected internal const string A2LC_ALT_SAMPLE_COUNT = "ALT_SAMPLE_COUNT";
		protected internal const string A2LC_COMPLEMENTARY_BYPASS_EVENT_CHANNEL_NUMBER = "COMPLEMENTARY_BYPASS_EVENT_CHANNEL_NUMBER";
		protected internal const string A2LC_DAQ_MODE = "DAQ_MODE";
		protected internal const string A2LC_CONSISTENCY = "CONSISTENCY";
		protected internal const string A2LC_EVENT_COUNTER_PRESENT = "EVENT_COUNTER_PRESENT";
		protected internal const string A2LC_RELATED_EVENT_CHANNEL_NUMBER = "RELATED_EVENT_CHANNEL_NUMBER";
		protected internal const string A2LC_RELATED_EVENT_CHANNEL_NUMBER_FIXED = "RELATED_EVENT_CHANNEL_NUMBER_FIXED";
		protected internal const string A2LC_DTO_CTR_DAQ_MODE = "DTO_CTR_DAQ_MODE";
		protected internal const string A2LC_DTO_CTR_DAQ_MODE_FIXED = "DTO_CTR_DAQ_MODE_FIXED";
		protected internal const string A2LC_DTO_CTR_STIM_MODE = "DTO_CTR_STIM_MODE";
		protected internal const string A2LC_DTO_CTR_STIM_MODE_FIXED = "DTO_CTR_STIM_MODE_FIXED";
		protected internal const string A2LC_STIM_DTO_CTR_COPY_PRESENT = "STIM_DTO_CTR_COPY_PRESENT";
		protected internal const string A2LC_CPU_LOAD_MAX = "CPU_LOAD_MAX";
		protected internal const string A2LC_DEFAULT_PAGE_NUMBER = "DEFAULT_PAGE_NUMBER";
		protected internal const string A2LC_BIT_STIM_SUPPORTED = "BIT_STIM_SUPPORTED";
		protected internal const string A2LC_MIN_ST_STIM= "MIN_ST_STIM";
		protected internal const string A2LC_DAQ_TIMESTAMPS_RELATE_TO = "DAQ_TIMESTAMPS_RELATE_TO";
		protected internal const string A2LC_RECOMMENDED_HOST_BUFSIZE = "RECOMMENDED_HOST_BUFSIZE";
		protected internal const string A2LC_TIMESTAMP_FIXED = "TIMESTAMP_FIXED";
		protected internal const string A2LC_FREEZE_SUPPORTED = "FREEZE_SUPPORTED";
		protected internal const string A2LC_RASTER = "RASTER";
		protected internal const string A2LC_LENGTH = "LENGTH";
		protected internal const string A2LC_BD_PARA = "BD_PARA";
		/// <summary>
		/// These protocol names are compared with the enclosing IF_DATA node's Name in create to
		/// decide which protocol's node classes are built.
		/// </summary>
		protected internal const string A2LC_ASAP1B_CCP = "ASAP1B_CCP";
		protected internal const string A2LC_ASAP1B_KWP2000 = "ASAP1B_KWP2000";
		protected internal const string A2LC_XCP = "XCP";
		protected internal const string A2LC_XCPPLUS = "XCPplus";
		protected internal const string A2LC_AR_PROTOTYPE_OF = "AR_PROTOTYPE_OF";
		protected internal const string A2LC_ASYNCH_FULL_DUPLEX_MODE = "ASYNCH_FULL_DUPLEX_MODE";
		protected internal const string A2LC_PARITY_ = "PARITY_";
		protected internal const string A2LC_SYNCH_FULL_DUPLEX_MODE_ = "SYNCH_FULL_DUPLEX_MODE_";
		protected internal const string A2LC_SYNCH_MASTER_SLAVE_MODE_ = "SYNCH_MASTER_SLAVE_MODE_";
		protected internal const string A2LC_HEADER_LEN_ = "HEADER_LEN_";
		protected internal const string A2LC_CP_EXT = "CANAPE_EXT";
		protected internal const string A2LC_LINK_MAP = "LINK_MAP";
		protected internal const string A2LC_DISPLAY = "DISPLAY";
		protected internal const string A2LC_VIRTUAL_CONVERSION = "VIRTUAL_CONVERSION";
		protected internal const string A2LC_CP_ADDRESS_UPDATE = "CANAPE_ADDRESS_UPDATE";
		protected internal const string A2LC_EPK_ADDRESS = "EPK_ADDRESS";
		protected internal const string A2LC_ECU_CAL_OFFSET = "ECU_CALIBRATION_OFFSET";
		protected internal const string A2LC_AUTOSAR_SINGLE_POINTERED = "AUTOSAR_SINGLE_POINTERED";
		protected internal const string A2LC_ORIGINAL_POINTER_TABLE = "ORIGINAL_POINTER_TABLE";
		protected internal const string A2LC_InCircuit2 = "InCircuit2";
		protected internal const string A2LC_FLASH_SECTION = "FLASH_SECTION";
		protected internal const string A2LC_FIRST = "FIRST";
		protected internal const string A2LC_LAST = "LAST";
		protected internal const string A2LC_ADDRESS_MAPPING_XCP = "ADDRESS_MAPPING_XCP";
		#endregion
		/// <summary>
		/// Numeric bounds kept as text: byte, word, double word and quad word maximums in hex, a
		/// zero minimum, and the word maximum 65535 in decimal.
		/// </summary>
		protected const string mStrHexByteMax = "0xFF";
		protected const string mStrHexWordMax = "0xFFFF";
		internal const string mStrMin = "0";
		protected const string mStrWordMax = "65535";
		protected const string mStrHexDWordMax = "0xFFFFFFFF";
		protected const string mStrHexQWordMax = "0xFFFFFFFFFFFFFFFF";
		protected const string mStrHexQWordMin = "0x0000000000000000";
		/// <summary>
		/// Marker appended by addMaxText and getDescriptionAndAnnotation when they cut text short.
		/// </summary>
		protected const string mTrimStr = "...";
		/// <summary>
		/// Most characters addMaxText copies from one text before it appends the trim marker.
		/// </summary>
		private const int mMaxTTText = 1024;
		/// <summary>
		/// Five offset entries, each -1 by default. These arrays are static and shared, so writing
		/// to one element changes it for every user.
		/// </summary>
		internal static int[] mDefaultOffsets = new int[] { -1, -1, -1, -1, -1 };
		/// <summary>
		/// Static array of seven default alignment values, shared by all users in the same way as
		/// mDefaultOffsets.
		/// </summary>
		internal static int[] mDefaultAlignments = new int[] { 1, 2, 4, 4, 4, 8, 2 };
		public const int mFilterLine = int.MaxValue - 10;
		internal const string mNoInputQuantity = "NO_INPUT_QUANTITY";
		internal const string mNoInverseTransformer = "NO_INVERSE_TRANSFORMER";
		/// <summary>
		/// getCompuMethod treats this name like an empty name and returns the default conversion
		/// method instead of looking it up.
		/// </summary>
		public const string NoCompuMethod = "NO_COMPU_METHOD";
		/// <summary>
		/// Description text for alignment properties that states which array index stands for which
		/// alignment kind.
		/// </summary>
		protected internal const string mMappedAlignDesc = "The alignments mapped into indizes: BYTE=0, WORD=1, LONG=2, FLOAT32_IEEE=3, FLOAT64_IEEE=4, INT64=5.";
		#endregion

		#region FIELDS
		/// <summary>
		/// Backing store of ChangedType; assigning through the property rather than this field is
		/// what raises the project's change event.
		/// </summary>
		private A2LChangedType mChangedType;
		#endregion

		#region PROPERTIES

		/// <summary>
		/// The first line in the original file.
		/// </summary>
		[XmlIgnore]
		[Category("Navigation")]
		[DisplayName("First line")]
		[Description("The first line in the original file.")]
		public int StartLine { get; } = -1;

		/// <summary>
		/// The last line in the original file.
		/// </summary>
		[XmlIgnore]
		[Category("Navigation")]
		[ReadOnly(true)]
		[DisplayName("Last line")]
		[Description("The last line in the original file.")]
		public int EndLine { get; protected internal set; } = -1;

		/// <summary>
		/// The type of the ASAP2 node.
		/// </summary>
		[XmlAttribute]
		[Category("Data")]
		[Description("The type of the ASAP2 node.")]
		[ReadOnly(true)]
		public A2LType Type { get; set; }

		/// <summary>
		/// Name of this node.
		/// </summary>
		[XmlIgnore]
		[ReadOnly(true)]
		[Category("Data")]
		public virtual string Name { get { return Type.ToString(); } set { } }

		/// <summary>
		/// This property may be used to bind any user reference to this instance.
		/// </summary>
		[XmlIgnore]
		[Category("Navigation")]
		[TypeConverter(typeof(ExpandableObjectConverter))]
		[Description("This property may be used to bind any user reference to this instance.")]
		public object Tag { get; set; }

		/// <summary>
		/// Indicates if the node is created or changed in the object model.
		/// </summary>
		[XmlIgnore]
		[Category("Navigation")]
		[DefaultValue(A2LChangedType.None)]
		[ReadOnly(false)]
		[Description("Indicates if the node is created or changed in the object model.")]
		public virtual A2LChangedType ChangedType { 
			get { return mChangedType; }
			// The value is stored first, and then the nearest A2LPROJECT ancestor receives a
			// Changed event whatever the new value is, even Added or None. A node with no project
			// above it, such as one not yet attached, changes silently.
			set { 
				mChangedType = value;
				getParent<A2LPROJECT>()?.raiseModelChangedEvent(A2LChangedType.Changed, this);
			}
		}

		/// <summary>
		/// The direct parent node within the ASAP2 hierarchy.
		/// </summary>
		[XmlIgnore]
		[Category("Navigation")]
		[Description("The direct parent node within the ASAP2 hierarchy.")]
		public A2LNODE Parent { get; protected internal set; }

		/// <summary>
		/// The list of direct child node's within the ASAP2 hierarchy.
		/// </summary>
		[Category("Navigation")]
		[Description("The list of direct child node's within the ASAP2 hierarchy.")]
		[DefaultValue(null)]
		public List<A2LNODE> Childs { get; set; }

		/// <summary>
		/// Is overridden in the module instance to determine if the node is used in an instance.
		/// </summary>
		[XmlIgnore]
		[Category("Navigation")]
		public virtual bool IsInstanced {
			get { return false; }
		}

		#endregion

		#region CONSTRUCTORS
		/// <summary>
		/// Leaves StartLine and EndLine at -1, so findNode(int) never matches a node built this
		/// way.
		/// </summary>
		protected internal A2LNODE()
		{
		}

		/// <summary>
		/// Copy constructor. Type comes from the source, and Parent is the given parent or, if
		/// none, the source's own parent. StartLine and EndLine are not copied and stay -1, and Tag
		/// and ChangedType start empty.
		/// </summary>
		protected internal A2LNODE(A2LNODE node, A2LNODE parent)
		{
			Type = node.Type;
			Parent = parent ?? node.Parent;

			// A source without children leaves Childs null on the copy as well.
			if (node.Childs != null)
			{
				// With a parent given, the copy shares the source's child list object, so adding
				// or removing children on either node shows in both. Those children's Parent still
				// points at the source.
				if (parent != null) Childs = node.Childs;
				else
				{
					// Without a parent, a new list is built and each child is copied through its
					// own (node, parent) constructor with this copy as parent. That parent is
					// non-null, so each copied child shares its grandchildren list with the
					// source; only one level is new.
					Childs = new List<A2LNODE>();
					foreach (A2LNODE child in node.Childs)
					{
						try
						{
							// Activator.CreateInstance picks the constructor by the runtime types
							// of the arguments. A child class without a matching constructor
							// throws, and the catch below drops that child from the copy instead
							// of failing the whole copy.
							A2LNODE n = Activator.CreateInstance(child.GetType(), new object[] { child, this }) as A2LNODE;
							if (child != null)
								Childs.Add(n);
						}
						catch { /*node is not included*/}
					}
				}
			}
		}

		/// <summary>
		/// Constructor used by create; it records the source line where the block begins.
		/// </summary>
		protected A2LNODE(int startLine)
		{
			StartLine = startLine;
		}
		#endregion

		#region METHODS

		/// <summary>
		/// Each concrete node reads its own values from the parser's parameter tokens, starting at
		/// startIndex. parameterList is passed by reference, so an implementation may replace the
		/// list object itself.
		/// </summary>
		internal abstract bool onInitFromParameter(A2LParser parser, ref List<string> parameterList, int startIndex);

		/// <summary>
		/// Attaching sets the child's Parent to this even if the child still sits in another node's
		/// Childs. Callers moving a node have to remove it from its old parent first.
		/// </summary>
		public void addChild(A2LNODE childNode, bool setState = true)
		{
			// The child list is created on first use; leaves keep Childs null.
			Childs = Childs ?? new List<A2LNODE>();
			Childs.Add(childNode);
			childNode.Parent = this;
			// With setState, the child is marked Added through the ChangedType setter, which
			// already raises a Changed event, and the next line raises an Added event, so
			// listeners receive both. create passes false, so nodes built from parser input raise
			// no events.
			if (setState)
			{
				childNode.ChangedType = A2LChangedType.Added;
				getParent<A2LPROJECT>()?.raiseModelChangedEvent(A2LChangedType.Added, childNode);
			}
		}

		/// <summary>
		/// Wraps a keyword that create has no class for in an A2LUNSUPPORTEDNODE holding its type
		/// text, so the block still takes a place in the tree.
		/// </summary>
		private static A2LNODE createUnsupportedNode(A2LParser parser, A2LNODE parent, int startLine, string a2lType)
		{
			A2LUNSUPPORTEDNODE n = new A2LUNSUPPORTEDNODE(startLine, a2lType);
			// Blocks below a CLOCK node come back without a warning. Elsewhere, a warning naming
			// the parent's path is logged when the parser's LogUnsupportedNodes is set.
			if (parent?.Type == A2LType.CLOCK)
				return n;

			if (parser.LogUnsupportedNodes)
				parser.onParserMessage(new ParserEventArgs(n, MessageType.Warning, string.Format(Properties.Resources.strCreateUnsupportedNode, parent?.getContext('/') ?? "root")));
			return n;
		}

		/// <summary>
		/// Builds the node for one /begin block: the parsed keyword enum selects the class, and the
		/// result is attached to parent without change events. Outside IF_DATA, a null parent
		/// returns the node unattached.
		/// </summary>
		internal static A2LNODE create(A2LParser parser, A2LNODE parent, string a2lType, int startLine, bool inIFData)
		{
			A2LNODE node = null;
			// The keyword text becomes an A2LType value that drives both switches below and is
			// stored on the node afterwards.
			A2LType nType = a2lType.parseEnum<A2LType>(parser, useReflection: false);

			// Inside IF_DATA, the same keyword maps to different classes per protocol, chosen by
			// the enclosing IF_DATA block's name. CHECKSUM, for example, becomes A2LXCP_CHECKSUM
			// under XCP, A2LCCP_CHECKSUM under ASAP1B_CCP and A2LKWP_CHECKSUM under
			// ASAP1B_KWP2000.
			if (inIFData)
			{
				// parent must be the IF_DATA node itself or lie below one, and must not be null,
				// because both parent and the IF_DATA found here are dereferenced.
				A2LIF_DATA ifData = (parent is A2LIF_DATA) ? (A2LIF_DATA)parent : parent.getParent<A2LIF_DATA>();

				// XCP and XCPplus share one class map.
				if (ifData.Name == A2LC_XCP || ifData.Name == A2LC_XCPPLUS)
				{
					switch (nType)
					{
						case A2LType.SEGMENT: node = new XCP.A2LXCP_SEGMENT(startLine); break;
						case A2LType.CHECKSUM: node = new XCP.A2LXCP_CHECKSUM(startLine); break;
						case A2LType.PAGE: node = new XCP.A2LXCP_PAGE(startLine); break;
						case A2LType.ADDRESS_MAPPING: node = new XCP.A2LXCP_ADDRESS_MAPPING(startLine); break;
						case A2LType.PAG: node = new XCP.A2LXCP_PAG(startLine); break;
						case A2LType.DAQ: node = new XCP.A2LXCP_DAQ(startLine); break;
						case A2LType.DAQ_LIST: node = new XCP.A2LXCP_DAQ_LIST(startLine); break;
						case A2LType.EVENT: node = new XCP.A2LXCP_EVENT(startLine); break;
						case A2LType.DAQ_EVENT: node = new XCP.A2LXCP_DAQ_EVENT(startLine); break;
						// Several keywords map to one class, and the Type assignment after the
						// switch keeps them apart. AVAILABLE_EVENT_LIST, DEFAULT_EVENT_LIST and
						// CONSISTENCY_EVENT_LIST all build A2LXCP_EVENT_LIST but keep their own
						// Type.
						case A2LType.AVAILABLE_EVENT_LIST:
						case A2LType.DEFAULT_EVENT_LIST:
						case A2LType.CONSISTENCY_EVENT_LIST: node = new XCP.A2LXCP_EVENT_LIST(startLine); break;
						case A2LType.STIM: node = new XCP.A2LXCP_STIM(startLine); break;
						case A2LType.XCP_ON_TCP_IP: node = new XCP.A2LXCP_ON_TCP_IP(startLine); break;
						case A2LType.XCP_ON_UDP_IP: node = new XCP.A2LXCP_ON_UDP_IP(startLine); break;
						case A2LType.XCP_ON_CAN: node = new XCP.A2LXCP_ON_CAN(startLine); break;
						case A2LType.DAQ_LIST_CAN_ID: node = new XCP.A2LXCP_DAQ_LIST_CAN_ID(startLine); break;
						case A2LType.PROTOCOL_LAYER: node = new XCP.A2LXCP_PROTOCOL_LAYER(startLine); break;
						case A2LType.TIMESTAMP_SUPPORTED: node = new XCP.A2LXCP_TIMESTAMP_SUPPORTED(startLine); break;
						case A2LType.PGM: node = new XCP.A2LXCP_PGM(startLine); break;
						case A2LType.SECTOR: node = new XCP.A2LXCP_SECTOR(startLine); break;
						case A2LType.EVENT_CAN_ID_LIST: node = new XCP.A2LXCP_EVENT_CAN_ID_LIST(startLine); break;
						case A2LType.CAN_FD: node = new XCP.A2LXCP_CAN_FD(startLine); break;
						case A2LType.TIME_CORRELATION: node = new XCP.A2LXCP_TIME_CORRELATION(startLine); break;
						case A2LType.CLOCK: node = new XCP.A2LXCP_CLOCK(startLine); break;
						case A2LType.TIMESTAMP_CHARACTERIZATION: node = new XCP.A2LXCP_TIMESTAMP_CHARACTERIZATION(startLine); break;
						// PREDEFINED and ECU_STATES both use the generic XCP node class.
						case A2LType.PREDEFINED:
						case A2LType.ECU_STATES: node = new XCP.A2LXCP_NODE(startLine); break;
						case A2LType.ODT: node = new XCP.A2LXCP_ODT(startLine); break;
						case A2LType.STATE: node = new XCP.A2LXCP_ECU_STATES_STATE(startLine); break;
						case A2LType.MEMORY_ACCESS: node = new XCP.A2LXCP_ECU_STATES_MEMORY_ACCESS(startLine); break;
						case A2LType.ODT_ENTRY_SIZE_FACTOR_TABLE: node = new XCP.A2LXCP_EVENT_ODT_ENTRY_SIZE_FACTOR_TABLE(startLine); break;
						case A2LType.MIN_CYCLE_TIME:
						case A2LType.CORE_LOAD_MAX: node = new XCP.A2LXCP_EVENT_MIN_CYCLE_TIME(startLine); break;
						case A2LType.BUFFER_RESERVE:
						case A2LType.BUFFER_RESERVE_EVENT: node = new XCP.A2LXCP_BUFFER_RESERVE(startLine); break;
						case A2LType.DAQ_MEMORY_CONSUMPTION: node = new XCP.A2LXCP_DAQ_MEMORY_CONSUMPTION(startLine); break;
						case A2LType.DAQ_PACKED_MODE: node = new XCP.A2LXCP_EVENT_DAQ_PACKED_MODE(startLine); break;
						case A2LType.CPU_LOAD_CONSUMPTION_DAQ:
						case A2LType.CPU_LOAD_CONSUMPTION_STIM: node = new XCP.A2LXCP_EVENT_CPU_LOAD_CONSUMPTION(startLine); break;
						case A2LType.CPU_LOAD_CONSUMPTION_QUEUE:
						case A2LType.CPU_LOAD_CONSUMPTION_QUEUE_STIM: node = new XCP.A2LXCP_EVENT_CPU_LOAD_CONSUMPTION_QUEUE(startLine); break;
						case A2LType.CORE_LOAD_EP: node = new XCP.A2LXCP_CORE_LOAD(startLine); break;
						case A2LType.XCP_ON_USB: node = new XCP.A2LXCP_ON_USB(startLine); break;
						case A2LType.DAQ_LIST_USB_ENDPOINT: node = new XCP.A2LXCP_DAQ_LIST_USB_ENDPOINT(startLine); break;
						case A2LType.OUT_EP_CMD_STIM: node = new XCP.A2LXCP_OUT_EP_CMD_STIM(startLine); break;
						case A2LType.OUT_EP_ONLY_STIM: node = new XCP.A2LXCP_OUT_EP_ONLY_STIM(startLine); break;
						case A2LType.IN_EP_ONLY_DAQ: node = new XCP.A2LXCP_IN_EP_ONLY_DAQ(startLine); break;
						case A2LType.IN_EP_ONLY_EVSERV: node = new XCP.A2LXCP_IN_EP_ONLY_EVSERV(startLine); break;
						case A2LType.IN_EP_RESERR_DAQ_EVSERV: node = new XCP.A2LXCP_IN_EP_RESERR_DAQ_EVSERV(startLine); break;
						case A2LType.XCP_ON_SxI: node = new XCP.A2LXCP_ON_SxI(startLine); break;
						case A2LType.FRAMING: node = new XCP.A2LXCP_FRAMING(startLine); break;
						default: break;
					}
				}

				else if (ifData.Name == A2LC_ASAP1B_CCP)
				{
					switch (nType)
					{						
						case A2LType.TP_BLOB: node = new CCP.A2LCCP_TP_BLOB(startLine); break;
						case A2LType.DEFINED_PAGES: node = new CCP.A2LCCP_DEFINED_PAGES(startLine); break;
						case A2LType.CAN_PARAM: node = new CCP.A2LCCP_CAN_PARAM(startLine); break;
						case A2LType.CHECKSUM: node = new CCP.A2LCCP_CHECKSUM(startLine); break;
						case A2LType.CHECKSUM_PARAM: node = new CCP.A2LCCP_CHECKSUM_PARAM(startLine); break;
						case A2LType.SEED_KEY: node = new CCP.A2LCCP_SEED_KEY(startLine); break;
						case A2LType.SOURCE: node = new CCP.A2LCCP_SOURCE(startLine); break;
						case A2LType.RASTER: node = new CCP.A2LCCP_RASTER(startLine); break;
						case A2LType.EVENT_GROUP: node = new CCP.A2LCCP_EVENT_GROUP(startLine); break;
						case A2LType.QP_BLOB: node = new CCP.A2LCCP_QP_BLOB(startLine); break;
						default: break;
					}
				}

				else if (ifData.Name == A2LC_ASAP1B_KWP2000)
				{
					switch (nType)
					{
						case A2LType.ROUTINE_PARA: node = new KWP.A2LKWP_ROUTINE_PARA(startLine); break;
						case A2LType.PAGE_SWITCH: node = new KWP.A2LKWP_PAGE_SWITCH(startLine); break;
						case A2LType.DIAG_BAUD: node = new KWP.A2LKWP_DIAG_BAUD(startLine); break;
						case A2LType.CHECKSUM: node = new KWP.A2LKWP_CHECKSUM(startLine); break;
						case A2LType.FLASH_COPY: node = new KWP.A2LKWP_FLASH_COPY(startLine); break;
						case A2LType.FLASH: node = new KWP.A2LKWP_FLASH(startLine); break;
						case A2LType.COPY: node = new KWP.A2LKWP_COPY(startLine); break;
						case A2LType.TIME_DEF: node = new KWP.A2LKWP_TIME_DEF(startLine); break;
						case A2LType.ADDRESS: node = new KWP.A2LKWP_ADDRESS(startLine); break;
						case A2LType.CAN: node = new KWP.A2LKWP_CAN(startLine); break;
						case A2LType.K_LINE: node = new KWP.A2LKWP_K_LINE(startLine); break;
						case A2LType.SOURCE: node = new KWP.A2LKWP_SOURCE(startLine); break;
						case A2LType.TP_BLOB: node = new KWP.A2LKWP_TP_BLOB(startLine); break;
						default: break;
					}
				}

				else if (ifData.Name == A2LC_CP_ADDRESS_UPDATE)
				{
					// CANAPE_ADDRESS_UPDATE blocks use classes nested in A2LCANAPE_ADDRESS_UPDATE,
					// not the general CALIBRATION_METHOD or MEMORY_SEGMENT classes.
					switch (nType)
					{
						case A2LType.CALIBRATION_METHOD: node = new A2LCANAPE_ADDRESS_UPDATE.CALIBRATION_METHOD(startLine); break;
						case A2LType.MAP_SYMBOL: node = new A2LCANAPE_ADDRESS_UPDATE.MAP_SYMBOL(startLine); break;
						case A2LType.MEMORY_SEGMENT: node = new A2LCANAPE_ADDRESS_UPDATE.MEMORY_SEGMENT(startLine); break;
						default: break;
					}
				}

				// Any keyword not matched above becomes an unsupported node. This includes every
				// keyword under an IF_DATA whose name is none of the four listed.
				if (node == null)
					node = createUnsupportedNode(parser, parent, startLine, a2lType);

				// Type is set from the parsed keyword after construction, overriding whatever the
				// constructor chose, so shared classes report the keyword that was actually read.
				node.Type = nType;
				// No null check here, unlike the general path below, because the IF_DATA lookup
				// above has already dereferenced parent.
				parent.addChild(node, false);
				return node;
			}
			
			// Outside IF_DATA, each keyword maps to one class regardless of protocol.
			switch (nType)
			{
				case A2LType.MEASUREMENT: node = new A2LMEASUREMENT(startLine); break;
				case A2LType.CHARACTERISTIC: node = new A2LCHARACTERISTIC(startLine); break;
				case A2LType.ANNOTATION: node = new A2LANNOTATION(startLine); break;
				case A2LType.ANNOTATION_TEXT: node = new A2LANNOTATION_TEXT(startLine); break;
				case A2LType.AXIS_PTS: node = new A2LAXIS_PTS(startLine); break;
				case A2LType.AXIS_DESCR: node = new A2LAXIS_DESCR(startLine); break;
				case A2LType.RECORD_LAYOUT: node = new A2LRECORD_LAYOUT(startLine); break;
				case A2LType.FUNCTION: node = new A2LFUNCTION(startLine); break;
				case A2LType.UNIT: node = new A2LUNIT(startLine); break;
				case A2LType.DEF_CHARACTERISTIC: node = new A2LDEF_CHARACTERISTIC(startLine); break;
				case A2LType.REF_CHARACTERISTIC: node = new A2LREF_CHARACTERISTIC(startLine); break;
				case A2LType.REF_MEASUREMENT: node = new A2LREF_MEASUREMENT(startLine); break;
				case A2LType.REF_GROUP: node = new A2LREF_GROUP(startLine); break;
				case A2LType.IN_MEASUREMENT: node = new A2LIN_MEASUREMENT(startLine); break;
				case A2LType.OUT_MEASUREMENT: node = new A2LOUT_MEASUREMENT(startLine); break;
				case A2LType.LOC_MEASUREMENT: node = new A2LLOC_MEASUREMENT(startLine); break;
				case A2LType.SUB_FUNCTION: node = new A2LSUB_FUNCTION(startLine); break;
				case A2LType.COMPU_METHOD: node = new A2LCOMPU_METHOD(startLine); break;
				case A2LType.COMPU_VTAB: node = new A2LCOMPU_VTAB(startLine); break;
				case A2LType.COMPU_VTAB_RANGE: node = new A2LCOMPU_VTAB_RANGE(startLine); break;
				case A2LType.COMPU_TAB: node = new A2LCOMPU_TAB(startLine); break;
				case A2LType.MEMORY_LAYOUT: node = new A2LMEMORY_LAYOUT(startLine); break;
				case A2LType.CALIBRATION_METHOD: node = new A2LCALIBRATION_METHOD(startLine); break;
				case A2LType.CALIBRATION_HANDLE: node = new A2LCALIBRATION_HANDLE(startLine); break;
				case A2LType.MEMORY_SEGMENT: node = new A2LMEMORY_SEGMENT(startLine); break;
				case A2LType.PROJECT: node = new A2LPROJECT(startLine); break;
				case A2LType.HEADER: node = new A2LHEADER(startLine); break;
				case A2LType.MODULE: node = new A2LMODULE(startLine); break;
				case A2LType.A2ML: node = new A2LA2ML(startLine); break;
				case A2LType.MOD_PAR: node = new A2LMOD_PAR(startLine); break;
				case A2LType.MOD_COMMON: node = new A2LMOD_COMMON(startLine); break;
				case A2LType.DEPENDENT_CHARACTERISTIC: node = new A2LDEPENDENT_CHARACTERISTIC(startLine); break;
				case A2LType.VIRTUAL_CHARACTERISTIC: node = new A2LVIRTUAL_CHARACTERISTIC(startLine); break;
				case A2LType.VIRTUAL: node = new A2LVIRTUAL(startLine); break;
				case A2LType.VAR_CRITERION: node = new A2LVAR_CRITERION(startLine); break;
				case A2LType.VAR_CHARACTERISTIC: node = new A2LVAR_CHARACTERISTIC(startLine); break;
				case A2LType.VAR_ADDRESS: node = new A2LVAR_ADDRESS(startLine); break;
				case A2LType.VAR_FORBIDDEN_COMB: node = new A2LVAR_FORBIDDEN_COMB(startLine); break;
				case A2LType.USER_RIGHTS: node = new A2LUSER_RIGHTS(startLine); break;
				case A2LType.GROUP: node = new A2LGROUP(startLine); break;
				case A2LType.SUB_GROUP: node = new A2LSUB_GROUP(startLine); break;
				case A2LType.FUNCTION_LIST: node = new A2LFUNCTION_LIST(startLine); break;
				case A2LType.FORMULA: node = new A2LFORMULA(startLine); break;
				case A2LType.FIX_AXIS_PAR_LIST: node = new A2LFIX_AXIS_PAR_LIST(startLine); break;
				case A2LType.FRAME: node = new A2LFRAME(startLine); break;
				case A2LType.BIT_OPERATION: node = new A2LBIT_OPERATION(startLine); break;
				case A2LType.VARIANT_CODING: node = new A2LVARIANT_CODING(startLine); break;
				case A2LType.IF_DATA: node = new A2LIF_DATA(startLine); break;
				case A2LType.TYPEDEF_STRUCTURE: node = new A2LTYPEDEF_STRUCTURE(startLine); break;
				case A2LType.STRUCTURE_COMPONENT: node = new A2LSTRUCTURE_COMPONENT(startLine); break;
				case A2LType.TYPEDEF_BLOB: node = new A2LTYPEDEF_BLOB(startLine); break;
				case A2LType.TYPEDEF_MEASUREMENT: node = new A2LTYPEDEF_MEASUREMENT(startLine); break;
				case A2LType.TYPEDEF_AXIS: node = new A2LTYPEDEF_AXIS(startLine); break;
				case A2LType.TYPEDEF_CHARACTERISTIC: node = new A2LTYPEDEF_CHARACTERISTIC(startLine); break;
				case A2LType.BLOB: node = new A2LBLOB(startLine); break;
				case A2LType.INSTANCE: node = new A2LINSTANCE(startLine); break;
				case A2LType.OVERWRITE: node = new A2LOVERWRITE(startLine); break;
				case A2LType.TRANSFORMER: node = new A2LTRANSFORMER(startLine); break;
				case A2LType.TRANSFORMER_IN_OBJECTS: node = new A2LTRANSFORMER_IN_OBJECTS(startLine); break;
				case A2LType.TRANSFORMER_OUT_OBJECTS: node = new A2LTRANSFORMER_OUT_OBJECTS(startLine); break;
				case A2LType.AR_COMPONENT: node = new A2LAR_COMPONENT(startLine); break;
				default: break;
			}

			// Unmatched keywords are kept as unsupported nodes here as well.
			if (node == null)
				node = createUnsupportedNode(parser, parent, startLine, a2lType);
			
			node.Type = nType;

			if (parent != null)
				parent.addChild(node, false);

			return node;
		}

		/// <summary>
		/// Name lookup with exact, case-sensitive ordinal comparison; the overload below sets the
		/// search order.
		/// </summary>
		public T findNode<T>(string name) where T : A2LNODE { return findNode<T>(name, StringComparison.Ordinal); }

		/// <summary>
		/// Finds the deepest node whose StartLine to EndLine range contains line. A node with
		/// StartLine below zero, such as a copy, is skipped together with its whole subtree.
		/// </summary>
		public A2LNODE findNode(int line)
		{
			if (StartLine < 0 || line < StartLine || line > EndLine)
				return null;

			// A leaf whose range contains the line is the answer.
			if (Childs == null)
				return this;

			// Children are tried in order, and the first hit wins. If the line falls inside this
			// node but outside every child, for example on a line between two children, the result
			// is null rather than this node.
			foreach (A2LNODE node in Childs)
			{
				A2LNODE an = node.findNode(line);
				if (an != null)
					return an;
			}

			return null;
		}

		/// <summary>
		/// Checks this node first, then its descendants in depth-first pre-order through
		/// enumChildNodes, and returns the first one whose Name matches. With OrdinalIgnoreCase, a
		/// node named "Rpm" is found when "RPM" is asked for. Returns null when nothing matches.
		/// </summary>
		public T findNode<T>(string name, StringComparison comparison) where T : A2LNODE
		{
			if (this is T && Name.Equals(name, comparison))
				return this as T;

			foreach (T an in enumChildNodes<T>())
			{
				if (an.Name.Equals(name, comparison))
					return an;
			}

			return default(T);
		}

		/// <summary>
		/// Returns the first child of type T. With recursive set, the search goes depth-first
		/// rather than level by level. For children [A, B], where B is a T and A has a T
		/// descendant, A's descendant is returned, because A's subtree is searched before B is
		/// looked at.
		/// </summary>
		public T getNode<T>(bool recursive) where T : A2LNODE
		{
			if (Childs == null)
				return default(T);

			for (int i = 0; i < Childs.Count; i++)
			{
				A2LNODE n = Childs[i];
				// A matching child is returned without looking into its own subtree.
				if (n is T) return (T)n;
				else if (recursive)
				{
					T cn = n.getNode<T>(recursive);
					if (cn != null) return cn;
				}
			}
			return default(T);
		}

		/// <summary>
		/// Collects matches in pre-order, adding each child before its subtree. Unlike getNode,
		/// recursive mode also searches below a matching child, so nested T nodes all appear. The
		/// result is a new list, empty when there are no children.
		/// </summary>
		public List<T> getNodeList<T>(bool recursive = false) where T : A2LNODE
		{
			List<T> list = new List<T>();

			if (Childs == null)
				return list;

			for (int i = 0; i < Childs.Count; i++)
			{
				A2LNODE n = Childs[i];
				if (n is T) list.Add((T)n);
				if (recursive) list.AddRange(n.getNodeList<T>(recursive));
			}
			return list;
		}

		/// <summary>
		/// Lazily yields every descendant of type T in pre-order, excluding this node. Each level
		/// runs its own nested iterator. Changing a visited Childs list during enumeration makes
		/// the list's enumerator throw InvalidOperationException.
		/// </summary>
		public IEnumerable<T> enumChildNodes<T>() where T : A2LNODE
		{
			if (Childs != null)
			{
				foreach (A2LNODE child in Childs)
				{
					T t = child as T;
					if (t != null)
						yield return t;

					// Descendants of non-matching children are still visited, so a T below a node
					// of another type is found.
					foreach (T subChild in child.enumChildNodes<T>())
						yield return subChild;
				}
			}
		}

		/// <summary>
		/// Walks up from Parent without testing this node itself. Returns the nearest ancestor of
		/// type T, or null when the root is passed first.
		/// </summary>
		public T getParent<T>() where T : A2LNODE
		{
			A2LNODE p = Parent;
			while (p != null && !(p is T))
				p = p.Parent;
			return p as T;
		}

		/// <summary>
		/// Comparison for sorting by address. Only A2LCONVERSION_REF nodes supply an address; all
		/// others take uint.MaxValue, so they sort after every addressed node and compare equal to
		/// each other. Address 0x1000 against a GROUP node gives a negative result.
		/// </summary>
		public static int sortByAddress(A2LNODE x, A2LNODE y)
		{
			if (x == y)
				return 0;

			uint xAddress = uint.MaxValue;
			uint yAddress = uint.MaxValue;

			if (x is A2LCONVERSION_REF)
				xAddress = ((A2LCONVERSION_REF)x).Address;
			
			if (y is A2LCONVERSION_REF)
				yAddress = ((A2LCONVERSION_REF)y).Address;

			return xAddress.CompareTo(yAddress);
		}

		/// <summary>
		/// Case-insensitive name order. An AXIS_DESCR in either argument makes the result 0, so
		/// such nodes compare equal to every node.
		/// </summary>
		public static int sortByName(A2LNODE x, A2LNODE y)
		{
			if (x == y || x.Type == A2LType.AXIS_DESCR || y.Type == A2LType.AXIS_DESCR)
				return 0;

			return string.Compare(x.Name, y.Name, true);
		}

		/// <summary>
		/// Orders by A2LType enum value first, then characteristics by CharType, then by name
		/// through sortByName.
		/// </summary>
		public static int sortByTypeAndName(A2LNODE x, A2LNODE y)
		{
			if (x == y || x.Type == A2LType.AXIS_DESCR || y.Type == A2LType.AXIS_DESCR)
				return 0;

			int comp = x.Type.CompareTo(y.Type);
			if (comp != 0) return comp;

			// Reached only when both types are equal, so y has the same Type as x and both casts
			// apply to characteristics.
			if (x.Type == A2LType.CHARACTERISTIC && x.Type == A2LType.CHARACTERISTIC)
			{
				A2LCHARACTERISTIC cx = (A2LCHARACTERISTIC)x;
				A2LCHARACTERISTIC cy = (A2LCHARACTERISTIC)y;

				comp = cx.CharType.CompareTo(cy.CharType);
				if (comp != 0) return comp;
			}

			return sortByName(x, y);
		}

		/// <summary>
		/// Address first through sortByAddress, then name as tie-breaker, so nodes without an
		/// address end up last, in name order.
		/// </summary>
		public static int sortByAddressAndName(A2LNODE x, A2LNODE y)
		{
			if (x == y || x.Type == A2LType.AXIS_DESCR || y.Type == A2LType.AXIS_DESCR)
				return 0;

			int comp = sortByAddress(x, y);
			if (comp != 0) return comp;


			return sortByName(x, y);
		}

		/// <summary>
		/// Resolves a conversion name to its method. A null, empty or NO_COMPU_METHOD name gives
		/// the shared default method without touching the dictionary. A name missing from the
		/// dictionary gives the shared replacement method. compuMethodDict must be non-null
		/// whenever a real name is passed.
		/// </summary>
		protected static void getCompuMethod(IDictionary<string, A2LCOMPU_METHOD> compuMethodDict, string conversionName, out A2LCOMPU_METHOD compuMethod)
		{
			if (string.IsNullOrEmpty(conversionName) || conversionName == NoCompuMethod)
			{
				compuMethod = A2LCOMPU_METHOD.mDefaultCompuMethod;
				return;
			}

			compuMethodDict.TryGetValue(conversionName, out compuMethod);
			// TryGetValue sets compuMethod to null when the key is missing, and that is the case
			// this check catches.
			if (compuMethod == null)
				compuMethod = A2LCOMPU_METHOD.mReplaceCompuMethod;
		}

		/// <summary>
		/// Appends at most mMaxTTText characters and marks text that was cut. A 1500-character text
		/// adds its first 1024 characters plus the trim marker, while a 1024-character text is
		/// added whole without it. Null or empty text adds nothing.
		/// </summary>
		protected static void addMaxText(StringBuilder sb, string text)
		{
			if (!string.IsNullOrEmpty(text))
			{
				int len = text.Length;
				sb.Append(text.Substring(0, Math.Min(len, mMaxTTText)));
				if (len > mMaxTTText)
					sb.Append(mTrimStr);
			}
		}

		/// <summary>
		/// Builds multi-line display text from several sections: the trimmed description, extra
		/// text supplied through the project, and the first annotation's label and text. It adds
		/// the memory segment for record-layout nodes and, optionally, the user Tag. Each section
		/// starts with line breaks, so a non-empty result begins with a newline. Any exception is
		/// swallowed, and whatever was built by then is returned.
		/// </summary>
		protected string getDescriptionAndAnnotation(string description, bool addUserObjects, int maxLines)
		{
			StringBuilder sb = new StringBuilder();

			try
			{
				string desc = (string.IsNullOrEmpty(description)) ? string.Empty : description.Trim();
				if (!string.IsNullOrEmpty(desc))
					sb.Append("\n" + desc);

				var project = this.getParent<A2LPROJECT>();
				if (project != null)
				{
					// Lets the project's listeners add their own text for this node.
					string add = project.RaiseGetAdditiveDescription(this);
					if (!string.IsNullOrEmpty(add))
						sb.Append("\n\n" + add);
				}

				// Only the first direct ANNOTATION child and its first ANNOTATION_TEXT are shown.
				A2LANNOTATION annotation = getNode<A2LANNOTATION>(false);
				if (annotation != null)
				{
					if (!string.IsNullOrEmpty(annotation.Label))
					{
						string anno = annotation.Label;
						sb.Append("\n\n" + Properties.Resources.strAnnotationLabel + "\n");
						addMaxText(sb, anno);
					}

					var a2lAText = annotation.getNode<A2LANNOTATION_TEXT>(false);
					if (a2lAText != null)
					{
						string anno = a2lAText.Text.getTrimmedText(80);
						if (!string.IsNullOrEmpty(anno))
						{
							sb.Append("\n\n" + Properties.Resources.strAnnotationText + "\n");
							addMaxText(sb, anno);
						}
					}
				}

				// Only nodes deriving from A2LRECORD_LAYOUT_REF can name the memory segment that
				// contains them.
				A2LRECORD_LAYOUT_REF rec = this as A2LRECORD_LAYOUT_REF;
				if (rec != null)
				{
					var rs = rec.getMemorySegment();
					if (rs != null)
						sb.Append("\n\nContained in:\n" + rs.toUserDescriptrion());
				}
				
				// A Tag whose ToString returns null or empty is shown as not available rather than
				// being left out.
				if (addUserObjects && Tag != null)
				{
					string userdata = Tag.ToString();
					if (string.IsNullOrEmpty(userdata))
						sb.Append("\n\nUserdata: not available");
					else
					{
						sb.Append("\n\nUserdata:\n");
						addMaxText(sb, userdata);
					}
				}

				string str = sb.ToString();

				// lastNewline starts at -1, so the first search begins at index 0.
				int lastNewline = -1;
				int i = 0;
				// Counts up to maxLines line breaks; if that many exist, i ends equal to maxLines
				// and lastNewline holds the last one counted. With maxLines 2 and the text
				// "\nA\n\nB", breaks at 0 and 2 are found, and the text becomes "\nA\n" followed
				// by the trim marker.
				for (; i < maxLines; i++)
				{
					int n = str.IndexOf('\n', lastNewline + 1);
					// No further break means the text has fewer than maxLines breaks and is kept
					// whole.
					if (n == -1) break;
					lastNewline = n;
				}
				
				// Cutting keeps the last counted line break and drops everything after it. With
				// maxLines zero or less, the loop never runs and lastNewline stays -1, so the
				// whole text is replaced by the trim marker alone.
				if (i >= maxLines)
				{
					sb.Length = lastNewline + 1;
					sb.Append(mTrimStr);
				}
			}
			catch { }

			return sb.ToString();
		}

		/// <summary>
		/// Number of ancestors: 0 for a root, 1 for its direct children, and so on; getIndent
		/// builds indentation from this count.
		/// </summary>
		public int getNodeDepth()
		{
			A2LNODE node = Parent;
			int iLevel = 0;
			
			while (node != null)
			{
				node = node.Parent;
				iLevel++;
			}
			return iLevel;
		}

		/// <summary>
		/// Base nodes reference nothing; subclasses with references override this.
		/// </summary>
		public virtual IEnumerable<A2LNODE> getRefNodes()
		{
			yield break;
		}

		public virtual IEnumerable<A2LREFBASE> getRefFunctions()
		{
			yield break;
		}

		/// <summary>
		/// Builds the path of Names from the root down to this node, joined by delimiter. A node X
		/// under module M under project P gives "P/M/X" for '/'. Each name is inserted at the front
		/// while walking up, and the single trailing delimiter is removed at the end.
		/// </summary>
		public string getContext(char delimiter)
		{
			StringBuilder sb = new StringBuilder();
			A2LNODE n = this;
			while (n != null)
			{
				sb.Insert(0, n.Name + delimiter);
				n = n.Parent;
			}

			if (sb.Length > 0)
				sb.Remove(sb.Length-1, 1);

			return sb.ToString();
		}

		/// <summary>
		/// Distinct runtime classes of all descendants, not including this node's own class. The
		/// HashSet removes duplicates, and the array order follows the set's enumeration rather
		/// than any sort.
		/// </summary>
		internal Type[] getTypes()
		{
			System.Collections.Generic.HashSet<Type> list = new System.Collections.Generic.HashSet<Type>();

			foreach (A2LNODE node in enumChildNodes<A2LNODE>())
				list.Add(node.GetType());

			var k = new Type[list.Count];
			list.CopyTo(k, 0);
			return k;
		}

		/// <summary>
		/// Indentation for writing a node: one unit per ancestor, plus one more for data lines
		/// inside the node. The unit is two spaces when the WriterIndent setting is 0 and a tab
		/// otherwise. A node at depth 2 with forData gets three units.
		/// </summary>
		internal static string getIndent(A2LNODE node, bool forData)
		{
			StringBuilder sb = new StringBuilder();
			string tabChar = ((int)Properties.Settings.Default.WriterIndent == 0) ? "  " : "\t";
			if (forData)
				sb.Append(tabChar);

			for (int i = node.getNodeDepth() - 1; i >= 0; i--)
				sb.Append(tabChar);

			return sb.ToString();
		}

		/// <summary>
		/// Detaches node from its parent and, for some types, cleans the project's lookup tables
		/// and references. Returns true only when the parent's child list actually held the node. A
		/// null node, or one without a parent or Childs, gives false. Only named nodes whose direct
		/// parent is a MODULE reach the cleanup below.
		/// </summary>
		public static bool deleteFromModel(A2LNODE node)
		{
			// The Removed event can still reach the project because List.Remove leaves node's own
			// Parent link unchanged.
			bool res = node?.Parent?.Childs?.Remove(node) == true;
			if (res)
				node.getParent<A2LPROJECT>()?.raiseModelChangedEvent(A2LChangedType.Removed, node);

			A2LNAMEDNODE namedNode = node as A2LNAMEDNODE;
			A2LMODULE module = node?.Parent as A2LMODULE;
			if (namedNode == null || module == null)
				return res;

			// project is dereferenced without a check from here on, so the module has to sit under
			// a project.
			A2LPROJECT project = module.getParent<A2LPROJECT>();
			//main project - remove from functions
			void removeFromReferences()
			{
				// removeFromReferences strips namedNode from every A2LREFERENCE below each
				// function in FuncDict and each group in GroupDict.
				foreach (A2LREFBASE func in project.FuncDict.Values)
				{
					foreach (A2LREFERENCE rf in func.enumChildNodes<A2LREFERENCE>())
						rf.deleteNode(namedNode);
				}
				foreach (A2LREFBASE grp in project.GroupDict.Values)
				{
					foreach (A2LREFERENCE rf in grp.enumChildNodes<A2LREFERENCE>())
						rf.deleteNode(namedNode);
				}
			}
			// Cleanup depends on the type; any other type is only detached from its parent.
			switch (namedNode.Type)
			{
				case A2LType.FUNCTION:
					// Matching entries are found by value and copied with ToList first, because
					// removing from DefFunctionDict while enumerating it would throw.
					foreach (var k in project.DefFunctionDict.Where((x) => (object)x.Value == namedNode).ToList())
						project.DefFunctionDict?.Remove(k.Key);
					project.FuncDict.Remove(namedNode.Name);
					// Other functions' SUB_FUNCTION lists drop this function. This case does not
					// call removeFromReferences.
					foreach (A2LREFBASE func in project.FuncDict.Values)
						foreach (A2LSUB_FUNCTION rf in func.enumChildNodes<A2LSUB_FUNCTION>())
							rf.deleteNode(namedNode);
					break;

				// Axes that used this measurement as input quantity lose it. InputQuantity is set
				// to null on each AXIS_DESCR directly under a characteristic, and on each AXIS_PTS
				// whose RefMeasurement is this node.
				case A2LType.MEASUREMENT:
					//is measurement in reference objects referenced?
					foreach (var o in project.CharDict.Values)
					{
						A2LCHARACTERISTIC characteristic = o as A2LCHARACTERISTIC;
						if (characteristic != null)
						{
							foreach (A2LAXIS_DESCR axis in characteristic.getNodeList<A2LAXIS_DESCR>(false))
							{
								if (axis.RefMeasurement == node)
									axis.InputQuantity = null;
							}
							continue;
						}
						A2LAXIS_PTS axisPts = o as A2LAXIS_PTS;
						if (axisPts != null)
						{
							if (axisPts.RefMeasurement == node)
								axisPts.InputQuantity = null;
						}
					}
					// removed only now, so RefMeasurement above still resolves the name
					project.MeasDict.Remove(namedNode.Name);

					removeFromReferences();
					break;

				// AXIS_PTS entries live in CharDict next to characteristics, so they are removed
				// from there by name.
				case A2LType.AXIS_PTS:
					project.CharDict.Remove(namedNode.Name);
					project.DefFunctionDict?.Remove(node as A2LRECORD_LAYOUT_REF);

					//is referenced in charactersitic?
					foreach (var o in project.CharDict.Values.Where((x) =>
					{
						A2LCHARACTERISTIC ch = x as A2LCHARACTERISTIC;
						return ch != null && ch.CharType >= CHAR_TYPE.CURVE;
					}).ToList())
					{
						foreach (A2LAXIS_DESCR axis in o.enumChildNodes<A2LAXIS_DESCR>())
						{
							if (axis.AxisPtsRef == node.Name)
							{
								deleteFromModel(o);
								// The characteristic is already deleted, so its remaining axes are
								// not checked.
								break;
							}
						}
					}

					removeFromReferences();
					break;

				case A2LType.CHARACTERISTIC:
					project.CharDict.Remove(namedNode.Name);
					project.DefFunctionDict?.Remove(node as A2LRECORD_LAYOUT_REF);

					// Only CURVE characteristics trigger this scan. It clears CurveAxisRef on
					// every direct AXIS_DESCR of other characteristics whose RefCurveAxisRef is
					// this node.
					if (((A2LCHARACTERISTIC)node).CharType == CHAR_TYPE.CURVE)
					{
						//is referenced in axis_descr?
						foreach (var o in project.CharDict.Values)
						{
							A2LCHARACTERISTIC characteristic = o as A2LCHARACTERISTIC;
							if (characteristic != null)
							{
								foreach (A2LAXIS_DESCR axis in characteristic.getNodeList<A2LAXIS_DESCR>(false))
								{
									if (axis.RefCurveAxisRef == node)
										axis.CurveAxisRef = null;
								}
							}
						}
					}

					// Deleted characteristics and axis points are then also removed from function
					// and group references.
					removeFromReferences();
					break;
			}
			// The result reflects only the removal from the parent, not the cleanup above.
			return res;
		}
		#endregion
	}
}
