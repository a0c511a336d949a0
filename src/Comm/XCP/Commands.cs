/*
 * Builds the master's XCP command packets as plain objects whose fields, in declaration order and
 * with no padding, are the bytes of one CTO. Each constructor passes a fixed command code to
 * CmdBase, or takes it from the caller when several commands share a layout, and stores the
 * parameters. Reserved fields are never assigned, so they keep their zero default. The intended
 * order is to construct a command, call changeEndianness only when the slave is big-endian, and
 * then marshal it. Packets marked "(+data)" carry only their header here, and their payload bytes
 * follow the marshalled object.
 */
using System;
using System.Runtime.InteropServices;
using bravelia.Helpers;

namespace bravelia.Comm.XCP
{
    // The command packets (CTO, master to slave) as the XCP standard lays them out; the classes
    // are marshalled by XCPFrame.toByteArray, so every class in a chain has a packed sequential
    // layout. "r" marks a reserved byte.

    /// <summary>
    /// A command without parameters; base of all commands.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class CmdBase
    {
        /// <summary>
        /// Base fields come before derived fields in a sequential layout, so this is always byte 0
        /// of the packet, the PID, and each subclass's parameters start at offset 1.
        /// </summary>
        public byte Cmd;

        /// <summary>
        /// Stores the enum's byte value, so CommandCode.Connect becomes 0xFF.
        /// </summary>
        public CmdBase(CommandCode code)
        {
            // The cast cannot overflow, because CommandCode is declared with byte as its
            // underlying type.
            Cmd = (byte)code;
        }

        /// <summary>
        /// Swaps the multi-byte parameters into the byte order of a big-endian slave.
        /// </summary>
        public virtual void changeEndianness() { }
    }

    /// <summary>FF mode</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdConnect : CmdBase
    {
        /// <summary>
        /// ConnectMode is a byte enum, so CONNECT marshals to two bytes, for example FF 00 for
        /// Normal.
        /// </summary>
        private ConnectMode Mode;
        internal CmdConnect(ConnectMode mode) : base(CommandCode.Connect) { Mode = mode; }
    }

    /// <summary>FE</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdDisconnect : CmdBase
    {
        /// <summary>
        /// No parameters, so the packet is the single byte FE.
        /// </summary>
        internal CmdDisconnect() : base(CommandCode.Disconnect) { }
    }

    /// <summary>FA type</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdGetID : CmdBase
    {
        private GetIDType Type;
        internal CmdGetID(GetIDType type) : base(CommandCode.GetID) { Type = type; }
    }

    /// <summary>F9 mode sessionId16</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdSetRequest : CmdBase
    {
        private SetRequestMode Mode;
        private ushort SessionId;
        internal CmdSetRequest(SetRequestMode mode, ushort sessionId) : base(CommandCode.SetRequest) { Mode = mode; SessionId = sessionId; }
        /// <summary>
        /// SessionId is the only multi-byte field. Calling this twice swaps it back, so it must run
        /// exactly once per packet.
        /// </summary>
        public override void changeEndianness() { SessionId = SessionId.changeEndianess(); }
    }

    /// <summary>F8 mode resource</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdGetSeed : CmdBase
    {
        private SeedModeType Mode;
        private ResourceType Resource;
        internal CmdGetSeed(SeedModeType mode, ResourceType resource) : base(CommandCode.GetSeed) { Mode = mode; Resource = resource; }
    }

    /// <summary>F7 remainingKeyLength (+key bytes)</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdUnlock : CmdBase
    {
        private byte Length;
        /// <summary>
        /// This counts the key bytes still to send, not the bytes in this packet. The key bytes are
        /// not fields, so they follow the two marshalled bytes.
        /// </summary>
        internal CmdUnlock(byte remainingLength) : base(CommandCode.Unlock) { Length = remainingLength; }
    }

    /// <summary>F6 r r ext addr32</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdSetMTA : CmdBase
    {
        /// <summary>
        /// A ushort fills both reserved bytes, which places the extension at offset 3 and Address
        /// at offsets 4 to 7, for 8 bytes in all.
        /// </summary>
        private ushort Reserved;
        private byte AddressExtension;
        private uint Address;
        internal CmdSetMTA(byte addressExtension, uint address) : base(CommandCode.SetMTA) { AddressExtension = addressExtension; Address = address; }
        /// <summary>
        /// Only Address is swapped, because AddressExtension is one byte and needs no reordering.
        /// </summary>
        public override void changeEndianness() { Address = Address.changeEndianess(); }
    }

    /// <summary>F5 n</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdUpload : CmdBase
    {
        private byte NoOfElements;
        /// <summary>
        /// Carries no address. In XCP, UPLOAD reads from the MTA that a previous SET_MTA or
        /// transfer left in place.
        /// </summary>
        internal CmdUpload(byte noOfElements) : base(CommandCode.Upload) { NoOfElements = noOfElements; }
    }

    /// <summary>F4 n r ext addr32</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdShortUpload : CmdBase
    {
        private byte NoOfElements;
        /// <summary>
        /// This reserved byte keeps the extension at offset 3 and the address at offsets 4 to 7,
        /// giving 8 bytes.
        /// </summary>
        private byte Reserved;
        private byte AddressExtension;
        private uint Address;
        internal CmdShortUpload(byte noOfElements, byte addressExtension, uint address) : base(CommandCode.ShortUpload)
        {
            NoOfElements = noOfElements; AddressExtension = addressExtension; Address = address;
        }
        /// <summary>
        /// Only Address is multi-byte. The element count and the extension are single bytes.
        /// </summary>
        public override void changeEndianness() { Address = Address.changeEndianess(); }
    }

    /// <summary>F3 r r r size32</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdBuildChecksum : CmdBase
    {
        private byte Reserved1;
        /// <summary>
        /// Reserved1 and Reserved2 together cover the three reserved bytes, so BlockSize lands at
        /// offsets 4 to 7.
        /// </summary>
        private ushort Reserved2;
        private uint BlockSize;
        internal CmdBuildChecksum(uint blockSize) : base(CommandCode.BuildChecksum) { BlockSize = blockSize; }
        /// <summary>
        /// BlockSize is the only field that needs swapping.
        /// </summary>
        public override void changeEndianness() { BlockSize = BlockSize.changeEndianess(); }
    }

    /// <summary>EC shift and16 xor16</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdModifyBits : CmdBase
    {
        private byte ShiftValue;
        /// <summary>
        /// ShiftValue sits at offset 1, AndMask at offsets 2 and 3, and XorMask at offsets 4 and 5,
        /// for 6 bytes.
        /// </summary>
        private ushort AndMask;
        private ushort XorMask;
        internal CmdModifyBits(byte shiftValue, ushort andMask, ushort xorMask) : base(CommandCode.ModifyBits)
        {
            ShiftValue = shiftValue; AndMask = andMask; XorMask = xorMask;
        }
        /// <summary>
        /// Both 16-bit masks are swapped, while the shift value is a single byte.
        /// </summary>
        public override void changeEndianness() { AndMask = AndMask.changeEndianess(); XorMask = XorMask.changeEndianess(); }
    }

    /// <summary>F0/EF/D0/CA n (+data): DOWNLOAD(_NEXT), PROGRAM(_NEXT)</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdDownload : CmdBase
    {
        private byte NoOfElements;
        /// <summary>
        /// The code is not checked, so any command code gives the same two-byte header (code,
        /// count). The data bytes are appended after it.
        /// </summary>
        internal CmdDownload(CommandCode code, byte noOfElements) : base(code) { NoOfElements = noOfElements; }
    }

    /// <summary>ED n r ext addr32 (+data)</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdShortDownload : CmdBase
    {
        private byte NoOfElements;
        /// <summary>
        /// This layout is the same as the SHORT_UPLOAD one: count, reserved, extension, then a
        /// 32-bit address at offset 4.
        /// </summary>
        private byte Reserved;
        private byte AddressExtension;
        private uint Address;
        internal CmdShortDownload(byte noOfElements, byte addressExtension, uint address) : base(CommandCode.ShortDownload)
        {
            NoOfElements = noOfElements; AddressExtension = addressExtension; Address = address;
        }
        /// <summary>
        /// Only the 32-bit address needs reordering.
        /// </summary>
        public override void changeEndianness() { Address = Address.changeEndianess(); }
    }

    /// <summary>EB mode segment page</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdSetCALPage : CmdBase
    {
        private CalPageMode Mode;
        private byte SegmentNo;
        private byte PageNo;
        /// <summary>
        /// Every field after the PID is one byte, so there is no changeEndianness override and the
        /// packet is 4 bytes.
        /// </summary>
        internal CmdSetCALPage(CalPageMode mode, byte segmentNo, byte pageNo) : base(CommandCode.SetCalPage) { Mode = mode; SegmentNo = segmentNo; PageNo = pageNo; }
    }

    /// <summary>EA mode segment</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdGetCALPage : CmdBase
    {
        private CalPageMode Mode;
        private byte SegmentNo;
        /// <summary>
        /// Mode and segment are both single bytes, so this packet is 3 bytes and needs no swap.
        /// </summary>
        internal CmdGetCALPage(CalPageMode mode, byte segmentNo) : base(CommandCode.GetCalPage) { Mode = mode; SegmentNo = segmentNo; }
    }

    /// <summary>E8 mode segment segmentInfo mappingIndex</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdGetSegmentInfo : CmdBase
    {
        private SegmentInfoMode Mode;
        private byte SegmentNo;
        private byte SegmentInfo;
        private byte MappingIndex;
        /// <summary>mode 2: address mapping info</summary>
        internal CmdGetSegmentInfo(MappingInfoModeType mappingMode, byte segmentNo, byte mappingIndex) : base(CommandCode.GetSegmentInfo)
        {
            // Mode 2 uses all four parameter bytes, with the mapping mode cast to its byte value
            // in the SegmentInfo slot.
            Mode = SegmentInfoMode.GetAddressMapping; SegmentNo = segmentNo; SegmentInfo = (byte)mappingMode; MappingIndex = mappingIndex;
        }
        /// <summary>mode 0: basic address info</summary>
        internal CmdGetSegmentInfo(BasicAddressModeType basicAddressMode, byte segmentNo) : base(CommandCode.GetSegmentInfo)
        {
            // MappingIndex is not set, so mode 0 sends 0 in that byte.
            Mode = SegmentInfoMode.GetBasicAddress; SegmentNo = segmentNo; SegmentInfo = (byte)basicAddressMode;
        }
        /// <summary>mode 1: standard info</summary>
        internal CmdGetSegmentInfo(byte segmentNo) : base(CommandCode.GetSegmentInfo)
        {
            // SegmentInfo and MappingIndex are both left at 0 for mode 1.
            Mode = SegmentInfoMode.GetStandardInfo; SegmentNo = segmentNo;
        }
    }

    /// <summary>E7 r segment page</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdGetPageInfo : CmdBase
    {
        /// <summary>
        /// This reserved byte pushes the segment to offset 2 and the page to offset 3.
        /// </summary>
        private byte Reserved;
        private byte SegmentNo;
        private byte PageNo;
        internal CmdGetPageInfo(byte segmentNo, byte pageNo) : base(CommandCode.GetPageInfo) { SegmentNo = segmentNo; PageNo = pageNo; }
    }

    /// <summary>E6 mode segment</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdSetSegmentMode : CmdBase
    {
        private SegmentMode Mode;
        private byte SegmentNo;
        internal CmdSetSegmentMode(SegmentMode mode, byte segmentNo) : base(CommandCode.SetSegmentMode) { Mode = mode; SegmentNo = segmentNo; }
    }

    /// <summary>E5 r segment</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdGetSegmentMode : CmdBase
    {
        /// <summary>
        /// The reserved byte at offset 1 puts the segment number at offset 2.
        /// </summary>
        private byte Reserved;
        private byte SegmentNo;
        internal CmdGetSegmentMode(byte segmentNo) : base(CommandCode.GetSegmentMode) { SegmentNo = segmentNo; }
    }

    /// <summary>E4 srcSegment srcPage dstSegment dstPage</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdCopyCalPage : CmdBase
    {
        private byte SrcSegmentNo;
        private byte SrcPageNo;
        private byte DstSegmentNo;
        private byte DstPageNo;
        /// <summary>
        /// Five single bytes in total, so byte order never matters here.
        /// </summary>
        internal CmdCopyCalPage(byte srcSegmentNo, byte srcPageNo, byte dstSegmentNo, byte dstPageNo) : base(CommandCode.CopyCalPage)
        {
            SrcSegmentNo = srcSegmentNo; SrcPageNo = srcPageNo; DstSegmentNo = dstSegmentNo; DstPageNo = dstPageNo;
        }
    }

    /// <summary>E2 r daq16 odt entry</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdSetDAQPtr : CmdBase
    {
        private byte Reserved;
        /// <summary>
        /// The 16-bit list number takes offsets 2 and 3, the ODT offset 4, and the entry offset 5,
        /// for 6 bytes.
        /// </summary>
        private ushort DAQListNo;
        private byte ODTNo;
        private byte ODTEntryNo;
        internal CmdSetDAQPtr(ushort daqListNo, byte odtNo, byte odtEntryNo) : base(CommandCode.SetDAQPtr)
        {
            DAQListNo = daqListNo; ODTNo = odtNo; ODTEntryNo = odtEntryNo;
        }
        /// <summary>
        /// Only the 16-bit list number is swapped, while the ODT and entry numbers are single
        /// bytes.
        /// </summary>
        public override void changeEndianness() { DAQListNo = DAQListNo.changeEndianess(); }
    }

    /// <summary>E1 bitOffset size ext addr32</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdWriteDAQ : CmdBase
    {
        private byte BitOffset;
        private byte Size;
        private byte AddressExtension;
        /// <summary>
        /// Address follows three single bytes at offsets 1 to 3, so it takes offsets 4 to 7.
        /// </summary>
        private uint Address;
        internal CmdWriteDAQ(byte bitOffset, byte size, byte addressExtension, uint address) : base(CommandCode.WriteDAQ)
        {
            BitOffset = bitOffset; Size = size; AddressExtension = addressExtension; Address = address;
        }
        /// <summary>
        /// BitOffset, Size and AddressExtension are single bytes, so only Address changes.
        /// </summary>
        public override void changeEndianness() { Address = Address.changeEndianess(); }
    }

    /// <summary>C7 n (+n entries of bitOffset size addr32 ext r)</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdWriteDAQMultiple : CmdBase
    {
        private byte NoOfElements;
        /// <summary>
        /// Only the count byte is a field. The n entries described in the summary are appended
        /// after these two bytes.
        /// </summary>
        internal CmdWriteDAQMultiple(byte noOfElements) : base(CommandCode.WriteDAQMultiple) { NoOfElements = noOfElements; }
    }

    /// <summary>E0 mode daq16 event16 prescaler priority</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdSetDAQListMode : CmdBase
    {
        private DAQListMode Mode;
        private ushort DAQListNo;
        private ushort EventChannelNo;
        private byte Prescaler;
        private byte Priority;
        internal CmdSetDAQListMode(DAQListMode mode, ushort daqListNo, ushort eventChannelNo, byte prescaler, byte priority) : base(CommandCode.SetDAQListMode)
        {
            // Prescaler and Priority stay single bytes whatever the slave's byte order.
            Mode = mode; DAQListNo = daqListNo; EventChannelNo = eventChannelNo; Prescaler = prescaler; Priority = priority;
        }
        /// <summary>
        /// Both 16-bit numbers are swapped, while the mode, prescaler and priority are left as they
        /// are.
        /// </summary>
        public override void changeEndianness() { DAQListNo = DAQListNo.changeEndianess(); EventChannelNo = EventChannelNo.changeEndianess(); }
    }

    /// <summary>DE mode daq16</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdStartStopDAQList : CmdBase
    {
        private StartStopMode Mode;
        private ushort DAQListNo;
        /// <summary>
        /// The mode comes from the caller, and this command sends the 16-bit list number after it.
        /// </summary>
        internal CmdStartStopDAQList(StartStopMode mode, ushort daqListNo) : base(CommandCode.StartStopDAQList) { Mode = mode; DAQListNo = daqListNo; }
        /// <summary>
        /// DAQListNo is the only multi-byte field.
        /// </summary>
        public override void changeEndianness() { DAQListNo = DAQListNo.changeEndianess(); }
    }

    /// <summary>DD mode (0 stop all, 1 start selected, 2 stop selected)</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdStartStopSynch : CmdBase
    {
        private StartStopMode Mode;
        /// <summary>
        /// This uses the same StartStopMode type as CmdStartStopDAQList but carries no list number.
        /// </summary>
        internal CmdStartStopSynch(StartStopMode mode) : base(CommandCode.StartStopSynch) { Mode = mode; }
    }

    /// <summary>code r no16: GET_DAQ_LIST_MODE, GET_DAQ_EVENT_INFO, CLEAR_DAQ_LIST, GET_DAQ_LIST_INFO</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdList : CmdBase
    {
        private byte Reserved;
        /// <summary>
        /// This marshals to 4 bytes: the command code, a zero reserved byte, then No at offsets 2
        /// and 3.
        /// </summary>
        private ushort No;
        /// <summary>
        /// The caller chooses the code, so one class serves the four commands named in the summary.
        /// </summary>
        internal CmdList(CommandCode code, ushort no) : base(code) { No = no; }
        public override void changeEndianness() { No = No.changeEndianess(); }
    }

    /// <summary>D5 r count16</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdAllocateDAQ : CmdBase
    {
        private byte Reserved;
        private ushort DAQCount;
        /// <summary>
        /// This gives 4 bytes: D5, a zero byte, then the 16-bit count.
        /// </summary>
        internal CmdAllocateDAQ(ushort daqCount) : base(CommandCode.AllocDAQ) { DAQCount = daqCount; }
        /// <summary>
        /// DAQCount is the only field that needs swapping.
        /// </summary>
        public override void changeEndianness() { DAQCount = DAQCount.changeEndianess(); }
    }

    /// <summary>D4 r daq16 count</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdAllocateODT : CmdBase
    {
        private byte Reserved;
        private ushort DAQListNo;
        private byte ODTCount;
        /// <summary>
        /// This gives 5 bytes: D4, a zero byte, the 16-bit list number, then the ODT count.
        /// </summary>
        internal CmdAllocateODT(ushort daqListNo, byte odtCount) : base(CommandCode.AllocODT) { DAQListNo = daqListNo; ODTCount = odtCount; }
        public override void changeEndianness() { DAQListNo = DAQListNo.changeEndianess(); }
    }

    /// <summary>D3 r daq16 odt count</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdAllocateODTEntry : CmdBase
    {
        private byte Reserved;
        private ushort DAQListNo;
        private byte ODTNo;
        private byte ODTEntriesCount;
        internal CmdAllocateODTEntry(ushort daqListNo, byte odtNo, byte odtEntriesCount) : base(CommandCode.AllocODTEntry)
        {
            // This gives 6 bytes, with the ODT number and the entry count after the 16-bit list
            // number.
            DAQListNo = daqListNo; ODTNo = odtNo; ODTEntriesCount = odtEntriesCount;
        }
        /// <summary>
        /// The ODT number and entry count are single bytes, so only DAQListNo is swapped.
        /// </summary>
        public override void changeEndianness() { DAQListNo = DAQListNo.changeEndianess(); }
    }

    /// <summary>D1 mode r r range32</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdProgramClear : CmdBase
    {
        private ProgramClearMode Mode;
        /// <summary>
        /// A ushort fills the two reserved bytes that sit between the mode and the 32-bit range.
        /// </summary>
        private ushort Reserved;
        private uint ClearRange;
        internal CmdProgramClear(ProgramClearMode mode, uint clearRange) : base(CommandCode.ProgramClear) { Mode = mode; ClearRange = clearRange; }
        /// <summary>
        /// ClearRange is the only multi-byte field.
        /// </summary>
        public override void changeEndianness() { ClearRange = ClearRange.changeEndianess(); }
    }

    /// <summary>CD mode sector</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdGetSectorInfo : CmdBase
    {
        private GetSectorInfoMode Mode;
        private byte SectorNo;
        internal CmdGetSectorInfo(GetSectorInfoMode mode, byte sectorNo) : base(CommandCode.GetSectorInfo) { Mode = mode; SectorNo = sectorNo; }
    }

    /// <summary>CC r codeSize16</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdProgramPrepare : CmdBase
    {
        private byte Reserved;
        private ushort CodeSize;
        /// <summary>
        /// This gives 4 bytes: CC, a zero byte, then the 16-bit code size.
        /// </summary>
        internal CmdProgramPrepare(ushort codeSize) : base(CommandCode.ProgramPrepare) { CodeSize = codeSize; }
        /// <summary>
        /// CodeSize is swapped and the reserved byte is left untouched.
        /// </summary>
        public override void changeEndianness() { CodeSize = CodeSize.changeEndianess(); }
    }

    /// <summary>CB compression encryption programming access</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdProgramFormat : CmdBase
    {
        private byte CompressionMethod;
        private byte EncryptionMethod;
        private byte ProgrammingMethod;
        private byte AccessMethod;
        internal CmdProgramFormat(byte compressionMethod, byte encryptionMethod, byte programmingMethod, byte accessMethod) : base(CommandCode.ProgramFormat)
        {
            // Every method is one byte, so the packet is 5 bytes and has no override.
            CompressionMethod = compressionMethod; EncryptionMethod = encryptionMethod; ProgrammingMethod = programmingMethod; AccessMethod = accessMethod;
        }
    }

    /// <summary>C8 mode type16 value32</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdProgramVerify : CmdBase
    {
        private ProgramVerifyMode Mode;
        private ushort VerificationType;
        private uint VerificationValue;
        internal CmdProgramVerify(ProgramVerifyMode mode, ushort verificationType, uint verificationValue) : base(CommandCode.ProgramVerify)
        {
            Mode = mode; VerificationType = verificationType; VerificationValue = verificationValue;
        }
        /// <summary>
        /// VerificationType and VerificationValue are both swapped, while the mode byte is not.
        /// </summary>
        public override void changeEndianness() { VerificationType = VerificationType.changeEndianess(); VerificationValue = VerificationValue.changeEndianess(); }
    }

    /// <summary>F1/F2 subCommand (+data): USER_CMD, TRANSPORT_LAYER_CMD</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdUserTransCmd : CmdBase
    {
        private byte SubCommand;
        /// <summary>
        /// The caller chooses UserCmd or TransportLayerCmd. Any further bytes follow this two-byte
        /// header.
        /// </summary>
        internal CmdUserTransCmd(CommandCode code, byte subCommand) : base(code) { SubCommand = subCommand; }
    }

    /// <summary>C5 modifier event16 relatedEvent16 mode</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdDTOCtrProps : CmdBase
    {
        private DTOCtrModifier Modifier;
        private ushort EventChannelNo;
        private ushort RelatedEventChannelNo;
        private DTOCtrMode Mode;
        internal CmdDTOCtrProps(DTOCtrModifier modifier, ushort eventChannelNo, ushort relatedEventChannelNo, DTOCtrMode mode) : base(CommandCode.DTOCtrProperties)
        {
            Modifier = modifier; EventChannelNo = eventChannelNo; RelatedEventChannelNo = relatedEventChannelNo; Mode = mode;
        }
        /// <summary>
        /// Both 16-bit event channel numbers are swapped, while the modifier and mode are not.
        /// </summary>
        public override void changeEndianness() { EventChannelNo = EventChannelNo.changeEndianess(); RelatedEventChannelNo = RelatedEventChannelNo.changeEndianess(); }
    }

    /// <summary>C6 setProperties getPropertiesRequest r clusterId16</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdTimeCorrelation : CmdBase
    {
        private TimeCorrSetProps SetProperties;
        private TimeCorrGetPropsReq GetPropertiesRequest;
        private byte Reserved;
        /// <summary>
        /// The reserved byte is never assigned, so a zero goes out before ClusterId.
        /// </summary>
        private ushort ClusterId;
        internal CmdTimeCorrelation(TimeCorrSetProps setProperties, TimeCorrGetPropsReq getPropertiesRequest, ushort clusterId) : base(CommandCode.TimeCorrelationProperties)
        {
            SetProperties = setProperties; GetPropertiesRequest = getPropertiesRequest; ClusterId = clusterId;
        }
        /// <summary>
        /// ClusterId is the only field swapped here.
        /// </summary>
        public override void changeEndianness() { ClusterId = ClusterId.changeEndianess(); }
    }

    /// <summary>F2 FE daq16 (XCP on USB)</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdGetDAQListUSBEndpoint : CmdBase
    {
        /// <summary>
        /// The initializer fixes the sub-command, so this always marshals to 4 bytes: F2, FE, then
        /// the 16-bit list number.
        /// </summary>
        private byte SubCommand = 0xFE;
        private ushort DAQListNo;
        internal CmdGetDAQListUSBEndpoint(ushort daqListNo) : base(CommandCode.TransportLayerCmd) { DAQListNo = daqListNo; }
        /// <summary>
        /// Only DAQListNo changes, and the sub-command byte is left as it is.
        /// </summary>
        public override void changeEndianness() { DAQListNo = DAQListNo.changeEndianess(); }
    }

    /// <summary>F2 FF daq16 endpoint (XCP on USB)</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    sealed class CmdSetDAQListUSBEndpoint : CmdBase
    {
        /// <summary>
        /// The initializer fixes the sub-command at FF, so the packet is F2 FF, the 16-bit list
        /// number, then the endpoint number, for 5 bytes.
        /// </summary>
        private byte SubCommand = 0xFF;
        private ushort DAQListNo;
        private byte EndpointNo;
        internal CmdSetDAQListUSBEndpoint(ushort daqListNo, byte endpointNo) : base(CommandCode.TransportLayerCmd) { DAQListNo = daqListNo; EndpointNo = endpointNo; }
        /// <summary>
        /// The endpoint number is a single byte, so only DAQListNo is swapped.
        /// </summary>
        public override void changeEndianness() { DAQListNo = DAQListNo.changeEndianess(); }
    }
}
