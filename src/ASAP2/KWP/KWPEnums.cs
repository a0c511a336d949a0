using System;

namespace bravelia.ASAP2.KWP
{
    /// <summary>
    /// K-line stimulation; the names carry a leading '_' so that 5Baud is a valid name.
    /// </summary>
    public enum KWP_STIMULATION_MODE { NotSet = 0, _WuP, _5Baud }

    public enum KWP_FLASH_RESULT { RequestRoutineResults, StartRoutine, CodedResult }

    public enum KWP_COPY_MODE { RAM_InitByECU, RAM_InitByTool }

    public enum KWP_FLASH_MODE { NOFLASHBACK, AUTOFLASHBACK, TOOLFLASHBACK }

    public enum KWP_PAGE_SWITCH_MODE { ESCAPE_CODE, LOCAL_ROUTINE }

    public enum KWP_MEASUREMENT_MODE { ADDRESSMODE, BLOCKMODE }

    /// <summary>
    /// NotSet must stay the lowest value: a QP_BLOB with a physical layer above it uses the long
    /// layout. KLINE_CAN is written KLINE+CAN in the file.
    /// </summary>
    public enum KWP_PHYSICAL_LAYER { NotSet = 0, KLINE, CAN, KLINE_CAN }

    public enum KWP_VERSION { NotSet = 0, VDA_1996 }

    [Flags]
    public enum KWP_DATA_ACCESS_FLAGS { ReadData = 1, VerifyCode = 2, ReadCode = 4, RWOnlyOnActivePage = 8 }

    public enum AddressLocation { INTERN, EXTERN }
}
