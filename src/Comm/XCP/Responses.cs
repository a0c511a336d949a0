using System.Runtime.InteropServices;
using bravelia.ASAP2.XCP;
using bravelia.Helpers;

namespace bravelia.Comm.XCP
{
    // The positive responses (RES packet, PID FF) as the XCP standard lays them out after the PID;
    // sendFrame marshals the received bytes into them. "r" marks a reserved byte.

    /// <summary>
    /// A response without parameters; base of all responses.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class RespBase : IResponse
    {
        public byte PID;

        public RespBase() { }

        public virtual void changeEndianness() { }
    }

    /// <summary>ERR code (the negative response, PID FE)</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespError : RespBase
    {
        public byte Code;
    }

    /// <summary>RES resource commModeBasic maxCTO maxDTO16 protocolVersion transportVersion</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespConnect : RespBase
    {
        public ResourceType Resource;
        public CommModeBasic CommModeBasic;
        public byte MaxCTO;
        public ushort MaxDTO;
        public byte ProtocolLayerVersion;
        public byte TransportLayerVersion;
        public override void changeEndianness() { MaxDTO = MaxDTO.changeEndianess(); }
    }

    /// <summary>RES sessionStatus resourceProtection r sessionConfigurationId16</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetStatus : RespBase
    {
        public SessionState SessionStatus;
        public ResourceType ResourceProtection;
        public byte Reserved;
        public ushort SessionConfigurationId;
        public override void changeEndianness() { SessionConfigurationId = SessionConfigurationId.changeEndianess(); }
    }

    /// <summary>RES r commModeOptional r maxBS minST queueSize driverVersion</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetCommModeInfo : RespBase
    {
        public const byte MasterBlockMode = 0x01;
        public byte Reserved1;
        public byte CommModeOptional;
        public byte Reserved2;
        public byte MaxBS;
        /// <summary>Separation time in units of 100 µs.</summary>
        public byte MinST;
        public byte QueueSize;
        public byte DriverVersion;
    }

    /// <summary>RES mode r r length32 (+identification when mode has TRANSFER_MODE)</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetID : RespBase
    {
        public GetIDRespType Mode;
        public ushort Reserved;
        public uint Length;
        public override void changeEndianness() { Length = Length.changeEndianess(); }
    }

    /// <summary>RES length (+seed part)</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetSeed : RespBase
    {
        /// <summary>Seed length (first part: total, remaining part: remaining); 0 = unprotected.</summary>
        public byte Length;
    }

    /// <summary>RES currentResourceProtection</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespUnlock : RespBase
    {
        public ResourceType ResourceProtection;
    }

    /// <summary>RES checksumType r r checksum32</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespBuildChecksum : RespBase
    {
        public byte Type;
        public ushort Reserved;
        public uint Checksum;
        public override void changeEndianness() { Checksum = Checksum.changeEndianess(); }
    }

    /// <summary>RES r r page</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetCALPage : RespBase
    {
        public ushort Reserved;
        public byte PageNo;
    }

    /// <summary>RES maxSegments pagProperties</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetPAGProcessorInfo : RespBase
    {
        public byte MaxSegments;
        public byte Properties;
    }

    /// <summary>RES maxPages addressExtension maxMapping compressionMethod encryptionMethod (mode 1)</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetSegmentInfo : RespBase
    {
        public byte MaxPages;
        public byte AddressExtension;
        public byte MaxMapping;
        public byte CompressionMethod;
        public byte EncryptionMethod;
    }

    /// <summary>RES r r r info32: basic address info (mode 0) or mapping info (mode 2)</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetSegmentInfoAddress : RespBase
    {
        public byte Reserved1;
        public ushort Reserved2;
        public uint Info;
        public override void changeEndianness() { Info = Info.changeEndianess(); }
    }

    /// <summary>RES pageProperties initSegment</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetPageInfo : RespBase
    {
        public PageProperties Properties;
        public byte InitSegment;
    }

    /// <summary>RES r mode</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetSegmentMode : RespBase
    {
        public byte Reserved;
        public SegmentMode Mode;
    }

    /// <summary>RES firstPID</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespStartStopDAQList : RespBase
    {
        public byte FirstPID;
    }

    /// <summary>RES bitOffset size ext addr32</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespReadDAQ : RespBase
    {
        public byte BitOffset;
        public byte Size;
        public byte AddressExtension;
        public uint Address;
        public override void changeEndianness() { Address = Address.changeEndianess(); }
    }

    /// <summary>RES r triggerInfo payloadFmt timestamp32</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetDAQClock : RespBase
    {
        public byte Reserved;
        public byte TriggerInfo;
        public byte PayloadFmt;
        public uint Timestamp;
        public override void changeEndianness() { Timestamp = Timestamp.changeEndianess(); }
    }

    /// <summary>RES properties maxDAQ16 maxEventChannel16 minDAQ keyByte</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetDAQProcessorInfo : RespBase
    {
        public DAQProperties Properties;
        public ushort MaxDAQ;
        public ushort MaxEventChannel;
        public byte MinDAQ;
        public DAQKeyByte KeyByte;
        public override void changeEndianness() { MaxDAQ = MaxDAQ.changeEndianess(); MaxEventChannel = MaxEventChannel.changeEndianess(); }
    }

    /// <summary>RES granularityDAQ maxSizeDAQ granularitySTIM maxSizeSTIM timestampMode timestampTicks16</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetDAQResolutionInfo : RespBase
    {
        public GranODTEntrySize GranularityODTEntrySizeDAQ;
        public byte MaxODTEntrySizeDAQ;
        public GranODTEntrySize GranularityODTEntrySizeSTIM;
        public byte MaxODTEntrySizeSTIM;
        public DAQTimestampMode TimestampMode;
        public ushort TimestampTicks;
        public override void changeEndianness() { TimestampTicks = TimestampTicks.changeEndianess(); }
    }

    /// <summary>RES mode r r event16 prescaler priority</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetDAQListMode : RespBase
    {
        public DAQListMode Mode;
        public ushort Reserved;
        public ushort EventChannelNo;
        public byte Prescaler;
        public byte Priority;
        public override void changeEndianness() { EventChannelNo = EventChannelNo.changeEndianess(); }
    }

    /// <summary>RES properties maxDAQList nameLength timeCycle timeUnit priority</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetDAQEventInfo : RespBase
    {
        public byte Properties;
        public byte MaxDAQList;
        public byte NameLength;
        public byte TimeCycle;
        public byte TimeUnit;
        public byte Priority;
    }

    /// <summary>RES properties maxODT maxODTEntries fixedEvent16</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetDAQListInfo : RespBase
    {
        public DAQListProperties Properties;
        public byte MaxODT;
        public byte MaxODTEntries;
        public ushort FixedEvent;
        public override void changeEndianness() { FixedEvent = FixedEvent.changeEndianess(); }
    }

    /// <summary>RES r commModePGM maxCTOPGM maxBSPGM minSTPGM queueSizePGM</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespProgramStart : RespBase
    {
        public const byte MasterBlockMode = 0x01;
        public byte Reserved;
        public byte CommModePGM;
        public byte MaxCTOPGM;
        public byte MaxBSPGM;
        /// <summary>Separation time in units of 100 µs.</summary>
        public byte MinSTPGM;
        public byte QueueSizePGM;
    }

    /// <summary>RES properties maxSector</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetPGMProcessorInfo : RespBase
    {
        public ProgramProperties Properties;
        public byte MaxSector;
    }

    /// <summary>RES clearSeqNo programSeqNo programmingMethod info32 (mode 0 start address, mode 1 length)</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetSectorInfoModeAddressOrLen : RespBase
    {
        public byte ClearSequenceNo;
        public byte ProgramSequenceNo;
        public byte ProgrammingMethod;
        public uint Info;
        public override void changeEndianness() { Info = Info.changeEndianess(); }
    }

    /// <summary>RES sectorNameLength (mode 2)</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetSectorInfoModeSectorNameLen : RespBase
    {
        public byte SectorNameLength;
    }

    /// <summary>RES properties relatedEvent16 mode</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespDTOCtrResp : RespBase
    {
        public DTOCtrProperties Properties;
        public ushort RelatedEventChannelNo;
        public DTOCtrMode Mode;
        public override void changeEndianness() { RelatedEventChannelNo = RelatedEventChannelNo.changeEndianess(); }
    }

    /// <summary>RES slaveConfig observableClocks syncState clockInfo r clusterId16</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespTimeCorrelation : RespBase
    {
        public SlaveConfig SlaveConfig;
        public ObservableClocks ObservableClocks;
        public SyncState SyncState;
        public byte ClockInfo;
        public byte Reserved;
        public ushort ClusterId;
        public override void changeEndianness() { ClusterId = ClusterId.changeEndianess(); }
    }

    /// <summary>RES endpointType endpointNo (XCP on USB)</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public sealed class RespGetDAQListUSBEndpoint : RespBase
    {
        public USBEndpointType Type;
        public byte EndpointNo;
    }
}
