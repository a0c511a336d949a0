namespace bravelia.Diagnose.ODX
{
    /// <summary>
    /// ODX BASE-DATA-TYPE; each unsigned type is even, its signed partner the next odd value.
    /// </summary>
    public enum BaseDataType
    {
        A_UINT8,
        A_INT8,
        A_UINT16,
        A_INT16,
        A_UINT32,
        A_INT32,
        A_UINT64,
        A_INT64,
        A_FLOAT32,
        A_FLOAT64,
        A_ASCIISTRING,
        A_UTF8STRING,
        A_UNICODE2STRING,
        A_BYTEFIELD,
    }

    /// <summary>
    /// COMPU-METHOD CATEGORY ('-' in ODX is '_' here).
    /// </summary>
    public enum CMCategory
    {
        IDENTICAL,
        LINEAR,
        SCALE_LINEAR,
        TEXTTABLE,
        COMPUCODE,
        TAB_INTP,
        RAT_FUNC,
        SCALE_RAT_FUNC,
    }

    /// <summary>
    /// MIN-MAX-LENGTH-TYPE TERMINATION ('-' in ODX is '_' here).
    /// </summary>
    public enum TerminationType
    {
        END_OF_PDU,
        ZERO,
        HEX_FF,
    }

    /// <summary>
    /// SCALE-CONSTR VALIDITY ('-' in ODX is '_' here).
    /// </summary>
    public enum ValidType
    {
        VALID = 0,
        NOT_VALID,
        NOT_DEFINED,
        NOT_AVAILABLE,
    }

    /// <summary>
    /// DIAG-SERVICE ADDRESSING ('-' in ODX is '_' here).
    /// </summary>
    public enum AddressingType
    {
        PHYSICAL = 0,
        FUNCTIONAL,
        FUNCTIONAL_OR_PHYSICAL,
    }

    /// <summary>
    /// DATAFORMAT SELECTION ('-' in ODX is '_' here).
    /// </summary>
    public enum DataFormatType
    {
        INTEL_HEX,
        MOTOROLA_S,
        BINARY,
        USER_DEFINED,
    }

    /// <summary>
    /// VEHICLE-CONNECTOR-PIN TYPE.
    /// </summary>
    public enum PinType
    {
        HI,
        LOW,
        K,
        L,
        TX,
        RX,
        PLUS,
        MINUS,
        SINGLE,
    }

    /// <summary>
    /// SYSTEM parameter SYSPARAM.
    /// </summary>
    public enum SysParmType
    {
        TIMESTAMP,
        TESTERID,
        USERID,
        CENTURY,
        YEAR,
        MONTH,
        DAY,
        HOUR,
        MINUTE,
        SECOND,
        TIMEZONE,
    }

    /// <summary>
    /// DATABLOCK TYPE; UNKNOWN for any other text.
    /// </summary>
    public enum DataBlockType
    {
        BOOT,
        CODE,
        DATA,
        UNKNOWN,
    }
}
