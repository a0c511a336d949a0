/*
 * Defines the byte codes and bit masks used by the XCP communication code, in two kinds. Types
 * marked Flags have one bit per member, and their values are tested and combined with bitwise
 * operators. The other types name single code values. Members that carry a Description attribute
 * supply display text that can be read by reflection through System.ComponentModel. Every type is
 * backed by a byte except XCPType, which uses int. A raw byte can be cast straight to the matching
 * type.
 */
using System;
using System.ComponentModel;
using System.Reflection;

namespace bravelia.Comm.XCP
{
    /// <summary>
    /// Each member is a distinct bit from 0 to 7, so any mix fits one byte; for example, 0x12 is
    /// PrescalerSupported | TimestampSupported.
    /// </summary>
    [Flags]
    [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public enum DAQProperties : byte
    {
        Dynamic = 1 << 0,
        PrescalerSupported = 1 << 1,
        ResumeSupported = 1 << 2,
        BitSTIMSupported = 1 << 3,
        TimestampSupported = 1 << 4,
        PIDOffSupported = 1 << 5,
        OverloadMSB = 1 << 6,
        OverloadEvent = 1 << 7
    }

    /// <summary>
    /// None is zero, so HasFlag(None) is always true; test the single bits instead. The literal
    /// 0x010 is 16, and bits 0x20 to 0x80 have no name.
    /// </summary>
    [Flags]
    public enum SlaveConfig : byte
    {
        None = 0x00,
        ResponseFmtSendOnInitTrigger = 0x01,
        ResponseFmtSendOnAllTrigger = 0x02,
        DAQTsRelation = 0x04,
        TimeSyncBridgeDisabled = 0x08,
        TimeSyncBridgeEnabled = 0x010
    }

    /// <summary>
    /// These are plain codes, not flags. A byte such as 0x04 or 0x0C has no member, so casting it
    /// yields an unnamed value that Enum.IsDefined reports as false. The ClearDAQ description ends
    /// in a space.
    /// </summary>
    public enum EventCodes : byte
    {
        [Description("Slave starting in RESUME mode")]
        ResumeMode = 0x00,

        [Description("The DAQ configuration in non-volatile memory has been cleared. ")]
        ClearDAQ = 0x01,

        [Description("The DAQ configuration has been stored into non-volatile memory.")]
        StoreDAQ = 0x02,

        [Description("The calibration data has been stored into non-volatile memory.")]
        StoreCAL = 0x03,

        [Description("Slave requesting to restart time-out")]
        CmdPending = 0x05,

        [Description("DAQ processor overload.")]
        DAQOverload = 0x06,

        [Description("Session terminated by slave device.")]
        SessionTerminated = 0x07,

        [Description("Transfer of externally triggered timestamp")]
        TimeSync = 0x08,

        [Description("Indication of a STIM timeout")]
        STIMTimeout = 0x09,

        [Description("Slave entering SLEEP mode")]
        Sleep = 0x0A,

        [Description("Slave leaving SLEEP mode")]
        WakeUp = 0x0B,

        [Description("Lost DAQ data")]
        DAQDataLost = 0xFD,

        [Description("User-defined event")]
        User = 0xFE,

        [Description("Transport layer specific event")]
        Transport = 0xFF
    }

    public enum ServiceRequestCode : byte
    {
        [Description("Slave requesting to be reset")]
        Reset = 0x00,

        [Description("Slave transferring a byte stream of plain ASCII text.")]
        Text = 0x01
    }

    /// <summary>
    /// The codes run in sequence from 0 to 4.
    /// </summary>
    public enum GetIDType : byte
    {
        [Description("ASCII text")]
        ASCII = 0x00,

        [Description("ASAP2 Filename (no extension)")]
        ASAP2FileNameWithoutExt = 0x01,

        [Description("ASAP2 Filename")]
        ASAP2FileName = 0x02,

        [Description("ASAP2 URL")]
        ASAP2URL = 0x03,

        [Description("ASAP2 File")]
        ASAP2File2Upload = 0x04
    }

    /// <summary>
    /// The codes count down from 0xFF, and 0xFB and 0xFC are not named.
    /// </summary>
    public enum XCPonCANCmd : byte
    {
        GetSlaveID = 0xFF,
        GetDAQID = 0xFE,
        SetDAQID = 0xFD,
        GetDAQClockMulticast = 0xFA
    }

    /// <summary>
    /// Bits 0 to 3, 4 to 5 and 6 to 7 form three groups, and the combined members are unions of
    /// their bits. Because of Flags, ToString of 0x03 prints OptimisationType01 rather than two
    /// names, while 0x0C has no alias.
    /// </summary>
    [Flags]
    [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public enum DAQKeyByte : byte
    {
        OptimisationType0 = 0x01,
        OptimisationType1 = 0x02,
        OptimisationType01 = OptimisationType0 | OptimisationType1,
        OptimisationType2 = 0x04,
        OptimisationType02 = OptimisationType0 | OptimisationType2,
        OptimisationType3 = 0x08,
        AdrExtensionODT = 0x10,
        AdrExtensionDAQ = 0x20,
        AdrExtensionODTDAQ = AdrExtensionODT | AdrExtensionDAQ,
        IDFieldType0 = 0x40,
        IDFieldType1 = 0x80,
        IDFieldType11 = IDFieldType0 | IDFieldType1
    }

    /// <summary>
    /// Each value equals the size in bytes, so (int)GranODTEntrySize.DWord gives 4.
    /// </summary>
    public enum GranODTEntrySize : byte
    {
        Byte = 0x01,
        Word = 0x02,
        DWord = 0x04,
        QWord = 0x08
    }

    /// <summary>
    /// The low three bits and the high four bits are read as separate groups. For example, 0x24
    /// &amp; 0x07 gives 0x04 (Size2) and 0x24 &amp; 0xF0 gives 0x20 (Uint1); bit 3 stands alone.
    /// </summary>
    [Flags]
    [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public enum DAQTimestampMode : byte
    {
        Size0 = 0x01,
        Size1 = 0x02,
        Size2 = 0x04,
        TimestampFixed = 0x08,
        Uint0 = 0x10,
        Uint1 = 0x20,
        Uint2 = 0x40,
        Uint3 = 0x80
    }

    /// <summary>
    /// Only the low four bits are named.
    /// </summary>
    [Flags]
    [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public enum DAQListProperties : byte
    {
        Predefined = 0x01,
        EventFixed = 0x02,
        DAQ = 0x04,
        STIM = 0x08
    }

    public enum STIMTimeoutMode : byte
    {
        EventChannelNo = 0x00,
        DAQListNo = 0x01
    }

    [Flags]
    public enum TimeCorrGetPropsReq : byte
    {
        None = 0,
        GET_CLK_INFO = 0x01
    }

    /// <summary>
    /// The value 0x03 includes bit 0x01, so HasFlag(SLV_CLK_IS_SYNCRONIZED) is also true when a
    /// byte holds SLV_CLK_IS_SYNTONIZED.
    /// </summary>
    [Flags]
    public enum SyncState : byte
    {
        None = 0,
        SLV_CLK_IS_SYNCRONIZED = 0x01,
        SLV_CLK_IS_SYNTONIZED = 0x03,
        SLV_CLK_IS_NOT_SUPPORTED = 0x04,
        GRANDM_CLK = 0x08,
        ECU_CLK = 0x010,
        ECU_CLK_UNKNOWN = 0x20
    }

    /// <summary>
    /// ECU_CLK_CANNOT_READ (0x30) is the union of the two bits before it. HasFlag on it is true
    /// only when both 0x10 and 0x20 are set, and ToString of 0x30 prints that one name.
    /// </summary>
    [Flags]
    public enum ObservableClocks : byte
    {
        None = 0x00,
        XCP_SLV_CLK_AVAIL = 0x01,
        XCP_SLV_CLK_NOT_AVAIL = 0x02,
        GRANDM_CLK_AVAIL = 0x04,
        GRANDM_CLK_NOT_AVAIL = 0x08,
        ECU_CLK_CAN_READ_RANDOM = 0x10,
        ECU_CLK_CANNOT_READ_RANDOM = 0x20,
        ECU_CLK_CANNOT_READ = 0x30,
    }

    [Flags]
    public enum PayloadFmt : byte
    {
        None = 0,
        XCP_SLV_DWORD = 0x01,
        XCP_SLV_DLONG = 0x02,
        GRANDM_DWORD = 0x04,
        GRANDM_DLONG = 0x08,
        ECU_DWORD = 0x10,
        ECU_DLONG = 0x20,
        CLUSTER_IDENTIFIER = 0x40
    }

    /// <summary>
    /// Here the bridge bits are enable 0x08 and disable 0x04, while SlaveConfig uses 0x08 for
    /// disabled and 0x10 for enabled. A cast between the two types keeps the bits, not these
    /// meanings.
    /// </summary>
    [Flags]
    public enum TimeCorrSetProps : byte
    {
        None = 0,
        ResponseFmtSendOnInitTrigger = 0x01,
        ResponseFmtSendOnAllTrigger = 0x02,
        TimeSyncBridgeEnable = 0x08,
        TimeSyncBridgeDisable = 0x04,
        SetClusterId = 0x10
    }

    /// <summary>
    /// All eight values 0 to 7 are named, including reserved, so any three-bit value is defined.
    /// </summary>
    public enum TriggerInitiator : byte
    {
        HWTrigger = 0,
        EventDerived = 0x01,
        MultiCast = 0x02,
        MultiCastViaTimeSync = 0x03,
        StateChangeInSynSync = 0x04,
        LeapSecondOccured = 0x05,
        ReleaseECUReset = 0x06,
        reserved = 0x07
    }

    public enum TimeOfTSSampling : byte
    {
        DuringCmdProcessing = 0,
        LowJitter = 0x01,
        PhysicalTransmission = 0x02,
        PhysicalReception = 0x03
    }

    /// <summary>
    /// Bit 0x02 is not named.
    /// </summary>
    [Flags]
    [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public enum ResourceType : byte
    {
        None = 0x00,
        CAL_PAG = 0x01,
        DAQ = 0x04,
        STIM = 0x08,
        PGM = 0x10
    }

    /// <summary>
    /// Unknown is 0, so a field of this type that is never assigned reads as Unknown.
    /// </summary>
    public enum XCPType
    {
        Unknown = 0,
        UDP = 1,
        TCP = 2,
        CAN = 3,
        USB = 4,
        FlexRay = 5,
        SxI = 6
    }

    /// <summary>
    /// These names cover the top four byte values, 0xFC to 0xFF.
    /// </summary>
    public enum PIDSlaveMaster : byte
    {
        SERV = 0xFC,
        EV = 0xFD,
        ERR = 0xFE,
        RES = 0xFF
    }

    public enum USBEndpointType : byte
    {
        Configurable = 0x00,
        Fixxed = 0x1
    }

    /// <summary>
    /// DTOCtrModifier uses the same names with the bits swapped (STIM 0x01, DAQ 0x02), so the two
    /// types must not be cast into each other.
    /// </summary>
    [Flags]
    public enum DTOCtrMode : byte
    {
        None = 0,
        DAQ = 0x01,
        STIM = 0x02
    }

    public enum ProgramClearMode : byte
    {
        [Description("Absolute")]
        AbsoluteAccess = 0x00,

        [Description("Functional")]
        FunctionalAccess = 0x01
    }

    /// <summary>
    /// The members come in supported/required pairs, from bits 2 to 7.
    /// </summary>
    [Flags]
    [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public enum ProgramProperties : byte
    {
        None = 0x00,
        AbsoluteMode = 0x01,
        FunctionalMode = 0x02,
        CompressionSupported = 0x04,
        CompressionRequired = 0x08,
        EncryptionSupported = 0x10,
        EncryptionRequired = 0x20,
        NonSeqProgramSupported = 0x40,
        NonSeqProgramRequired = 0x80,
    }

    /// <summary>
    /// None is 0x02 rather than zero, so default(ProgramVerifyMode) is
    /// RequestToStartInternalRoutine.
    /// </summary>
    public enum ProgramVerifyMode : byte
    {
        [Description("Request to start internal Routine")]
        RequestToStartInternalRoutine = 0x00,

        [Description("Sending verification Value")]
        SendingVerificationValue = 0x01,

        None = 0x02
    }

    /// <summary>
    /// Bits 0x02, 0x10 and 0x20 are not named.
    /// </summary>
    [Flags]
    [Obfuscation(Feature = "renaming", ApplyToMembers = true)]
    public enum SessionState : byte
    {
        None = 0x00,
        StoreCALRequest = 0x01,
        StoreDAQRequest = 0x04,
        ClearDAQRequest = 0x08,
        DAQRunning = 0x40,
        Resume = 0x80
    }

    public enum MappingInfoModeType : byte
    {
        SourceAddress = 0x00,
        DestinationAddress = 0x01,
        LengthAddress = 0x02
    }

    [Flags]
    public enum DTOCtrModifier : byte
    {
        None = 0x00,
        STIM = 0x01,
        DAQ = 0x02,
        RELATED_EVENT = 0x04
    }

    [Flags]
    public enum DTOCtrProperties : byte
    {
        RelatedEventFixed = 0x01,
        DAQModeFixed = 0x02,
        STIMModeFixed = 0x04,
        RelatedEventPresent = 0x08,
        DAQModePresent = 0x10,
        STIMModePresent = 0x20,
        STIMCtrCpyPresent = 0x40,
        EctCtrPresent = 0x80
    }

    public enum GetSlaveIDMode : byte
    {
        IdentifyByEcho = 0x00,
        ConfirmByInverseEcho = 0x01
    }

    public enum SegmentInfoMode : byte
    {
        GetBasicAddress = 0x00,
        GetStandardInfo = 0x01,
        GetAddressMapping = 0x02
    }

    /// <summary>
    /// There are no explicit values, so FirstPart is 0 and RemainingPart is 1.
    /// </summary>
    public enum SeedModeType : byte
    {
        FirstPart,
        RemainingPart
    }

    public enum GetSectorInfoMode : byte
    {
        StartAddress = 0x00,
        Length = 0x01,
        NameLength = 0x02
    }

    /// <summary>
    /// The implicit values 0, 1 and 2 match SegmentInfoMode, so a cast maps Address to
    /// GetBasicAddress, Standard to GetStandardInfo and Mapping to GetAddressMapping.
    /// </summary>
    public enum GetSegmentModeType : byte
    {
        Address,
        Standard,
        Mapping
    }
}
