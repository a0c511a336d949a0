using System;
using System.Reflection;

namespace bravelia.Comm.XCP
{
    /// <summary>
    /// XCP command codes (CTO PID of master packets).
    /// </summary>
    public enum CommandCode : byte
    {
        Connect = 0xFF,
        Disconnect = 0xFE,
        GetStatus = 0xFD,
        Sync = 0xFC,
        GetCommModeInfo = 0xFB,
        GetID = 0xFA,
        SetRequest = 0xF9,
        GetSeed = 0xF8,
        Unlock = 0xF7,
        SetMTA = 0xF6,
        Upload = 0xF5,
        ShortUpload = 0xF4,
        BuildChecksum = 0xF3,
        TransportLayerCmd = 0xF2,
        UserCmd = 0xF1,
        Download = 0xF0,
        DownloadNext = 0xEF,
        DownloadMax = 0xEE,
        ShortDownload = 0xED,
        ModifyBits = 0xEC,
        SetCalPage = 0xEB,
        GetCalPage = 0xEA,
        GetPAGProcessorInfo = 0xE9,
        GetSegmentInfo = 0xE8,
        GetPageInfo = 0xE7,
        SetSegmentMode = 0xE6,
        GetSegmentMode = 0xE5,
        CopyCalPage = 0xE4,
        ClearDAQList = 0xE3,
        SetDAQPtr = 0xE2,
        WriteDAQ = 0xE1,
        SetDAQListMode = 0xE0,
        GetDAQListMode = 0xDF,
        GET_DAQ_LIST_MODE = GetDAQListMode,
        StartStopDAQList = 0xDE,
        StartStopSynch = 0xDD,
        GetDAQClock = 0xDC,
        ReadDAQ = 0xDB,
        GetDAQProcessorInfo = 0xDA,
        GetDAQResolutionInfo = 0xD9,
        GetDAQListInfo = 0xD8,
        GetDAQEventInfo = 0xD7,
        FreeDAQ = 0xD6,
        AllocDAQ = 0xD5,
        AllocODT = 0xD4,
        AllocODTEntry = 0xD3,
        ProgramStart = 0xD2,
        ProgramClear = 0xD1,
        Program = 0xD0,
        ProgramReset = 0xCF,
        GetPGMProcessorInfo = 0xCE,
        GetSectorInfo = 0xCD,
        ProgramPrepare = 0xCC,
        ProgramFormat = 0xCB,
        ProgramNext = 0xCA,
        ProgramMax = 0xC9,
        ProgramVerify = 0xC8,
        WriteDAQMultiple = 0xC7,
        TimeCorrelationProperties = 0xC6,
        DTOCtrProperties = 0xC5
    }

    /// <summary>
    /// Result of a command: the error codes of the slave (ERR packet) per the XCP standard, and
    /// above the byte range the local results.
    /// </summary>
    public enum CmdResult : ushort
    {
        ERR_CMD_SYNCH = 0x00,
        ERR_CMD_BUSY = 0x10,
        ERR_DAQ_ACTIVE = 0x11,
        ERR_PGM_ACTIVE = 0x12,
        ERR_CMD_UNKNOWN = 0x20,
        ERR_CMD_SYNTAX = 0x21,
        ERR_OUT_OF_RANGE = 0x22,
        ERR_WRITE_PROTECTED = 0x23,
        ERR_ACCESS_DENIED = 0x24,
        ERR_ACCESS_LOCKED = 0x25,
        ERR_PAGE_NOT_VALID = 0x26,
        ERR_MODE_NOT_VALID = 0x27,
        ERR_SEGMENT_NOT_VALID = 0x28,
        ERR_SEQUENCE = 0x29,
        ERR_DAQ_CONFIG = 0x2A,
        ERR_MEMORY_OVERFLOW = 0x30,
        ERR_GENERIC = 0x31,
        ERR_VERIFY = 0x32,
        ERR_RESOURCE_TEMPORARY_NOT_ACCESSIBLE = 0x33,
        ERR_SUBCMD_UNKNOWN = 0x34,

        /// <summary>Positive response.</summary>
        OK = 0x100,
        /// <summary>The request was not sent: an argument is not valid.</summary>
        ERR_INVALID_ARGUMENT = 0x101,
        /// <summary>No response within the timeout.</summary>
        ERR_TIMEOUT = 0x102,
        /// <summary>The transport failed to send the request.</summary>
        ERR_SEND_FAILED = 0x103,
    }

    /// <summary>
    /// Mode of CONNECT.
    /// </summary>
    public enum ConnectMode : byte
    {
        Normal = 0x00,
        UserDefined = 0x01
    }

    /// <summary>
    /// Mode of SET_CAL_PAGE / GET_CAL_PAGE.
    /// </summary>
    [Flags]
    [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public enum CalPageMode : byte
    {
        ECU = 0x01,
        XCP = 0x02,
        All = 0x80
    }

    /// <summary>
    /// Mode 0 of GET_SEGMENT_INFO: the segment's address or its length.
    /// </summary>
    public enum BasicAddressModeType : byte
    {
        Address = 0,
        Length = 1
    }
}
