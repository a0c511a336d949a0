/*
 * Implements an XCP master that reads, writes and flashes slave memory, switches calibration pages
 * and runs DAQ measurements, using the A2L XCP settings passed to its constructors. Each
 * constructor stores those settings through init, creates the UDP, TCP, CAN, SxI or USB
 * communicator and registers the master with the communication kernel. Memory, page and connection
 * handling are serialized on mReadWriteLock, while DAQ configuration, start, stop and frame
 * handling share the DAQs dictionary as their lock. When a connection comes up, GET_STATUS acts as
 * a handshake, followed by an optional seed-and-key unlock and GET_COMM_MODE_INFO, and the DAQ
 * lists are flagged to be written again. Measurements follow configureMeasurements, then
 * startMeasurements (which writes the lists when flagged and then starts them), then
 * onDAQFrameReceived assembling each sample's ODTs, then stopMeasurements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using bravelia.ASAP2;
using bravelia.ASAP2.Properties;
using bravelia.ASAP2.XCP;
using bravelia.Comm.CAN;
using bravelia.Comm.XCP.Messages;
using bravelia.Comm.XCP.SxI;
using bravelia.Helpers;
using bravelia.Logging;

namespace bravelia.Comm.XCP
{
    /// <summary>
    /// The XCP master: reads and writes memory, switches pages, programs flash and measures DAQ
    /// lists with the settings of the A2L (A2LMODULE.getXCPSettings).
    /// </summary>
    public class XCPMaster : XCPMasterBase
    {
        #region members

        /// <summary>
        /// Used only to log how many DAQ lists were started or stopped.
        /// </summary>
        private static readonly ILog mLogger = LogManager.GetLogger(typeof(XCPMaster));
        /// <summary>
        /// The OPTIONAL_CMD entries of this protocol layer decide which commands isListed accepts,
        /// and its MAX_DTO sizes DAQ lists while no slave is connected.
        /// </summary>
        private A2LXCP_PROTOCOL_LAYER mProtocolLayer;
        private A2LXCP_CHECKSUM mChecksum;
        /// <summary>
        /// Null means the slave has no paging: ActivePage then reports RAM, and setPage and
        /// copyPage2Page return false.
        /// </summary>
        private A2LXCP_PAG mPAG;
        /// <summary>
        /// Null means no DAQ support: configureMeasurements stops after clearing the lists, and
        /// onDAQFrameReceived drops every frame.
        /// </summary>
        private A2LXCP_DAQ mDAQ;
        private A2LXCP_PGM mPGM;
        /// <summary>
        /// Null when the A2L has no timestamp support, so timestamps take no bytes in the first ODT
        /// and DAQ lists are set to mode None.
        /// </summary>
        private A2LXCP_TIMESTAMP_SUPPORTED mTimestamp;
        /// <summary>
        /// Serializes upload, download, programming, page commands and connection state changes so
        /// their command sequences (for example SET_MTA followed by UPLOAD) do not interleave.
        /// </summary>
        private readonly object mReadWriteLock = new object();
        /// <summary>
        /// Volatile so the DAQ frame handler and IsDAQRunning see the latest value without taking a
        /// lock.
        /// </summary>
        private volatile bool mIsDAQRunning;
        /// <summary>
        /// Set by configureMeasurements and on every new connection, and cleared only after
        /// configureDAQLists succeeds, so a failed configuration is retried on the next start.
        /// </summary>
        private bool mConfigureMeasurements;
        /// <summary>
        /// Cached result of GET_CAL_PAGE; NotSet makes the next ActivePage read query the slave
        /// again.
        /// </summary>
        private ECUPage mActivePage = ECUPage.NotSet;
        /// <summary>
        /// Null unless GET_COMM_MODE_INFO succeeded at the last connect; writeSync takes master
        /// block mode, MAX_BS and MIN_ST from it.
        /// </summary>
        private RespGetCommModeInfo mCommModeInfo;

        #endregion members

        #region constructors

        /// <summary>
        /// XCP on Ethernet: type UDP or TCP, the slave at remoteAddress:remotePort.
        /// </summary>
        public XCPMaster(ConnectBehaviourType connectBehavior, XCPType type, string remoteAddress, int remotePort,
            A2LXCP_PROTOCOL_LAYER protocolLayer, A2LXCP_CHECKSUM checksum, A2LXCP_PAG pag, A2LXCP_DAQ daq, A2LXCP_PGM pgm,
            EventHandler onConnectionStateChanged = null, EventHandler<XCPEventArgs> onXCPEventReceived = null,
            EventHandler<XCPErrorArgs> onXCPErrorReceived = null)
            : base(connectBehavior, type, remoteAddress, remotePort, protocolLayer)
        {
            // An unsupported type throws from the switch before RegisterClient runs, so such a
            // master never reaches the kernel.
            init(protocolLayer, checksum, pag, daq, pgm, onConnectionStateChanged, onXCPEventReceived, onXCPErrorReceived);
            switch (type)
            {
                case XCPType.UDP: Communicator = new XCPonUDP(this, Address, Port); break;
                case XCPType.TCP: Communicator = new XCPonTCP(this, Address, Port); break;
                default: throw new NotSupportedException(type.ToString());
            }
            // Registration comes last, once Communicator is set.
            CommKernel.RegisterClient(this);
        }

        /// <summary>
        /// XCP on CAN through the caller's CAN provider.
        /// </summary>
        public XCPMaster(ConnectBehaviourType connectBehavior, A2LXCP_ON_CAN xcpCAN, ICANProvider canProvider,
            A2LXCP_PROTOCOL_LAYER protocolLayer, A2LXCP_CHECKSUM checksum, A2LXCP_PAG pag, A2LXCP_DAQ daq, A2LXCP_PGM pgm,
            EventHandler onConnectionStateChanged = null, EventHandler<XCPEventArgs> onXCPEventReceived = null,
            EventHandler<XCPErrorArgs> onXCPErrorReceived = null)
            : base(connectBehavior, xcpCAN, protocolLayer, canProvider?.GetType().Name)
        {
            init(protocolLayer, checksum, pag, daq, pgm, onConnectionStateChanged, onXCPEventReceived, onXCPErrorReceived);
            // A null provider passes a null name to the base constructor and is handed unchanged
            // to XCPonCAN.
            Communicator = new XCPonCAN(this, canProvider, xcpCAN);
            CommKernel.RegisterClient(this);
        }

        /// <summary>
        /// XCP on SxI through the caller's serial provider.
        /// </summary>
        public XCPMaster(ConnectBehaviourType connectBehavior, A2LXCP_ON_SxI xcpSxI, ISxIProvider sxiProvider,
            A2LXCP_PROTOCOL_LAYER protocolLayer, A2LXCP_CHECKSUM checksum, A2LXCP_PAG pag, A2LXCP_DAQ daq, A2LXCP_PGM pgm,
            EventHandler onConnectionStateChanged = null, EventHandler<XCPEventArgs> onXCPEventReceived = null,
            EventHandler<XCPErrorArgs> onXCPErrorReceived = null)
            : base(connectBehavior, xcpSxI, protocolLayer, sxiProvider?.Port)
        {
            init(protocolLayer, checksum, pag, daq, pgm, onConnectionStateChanged, onXCPEventReceived, onXCPErrorReceived);
            // The base constructor gets the provider's port, or null when there is no provider.
            Communicator = new XCPonSxI(this, sxiProvider, xcpSxI);
            CommKernel.RegisterClient(this);
        }

        /// <summary>
        /// XCP on USB: the device with the A2L's vendor and product id, through libusb-1.0.
        /// </summary>
        public XCPMaster(ConnectBehaviourType connectBehavior, A2LXCP_ON_USB xcpUSB,
            A2LXCP_PROTOCOL_LAYER protocolLayer, A2LXCP_CHECKSUM checksum, A2LXCP_PAG pag, A2LXCP_DAQ daq, A2LXCP_PGM pgm,
            EventHandler onConnectionStateChanged = null, EventHandler<XCPEventArgs> onXCPEventReceived = null,
            EventHandler<XCPErrorArgs> onXCPErrorReceived = null)
            : base(connectBehavior, xcpUSB, protocolLayer)
        {
            init(protocolLayer, checksum, pag, daq, pgm, onConnectionStateChanged, onXCPEventReceived, onXCPErrorReceived);
            // The USB transport takes everything it needs from the A2L USB settings.
            Communicator = new XCPonUSB(this, xcpUSB);
            CommKernel.RegisterClient(this);
        }

        /// <summary>
        /// Shared setup for all constructors: stores the A2L settings, creates an empty DAQ
        /// dictionary and subscribes only the handlers that are not null.
        /// </summary>
        private void init(A2LXCP_PROTOCOL_LAYER protocolLayer, A2LXCP_CHECKSUM checksum, A2LXCP_PAG pag, A2LXCP_DAQ daq, A2LXCP_PGM pgm,
            EventHandler onConnectionStateChanged, EventHandler<XCPEventArgs> onXCPEventReceived, EventHandler<XCPErrorArgs> onXCPErrorReceived)
        {
            mProtocolLayer = protocolLayer;
            mChecksum = checksum;
            mPAG = pag;
            mDAQ = daq;
            mPGM = pgm;
            // With no DAQ section, the null-conditional call leaves mTimestamp null.
            mTimestamp = daq?.getNode<A2LXCP_TIMESTAMP_SUPPORTED>(false);
            DAQs = new DAQDictXCP();
            if (onConnectionStateChanged is not null)
                ConnectionStateChanged += onConnectionStateChanged;
            if (onXCPEventReceived is not null)
                XCPEventReceived += onXCPEventReceived;
            if (onXCPErrorReceived is not null)
                XCPErrorReceived += onXCPErrorReceived;
        }

        #endregion constructors

        #region properties

        /// <summary>
        /// Each event is raised after the base class has handled the frame or error.
        /// </summary>
        public event EventHandler<XCPEventArgs> XCPEventReceived;
        public event EventHandler<XCPErrorArgs> XCPErrorReceived;
        public event EventHandler<XCPServiceRequestArgs> XCPServiceRequestReceived;

        /// <summary>
        /// The response to the last successful CONNECT.
        /// </summary>
        public RespConnect ConnectResponse { get; private set; }

        /// <summary>
        /// The resources the slave protects (GET_STATUS, UNLOCK).
        /// </summary>
        public ResourceType ResourceProtection { get; private set; }

        /// <summary>
        /// Signals if a measurement is running
        /// </summary>
        public bool IsDAQRunning => mIsDAQRunning;

        /// <summary>
        /// Writing needs a connected slave whose CONNECT response grants CAL_PAG and whose last
        /// GET_STATUS or UNLOCK response no longer lists CAL_PAG as protected.
        /// </summary>
        public override bool CanWrite =>
            SlaveConnected && ConnectResponse is not null
            && (ConnectResponse.Resource & ResourceType.CAL_PAG) != 0
            && (ResourceProtection & ResourceType.CAL_PAG) == 0;

        /// <summary>
        /// The page XCP accesses (GET_CAL_PAGE); a slave without paging has only its RAM.
        /// </summary>
        public sealed override ECUPage ActivePage
        {
            // Lazily asks the slave for the XCP page of the first A2L segment, or segment 0 when
            // there is none, and caches it; a failed GET_CAL_PAGE leaves NotSet, so the query is
            // repeated next time.
            get
            {
                if (!SlaveConnected)
                    return ECUPage.NotSet;
                if (mPAG is null)
                    return ECUPage.RAM;
                lock (mReadWriteLock)
                {
                    if (mActivePage == ECUPage.NotSet)
                    {
                        A2LXCP_SEGMENT segment = getSegments().FirstOrDefault();
                        // toECUPage reports RAM only when the returned number is the segment's
                        // writable page.
                        if (GetCalPage(CalPageMode.XCP, segment?.SegmentNo ?? 0, out RespGetCALPage resp) == CmdResult.OK)
                            mActivePage = toECUPage(segment, resp.PageNo);
                    }
                    return mActivePage;
                }
            }
        }

        #endregion properties

        #region methods

        /// <summary>
        /// With the setting RespectOptionalCmds off every command counts as supported; otherwise
        /// only those the A2L lists as optional commands.
        /// </summary>
        public bool isAllowedRequest(CommandCode cmd)
        {
            // The optional-command check applies only while the RespectOptionalCmds setting is on.
            return !Settings.Default.RespectOptionalCmds || isListed(cmd);
        }

        /// <summary>
        /// True if the A2L lists the command as OPTIONAL_CMD (spelt as there, e.g. SHORT_UPLOAD).
        /// </summary>
        private bool isListed(CommandCode cmd)
        {
            // Turns the enum name into A2L spelling by inserting an underscore between a
            // lower-case and an upper-case letter, and before the last capital of a run that is
            // followed by a lower-case letter: WriteDAQMultiple becomes Write_DAQ_Multiple and
            // then WRITE_DAQ_MULTIPLE, and GetCommModeInfo becomes GET_COMM_MODE_INFO.
            string name = Regex.Replace(cmd.ToString(), "(?<=[a-z])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", "_").ToUpperInvariant();
            return mProtocolLayer.OptionalCmds.Contains(name);
        }

        /// <summary>
        /// The base class processes the event first; subscribers then receive it wrapped in
        /// EventBase.
        /// </summary>
        public override void onEventReceived(XCPFrame xcpFrame)
        {
            base.onEventReceived(xcpFrame);
            XCPEventReceived?.Invoke(this, new XCPEventArgs(new EventBase(xcpFrame)));
        }

        /// <summary>
        /// Service requests are forwarded the same way, wrapped in RespService.
        /// </summary>
        public override void onServiceReceived(XCPFrame xcpFrame)
        {
            base.onServiceReceived(xcpFrame);
            XCPServiceRequestReceived?.Invoke(this, new XCPServiceRequestArgs(new RespService(xcpFrame)));
        }

        /// <summary>
        /// Errors are first handled by the base class and then reported with the result and the
        /// command code.
        /// </summary>
        public override void onErrorReceived(CmdResult result, CommandCode code)
        {
            base.onErrorReceived(result, code);
            XCPErrorReceived?.Invoke(this, new XCPErrorArgs(result, code));
        }

        /// <summary>
        /// Keeps the last CONNECT response and the protection state from GET_STATUS or UNLOCK,
        /// which CanWrite, readSync and setConnectionState read.
        /// </summary>
        internal override void onValidResponseReceived(CommandCode cmdCode, RespBase response)
        {
            base.onValidResponseReceived(cmdCode, response);
            switch (response)
            {
                case RespConnect connect: ConnectResponse = connect; break;
                case RespGetStatus status: ResourceProtection = status.ResourceProtection; break;
                case RespUnlock unlock: ResourceProtection = unlock.ResourceProtection; break;
            }
        }

        /// <summary>
        /// Compares the previous Connected flag with the base's SlaveConnected after the update and
        /// does nothing more when they match. A new connection runs the handshake, unlock and
        /// comm-mode query under mReadWriteLock, and a lost one clears the running-DAQ flag. The
        /// finally block then sets Connected, clears the connection data when disconnected, and
        /// raises the event only when Connected really changed.
        /// </summary>
        public override void setConnectionState<T>(T respConnect)
        {
            lock (mReadWriteLock)
            {
                bool oldState = Connected;
                base.setConnectionState(respConnect);
                bool curState = SlaveConnected;
                if (curState == oldState)
                    return;
                try
                {
                    mActivePage = ECUPage.NotSet;
                    mCommModeInfo = null;
                    if (curState)
                    {
                        // The status query doubles as a handshake: if it fails, the connection is
                        // treated as not established.
                        if (GetStatus(out RespGetStatus status) != CmdResult.OK)
                        {
                            // The return still runs the finally block, which resets the base state
                            // and reports the master as disconnected.
                            curState = false;
                            return;
                        }
                        // The unlock result is ignored; a resource that stays locked shows up in
                        // ResourceProtection, for example through CanWrite.
                        if (status.ResourceProtection != ResourceType.None && mSeedAndKeyDLL is not null)
                            _ = unlockECU(mSeedAndKeyDLL, status.ResourceProtection);
                        // The block mode parameters of the master (DOWNLOAD_NEXT) come with the
                        // optional communication mode info.
                        if ((ConnectResponse.CommModeBasic & CommModeBasic.Optional) != 0 && isAllowedRequest(CommandCode.GetCommModeInfo)
                            && GetCommModeInfo(out RespGetCommModeInfo info) == CmdResult.OK)
                            mCommModeInfo = info;
                        // The DAQ lists are written again on the next start.
                        mConfigureMeasurements = true;
                    }
                    else
                        mIsDAQRunning = false;
                }
                finally
                {
                    // Resets the base connection only when the handshake failed while the base
                    // still considers the slave connected.
                    if (!curState && SlaveConnected)
                        base.setConnectionState<IResponse>(null);
                    // Worked out before Connected is assigned, so the event is raised only on a
                    // real change.
                    bool sendEvent = Connected != curState;
                    Connected = curState;
                    if (!Connected)
                    {
                        ConnectResponse = null;
                        ResourceProtection = ResourceType.None;
                    }
                    if (sendEvent)
                        RaiseConnectionStateChanged();
                }
            }
        }

        /// <summary>
        /// Stops measurements without synchronization and drops cached DAQ data before the base
        /// disconnects, while commands can still reach the slave.
        /// </summary>
        public override bool Disconnect(int useTimeout = -1)
        {
            // Measurements are stopped and cached DAQ data dropped while commands can still reach
            // the slave.
            _ = stopMeasurements(false);
            // Locks DAQs because the frame handler and startMeasurements use the same dictionary
            // under this lock.
            lock (DAQs)
                DAQs.clearData();
            return base.Disconnect(useTimeout);
        }

        /// <summary>
        /// Removes subscribers first so nothing is raised during teardown, and clears the DAQ lists
        /// before the base releases the connection.
        /// </summary>
        public override void Dispose()
        {
            XCPEventReceived = null;
            XCPErrorReceived = null;
            XCPServiceRequestReceived = null;
            if (DAQs is not null)
                lock (DAQs)
                    DAQs.Clear();
            base.Dispose();
        }

        /// <summary>
        /// Seed and key unlock of the resources with the seed and key library.
        /// </summary>
        /// <returns>OK or the error of the last resource that failed</returns>
        public CmdResult unlockECU(NativeSKDLL seedAndKeyDLL, ResourceType resource)
        {
            // Without a library nothing is sent to the slave.
            if (seedAndKeyDLL is null)
                return CmdResult.ERR_INVALID_ARGUMENT;
            CmdResult res = CmdResult.OK;
            // Unlocks each requested resource bit separately in a fixed order, and a failure does
            // not stop the rest; for CAL_PAG plus PGM, where CAL_PAG fails and PGM succeeds, the
            // result is the CAL_PAG error.
            foreach (ResourceType single in new[] { ResourceType.CAL_PAG, ResourceType.DAQ, ResourceType.STIM, ResourceType.PGM })
            {
                if ((resource & single) == 0)
                    continue;
                CmdResult u = unlockResource(seedAndKeyDLL, single);
                if (u != CmdResult.OK)
                    res = u;
            }
            return res;
        }

        /// <summary>
        /// Fetches the whole seed with GET_SEED, computes the key with the native library and sends
        /// it with UNLOCK, possibly in several parts.
        /// </summary>
        private CmdResult unlockResource(NativeSKDLL seedAndKeyDLL, ResourceType resource)
        {
            CmdResult res;
            if ((res = GetSeed(SeedModeType.FirstPart, resource, out RespGetSeed seedResp, out byte[] part)) != CmdResult.OK)
                return res;
            // seed length 0: the resource is not protected
            if (seedResp.Length == 0)
                return CmdResult.OK;
            // A seed longer than MAX_CTO - 2 comes in parts; the length then counts what is left.
            int total = seedResp.Length;
            // Each response holds at most MAX_CTO - 2 seed bytes. With MAX_CTO 8 and a 10-byte
            // seed, the first response gives 6 bytes; the remaining-part response then reports
            // length 4, and those 4 bytes complete the seed.
            var seed = new List<byte>(part.Take(Math.Min(seedResp.Length, MaxCTO - 2)));
            while (seed.Count < total)
            {
                if ((res = GetSeed(SeedModeType.RemainingPart, resource, out seedResp, out part)) != CmdResult.OK)
                    return res;
                // An empty remaining part would add nothing and the loop would never end, so it is
                // treated as an error.
                if (seedResp.Length == 0 || part.Length == 0)
                    return CmdResult.ERR_GENERIC;
                seed.AddRange(part.Take(Math.Min(seedResp.Length, MaxCTO - 2)));
            }

            // The diagnostic key function gets the resource as privilege level; the CCP one has none.
            byte[] key = null;
            // The GenerateKey variant receives the resource as its privilege level; when the
            // library has neither type bit, key stays null and the unlock fails with
            // ERR_INVALID_ARGUMENT.
            if ((seedAndKeyDLL.Type & NativeSKDLL.DLLType.GenerateKey) != 0)
                seedAndKeyDLL.ComputeKeyFromSeed((byte)resource, null, seed.ToArray(), out key);
            else if ((seedAndKeyDLL.Type & NativeSKDLL.DLLType.Seed) != 0)
                seedAndKeyDLL.ComputeKeyFromSeed(seed.ToArray(), ref key);
            if (key is null || key.Length == 0)
                return CmdResult.ERR_INVALID_ARGUMENT;

            int offset = 0;
            RespUnlock unlockResp = null;
            // The loop ends once Unlock has moved offset past the end of the key; unlockResp holds
            // the answer to the last part.
            while (offset < key.Length)
            {
                if ((res = Unlock(key, ref offset, out unlockResp)) != CmdResult.OK)
                    return res;
            }
            // The resource counts as unlocked only when the slave's final protection mask no
            // longer contains it.
            return (unlockResp.ResourceProtection & resource) != 0 ? CmdResult.ERR_ACCESS_LOCKED : CmdResult.OK;
        }

        /// <summary>
        /// Returns false when disconnected, on a failed command or on cancel. On cancel, data holds
        /// the bytes read so far; otherwise it holds exactly len bytes on success.
        /// </summary>
        public override bool readSync(int len, byte addressExtension, uint address, out byte[] data, EventHandler<ProgressArgs> progressHandler = null)
        {
            data = null;
            if (!SlaveConnected)
                return false;

            lock (mReadWriteLock)
            {
                // The address granularity (bytes per element) is at least 1. If the padding for AG
                // 2 were 1 byte with MAX_CTO 8, one response would carry (8 - 1 - 1) / 2 * 2 = 6
                // data bytes.
                int ag = Math.Max(1, mAG);
                // data bytes in one upload response: MAX_CTO less the PID and the alignment bytes
                int maxBytes = (MaxCTO - 1 - getPaddingSize(ag)) / ag * ag;
                // Starting from ERR_CMD_UNKNOWN makes the SET_MTA and UPLOAD path run both when
                // SHORT_UPLOAD is not tried and when the slave rejects it as unknown.
                CmdResult res = CmdResult.ERR_CMD_UNKNOWN;
                // A short read is one SHORT_UPLOAD; a slave without it is read with SET_MTA and
                // UPLOAD.
                if (len <= maxBytes && isAllowedRequest(CommandCode.ShortUpload))
                    res = ShortUpload((byte)((len + ag - 1) / ag), addressExtension, address, out data);
                if (res == CmdResult.ERR_CMD_UNKNOWN)
                {
                    var uploaded = new List<byte>(len);
                    res = SetMTA(addressExtension, address);
                    // A slave in block mode answers one UPLOAD of up to 255 elements with several
                    // packets.
                    bool blockMode = (ConnectResponse.CommModeBasic & CommModeBasic.SlaveBlockMode) != 0 && !Settings.Default.XCPPreventBlockMode;
                    // The element count is sent as a byte, so a block-mode chunk holds at most 255
                    // elements.
                    int chunkMax = blockMode ? byte.MaxValue * ag : maxBytes;
                    // Progress is reported about once per percent. For len 1000, the first report
                    // comes once at least 10 bytes are in, and the threshold then moves on by 10;
                    // only one report is made per UPLOAD, even when it crosses several steps.
                    int iter = Math.Max(1, len / 100);
                    while (res == CmdResult.OK && uploaded.Count < len)
                    {
                        int toRead = Math.Min(len - uploaded.Count, chunkMax);
                        res = Upload((byte)((toRead + ag - 1) / ag), out byte[] bytes);
                        if (res != CmdResult.OK)
                            break;
                        // Drops the alignment bytes beyond the requested length in the last chunk.
                        uploaded.AddRange(bytes.Take(toRead));
                        // No report is made once everything has been read; the final 100 percent
                        // is sent below.
                        if (progressHandler is not null && uploaded.Count >= iter && uploaded.Count < len)
                        {
                            var e = new ProgressArgs((int)(uploaded.Count * 100.0 / len));
                            progressHandler(this, e);
                            // On cancel, the data read so far is returned, but the result is false.
                            if (e.Cancel)
                            {
                                data = uploaded.ToArray();
                                return false;
                            }
                            iter += Math.Max(1, len / 100);
                        }
                    }
                    // On a failed UPLOAD this is the partial data, and the method returns false.
                    data = uploaded.ToArray();
                }
                else if (res == CmdResult.OK && data.Length > len)
                    data = data.Take(len).ToArray();

                // Reported on success and on failure, but not after a cancel, which has already
                // returned.
                progressHandler?.Invoke(this, new ProgressArgs(100));
                return res == CmdResult.OK;
            }
        }

        /// <summary>
        /// Tries SHORT_DOWNLOAD for small data, otherwise sets the MTA and downloads with transfer,
        /// using master block mode only when the slave's comm-mode info allows it.
        /// </summary>
        public override bool writeSync(byte addressExtension, uint address, byte[] data, EventHandler<ProgressArgs> progressHandler = null)
        {
            if (!SlaveConnected)
                return false;

            lock (mReadWriteLock)
            {
                try
                {
                    CmdResult res = CmdResult.ERR_CMD_UNKNOWN;
                    // SHORT_DOWNLOAD carries 8 bytes of command before its data.
                    if (data.Length <= MaxCTO - 8 && isAllowedRequest(CommandCode.ShortDownload))
                        res = ShortDownload(data, addressExtension, address);
                    // Also reached when the slave rejects SHORT_DOWNLOAD as unknown; SET_MTA must
                    // succeed before any download.
                    if (res == CmdResult.ERR_CMD_UNKNOWN && (res = SetMTA(addressExtension, address)) == CmdResult.OK)
                    {
                        bool masterBlockMode = mCommModeInfo is not null && (mCommModeInfo.CommModeOptional & RespGetCommModeInfo.MasterBlockMode) != 0;
                        // MAX_BS and MIN_ST of 0 turn block mode off inside transfer.
                        res = transfer(false, data, MaxCTO, masterBlockMode ? mCommModeInfo.MaxBS : 0, masterBlockMode ? mCommModeInfo.MinST : 0, progressHandler);
                    }
                    return res == CmdResult.OK;
                }
                finally
                {
                    // Sent even after a failure or a cancel.
                    progressHandler?.Invoke(this, new ProgressArgs(100));
                }
            }
        }

        /// <summary>
        /// Writes the data at the MTA with DOWNLOAD(_NEXT/_MAX) or PROGRAM(_NEXT/_MAX). In master
        /// block mode one DOWNLOAD announces the elements of up to maxBS packets, the _NEXT packets
        /// follow after minST (100 µs units) and only the last is answered. The _MAX commands are
        /// used when the A2L lists them.
        /// </summary>
        private CmdResult transfer(bool program, byte[] data, int maxCTO, int maxBS, int minST, EventHandler<ProgressArgs> progressHandler)
        {
            // With the default settings this writes packet by packet. A cancel is returned as
            // ERR_INVALID_ARGUMENT, so callers see it as a failure.
            int ag = Math.Max(1, mAG);
            // DOWNLOAD: code, n and for AG 4 two alignment bytes; DOWNLOAD_MAX: code and AG-1 alignment bytes
            int align = ag == 4 ? 2 : 0;
            // With MAX_CTO 8: AG 1 gives 6 bytes per DOWNLOAD and 7 per DOWNLOAD_MAX; AG 4 gives
            // (8 - 2 - 2) / 4 * 4 = 4 and (8 - 4) / 4 * 4 = 4.
            int perPacket = (maxCTO - 2 - align) / ag * ag;
            int perMaxPacket = (maxCTO - ag) / ag * ag;
            CommandCode first = program ? CommandCode.Program : CommandCode.Download;
            CommandCode next = program ? CommandCode.ProgramNext : CommandCode.DownloadNext;
            CommandCode max = program ? CommandCode.ProgramMax : CommandCode.DownloadMax;
            // Checked against the A2L directly, whatever the RespectOptionalCmds setting is.
            bool useMax = isListed(max);
            // A MAX_BS of 0 or 1 means one packet per command, so block mode is off.
            bool blockMode = maxBS > 1 && !Settings.Default.XCPPreventBlockMode;
            CmdResult res = CmdResult.OK;
            int pos = 0;
            int iter = Math.Max(1, data.Length / 100);
            while (res == CmdResult.OK && pos < data.Length)
            {
                int rest = data.Length - pos;
                // The _MAX command carries only full packets; the shorter tail goes through the
                // normal command.
                if (useMax && rest >= perMaxPacket)
                {
                    // The ag - 1 leading zero bytes align the data after the command code.
                    res = WriteBytes(max, getBytes(data, pos, perMaxPacket, ag - 1));
                    pos += perMaxPacket;
                }
                else
                {
                    // For a block with MAX_BS 4, 6 bytes per packet, AG 1 and 100 bytes left, the
                    // block is min(100, min(255, 24)) = 24 bytes. It is sent as DOWNLOAD
                    // announcing 24 elements, then three DOWNLOAD_NEXT packets announcing 18, 12
                    // and 6.
                    int blockLen = blockMode ? Math.Min(rest, Math.Min(byte.MaxValue * ag, maxBS * perPacket)) : Math.Min(rest, perPacket);
                    for (int sent = 0; res == CmdResult.OK && sent < blockLen;)
                    {
                        int len = Math.Min(perPacket, blockLen - sent);
                        bool last = sent + len >= blockLen;
                        res = WriteBytes(sent == 0 ? first : next, getBytes(data, pos + sent, len, align),
                            (byte)((blockLen - sent + ag - 1) / ag), last ? -1 : 0);
                        sent += len;
                        if (!last && minST > 0)
                            TimeBase.BlockForMicroSecs(minST * 100);
                    }
                    pos += blockLen;
                }
                if (res == CmdResult.OK && progressHandler is not null && pos >= iter && pos < data.Length)
                {
                    var e = new ProgressArgs((int)(pos * 100.0 / data.Length));
                    progressHandler(this, e);
                    if (e.Cancel)
                        return CmdResult.ERR_INVALID_ARGUMENT;
                    iter += Math.Max(1, data.Length / 100);
                }
            }
            return res;
        }

        /// <summary>
        /// len bytes of data from pos, after fill zero alignment bytes.
        /// </summary>
        private static byte[] getBytes(byte[] data, int pos, int len, int fill)
        {
            // With fill 2 and len 4 the result is 6 bytes, the first two zero.
            var bytes = new byte[fill + len];
            Buffer.BlockCopy(data, pos, bytes, fill, len);
            return bytes;
        }

        /// <summary>
        /// Flash programming: PROGRAM_START, PROGRAM_CLEAR, PROGRAM(_NEXT/_MAX), PROGRAM with no data
        /// ending the sequence, PROGRAM_VERIFY and PROGRAM_RESET as modes asks.
        /// </summary>
        public override bool programSync(byte addressExtension, uint address, byte[] data, EventHandler<ProgressArgs> progressHandler = null, XCPPrgParams modes = null)
        {
            // Every step must succeed in the order PROGRAM_START, SET_MTA, PROGRAM_CLEAR, SET_MTA,
            // the data, then an empty PROGRAM; any failure returns false at once.
            if (!SlaveConnected)
                return false;
            // With no modes given, the defaults of XCPPrgParams apply.
            modes ??= new XCPPrgParams();

            lock (mReadWriteLock)
            {
                try
                {
                    if (ProgramStart(out RespProgramStart start) != CmdResult.OK)
                        return false;
                    // Falls back to the normal MAX_CTO when PROGRAM_START reports a programming
                    // MAX_CTO below 8.
                    int maxCTO = start.MaxCTOPGM >= 8 ? start.MaxCTOPGM : MaxCTO;
                    bool masterBlockMode = (start.CommModePGM & RespProgramStart.MasterBlockMode) != 0;
                    // Unless a range is given, the cleared range is the data length. The MTA is
                    // set again after the clear so programming starts at address, and the empty
                    // PROGRAM ends the sequence.
                    if (SetMTA(addressExtension, address) != CmdResult.OK
                        || ProgramClear(modes.ClearMode, modes.ClearRange ?? (uint)data.Length) != CmdResult.OK
                        || SetMTA(addressExtension, address) != CmdResult.OK
                        || transfer(true, data, maxCTO, masterBlockMode ? start.MaxBSPGM : 0, masterBlockMode ? start.MinSTPGM : 0, progressHandler) != CmdResult.OK
                        || Program(0, new byte[0]) != CmdResult.OK)
                        return false;
                    // Verification runs only when a mode is requested, and its failure fails the
                    // whole call.
                    if (modes.VerifyMode != ProgramVerifyMode.None
                        && ProgramVerify(modes.VerifyMode, modes.VerificationType, modes.VerificationValue) != CmdResult.OK)
                        return false;
                    // The slave restarts after the reset and may not answer it.
                    if (modes.Reset)
                        _ = ProgramReset();
                    // A reset request counts as success whatever its result.
                    return true;
                }
                finally
                {
                    // Reported on every path, including failures.
                    progressHandler?.Invoke(this, new ProgressArgs(100));
                }
            }
        }

        /// <summary>
        /// The calibration segments of the A2L (MOD_PAR, MEMORY_SEGMENT, IF_DATA XCP).
        /// </summary>
        private List<A2LXCP_SEGMENT> getSegments()
        {
            // Returns an empty list when the interface, module or MOD_PAR is missing, so callers
            // can always count or add to it.
            return Interface?.getParent<A2LMODULE>()?.RefModPar?.getNodeList<A2LXCP_SEGMENT>(true) ?? new List<A2LXCP_SEGMENT>();
        }

        /// <summary>
        /// The page number of the segment for the ECU page: the working (RAM) page is the one XCP
        /// may write, the reference (flash) page the one it may not. Without pages in the A2L, page
        /// 0 is the flash page and page 1 the RAM page.
        /// </summary>
        private static byte getPageNo(A2LXCP_SEGMENT segment, ECUPage page)
        {
            // Takes the first PAGE whose write access matches the request: with page 0 not
            // writable and page 1 writable, RAM gives 1 and Flash gives 0.
            foreach (A2LXCP_PAGE xcpPage in segment?.getNodeList<A2LXCP_PAGE>(false) ?? new List<A2LXCP_PAGE>())
            {
                if ((xcpPage.WriteAccess != XCP_WRITE_ACCESS.XCP_WRITE_ACCESS_NOT_ALLOWED) == (page == ECUPage.RAM))
                    return xcpPage.PageNo;
            }
            // Also used when segment is null.
            return (byte)(page == ECUPage.RAM ? 1 : 0);
        }

        private static ECUPage toECUPage(A2LXCP_SEGMENT segment, byte pageNo)
        {
            // Any page number other than the segment's writable page counts as Flash.
            return getPageNo(segment, ECUPage.RAM) == pageNo ? ECUPage.RAM : ECUPage.Flash;
        }

        /// <summary>
        /// Clearing the cache first means a failure part-way leaves the page unknown, so the next
        /// ActivePage read asks the slave.
        /// </summary>
        public override bool setPage(ECUPage page)
        {
            if (!SlaveConnected || mPAG is null)
                return false;
            lock (mReadWriteLock)
            {
                mActivePage = ECUPage.NotSet;
                var segments = getSegments();
                // Without segments in the A2L, the page is switched for all segments.
                if (segments.Count == 0)
                {
                    // Segment 0 with the All flag; the loop below then runs zero times.
                    if (SetCalPage(CalPageMode.ECU | CalPageMode.XCP | CalPageMode.All, 0, getPageNo(null, page)) != CmdResult.OK)
                        return false;
                }
                foreach (A2LXCP_SEGMENT segment in segments)
                {
                    // Switches both the ECU and the XCP access page of each segment, and stops at
                    // the first failure.
                    if (SetCalPage(CalPageMode.ECU | CalPageMode.XCP, segment.SegmentNo, getPageNo(segment, page)) != CmdResult.OK)
                        return false;
                }
                // Cached only after every segment has switched.
                mActivePage = page;
                return true;
            }
        }

        /// <summary>
        /// Copies page to page in each A2L segment, or in segment 0 when none is listed.
        /// </summary>
        public override bool copyPage2Page(ECUPage srcPage, ECUPage dstPage)
        {
            if (!SlaveConnected || mPAG is null)
                return false;
            lock (mReadWriteLock)
            {
                var segments = getSegments();
                // A null entry makes the loop use segment 0 and the default page numbers of
                // getPageNo.
                if (segments.Count == 0)
                    segments.Add(null);
                foreach (A2LXCP_SEGMENT segment in segments)
                {
                    byte segmentNo = segment?.SegmentNo ?? 0;
                    if (CopyCalPage(segmentNo, getPageNo(segment, srcPage), segmentNo, getPageNo(segment, dstPage)) != CmdResult.OK)
                        return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Without an A2L module or MOD_PAR the address is returned unchanged.
        /// </summary>
        public override uint mapAddress(uint address)
        {
            return Interface?.getParent<A2LMODULE>()?.RefModPar?.mapAddress(address) ?? address;
        }

        /// <summary>
        /// SET_MTA positions the slave at the start, then BUILD_CHECKSUM covers size bytes from
        /// there; checksum stays 0 on failure.
        /// </summary>
        public override bool getChecksum(byte addressExtension, uint address, uint size, out uint checksum)
        {
            checksum = 0;
            if (!SlaveConnected)
                return false;
            lock (mReadWriteLock)
            {
                if (SetMTA(addressExtension, address) != CmdResult.OK)
                    return false;
                if (BuildChecksum(size, out RespBuildChecksum resp) != CmdResult.OK)
                    return false;
                checksum = resp.Checksum;
                return true;
            }
        }

        #endregion methods

        #region DAQ

        /// <summary>
        /// Replaces all DAQ lists and flags them to be written on the next start, even when the A2L
        /// has no DAQ section.
        /// </summary>
        public override void configureMeasurements(IList<DAQMeasurement> measurements)
        {
            lock (DAQs)
            {
                DAQs.Clear();
                mConfigureMeasurements = true;
                if (mDAQ is null)
                    return;
                // The first ODT of a sample carries the timestamp after the identification field.
                int idFieldSize = mDAQ.getIDFieldSize();
                int tsSize = mTimestamp is null ? 0 : (int)mTimestamp.Size;
                ((DAQDictXCP)DAQs).configure(SlaveConnected ? MaxDTO : mProtocolLayer.MaxDTO, mDAQ.MaxODTEntrySize, idFieldSize + tsSize, idFieldSize,
                    mDAQ.IDField == XCP_ID_FIELD_TYPE.ABSOLUTE, mDAQ.DAQAndEvtMap, new List<DAQMeasurement>(measurements));
            }
        }

        /// <summary>
        /// Writes the DAQ lists to the slave: dynamic lists (from MIN_DAQ on) are allocated first
        /// (FREE_DAQ, ALLOC_DAQ, all ALLOC_ODT, then all ALLOC_ODT_ENTRY), static lists cleared;
        /// then the entries of each ODT and the list mode.
        /// </summary>
        private bool configureDAQLists(IList<DAQList> daqLists)
        {
            // Only lists numbered from MIN_DAQ upward are dynamic, and only when the A2L declares
            // dynamic DAQ; the others are static.
            var dynamicLists = mDAQ.isDAQDynamic() ? daqLists.Where(x => x.DAQNo >= mDAQ.MinDAQ).ToList() : new List<DAQList>();
            if (dynamicLists.Count > 0)
            {
                // FREE_DAQ removes earlier allocations before the new count is allocated.
                if (FreeDAQ() != CmdResult.OK || AllocDAQ((ushort)dynamicLists.Count) != CmdResult.OK)
                    return false;
                foreach (DAQList daqList in dynamicLists)
                {
                    // Every ALLOC_ODT is sent before any ALLOC_ODT_ENTRY, because XCP forbids
                    // mixing the allocation steps.
                    if (AllocODT(daqList.DAQNo, (byte)daqList.ODTs.Count) != CmdResult.OK)
                        return false;
                }
                foreach (DAQList daqList in dynamicLists)
                {
                    // ODT numbers are relative to their list and count from 0 in the order of the
                    // ODTs values; the writing loop below uses the same order.
                    byte odtNo = 0;
                    foreach (ODTList odt in daqList.ODTs.Values)
                    {
                        if (AllocODTEntry(daqList.DAQNo, odtNo++, (byte)odt.Count) != CmdResult.OK)
                            return false;
                    }
                }
            }
            // WRITE_DAQ_MULTIPLE (when the A2L lists it) needs room for one entry of 8 bytes.
            bool writeMultiple = MaxCTO >= 10 && isListed(CommandCode.WriteDAQMultiple);
            foreach (DAQListXCP daqList in daqLists)
            {
                // Static lists are cleared, while the lists just allocated are already empty.
                if (!dynamicLists.Contains(daqList) && ClearDAQList(daqList.DAQNo) != CmdResult.OK)
                    return false;
                byte odtNo = 0;
                foreach (ODTList odt in daqList.ODTs.Values)
                {
                    // Points the slave at entry 0 of the ODT; the following writes fill its
                    // entries in order.
                    if (SetDAQPtr(daqList.DAQNo, odtNo++, 0) != CmdResult.OK)
                        return false;
                    if (writeMultiple)
                    {
                        if (WriteDAQMultiple(odt) != CmdResult.OK)
                            return false;
                        continue;
                    }
                    foreach (ODTEntry entry in odt)
                    {
                        if (WriteDAQ(entry.BitOffset, entry.Size, (byte)entry.Measurement.AddressExtension, entry.Address) != CmdResult.OK)
                            return false;
                    }
                }
                // Stored on the list so onDAQFrameReceived knows whether the first ODT carries a
                // timestamp.
                daqList.Mode = mTimestamp is null ? DAQListMode.None : DAQListMode.Timestamp;
                // The list is bound to its event with prescaler 1 and the event's priority.
                if (SetDAQListMode(daqList.Mode, daqList.DAQNo, daqList.EvtNo, 1, daqList.Evt.Priority) != CmdResult.OK)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true without starting anything when there are no lists. The lists are written
        /// only when flagged; a failed start clears the running flag.
        /// </summary>
        public override bool startMeasurements(bool doSynchronized)
        {
            IList<DAQList> daqLists;
            lock (DAQs)
            {
                // Refuses a second start while measurements are running.
                if (!Connected || mIsDAQRunning)
                    return false;
                DAQs.clearData();
                daqLists = DAQs.ToList();
                if (daqLists.Count == 0)
                    return true;
            }

            // The DAQ time base restarts before configuration and start.
            TimeBase.resetDAQTime();
            if (mConfigureMeasurements)
            {
                if (!configureDAQLists(daqLists))
                    return false;
                mConfigureMeasurements = false;
            }

            // Samples are taken from the first START on; a synchronized start selects the lists
            // and starts them together.
            mIsDAQRunning = true;
            // A synchronized start only selects each list here; START_STOP_SYNCH below starts them
            // together.
            StartStopMode mode = doSynchronized ? StartStopMode.Select : StartStopMode.Start;
            foreach (DAQListXCP daqList in daqLists)
            {
                if (StartStopDAQList(mode, daqList.DAQNo, out RespStartStopDAQList resp) != CmdResult.OK)
                {
                    mIsDAQRunning = false;
                    return false;
                }
                // The PIDs of the list's ODTs start at the slave's FIRST_PID.
                lock (DAQs)
                {
                    // Updated under the DAQs lock because the frame handler reads the lists under
                    // the same lock.
                    daqList.FirstPID = resp.FirstPID;
                    daqList.State = mode;
                }
            }
            if (doSynchronized && StartStopSynch(StartStopMode.Start) != CmdResult.OK)
            {
                mIsDAQRunning = false;
                return false;
            }
            mLogger.Debug($"{daqLists.Count} DAQ lists running");
            return true;
        }

        /// <summary>
        /// Returns true without sending anything when no measurement is running. The finally block
        /// clears the running flag on every path, even when a STOP command fails.
        /// </summary>
        public override bool stopMeasurements(bool doSynchronized)
        {
            try
            {
                IList<DAQList> daqLists;
                lock (DAQs)
                {
                    daqLists = DAQs.ToList();
                    // If no measurement is running, nothing is sent.
                    if (!mIsDAQRunning)
                        return true;
                }
                if (doSynchronized)
                {
                    // mode 0: stop all
                    if (StartStopSynch(StartStopMode.Stop) != CmdResult.OK)
                        return false;
                }
                else
                {
                    foreach (DAQList daqList in daqLists)
                    {
                        // Stops at the first failure; the list states then stay unchanged.
                        if (StartStopDAQList(StartStopMode.Stop, daqList.DAQNo, out RespStartStopDAQList _) != CmdResult.OK)
                            return false;
                    }
                }
                // Only after every STOP has succeeded are the lists marked stopped.
                lock (DAQs)
                {
                    foreach (DAQListXCP daqList in daqLists)
                        daqList.State = StartStopMode.Stop;
                }
                mLogger.Debug($"{daqLists.Count} DAQ lists stopped");
                return true;
            }
            finally
            {
                mIsDAQRunning = false;
            }
        }

        /// <summary>
        /// Collects the ODTs of a sample; the first ODT starts it (and carries its timestamp), the
        /// last one completes it.
        /// </summary>
        public override void onDAQFrameReceived(XCPFrame xcpFrame)
        {
            // Frames are matched to their list and ODT under the DAQs lock. The first ODT resets
            // the sample cache and fixes the sample time, and the last ODT publishes the completed
            // values.
            DAQListXCP daq;
            ODTList odt;
            int tsOffset;
            lock (DAQs)
            {
                if (!Connected || !mIsDAQRunning || mDAQ is null)
                    return;
                // Also returns the list the ODT belongs to and where the timestamp sits in the
                // frame.
                odt = ((DAQDictXCP)DAQs).findODT(xcpFrame, mDAQ.IDField, ChangeEndianess, out daq, out tsOffset);
                if (odt is null || daq.DAQCache is null)
                    return;
            }

            int offset = mDAQ.getIDFieldSize();
            // The first PID in the list's ODTs marks the start of a sample.
            if (odt.PID == daq.ODTs.Keys.First())
            {
                // Host time is the default sample time.
                double seconds = TimeBase.ElapsedDAQSeconds;
                if (mTimestamp is not null && (daq.Mode & DAQListMode.Timestamp) != 0)
                {
                    // The slave's timestamps give the distance to the previous sample.
                    double diff = daq.getTimeDiffInSecs(xcpFrame.Data, tsOffset, mTimestamp, ChangeEndianess);
                    // Host time stays in use when there is no previous sample time or the
                    // difference cannot be computed.
                    if (!double.IsNaN(daq.LastReceivedRelSecs) && !double.IsNaN(diff))
                        seconds = daq.LastReceivedRelSecs + diff;
                    // The data then starts after the timestamp bytes.
                    offset += (int)mTimestamp.Size;
                }
                daq.LastReceivedRelSecs = seconds;
                daq.DAQCache.Clear();
            }
            // Frames of a sample whose start was missed are dropped.
            if (double.IsNaN(daq.LastReceivedRelSecs))
                return;

            // The count argument is the frame length left after the header and the ODT's data,
            // clamped at 0: a frame of 8 bytes with a 1-byte header and 6 data bytes gives 1.
            daq.DAQCache.Add(xcpFrame.Data, offset, Math.Max(0, xcpFrame.Data.Length - offset - odt.DataLength));
            // Only the last ODT completes a sample.
            if (odt.PID != daq.ODTs.Keys.Last())
                return;
            byte[] daqValues = daq.DAQCache.getData();
            // When the cache cannot provide the values, nothing is published.
            if (daqValues is null)
                return;
            // Stores the sample time globally, updates the list's values, then raises the
            // values-received event with the list number and sample time.
            TimeBase.DAQLastTimestamp = daq.LastReceivedRelSecs;
            daq.onValuesComplete(daq.LastReceivedRelSecs, daqValues, ChangeEndianess);
            RaiseOnValuesReceived(daq.DAQNo, daq.LastReceivedRelSecs, daqValues);
        }

        #endregion DAQ
    }
}
