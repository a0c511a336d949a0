using System;

namespace bravelia.ASAP2.XCP
{
    /// <summary>
    /// Block transfer modes of COMMUNICATION_MODE_SUPPORTED (STANDARD = no block mode), combined
    /// with |. Not marked [Flags]: Mono then names 1 "STANDARD, SLAVE", so parseEnum would not
    /// find SLAVE.
    /// </summary>
    public enum XCP_BLOCK_MODE { NotSet = 0, SLAVE = 1, MASTER = 2, INTERLEAVED = 4, STANDARD = 0 }

    /// <summary>
    /// Timestamp and time cycle units (the XCP TIMESTAMP_UNIT codes).
    /// </summary>
    public enum XCP_TIMESTAMP_RESOLUTION : byte
    {
        _1NS = 0, _10NS, _100NS, _1US, _10US, _100US, _1MS, _10MS, _100MS, _1S = 9, _1PS = 10, _10PS, _100PS
    }

    public enum XCP_TIMESTAMP_SIZE { NotSet = 0, BYTE = 1, WORD = 2, DWORD = 4 }

    public enum XCP_DAQ_MODE { STATIC = 0, DYNAMIC = 1 }

    public enum XCP_OPTIMISATION_TYPE { DEFAULT = 0, ODT_TYPE_16, ODT_TYPE_32, ODT_TYPE_64, ODT_TYPE_ALIGNMENT, MAX_ENTRY_SIZE }

    public enum XCP_ADDRESS_EXT { FREE = 0, ODT = 1, DAQ = 3 }

    public enum XCP_ID_FIELD_TYPE { ABSOLUTE = 0, BYTE, WORD, ALIGNED }

    public enum XCP_ODT_ENTRY_SIZE { BYTE = 1, WORD = 2, DWORD = 4, DLONG = 8 }

    public enum XCP_OVERLOAD_IND { NotSet = 0, INDICATION, PID, EVENT }

    public enum XCP_DAQ_LIST_TYPE { NotSet = 0, DAQ = 1, STIM = 2, DAQ_STIM = 3 }

    /// <summary>
    /// Event consistency (CONSISTENCY keyword).
    /// </summary>
    public enum XCP_ADDRESS_MODE { NotSet = 0, ODT, DAQ, EVENT, NONE }

    public enum DTO_CTR_DAQ_MODE { NotSet = 0, INSERT_COUNTER, INSERT_STIM_COUNTER_COPY }

    public enum DTO_CTR_STIM_MODE { NotSet = 0, DO_NOT_CHECK_COUNTER, CHECK_COUNTER }

    /// <summary>
    /// USB transfer types.
    /// </summary>
    public enum XCP_TRANSFER { BULK_TRANSFER = 2, INTERRUPT_TRANSFER = 3 }

    public enum XCP_MESSAGE_PACKING { SINGLE = 0, MULTIPLE, STREAMING }

    /// <summary>
    /// Alignment in bytes.
    /// </summary>
    public enum XCP_ALIGNMENT { _8_BIT = 1, _16_BIT = 2, _32_BIT = 4, _64_BIT = 8 }

    public enum XCP_ENDPOINT { NotSet = 0, IN, OUT, OUT_STIM_IP_DATA_ISO, OUT_EVENT_SERVICE_ONLY_INT }

    public enum XCP_GROUP_MODE { ELEMENT_GROUPED = 1, EVENT_GROUPED = 2 }

    public enum XCP_STS_MODE { LAST = 0, FIRST = 1 }

    public enum XCP_PACK_MODE { OPTIONAL = 0, MANDATORY = 1 }

    [Flags]
    public enum XCP_PGM_MODE { ABSOLUTE = 1, FUNCTIONAL = 2 }

    [Flags]
    public enum PAGProperties { NotSet = 0, FreezeSupported = 1 }

    /// <summary>
    /// COMM_MODE_BASIC bits of the CONNECT response.
    /// </summary>
    [Flags]
    public enum CommModeBasic : byte
    {
        NotSet = 0, BigEndian = 1, AddressGranularityWORD = 2, AddressGranularityDWORD = 4, SlaveBlockMode = 0x40, Optional = 0x80
    }

    public enum XCP_DAQ_LIST_CAN_SAMPLE_RATE { NotSet = 0, SINGLE = 1, TRIPLE = 3 }

    public enum XCP_SYNCEDGE { NotSet = 0, SINGLE = 1, DUAL = 2 }

    public enum ParityType { NONE, ODD, EVEN }

    public enum StopBitsType { ONE_STOP_BIT, TWO_STOP_BITS }

    public enum SyncModeSize { NotSet = 0, BYTE, WORD, DWORD }

    /// <summary>
    /// Header of a transport layer frame; NotSet = no header (CAN).
    /// </summary>
    public enum XCP_HEADER_LEN { NotSet = 0, BYTE, CTR_BYTE, FILL_BYTE, WORD, CTR_WORD, FILL_WORD, NotInU_XCP_PDU }

    /// <summary>
    /// SxI checksum; the value is the checksum width in bytes.
    /// </summary>
    public enum ChecksumSxI { NotSet = 0, NoChecksum = 0, CHECKSUM_BYTE = 1, CHECKSUM_WORD = 2 }

    public enum XCP_ECU_ACCESS { ECU_ACCESS_NOT_ALLOWED = 0, ECU_ACCESS_WITHOUT_XCP_ONLY, ECU_ACCESS_WITH_XCP_ONLY, ECU_ACCESS_DONT_CARE }

    public enum XCP_READ_ACCESS { XCP_READ_ACCESS_NOT_ALLOWED = 0, XCP_READ_ACCESS_WITHOUT_ECU_ONLY, XCP_READ_ACCESS_WITH_ECU_ONLY, XCP_READ_ACCESS_DONT_CARE }

    public enum XCP_WRITE_ACCESS { XCP_WRITE_ACCESS_NOT_ALLOWED = 0, XCP_WRITE_ACCESS_WITHOUT_ECU_ONLY, XCP_WRITE_ACCESS_WITH_ECU_ONLY, XCP_WRITE_ACCESS_DONT_CARE }
}
