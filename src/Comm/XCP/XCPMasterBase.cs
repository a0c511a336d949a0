/*
 * Implements the command side of an XCP master over Ethernet, CAN, SxI or USB; concrete subclasses
 * supply the transport through the base class's sendFrame. Each command method builds a command
 * object, swaps it to the slave's byte order when ChangeEndianess is set, and serializes it with
 * the current header format and counter. It then sends the frame and returns the resulting
 * CmdResult. Connect feeds the reply to setConnectionState, which records the byte order, address
 * granularity and negotiated MaxCTO/MaxDTO. Later commands rely on these values: Upload trims
 * padding, Unlock splits the key and WriteDAQMultiple batches its entries. Disconnect and
 * ProgramReset clear that state again, and the error, event and service callbacks count frames and
 * keep the last error code.
 */
using System;
using System.Collections.Generic;
using System.Net;

using bravelia.ASAP2;
using bravelia.ASAP2.XCP;
using bravelia.Comm.CAN;
using bravelia.Helpers;

namespace bravelia.Comm.XCP {

    public abstract partial class XCPMasterBase : CommMaster {

        // can be used for diagnose
        public CmdResult LastErrorResponse { get; private set; } = CmdResult.OK;

        /// <summary>
        /// A2L protocol layer description. Its Timings feed getAliveCycleTime, and its
        /// MaxCTO/MaxDTO are the master-side limits that setConnectionState combines with the
        /// slave's reply.
        /// </summary>
        private readonly A2LXCP_PROTOCOL_LAYER mProtocolLayer;
        /// <summary>
        /// Header format passed to every XCPFrame.toByteArray call. The Ethernet constructor sets
        /// CTR_WORD and the SxI and USB constructors copy it from the A2L description. The CAN
        /// constructor does not set it, so it keeps the enum's default value.
        /// </summary>
        private XCP_HEADER_LEN mFrameFmt;
        /// <summary>
        /// Counter written into each outgoing frame header; increaseCtr raises it by one.
        /// </summary>
        internal ushort Ctr;
        /// <summary>
        /// Address granularity in bytes (1, 2 or 4), taken from the connect reply and reset to 0
        /// when disconnected. Upload and ShortUpload use it to size and de-pad returned data.
        /// </summary>
        protected int mAG;

        #region Constructors
        /// <summary>
        /// Shared by every public constructor. The protocol layer's Parent is cast to A2LIF_DATA
        /// for the base class, so a parent of any other type throws InvalidCastException here.
        /// </summary>
        private XCPMasterBase(ConnectBehaviourType connectBehavior, A2LXCP_PROTOCOL_LAYER protocolLayer)
            : base(connectBehavior, (A2LIF_DATA)protocolLayer.Parent) {
            mProtocolLayer = protocolLayer;
        }

        /// <summary>
        /// Ethernet constructor. remoteAddress is first parsed as an IP literal; if that fails it
        /// is resolved by DNS and the first IPv4 result is used. If neither step yields an address,
        /// ArgumentException is thrown, so a host that resolves only to IPv6 addresses is rejected.
        /// SlaveAddress becomes "address:port".
        /// </summary>
        public XCPMasterBase(ConnectBehaviourType connectBehavior, XCPType type, string remoteAddress, int remotePort, A2LXCP_PROTOCOL_LAYER protocolLayer)
            :this(connectBehavior, protocolLayer) {
            Type = type;
            mFrameFmt = XCP_HEADER_LEN.CTR_WORD;
            Port = remotePort;
            // A parse failure is swallowed on purpose: Address stays null, which triggers the DNS
            // lookup below.
            try {
                Address = IPAddress.Parse(remoteAddress);
            }
            catch (FormatException){}
            if (Address == null) {
                // Try lookup if ip failed
                try {
                    // Any lookup exception is swallowed as well; the null check after this block
                    // turns both failures into one ArgumentException.
                    IPAddress[] addresses = Dns.GetHostAddresses(remoteAddress);
                    foreach (IPAddress address in addresses) {
                        // Only InterNetwork (IPv4) addresses are accepted, and the first one in
                        // the order Dns returns them wins.
                        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) {
                            Address = address;
                            break;
                        }
                    }
                } catch { }
            }
            if (Address == null)
                throw new ArgumentException($"Unknown host {remoteAddress}:{remotePort}");
            SlaveAddress = $"{Address}:{remotePort}";
        }

        /// <summary>
        /// CAN constructor: SlaveAddress combines the provider name with the slave's response CAN
        /// ID. Port stays 0 and Address stays null for this transport.
        /// </summary>
        public XCPMasterBase(ConnectBehaviourType connectBehavior, A2LXCP_ON_CAN xcpCAN, A2LXCP_PROTOCOL_LAYER protocolLayer, string canProviderName)
            : this(connectBehavior, protocolLayer) {
            Type = XCPType.CAN;
            SlaveAddress = canProviderName + " " +  CANProvider.toCANIDString(xcpCAN.CANIDResp);
        }

        /// <summary>
        /// SxI constructor: the header length comes from the A2L SxI description, so framing
        /// follows that setting.
        /// </summary>
        public XCPMasterBase(ConnectBehaviourType connectBehavior, A2LXCP_ON_SxI xcpSxI, A2LXCP_PROTOCOL_LAYER protocolLayer, string comPort)
            : this(connectBehavior, protocolLayer) {
            Type = XCPType.SxI;
            SlaveAddress = $"{xcpSxI} using ({comPort})";
            mFrameFmt = xcpSxI.HeaderLen;
        }

        /// <summary>
        /// USB constructor: like SxI, the header length is taken from the A2L USB description.
        /// </summary>
        public XCPMasterBase(ConnectBehaviourType connectBehavior, A2LXCP_ON_USB xcpUSB, A2LXCP_PROTOCOL_LAYER protocolLayer)
            : this(connectBehavior, protocolLayer) {
            Type = XCPType.USB;
            SlaveAddress = xcpUSB.ToString();
            mFrameFmt = xcpUSB.HeaderLen;
        }

        #endregion

        public XCPType Type { get;}
        /// <summary>
        /// Remote port; only the Ethernet constructor sets it, so it is 0 for CAN, SxI and USB.
        /// </summary>
        public int Port { get; }
        /// <summary>
        /// Resolved IPv4 address for Ethernet; null for the other transports.
        /// </summary>
        public IPAddress Address { get; }
        /// <summary>
        /// Timing values from the A2L protocol layer; getAliveCycleTime adds the first two of them.
        /// </summary>
        public UInt16[] Timings => mProtocolLayer.Timings;
        /// <summary>
        /// Negotiated maximum command packet size. It is 0 until a connect reply is processed and
        /// at least 8 afterwards; Unlock and WriteDAQMultiple size their payloads from it.
        /// </summary>
        public Byte MaxCTO { get; private set; }
        /// <summary>
        /// Negotiated maximum data packet size: 0 when disconnected, otherwise at least 8.
        /// </summary>
        public UInt16 MaxDTO { get; private set; }
        public XCPFrame LastResponse { get; internal set; }
        public sealed override string LastErrorText => LastErrorResponse.ToString();
        public sealed override Enum LastErrorEnum => LastErrorResponse;
        /// <summary>
        /// Runs the base bookkeeping first, then advances Ctr so the next frame carries the next
        /// counter value; bitLength is consumed only by the base.
        /// </summary>
        protected sealed internal override void increaseCtr(int bitLength) {
            base.increaseCtr(bitLength);
            Ctr += 1;
        }

        /// <summary>
        /// A RespConnect marks the slave connected and stores its settings; any other value,
        /// including null, takes the else branch and clears them. ChangeEndianess is true when host
        /// and slave order differ: on a little-endian host a reply with the BigEndian bit set gives
        /// true != false, so swapping is on. Granularity checks bit 4 before bit 2, so a
        /// CommModeBasic of 6 gives mAG 4. MaxDTO is the smaller of A2L and slave values, raised to
        /// at least 8: 1024 and 256 give 256, while 4 and 4 give 8.
        /// </summary>
        public override void setConnectionState<T>(T respConnect) {
            var response = respConnect as RespConnect;
            // The timestamp is updated on every call, whether the state becomes connected or
            // disconnected.
            LastStateChange = DateTime.Now;
            if (response != null) {
                SlaveConnected = true;
                ChangeEndianess = BitConverter.IsLittleEndian != ((response.CommModeBasic & CommModeBasic.BigEndian) == 0);
                // The reply is swapped in place before MaxDTO and MaxCTO are read below, so their
                // multi-byte fields are already in host order.
                if (ChangeEndianess)
                    respConnect.changeEndianness();
                mAG = ((byte)response.CommModeBasic & 4) > 0 ? 4 :
                     ((byte)response.CommModeBasic & 2) > 0 ? 2 : 1;
                MaxDTO = Math.Max((UInt16)8, Math.Min(mProtocolLayer.MaxDTO, response.MaxDTO));
                MaxCTO = Math.Max((Byte)8, Math.Min(mProtocolLayer.MaxCTO, response.MaxCTO));
                // Statistics restart with each successful connection, so counters cover only the
                // current session.
                FramesSent = FramesReceived = ErrorsReceived = EventsReceived = ServicesReceived = 0;
            }
            else {
                // Disconnected state: the zero values make getPaddingSize return 0, and Unlock and
                // WriteDAQMultiple see no negotiated packet size.
                SlaveConnected = false;
                mAG = 0;
                MaxCTO = 0;
                MaxDTO = 0;
                ChangeEndianess = false;
            }
        }

        /// <summary>
        /// Counts the error and stores its code, so LastErrorText and LastErrorEnum report it until
        /// resetLastError sets it back to OK.
        /// </summary>
        public virtual void onErrorReceived(CmdResult result, CommandCode code) {
            ErrorsReceived += 1;
            LastErrorResponse = result;
        }

        /// <summary>
        /// Only counts the event; the counter is reset on each successful connect.
        /// </summary>
        public virtual void onEventReceived(XCPFrame xcpFrame) {
            EventsReceived += 1;
        }
        /// <summary>
        /// Only counts the service request; the counter is reset on each successful connect.
        /// </summary>
        public virtual void onServiceReceived(XCPFrame xcpFrame) {
            ServicesReceived += 1;
        }

        /// <summary>
        /// Empty hook for incoming DAQ frames; subclasses can override it to process measurement
        /// data.
        /// </summary>
        public virtual void onDAQFrameReceived(XCPFrame xcpFrame) { }

        /// <summary>
        /// Records when the last valid reply arrived, in TimeBase ticks.
        /// </summary>
        internal virtual void onValidResponseReceived(CommandCode cmdCode, RespBase response) {
            LastReceivedTime = TimeBase.ElapsedTicks;
        }

        /// <summary>
        /// Number of alignment bytes that Upload and ShortUpload skip before the data. Granularity
        /// 4 gives 3, granularity 2 gives 1, and any other value, including 0 when disconnected,
        /// gives 0.
        /// </summary>
        public static int getPaddingSize(int ag) =>
            ag == 4 ? 3 :
            ag == 2 ? 1 : 0;

        /// <summary>
        /// The A2L timing array must have at least two entries, otherwise indexing throws.
        /// </summary>
        public override int getAliveCycleTime() => mProtocolLayer.Timings[0] + mProtocolLayer.Timings[1];

        /// <summary>
        /// Clears the stored error so LastErrorText reads OK again.
        /// </summary>
        public sealed override void resetLastError() => LastErrorResponse = CmdResult.OK;

        #region Standard commands

        #region Command Connect

        /// <summary>
        /// The command will force the establishment of a communication to an XCP slave, even if conditions for an automatic connection are not fulfilled,
        /// especially CONNECT_NONE.
        /// The Master is first checking whether a running communication is interrupted (slave resource protection, programming), and,
        /// if so, will restore the XCP session to be the active XCP session.
        /// </summary>
        public CmdResult Connect(ConnectMode mode, out RespConnect response) {
            // CONNECT is sent without a byte-order swap, since the slave's byte order is known
            // only from its reply.
            var cmd = new CmdConnect(mode);
            var frame = XCPFrame.toByteArray<CmdConnect>(mFrameFmt, Ctr, cmd);
            var result = this.sendFrame(frame, out response);
            // Runs whether or not the send succeeded, so a null response leaves the master marked
            // disconnected with its negotiated values cleared.
            this.setConnectionState(response);
            return result;
        }

        public sealed override bool internalConnect() {
            // The base connect logic runs first; the method then succeeds only when the XCP
            // CONNECT itself returns OK.
            base.internalConnect();
            return (CmdResult.OK == Connect(ConnectMode.Normal, out RespConnect response));
        }
        /// <summary>
        /// A status poll counts as successful only when GET_STATUS returns OK.
        /// </summary>
        public sealed override bool internalGetStatus() =>
            (CmdResult.OK == GetStatus(out RespGetStatus response));
        #endregion

        public override bool Disconnect(int useTimeout = -1) {
            var result = CmdResult.OK;
            // No frame is sent when already disconnected, and the method then returns true.
            if (SlaveConnected) { 
                var cmd = new CmdDisconnect();
                var frame = XCPFrame.toByteArray<CmdDisconnect>(mFrameFmt, Ctr, cmd);
                result = this.sendFrame(frame, out RespBase response, useTimeout);
                // The cast to IResponse selects the generic overload with a null value, which
                // clears the connection state even if the DISCONNECT send failed.
                this.setConnectionState((IResponse)null);
            }
            return result == CmdResult.OK;
        }

        #region Command Get_Status
        /// <summary>
        /// use to check the availability, and to obtain state information.
        /// </summary>
        public CmdResult GetStatus(out RespGetStatus response) {
            // GET_STATUS has no parameters, so the plain CmdBase with only the command code is
            // enough.
            var cmd = new CmdBase(CommandCode.GetStatus);
            var frame = XCPFrame.toByteArray<CmdBase>(mFrameFmt, Ctr, cmd);
            return this.sendFrame(frame, out response);
        }
        #endregion

        #region Command Syncronize
        /// <summary>
        /// The command is used to (re-)synchronize the command execution layer in case of lost or garbled messages
        /// </summary>
        public CmdResult Synch() {
            // SYNCH is sent with the response typed as RespError rather than RespBase.
            var cmd = new CmdBase(CommandCode.Sync);
            var frame = XCPFrame.toByteArray<CmdBase>(mFrameFmt, Ctr, cmd);
            return this.sendFrame(frame, out RespError response);
        }
        #endregion

        #region Command Get_Comm_Mode_Info
        /// <summary>
        /// Command Get_Comm_Mode_Info returns optional COMM_MODE settings. 
        /// Some of those settings are constants,
        /// other ones can be changed by SET_REQUEST->STORE_CAL in non-volatile memory and might require a hardware reset for taking effect.
        /// </summary>
        public CmdResult GetCommModeInfo(out RespGetCommModeInfo response) {
            // Parameterless request; its reply describes optional communication modes.
            var cmd = new CmdBase(CommandCode.GetCommModeInfo);
            var frame = XCPFrame.toByteArray<CmdBase>(mFrameFmt, Ctr, cmd);
            return this.sendFrame(frame, out response);
        }
        #endregion

        #region Command Get_ID
        /// <summary>
        /// This sendFrame overload returns the identification bytes that follow the reply header
        /// separately in respData.
        /// </summary>
        public CmdResult GetID(GetIDType idType, out RespGetID response, out Byte[] respData) {
            var cmd = new CmdGetID(idType);
            var frame = XCPFrame.toByteArray<CmdGetID>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response, out respData);
        }
        #endregion

        #region Command Set_Request
        public CmdResult SetRequest(SetRequestMode mode, UInt16 sessionId) {
            // sessionId is a 16-bit field, so the command is swapped when the slave's byte order
            // differs.
            var cmd = new CmdSetRequest(mode, sessionId);
            if (ChangeEndianess)
                cmd.changeEndianness();
            var frame = XCPFrame.toByteArray<CmdSetRequest>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out RespBase response);
        }
        #endregion

        #region Command Get_Seed
        public CmdResult GetSeed(SeedModeType seedMode, ResourceType resource, out RespGetSeed response, out byte[] seed) {
            // The seed bytes that follow the reply header come back in seed.
            var cmd = new CmdGetSeed(seedMode, resource);
            var frame = XCPFrame.toByteArray<CmdGetSeed>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response, out seed);
        }
        #endregion

        #region Command Unlock
        public CmdResult Unlock(byte[] key, ref int offset, out RespUnlock response) {
            // Each call sends one chunk of at most MaxCTO - 2 bytes starting at offset. The header
            // carries the bytes still remaining before this chunk, and offset advances by the
            // chunk length, so the caller repeats until offset reaches key.Length. Example with a
            // 10-byte key and MaxCTO 8: the first call sends 6 bytes with remaining 10 and offset
            // becomes 6. The second call sends 4 bytes with remaining 4 and offset becomes 10.
            byte length = (byte)Math.Min(key.Length - offset, MaxCTO - 2);
            byte[] currentKey = new byte[length];
            Buffer.BlockCopy(key, offset, currentKey, 0, length);
            var cmd = new CmdUnlock((byte)(key.Length-offset));
            offset += length;
            var frame = XCPFrame.toByteArray<CmdUnlock>(mFrameFmt, Ctr, cmd, currentKey);
            return this.sendFrame(frame, out response);
        }
        #endregion

        #region Command SetCmdMTA
        public CmdResult SetMTA(Byte addressExtension, UInt32 address) {
            // In XCP this sets the memory transfer address used by following Upload, Download,
            // Program and BuildChecksum commands; the 32-bit address is swapped for the slave.
            var cmd = new CmdSetMTA(addressExtension, address);
            if (ChangeEndianess)
                cmd.changeEndianness();
            var frame = XCPFrame.toByteArray<CmdSetMTA>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out RespBase response);
        }
        #endregion

        #region Command Upload
        public CmdResult Upload(byte numberOfElements, out Byte[] respData) {
            respData = null;
            // A zero count is rejected locally and nothing is sent.
            if (numberOfElements == 0)
                return CmdResult.ERR_INVALID_ARGUMENT;
            var cmd = new CmdUpload(numberOfElements);
            var frame = XCPFrame.toByteArray<CmdUpload>(mFrameFmt, Ctr, cmd);
            // The element count is passed on to sendFrame.
            CmdResult result = this.sendFrame(frame, out RespBase response, out respData, -1, numberOfElements);
            if (CmdResult.OK != result)
                return result;
            // With granularity 1 the returned data is used as is. Otherwise exactly
            // numberOfElements * mAG bytes are copied, starting after the padding. Example: mAG 4
            // and 2 elements copy 8 bytes starting at index 3.
            int padding = getPaddingSize(mAG);
            if (padding == 0)
                return result;
            byte[] newRespData = new byte[numberOfElements * mAG];
            Buffer.BlockCopy(respData, padding, newRespData, 0, newRespData.Length);
            respData = newRespData;
            return result;
        }
        #endregion

        #region Command Short_Upload
        public CmdResult ShortUpload(byte numberOfElements, byte addressExtension, uint address, out Byte[] respData) {
            respData = null;
            // A zero count is rejected locally and nothing is sent.
            if (numberOfElements == 0)
                return CmdResult.ERR_INVALID_ARGUMENT;
            var cmd = new CmdShortUpload(numberOfElements, addressExtension, address);
            // The address is part of this command, so it is swapped to the slave's order; the MTA
            // is not used.
            if (ChangeEndianess)
                cmd.changeEndianness();
            var frame = XCPFrame.toByteArray<CmdShortUpload>(mFrameFmt, Ctr, cmd);
            CmdResult result = this.sendFrame(frame, out RespBase response, out respData);
            // Padding is removed the same way as in Upload, and only after a successful reply.
            int padding = getPaddingSize(mAG);
            if (result != CmdResult.OK || padding == 0)
                return result;
            byte[] newRespData = new byte[numberOfElements * mAG];
            Buffer.BlockCopy(respData, padding, newRespData, 0, newRespData.Length);
            respData = newRespData;
            return result;
        }
        #endregion

        #region Command Modify_Bits
        public CmdResult ModifyBits(byte s, ushort ma, ushort mx) {
            // The multi-byte fields are swapped for the slave before serialization.
            var cmd = new CmdModifyBits(s, ma, mx);
            if (ChangeEndianess)
                cmd.changeEndianness();
            var frame = XCPFrame.toByteArray<CmdModifyBits>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out RespBase response);
        }
        #endregion

        #region Command Calculates checksum
        public CmdResult BuildChecksum(uint blockSize, out RespBuildChecksum response) {
            // The 32-bit block size is swapped; in XCP the checksum covers blockSize elements
            // starting at the current MTA.
            var cmd = new CmdBuildChecksum(blockSize);
            if (ChangeEndianess)
                cmd.changeEndianness();
            var frame = XCPFrame.toByteArray<CmdBuildChecksum>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response);
        }
        #endregion

        #region Command Download, DownloadNext and DownloadMax
        /// <summary>
        /// Delegates to WriteBytes, which puts the element count into the command header.
        /// </summary>
        public CmdResult Download(byte noOfDataElements, byte[] bytes)
            => WriteBytes(CommandCode.Download, bytes, noOfDataElements);

        /// <summary>
        /// Same path as Download with the DOWNLOAD_NEXT code, used for the follow-on blocks of a
        /// longer transfer.
        /// </summary>
        public CmdResult DownloadNext(byte noOfDataElements, byte[] bytes) 
            => WriteBytes(CommandCode.DownloadNext, bytes, noOfDataElements);

        /// <summary>
        /// The MAX variant carries no element count; WriteBytes uses a plain CmdBase for it.
        /// </summary>
        public CmdResult DownloadMax(byte[] bytes) => WriteBytes(CommandCode.DownloadMax, bytes);
        #endregion

        #region Command Short_Down_Load
        public CmdResult ShortDownload(byte[] bytes, byte addressExtension, uint address) {
            // The length byte is taken from bytes.Length and the raw bytes follow the command
            // unchanged, so they must already be in the slave's order.
            var cmd = new CmdShortDownload((byte)bytes.Length, addressExtension, address);
            if (ChangeEndianess)
                cmd.changeEndianness();
            var frame = XCPFrame.toByteArray<CmdShortDownload>(mFrameFmt, Ctr, cmd, bytes);
            return sendFrame(frame, out RespBase response);
        }
        #endregion

        #region Command SetCalPage
        public CmdResult SetCalPage(CalPageMode mode, byte segmentNo, byte pageNo) {
            // All arguments are byte-sized, so this command is sent without a byte-order swap.
            var cmd = new CmdSetCALPage(mode, segmentNo, pageNo);
            var frame = XCPFrame.toByteArray<CmdSetCALPage>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out RespBase response);
        }
        #endregion

        #region Command Get_Cal_Page
        public CmdResult GetCalPage(CalPageMode mode, byte segmentNo, out RespGetCALPage response) {
            // Byte-sized arguments only, so no swap is applied.
            var cmd = new CmdGetCALPage(mode, segmentNo);
            var frame = XCPFrame.toByteArray<CmdGetCALPage>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response);
        }
        #endregion

        #region Command Get_Pag_Processor_Info
        public CmdResult GetPAGProcessorInfo(out RespGetPAGProcessorInfo response) {
            // Parameterless request.
            var cmd = new CmdBase(CommandCode.GetPAGProcessorInfo);
            var frame = XCPFrame.toByteArray<CmdBase>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response);
        }
        #endregion

        #region Segment Information
        public CmdResult GetSegmentInfoMapping(MappingInfoModeType mappingMode, byte segmentNo, byte mappingIndex, out RespGetSegmentInfoAddress response) {
            // Each of the three overloads uses a different CmdGetSegmentInfo constructor to select
            // the info mode. The mapping and basic-address variants both return
            // RespGetSegmentInfoAddress.
            var cmd = new CmdGetSegmentInfo(mappingMode, segmentNo, mappingIndex);
            var frame = XCPFrame.toByteArray<CmdGetSegmentInfo>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response);
        }
        public CmdResult GetSegmentInfoAddress(BasicAddressModeType basicAddressMode, byte segmentNo, out RespGetSegmentInfoAddress response) {
            // Basic address mode request for one segment.
            var cmd = new CmdGetSegmentInfo(basicAddressMode, segmentNo);
            var frame = XCPFrame.toByteArray<CmdGetSegmentInfo>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response);
        }
        public CmdResult GetSegmentInfo(byte segmentNo, out RespGetSegmentInfo response) {
            // Standard info request, taking only the segment number.
            var cmd = new CmdGetSegmentInfo(segmentNo);
            var frame = XCPFrame.toByteArray<CmdGetSegmentInfo>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response);
        }
        #endregion

        #region Command Get_Page_Info

        public CmdResult GetPageInfo(byte segmentNo, byte pageNo, out RespGetPageInfo response) {
            // Byte-sized arguments only, so no swap is applied.
            var cmd = new CmdGetPageInfo(segmentNo, pageNo);
            var frame = XCPFrame.toByteArray<CmdGetPageInfo>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response);
        }
        #endregion

        #region Command Set_Segment_Mode
        public CmdResult SetSegmentMode(SegmentMode mode, byte segmentNo) {
            // Byte-sized arguments only, so no swap is applied.
            var cmd = new CmdSetSegmentMode(mode, segmentNo);
            var frame = XCPFrame.toByteArray<CmdSetSegmentMode>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out RespBase response);
        }
        #endregion

        #region Command Get_Seegment_Mode
        public CmdResult GetSegmentMode(byte segmentNo, out RespGetSegmentMode response) {
            // Returns the segment's current mode in the typed response.
            var cmd = new CmdGetSegmentMode(segmentNo);
            var frame = XCPFrame.toByteArray<CmdGetSegmentMode>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response);
        }
        #endregion

        #region Command Copy_CAL_Page
        public CmdResult CopyCalPage(byte srcSegmentNo, byte srcPageNo, byte dstSegmentNo, byte dstPageNo) {
            // Four byte-sized arguments, sent without a swap.
            var cmd = new CmdCopyCalPage(srcSegmentNo, srcPageNo, dstSegmentNo, dstPageNo);
            var frame = XCPFrame.toByteArray<CmdCopyCalPage>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out RespBase response);
        }
        #endregion

        #region Command SetCmdDAQPtr
        public CmdResult SetDAQPtr(ushort DAQListNo, byte ODTNo, byte ODTEntryNo) {
            // In XCP this positions the DAQ pointer that WriteDAQ and WriteDAQMultiple then fill;
            // the 16-bit list number is swapped for the slave.
            var cmd = new CmdSetDAQPtr(DAQListNo, ODTNo, ODTEntryNo);
            if (ChangeEndianess)
                cmd.changeEndianness();
            var frame = XCPFrame.toByteArray<CmdSetDAQPtr>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out RespBase response);
        }
        #endregion

        #region Command WriteCmdDAQ
        public CmdResult WriteDAQ(byte bitOffset, byte elementSize, byte addressExtension, uint address) {
            // The 32-bit address is swapped; the entry is written at the position set by
            // SetDAQPtr.
            var cmd = new CmdWriteDAQ(bitOffset, elementSize, addressExtension, address);
            if (ChangeEndianess)
                cmd.changeEndianness();
            var frame = XCPFrame.toByteArray<CmdWriteDAQ>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out RespBase response);
        }
        #endregion

        #region Command CmdWriteDAQMultiple
        public CmdResult WriteDAQMultiple(IList<ODTEntry> entries) {
            // Each entry takes 8 bytes and the header takes 2, so MaxCTO 8 allows no entry at all.
            // Below MaxCTO 10, a non-empty list is rejected locally instead of being sent.
            int maxElements = (MaxCTO - 2) / 8; // 8 is fixed size of ODT entry
            if (maxElements == 0 && entries.Count > 0)
                return CmdResult.ERR_INVALID_ARGUMENT;
            // Entries go out in batches of maxElements per frame. Example: MaxCTO 255 gives (255 -
            // 2) / 8 = 31 per frame, so 70 entries are sent as 31, 31 and 8. An empty list sends
            // nothing and returns OK. The loop stops at the first failing batch, and batches
            // already sent stay written on the slave.
            int index = 0;
            CmdResult result = CmdResult.OK;
            while (index < entries.Count) {
                var entryBytes = new List<Byte>();
                byte count = (byte)Math.Min(entries.Count - index, maxElements);
                for (int i = 0; i < count; i++) {
                    ODTEntry entry = entries[index + i];
                    // Entry layout: bit offset, size, 4-byte address, address extension and one
                    // zero byte, 8 bytes in total.
                    entryBytes.Add(entry.BitOffset);
                    entryBytes.Add(entry.Size);
                    // BitConverter produces host order, so the address is swapped first when the
                    // slave's order differs.
                    entryBytes.AddRange(BitConverter.GetBytes(ChangeEndianess ? entry.Address.changeEndianess() : entry.Address));
                    entryBytes.Add((byte)entry.Measurement.AddressExtension);
                    entryBytes.Add(0);
                }
                // The header carries this batch's count, not the total number of entries.
                var cmd = new CmdWriteDAQMultiple(count);
                var frame = XCPFrame.toByteArray<CmdWriteDAQMultiple>(mFrameFmt, Ctr, cmd, entryBytes.ToArray());
                result = this.sendFrame(frame, out RespBase response);
                if (CmdResult.OK != result)
                    return result;
                index += count;
            }
            return result;
        }
        #endregion

        #region Command SetCmdDAQListMode
        public CmdResult SetDAQListMode(DAQListMode mode, ushort daqListNo, ushort eventChannelNo, byte prescaler, byte priority) {
            // The list and event channel numbers are 16-bit and are swapped for the slave.
            var cmd = new CmdSetDAQListMode(mode, daqListNo, eventChannelNo, prescaler, priority);
            if (ChangeEndianess)
                cmd.changeEndianness();
            var frame = XCPFrame.toByteArray<CmdSetDAQListMode>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out RespBase response);
        }
        #endregion

        #region Command CmdStartStopDAQList
        public CmdResult StartStopDAQList(StartStopMode mode, ushort dAQListNo, out RespStartStopDAQList response) {
            // The 16-bit list number is swapped; the reply is returned in response.
            var cmd = new CmdStartStopDAQList(mode, dAQListNo);
            if (ChangeEndianess)
                cmd.changeEndianness();
            var frame = XCPFrame.toByteArray<CmdStartStopDAQList>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response);
        }
        #endregion

        #region Command CmdStartStopSynch
        public CmdResult StartStopSynch(StartStopMode mode) {
            // Mode only, no swap needed.
            var cmd = new CmdStartStopSynch(mode);
            var frame = XCPFrame.toByteArray<CmdStartStopSynch>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out RespBase response);
        }
        #endregion

        #region Command Read_CmdDAQ
        public CmdResult ReadDAQ(out RespReadDAQ response) {
            // Reads the ODT entry at the current DAQ pointer; the request itself has no
            // parameters.
            var cmd = new CmdBase(CommandCode.ReadDAQ);
            var frame = XCPFrame.toByteArray<CmdBase>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response);
        }
        #endregion

        #region Command Get_CmdDAQ_Clock
        public CmdResult GetDAQClock(out RespGetDAQClock response) {
            // Parameterless request; the reply carries the slave's DAQ clock.
            var cmd = new CmdBase(CommandCode.GetDAQClock);
            var frame = XCPFrame.toByteArray<CmdBase>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response);
        }
        #endregion

        #region Command Get_CmdDAQ_Processor_Info
        public CmdResult GetDAQProcessorInfo(out RespGetDAQProcessorInfo response) {
            // Parameterless request.
            var cmd = new CmdBase(CommandCode.GetDAQProcessorInfo);
            var frame = XCPFrame.toByteArray<CmdBase>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response);
        }
        #endregion

        #region Command Get_CmdDAQ_Resolution_Info
        public CmdResult GetDAQResolutionInfo(out RespGetDAQResolutionInfo response) {
            // Parameterless request.
            var cmd = new CmdBase(CommandCode.GetDAQResolutionInfo);
            var frame = XCPFrame.toByteArray<CmdBase>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response);
        }
        #endregion

        #region Command Get_CmdDAQ_List_Mode
        public CmdResult GetDAQListMode(ushort dAQListNo, out RespGetDAQListMode response) {
            // CmdList is shared by all commands that take a single 16-bit number and is swapped
            // for the slave.
            var cmd = new CmdList(CommandCode.GetDAQListMode, dAQListNo);
            if (ChangeEndianess)
                cmd.changeEndianness();
            var frame = XCPFrame.toByteArray<CmdList>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response);
        }
        #endregion

        #region Command Get_CmdDAQ_Event_Info
        public CmdResult GetDAQEventInfo(ushort eventChannelNo, out RespGetDAQEventInfo response) {
            // Uses the shared CmdList, here carrying the event channel number instead of a list
            // number.
            var cmd = new CmdList(CommandCode.GetDAQEventInfo, eventChannelNo);
            if (ChangeEndianess)
                cmd.changeEndianness();
            var frame = XCPFrame.toByteArray<CmdList>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response);
        }
        #endregion

        #region Command Clear_Data_Acq_List
        public CmdResult ClearDAQList(ushort dAQListNo) {
            // Uses the shared CmdList with the list number, swapped for the slave.
            var cmd = new CmdList(CommandCode.ClearDAQList, dAQListNo);
            if (ChangeEndianess)
                cmd.changeEndianness();
            var frame = XCPFrame.toByteArray<CmdList>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out RespBase response);
        }
        #endregion

        #region Command Get_CmdDAQ_List_Info
        public CmdResult GetDAQListInfo(ushort dAQListNo, out RespGetDAQListInfo response) {
            // Uses the shared CmdList with the list number, swapped for the slave.
            var cmd = new CmdList(CommandCode.GetDAQListInfo, dAQListNo);
            if (ChangeEndianess)
                cmd.changeEndianness();
            var frame = XCPFrame.toByteArray<CmdList>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response);
        }
        #endregion

        #region Command Free_DAQ
        public CmdResult FreeDAQ() {
            // Parameterless request; in XCP it releases all dynamic DAQ allocation.
            var cmd = new CmdBase(CommandCode.FreeDAQ);
            var frame = XCPFrame.toByteArray<CmdBase>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out RespBase response);
        }
        #endregion

        #region Command Alloc_CmdDAQ
        public CmdResult AllocDAQ(ushort dAQCount) {
            // The 16-bit count is swapped for the slave.
            var cmd = new CmdAllocateDAQ(dAQCount);
            if (ChangeEndianess)
                cmd.changeEndianness();
            var frame = XCPFrame.toByteArray<CmdAllocateDAQ>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out RespBase response);
        }
        #endregion

        #region Command CmdAlloc_ODT
        public CmdResult AllocODT(ushort dAQListNo, byte oDTCount) {
            // The 16-bit list number is swapped for the slave.
            var cmd = new CmdAllocateODT(dAQListNo, oDTCount);
            if (ChangeEndianess)
                cmd.changeEndianness();
            var frame = XCPFrame.toByteArray<CmdAllocateODT>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out RespBase response);
        }
        #endregion

        #region Command Alloc_ODT_Entry
        public CmdResult AllocODTEntry(ushort dAQListNo, byte oDTNo, byte oDTEntriesCount) {
            // The 16-bit list number is swapped for the slave.
            var cmd = new CmdAllocateODTEntry(dAQListNo, oDTNo, oDTEntriesCount);
            if (ChangeEndianess)
                cmd.changeEndianness();
            var frame = XCPFrame.toByteArray<CmdAllocateODTEntry>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out RespBase response);
        }
        #endregion

        #region Command Program_Start
        public CmdResult ProgramStart(out RespProgramStart response) {
            // Parameterless request; the reply is returned in response.
            var cmd = new CmdBase(CommandCode.ProgramStart);
            var frame = XCPFrame.toByteArray<CmdBase>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response);
        }
        #endregion

        #region Command Program_Clear
        public CmdResult ProgramClear(ProgramClearMode mode, uint clearRange) {
            // The 32-bit clear range is swapped for the slave.
            var cmd = new CmdProgramClear(mode, clearRange);
            if (ChangeEndianess)
                cmd.changeEndianness();
            var frame = XCPFrame.toByteArray<CmdProgramClear>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out RespBase response);
        }
        #endregion

        #region Commands Program & Download
        // used by Program(Next/Max) and Download(Next/Max)
        protected CmdResult WriteBytes(CommandCode cmdCode, byte[] bytes, byte noOfDataElements = 0, int useTimeout = -1) {
            byte[] frame;
            // Program, Download and their NEXT variants use CmdDownload, which carries
            // noOfDataElements. The MAX variants use a plain CmdBase, so noOfDataElements is
            // ignored for them. Any other code throws ArgumentException before anything is sent.
            // The data bytes are appended unchanged in every case.
            switch (cmdCode) {
                case CommandCode.ProgramNext:
                case CommandCode.Program:
                case CommandCode.DownloadNext:
                case CommandCode.Download:
                    frame = XCPFrame.toByteArray<CmdDownload>(mFrameFmt, Ctr, new CmdDownload(cmdCode, noOfDataElements), bytes);
                    break;
                case CommandCode.ProgramMax:
                case CommandCode.DownloadMax:
                    frame = XCPFrame.toByteArray(mFrameFmt, Ctr, new CmdBase(cmdCode), bytes);
                    break;
                default:
                    throw new ArgumentException("Command code not supported", nameof(cmdCode));
            }

            // useTimeout is passed through; the public wrappers below always use the default of
            // -1.
            return sendFrame(frame, out RespBase response, useTimeout);
        }

        /// <summary>
        /// Delegates to WriteBytes with the element count in the header.
        /// </summary>
        public CmdResult Program(byte noOfDataElements, byte[] bytes)
            => WriteBytes(CommandCode.Program, bytes, noOfDataElements);

        /// <summary>
        /// Same path as Program with the PROGRAM_NEXT code.
        /// </summary>
        public CmdResult ProgramNext(byte noOfDataElements, byte[] bytes)
            => WriteBytes(CommandCode.ProgramNext, bytes, noOfDataElements);

        /// <summary>
        /// MAX variant: no element count is sent.
        /// </summary>
        public CmdResult ProgramMax(byte[] bytes) 
            => WriteBytes(CommandCode.ProgramMax, bytes);
        #endregion

        #region Command Program_Reset
        public CmdResult ProgramReset() {
            var cmd = new CmdBase(CommandCode.ProgramReset);
            var frame = XCPFrame.toByteArray<CmdBase>(mFrameFmt, Ctr, cmd);
            CmdResult result = sendFrame(frame, out RespBase response);
            // After PROGRAM_RESET the connection state is cleared whatever the result, so a new
            // Connect is needed before further commands.
            this.setConnectionState((IResponse)null);
            return result;
        }
        #endregion

        #region Command Get_PGM_Processor_Info
        public CmdResult GetPGMProcessorInfo(out RespGetPGMProcessorInfo response) {
            // Parameterless request.
            var cmd = new CmdBase(CommandCode.GetPGMProcessorInfo);
            var frame = XCPFrame.toByteArray<CmdBase>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response);
        }
        #endregion

        #region Command GetCmdSectorInfo
        public CmdResult GetSectorInfo(GetSectorInfoMode mode, byte sectorNo, out RespGetSectorInfoModeAddressOrLen response) {
            // The out type selects the overload, and the mode must match it. NameLength is only
            // valid with the sector-name-length overload, and every other mode only with this one.
            // A mismatch throws ArgumentException before anything is sent.
            if (mode == GetSectorInfoMode.NameLength)
                throw new ArgumentException("Wrong call", nameof(response));
            var cmd = new CmdGetSectorInfo(mode, sectorNo);
            var frame = XCPFrame.toByteArray<CmdGetSectorInfo>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response);
        }
        public CmdResult GetSectorInfo(GetSectorInfoMode mode, byte sectorNo, out RespGetSectorInfoModeSectorNameLen response) {
            // Mirror of the check above: only NameLength is accepted by this overload.
            if (mode != GetSectorInfoMode.NameLength)
                throw new ArgumentException("Wrong call", nameof(response));
            var cmd = new CmdGetSectorInfo(mode, sectorNo);
            var frame = XCPFrame.toByteArray<CmdGetSectorInfo>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response);
        }
        #endregion

        #region Command ProgramPrepare
        public CmdResult ProgramPrepare(UInt16 codeSize) {
            // The 16-bit code size is swapped for the slave.
            var cmd = new CmdProgramPrepare(codeSize);
            if (ChangeEndianess)
                cmd.changeEndianness();
            var frame = XCPFrame.toByteArray<CmdProgramPrepare>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out RespBase response);
        }
        #endregion

        #region Command ProgramFormat
        public CmdResult ProgramFormat(byte compressionMethod, byte encryptionMethod, byte programmingMethod, byte accessMethod) {
            // All four method codes are bytes, so no swap is applied.
            var cmd = new CmdProgramFormat(compressionMethod, encryptionMethod, programmingMethod, accessMethod);
            var frame = XCPFrame.toByteArray<CmdProgramFormat>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out RespBase response);
        }
        #endregion

        #region Command ProgramVerify
        public CmdResult ProgramVerify(ProgramVerifyMode mode, ushort verificationType, uint verificationValue) {
            // The 16-bit type and 32-bit value are swapped for the slave.
            var cmd = new CmdProgramVerify(mode, verificationType, verificationValue);
            if (ChangeEndianess)
                cmd.changeEndianness();
            var frame = XCPFrame.toByteArray<CmdProgramVerify>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out RespBase response);
        }
        #endregion

        #region Command User_Cmd
        public CmdResult UserCmd(byte subCommand, byte[] bytes, out Byte[] respData) {
            // The sub-command byte goes into the header and the payload bytes are sent unchanged;
            // any reply data after the header is returned in respData.
            var cmd = new CmdUserTransCmd(CommandCode.UserCmd, subCommand);
            var frame = XCPFrame.toByteArray<CmdUserTransCmd>(mFrameFmt, Ctr, cmd, bytes);
            return sendFrame(frame, out RespBase response, out respData);
        }
        #endregion

        #region Command DTO_CTR_Properties
        public CmdResult DtoCtrProperties(DTOCtrModifier modifier, ushort eventChannelNo, ushort relatedEventChannelNo, DTOCtrMode mode, out RespDTOCtrResp response) {
            // The channel numbers are 16-bit, so the command is swapped for the slave.
            var cmd = new CmdDTOCtrProps(modifier, eventChannelNo, relatedEventChannelNo, mode);
            if (ChangeEndianess)
                cmd.changeEndianness();
            var frame = XCPFrame.toByteArray<CmdDTOCtrProps>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response);
        }
        #endregion

        #region Command Time_Correlation_Properties
        public CmdResult TimeCorrelationProperties(TimeCorrSetProps setProperties, TimeCorrGetPropsReq getPropertiesReq, ushort clusterID, out RespTimeCorrelation response) {
            // The 16-bit cluster ID is swapped for the slave when byte orders differ.
            var cmd = new CmdTimeCorrelation(setProperties, getPropertiesReq, clusterID);
            if (ChangeEndianess)
                cmd.changeEndianness();
            var frame = XCPFrame.toByteArray<CmdTimeCorrelation>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response);
        }
        #endregion

        #region Command Transport_Layer_Cmd
        // All command related to potential CAN/LIN/SxI DAQ/STIM
        public CmdResult TransportLayerCmd(byte subCommand, byte[] bytes, out Byte[] respData, int useTimeout = -1) {
            // Uses the same command layout as UserCmd but with the transport-layer code.
            // useTimeout is forwarded to sendFrame, and GetDAQClockMulitcast passes 0.
            var cmd = new CmdUserTransCmd(CommandCode.TransportLayerCmd, subCommand);
            var frame = XCPFrame.toByteArray<CmdUserTransCmd>(mFrameFmt, Ctr, cmd, bytes);
            return sendFrame(frame, out RespBase response, out respData, useTimeout);
        }
        #endregion

        #region Command TL_GetDAQID
        public CmdResult GetDAQID(ushort daqListNo, out Boolean isFixed, out uint respCANID) {
            // These defaults are what the caller sees on failure or when the reply is shorter than
            // 7 bytes. A successful but short reply still returns OK with them.
            isFixed = false;
            respCANID = UInt32.MaxValue;
            // The list number goes out in the slave's byte order, as in SetDAQID.
            byte[] bytes = BitConverter.GetBytes(ChangeEndianess ? daqListNo.changeEndianess() : daqListNo);
            var result = TransportLayerCmd((byte)XCPonCANCmd.GetDAQID, bytes, out Byte[] respData);
            if (result != CmdResult.OK || respData.Length < 7)
                return result;
            // A first byte of 1 marks the identifier as fixed. The CAN ID is read from bytes 3 to
            // 6 in host order and then swapped if the slave's order differs.
            isFixed = respData[0] == 1;
            respCANID = BitConverter.ToUInt32(respData, 3);
            if (ChangeEndianess)
                respCANID = respCANID.changeEndianess();
            return CmdResult.OK;
        }
        #endregion

        #region Command TL_SetDAQID
        public CmdResult SetDAQID(ushort daqListNo, uint CANID) {
            // Payload is the 2-byte list number followed by the 4-byte CAN ID, both in the slave's
            // order; any reply data is discarded.
            var bytes = new List<byte>();
            bytes.AddRange(BitConverter.GetBytes(ChangeEndianess ? daqListNo.changeEndianess() : daqListNo));
            bytes.AddRange(BitConverter.GetBytes(ChangeEndianess ? CANID.changeEndianess() : CANID));
            return TransportLayerCmd((byte)XCPonCANCmd.SetDAQID, bytes.ToArray(), out Byte[] respData);
        }
        #endregion

        #region Command TL_GetDAQClockMulitcast
        /// <param name="clusterID">"0-Based ID across CAN/TCP/IP/UDP applications to Identify Cluster of XCP Slaves"</param>
        /// <param name="counter">Only has a value as follows: 
        /// Dependent on the use case not all XCP with time correlation slaves send their time stamp simultaneously. 
        /// This determines e.g. the order and the interval between sending the time stamps. To be able to read these time stamps, this counter can be used. 
        /// Important: equal numbering of the time stamps leads to insecure determination of the associated timestamp. "</param>
        public CmdResult GetDAQClockMulitcast(ushort clusterID, byte counter) {
            var bytes = new List<byte>();
            // The cluster ID is always sent little-endian, independent of ChangeEndianess: it is
            // swapped only on a big-endian host. The counter byte follows, and any reply data is
            // discarded.
            bytes.AddRange(BitConverter.GetBytes(BitConverter.IsLittleEndian ? clusterID : clusterID.changeEndianess()));
            bytes.Add(counter);
            return TransportLayerCmd((byte)XCPonCANCmd.GetDAQClockMulticast, bytes.ToArray(), out _, 0);
        }
        #endregion

        #region Command Get_DAQList_USB_Endpoint
        public CmdResult GetDAQListUSBEndpoint(ushort dAQListNo, out RespGetDAQListUSBEndpoint response) {
            // The 16-bit list number is swapped for the slave.
            var cmd = new CmdGetDAQListUSBEndpoint(dAQListNo);
            if (ChangeEndianess)
                cmd.changeEndianness();
            var frame = XCPFrame.toByteArray<CmdGetDAQListUSBEndpoint>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out response);
        }
        #endregion

        #region Command Set_CmdDAQList_USB_Endpoint
        public CmdResult SetDAQListUSBEndpoint(ushort dAQListNo, byte endPointNo) {
            // The 16-bit list number is swapped; the endpoint number is a single byte.
            var cmd = new CmdSetDAQListUSBEndpoint(dAQListNo, endPointNo);
            if (ChangeEndianess)
                cmd.changeEndianness();
            var frame = XCPFrame.toByteArray<CmdSetDAQListUSBEndpoint>(mFrameFmt, Ctr, cmd);
            return sendFrame(frame, out RespBase response);
        }
        #endregion

        #endregion
    }
}
