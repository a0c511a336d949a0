namespace bravelia.ASAP2
{
	/// <summary>
	/// ASAP2 keywords of the nodes in the model. The order is the order sortByTypeAndName uses:
	/// project level first, then module content, then the IF_DATA keywords. NotSet is what an
	/// unknown keyword parses into, so it never selects a node class.
	/// </summary>
	public enum A2LType
	{
		NotSet = 0,
		PROJECT,
		HEADER,
		MODULE,
		A2ML,
		MOD_PAR,
		MOD_COMMON,
		IF_DATA,
		MEMORY_SEGMENT,
		MEMORY_LAYOUT,
		CALIBRATION_METHOD,
		CALIBRATION_HANDLE,
		USER_RIGHTS,
		VARIANT_CODING,
		VAR_CRITERION,
		VAR_CHARACTERISTIC,
		VAR_ADDRESS,
		VAR_FORBIDDEN_COMB,
		CHARACTERISTIC,
		AXIS_PTS,
		AXIS_DESCR,
		FIX_AXIS_PAR_LIST,
		DEPENDENT_CHARACTERISTIC,
		VIRTUAL_CHARACTERISTIC,
		MEASUREMENT,
		BIT_OPERATION,
		VIRTUAL,
		BLOB,
		INSTANCE,
		OVERWRITE,
		TYPEDEF_STRUCTURE,
		STRUCTURE_COMPONENT,
		TYPEDEF_BLOB,
		TYPEDEF_MEASUREMENT,
		TYPEDEF_AXIS,
		TYPEDEF_CHARACTERISTIC,
		TRANSFORMER,
		TRANSFORMER_IN_OBJECTS,
		TRANSFORMER_OUT_OBJECTS,
		COMPU_METHOD,
		FORMULA,
		COMPU_TAB,
		COMPU_VTAB,
		COMPU_VTAB_RANGE,
		RECORD_LAYOUT,
		UNIT,
		FRAME,
		FUNCTION,
		DEF_CHARACTERISTIC,
		REF_CHARACTERISTIC,
		IN_MEASUREMENT,
		OUT_MEASUREMENT,
		LOC_MEASUREMENT,
		SUB_FUNCTION,
		GROUP,
		REF_MEASUREMENT,
		SUB_GROUP,
		REF_GROUP,
		FUNCTION_LIST,
		ANNOTATION,
		ANNOTATION_TEXT,
		AR_COMPONENT,
		// IF_DATA: XCP
		PROTOCOL_LAYER,
		SEGMENT,
		CHECKSUM,
		PAGE,
		ADDRESS_MAPPING,
		PAG,
		PGM,
		SECTOR,
		DAQ,
		DAQ_LIST,
		PREDEFINED,
		ODT,
		EVENT,
		DAQ_EVENT,
		AVAILABLE_EVENT_LIST,
		DEFAULT_EVENT_LIST,
		CONSISTENCY_EVENT_LIST,
		STIM,
		TIMESTAMP_SUPPORTED,
		MIN_CYCLE_TIME,
		CORE_LOAD_MAX,
		CORE_LOAD_EP,
		BUFFER_RESERVE,
		BUFFER_RESERVE_EVENT,
		DAQ_MEMORY_CONSUMPTION,
		DAQ_PACKED_MODE,
		CPU_LOAD_CONSUMPTION_DAQ,
		CPU_LOAD_CONSUMPTION_STIM,
		CPU_LOAD_CONSUMPTION_QUEUE,
		CPU_LOAD_CONSUMPTION_QUEUE_STIM,
		ODT_ENTRY_SIZE_FACTOR_TABLE,
		ECU_STATES,
		STATE,
		MEMORY_ACCESS,
		TIME_CORRELATION,
		CLOCK,
		TIMESTAMP_CHARACTERIZATION,
		XCP_ON_CAN,
		CAN_FD,
		DAQ_LIST_CAN_ID,
		EVENT_CAN_ID_LIST,
		XCP_ON_TCP_IP,
		XCP_ON_UDP_IP,
		XCP_ON_USB,
		DAQ_LIST_USB_ENDPOINT,
		OUT_EP_CMD_STIM,
		OUT_EP_ONLY_STIM,
		IN_EP_ONLY_DAQ,
		IN_EP_ONLY_EVSERV,
		IN_EP_RESERR_DAQ_EVSERV,
		XCP_ON_SxI,
		FRAMING,
		// IF_DATA: CCP
		TP_BLOB,
		CAN_PARAM,
		CHECKSUM_PARAM,
		DEFINED_PAGES,
		SEED_KEY,
		SOURCE,
		QP_BLOB,
		RASTER,
		EVENT_GROUP,
		// IF_DATA: KWP2000
		KP_BLOB,
		DP_BLOB,
		ROUTINE_PARA,
		PAGE_SWITCH,
		DIAG_BAUD,
		FLASH_COPY,
		FLASH,
		COPY,
		TIME_DEF,
		ADDRESS,
		CAN,
		K_LINE,
		// IF_DATA: CANAPE_ADDRESS_UPDATE
		MAP_SYMBOL,
	}

	/// <summary>
	/// Kind of change reported by the project's model changed event.
	/// </summary>
	public enum A2LChangedType
	{
		None,
		Added,
		Changed,
		Removed,
	}

	/// <summary>
	/// Characteristic types; every type from CURVE on has axes.
	/// </summary>
	public enum CHAR_TYPE
	{
		VALUE,
		VAL_BLK,
		ASCII,
		CURVE,
		MAP,
		CUBOID,
		CUBE_4,
		CUBE_5,
	}

	public enum AXIS_TYPE
	{
		STD_AXIS,
		FIX_AXIS,
		COM_AXIS,
		RES_AXIS,
		CURVE_AXIS,
	}

	/// <summary>
	/// Addressing of table values or axis points: direct or through a pointer of the given width.
	/// </summary>
	public enum ADDR_TYPE
	{
		DIRECT,
		PBYTE,
		PWORD,
		PLONG,
		PLONGLONG,
	}

	public enum INDEX_MODE
	{
		UNDEFINED = 0,
		NotSet = 0,
		ROW_DIR,
		COLUMN_DIR,
		ALTERNATE_CURVES,
		ALTERNATE_WITH_X,
		ALTERNATE_WITH_Y,
	}

	public enum INDEX_ORDER
	{
		INDEX_INCR,
		INDEX_DECR,
	}

	public enum MONOTONY_TYPE
	{
		NotSet = 0,
		MON_DECREASE,
		MON_INCREASE,
		STRICT_DECREASE,
		STRICT_INCREASE,
		MONOTONOUS,
		STRICT_MON,
		NOT_MON,
	}

	public enum DEPOSIT_TYPE
	{
		NotSet = 0,
		ABSOLUTE,
		DIFFERENCE,
	}

	public enum DATA_SIZE
	{
		BYTE,
		WORD,
		LONG,
	}

	/// <summary>
	/// Program type of a MEMORY_SEGMENT.
	/// </summary>
	public enum MEMORYPRG_TYPE
	{
		NONE = 0,
		UNKNOWN,
		CALIBRATION,
		CALIBRATION_VARIABLES,
		CODE,
		DATA,
		EXCLUDE_FROM_FLASH,
		OFFLINE_DATA,
		RESERVED,
		SERAM,
		VARIABLES,
	}

	public enum MEMORY_TYPE
	{
		EEPROM,
		EPROM,
		FLASH,
		RAM,
		ROM,
		REGISTER,
		NOT_IN_ECU,
	}

	public enum MEMORY_ATTRIBUTE
	{
		INTERN,
		EXTERN,
	}

	/// <summary>
	/// Program type of a MEMORY_LAYOUT.
	/// </summary>
	public enum PRG_TYPE
	{
		PRG_CODE,
		PRG_DATA,
		PRG_RESERVED,
	}

	public enum UNIT_TYPE
	{
		DERIVED,
		EXTENDED_SI,
	}

	public enum CONVERSION_TYPE
	{
		IDENTICAL,
		FORM,
		LINEAR,
		RAT_FUNC,
		TAB_INTP,
		TAB_NOINTP,
		TAB_VERB,
	}

	public enum CALIBRATION_ACCESS
	{
		CALIBRATION,
		NO_CALIBRATION,
		NOT_IN_MCD_SYSTEM,
		OFFLINE_CALIBRATION,
	}

	/// <summary>
	/// Text encoding of ASCII characteristics; Default means none was given.
	/// </summary>
	public enum EncodingType
	{
		Default = 0,
		ASCII,
		UTF8,
		UTF16,
		UTF32,
	}

	/// <summary>
	/// Scaling unit codes of MAX_REFRESH (value = code of the standard); NotSet means no
	/// MAX_REFRESH was given.
	/// </summary>
	public enum ScalingUnits
	{
		NotSet = -1,
		/// <summary>1 µs</summary>
		UNIT_1 = 0,
		/// <summary>10 µs</summary>
		UNIT_10 = 1,
		/// <summary>100 µs</summary>
		UNIT_100 = 2,
		/// <summary>1 ms</summary>
		UNIT_1000 = 3,
		/// <summary>10 ms</summary>
		UNIT_10_TO_THE_4_TH = 4,
		/// <summary>100 ms</summary>
		UNIT_10_TO_THE_5_TH = 5,
		/// <summary>1 s</summary>
		UNIT_10_TO_THE_6_TH = 6,
		/// <summary>10 s</summary>
		UNIT_10_TO_THE_7_TH = 7,
		UNIT_1_MINUTE = 8,
		UNIT_1_HOUR = 9,
		UNIT_1_DAY = 10,
		ANGULAR_DEGREES = 100,
		REVOLUTIONS_360 = 101,
		CYCLE_720 = 102,
		CYLINDER_SEGMENT = 103,
		WHEN_FRAME_AVAILABLE = 998,
		ALWAYS_IF_NEW_VALUE = 999,
		NON_DETERMINISTIC = 1000,
	}

	public enum TriggerType
	{
		ON_CHANGE,
		ON_USER_REQUEST,
	}

	/// <summary>
	/// Memory page of a control unit.
	/// </summary>
	public enum ECUPage
	{
		NotSet = 0,
		RAM,
		Flash,
	}
}
