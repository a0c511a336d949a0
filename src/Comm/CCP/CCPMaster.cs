/*
 * Acts as the master side of a CAN Calibration Protocol session: it sets up the session on
 * connect, reads and writes slave memory, switches calibration pages, unlocks resources by seed
 * and key, and runs DAQ measurements. Commands go out through the CCPonCAN communicator and the
 * base class. Answers come back through onValidResponseReceived, which caches a few of them so the
 * properties can read them. DAQ frames arrive in onDAQFrameReceived and are put together per DAQ
 * list. Connect setup, reads, writes and checksums share one lock, and the DAQ dictionary is its
 * own lock. Measurements must be configured before startMeasurements, and the DAQ lists are
 * written to the slave on the first start after a connect or a new configuration.
 */
using bravelia.ASAP2;
using bravelia.ASAP2.CCP;
using bravelia.ASAP2.Properties;
using bravelia.Comm.CAN;
using bravelia.Helpers;
using bravelia.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace bravelia.Comm.CCP
{
    public class CCPMaster : CCPMasterBase
    {
        #region members

        /// <summary>
        /// One logger shared by all instances; startMeasurements and stopMeasurements use it to log
        /// how many DAQ lists were started or stopped.
        /// </summary>
        private static readonly ILog mLogger = LogManager.GetLogger(typeof(CCPMaster));
        /// <summary>
        /// Holds the latest valid answer for CONNECT, GET_S_STATUS, EXCHANGE_ID,
        /// GET_ACTIVE_CAL_PAGE and GET_CCP_VERSION. It is filled by onValidResponseReceived and
        /// emptied when the connection drops. Every access except the quick read in setPage locks
        /// on the dictionary itself.
        /// </summary>
        readonly Dictionary<CommandCode, RespBase> mResponseDict = new Dictionary<CommandCode, RespBase>();
        /// <summary>
        /// Set only by startMeasurements and cleared in the finally block of stopMeasurements;
        /// onDAQFrameReceived drops frames while it is false.
        /// </summary>
        private volatile bool mIsDAQRunning;
        /// <summary>
        /// When true, the next startMeasurements writes all DAQ lists to the slave before starting
        /// them. It is set after each successful connect and by configureMeasurements, and cleared
        /// once the lists have been written.
        /// </summary>
        private bool mConfigureMeasurements;
        /// <summary>
        /// Makes connect setup, readSync, writeSyncImpl and getChecksum run one at a time, so a
        /// multi-step command sequence that moves the MTA is never interleaved with another.
        /// setConnectionState calls readSync while it already holds this lock, which works because
        /// C# locks are reentrant on the same thread.
        /// </summary>
        private readonly object mReadWriteLock = new object();

        #endregion members

        #region properties

        /// <summary>
        /// Slave ID text read right after EXCHANGE_ID during connect, decoded with Encoding.Default
        /// and trimmed of NUL characters; empty when the slave reports an ID length of zero.
        /// </summary>
        public string ExchangeIDStr { get; private set; } = string.Empty;
        /// <summary>
        /// Source and raster per DAQ list number; startMeasurements and stopMeasurements look up
        /// the raster's event channel with daqList.DAQNo as the key.
        /// </summary>
        public readonly SortedDictionary<ushort, SourceAndRaster> SourceAndRasterMap = new SortedDictionary<ushort, SourceAndRaster>();

        #endregion properties

        /// <summary>
        /// Create a CCP master and establish communication to CCP slave
        /// </summary>
        public CCPMaster(ConnectBehaviourType connectBehavior, A2LCCP_TP_BLOB ccpIf, ICANProvider canProvider,
            EventHandler onConnectionStateChanged, EventHandler<CCPEventArgs> onCCPEventReceived,
            EventHandler<CCPErrorArgs> onCCPErrorReceived) : base(connectBehavior, ccpIf)
        {
            // Each entry gets new source and raster objects built from the ccpIf ones with a null
            // parent, so this master's map is a separate collection from ccpIf.SourceAndRasterMap.
            foreach (KeyValuePair<ushort, SourceAndRaster> kvp in ccpIf.SourceAndRasterMap)
                SourceAndRasterMap[kvp.Key] = new SourceAndRaster(
                    new A2LCCP_SOURCE(kvp.Value.Source, null),     // also clone A2LCCP_SOURCE objects!
                    new A2LCCP_RASTER(kvp.Value.Raster, null)
                );

            DAQs = new DAQDictCCP();

            // The handlers are attached before the communicator is created and the client is
            // registered, so they are already in place when communication starts.
            if (onConnectionStateChanged is not null)
                ConnectionStateChanged += onConnectionStateChanged;
            if (onCCPEventReceived is not null)
                CCPEventReceived += onCCPEventReceived;
            if (onCCPErrorReceived is not null)
                CCPErrorReceived += onCCPErrorReceived;

            // The communicator gets this instance as its master and takes the CAN provider and
            // transport settings; it must exist before CommKernel.RegisterClient.
            Communicator = new CCPonCAN(this, canProvider, ccpIf);
            CommKernel.RegisterClient(this);
        }

        public event EventHandler<CCPEventArgs> CCPEventReceived;
        public event EventHandler<CCPErrorArgs> CCPErrorReceived;

        /// <summary>
        /// Signals if a measurement is running
        /// </summary>
        public bool IsDAQRunning
        {
            // Reads the volatile flag without a lock; the value can change right after it is read.
            get { return mIsDAQRunning; }
        }

        /// <summary>
        /// Result of successful communication setup (to get info about timeouts and proposed CRO and DTO ID's)
        /// </summary>
        public RespBase ConnectResponse
        {
            // Null until a CONNECT answer has been cached in this session.
            get { return GetResponse<RespBase>(CommandCode.Connect); }
        }

        /// <summary>
        /// Actual status of the CCP server
        /// </summary>
        public RespGetSStatus StatusResponse
        {
            // Null until GET_S_STATUS has been answered. During connect it is asked after
            // SET_S_STATUS, so it shows the status that was set.
            get { return GetResponse<RespGetSStatus>(CommandCode.GetSStatus); }
        }

        /// <summary>
        /// Requested feature resource protection status of the CCP server
        /// </summary>
        public RespExchangeID ExchangeIDResponse
        {
            // Null until EXCHANGE_ID has been answered; CanWrite and the connect sequence rely on
            // it.
            get { return GetResponse<RespExchangeID>(CommandCode.ExchangeID); }
        }

        /// <summary>
        /// Actual CCP version of the CCP server
        /// </summary>
        public string Version
        {
            get
            {
                // Example: an answer with Main 2 and Release 1 gives "2.1"; with no cached answer
                // the result is an empty string.
                RespGetCCPVersion resp = GetResponse<RespGetCCPVersion>(CommandCode.GetCCPVersion);
                if (resp is null)
                    return string.Empty;
                return $"{resp.Main}.{resp.Release}";
            }
        }

        /// <summary>
        /// Actual CCP calibration page of the CCP server; NotSet while no GET_ACTIVE_CAL_PAGE
        /// answer tells it
        /// </summary>
        public sealed override ECUPage ActivePage
        {
            get
            {
                RespGetActiveCALPage resp = GetResponse<RespGetActiveCALPage>(CommandCode.GetActiveCALPage);
                if (resp is null)
                    return ECUPage.NotSet;

                // The slave's answer gives only an address extension and address; the page type
                // comes from the page definitions in the interface description. An address outside
                // all defined pages counts as Flash.
                A2LCCP_DEFINED_PAGES page = mCCPIf.findPage(resp.Extension, resp.Address);
                if (page is null)
                    return ECUPage.Flash;

                // Flag test: only a page whose type includes the RAM bit counts as RAM, whatever
                // other bits it has.
                if ((page.PageType & CCP_MEMORY_PAGE_TYPE.RAM) <= 0)
                    return ECUPage.Flash;

                return ECUPage.RAM;
            }
        }

        public override bool CanWrite
        {
            get
            {
                // Writing requires both that CAL is in the resource availability mask and that CAL
                // is not in the protection mask of the last EXCHANGE_ID answer. Example:
                // availability CAL|DAQ and protection DAQ gives true, while protection CAL gives
                // false.
                RespExchangeID resp = ExchangeIDResponse;
                if (resp is null)
                    return false;

                return ((byte)resp.Availability & (byte)ResourceType.CAL) > 0 && (resp.Protection & ResourceType.CAL) == 0;
            }
        }

        /// <summary>
        /// Returns null when the code has no cached answer. The cast after the lock relies on
        /// onValidResponseReceived storing each command's own response type under its code.
        /// </summary>
        private T GetResponse<T>(CommandCode code) where T : RespBase
        {
            RespBase resp;
            lock (mResponseDict)
            {
                if (!mResponseDict.TryGetValue(code, out resp))
                    return default;
            }
            return (T)resp;
        }

        #region methods

        public override bool isAllowedRequest(CommandCode cmd)
        {
            // With the RespectOptionalCmds setting off, every command is treated as allowed;
            // otherwise a command needs its code byte in the interface's OptionalCmds list.
            if (!Settings.Default.RespectOptionalCmds)
                return true;
            return mCCPIf.OptionalCmds.Contains((byte)cmd);
        }

        public override void onEventReceived(CCPFrame ccpFrame)
        {
            base.onEventReceived(ccpFrame);
            // The second data byte of an event frame is turned into a CmdResult and passed to
            // subscribers after the base class has handled the frame.
            CCPEventReceived?.Invoke(this, new CCPEventArgs((CmdResult)ccpFrame.Data[1]));
        }

        public override void onErrorReceived(CmdResult result, CommandCode code)
        {
            base.onErrorReceived(result, code);
            CCPErrorReceived?.Invoke(this, new CCPErrorArgs(result, code));
        }

        public override bool Disconnect(int useTimeout = -1)
        {
            // Measurements are stopped and the collected DAQ data is dropped before the base
            // disconnect; the stop result is ignored, and the running flag is cleared either way.
            _ = stopMeasurements(false);
            lock (DAQs)
                DAQs.clearData();
            return base.Disconnect(useTimeout);
        }

        public override void Dispose()
        {
            // Setting the events to null detaches every subscriber before the DAQ lists are
            // emptied and the base class releases the rest.
            this.CCPEventReceived = null;
            this.CCPErrorReceived = null;
            lock (DAQs)
                DAQs.Clear();
            base.Dispose();
        }

        internal override sealed void onValidResponseReceived(CommandCode cmdCode, RespBase response)
        {
            base.onValidResponseReceived(cmdCode, response);

            // Only these five answers are cached; all other valid answers pass through to the base
            // class alone. A later answer to the same command replaces the earlier one.
            switch (cmdCode)
            {
                case CommandCode.Connect:
                case CommandCode.GetSStatus:
                case CommandCode.ExchangeID:
                case CommandCode.GetActiveCALPage:
                case CommandCode.GetCCPVersion:
                    lock (mResponseDict)
                        mResponseDict[cmdCode] = response;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Sends GET_DAQ_SIZE for each source that has a QP_BLOB node, either for all of them
        /// (daqNo left at ushort.MaxValue) or only for the matching DAQ number. Only when init is
        /// true does the answer change the source: Length is clamped to the slave's list size and
        /// FirstPID is taken from the slave. Example: a configured Length of 10 and a DAQListSize
        /// of 8 give a Length of 8.
        /// </summary>
        private void requestDAQSize(bool init, ushort daqNo = ushort.MaxValue)
        {
            foreach (SourceAndRaster sourceAndRaster in SourceAndRasterMap.Values)
            {
                A2LCCP_QP_BLOB source = sourceAndRaster.Source?.getNode<A2LCCP_QP_BLOB>(false);
                if (source is not null)
                {
                    if (daqNo >= ushort.MaxValue || daqNo == source.DAQNo)
                    {                        
                        if (GetDAQSize((byte)source.DAQNo, source.CANId, out RespGetDAQSize resp) == CmdResult.OK && init)
                        {
                            source.Length = Math.Min(source.Length, (ushort)resp.DAQListSize);
                            source.FirstPID = resp.FirstPID;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the whole session setup when the slave goes from disconnected to connected. If any
        /// required step fails, curState becomes false, and the finally block then marks the master
        /// disconnected. Nothing happens when the state did not change.
        /// </summary>
        public override void setConnectionState<T>(T respConnect)
        {
            lock (mReadWriteLock)
            {
                bool oldState = Connected;
                RespBase resp = respConnect as RespBase;
                base.setConnectionState(resp);
                bool curState = SlaveConnected;
                if (curState == oldState)
                    return;

                try
                {
                    if (curState)
                    {
                        // Version 2.1 is asked for; any answer other than OK fails the connect.
                        if (GetCCPVersions(2, 1, out RespGetCCPVersion _) != CmdResult.OK)
                        {
                            curState = false;
                            return;
                        }
                        
                        if (ExchangeID(out RespExchangeID respId) != CmdResult.OK)
                        {
                            curState = false;
                            return;
                        }

                        // Passing uint.MaxValue as address makes readSync upload from the current
                        // MTA without setting it, because EXCHANGE_ID leaves MTA0 pointing at the
                        // slave ID.
                        if (respId.LengthOfID > 0 && readSync(respId.LengthOfID, 0, uint.MaxValue, out byte[] binIDStr))
                            ExchangeIDStr = Encoding.Default.GetString(binIDStr).Trim('\0');

                        // Unlocks only the resources the slave reports as protected. The same
                        // seed-and-key DLL is used for DAQ, CAL and PGM, and a failed unlock does
                        // not stop the connect.
                        if (isAllowedRequest(CommandCode.Unlock) && respId.Protection != ResourceType.None && mSeedAndKeyDLL is not null)
                            _ = unlockECU(mSeedAndKeyDLL, mSeedAndKeyDLL, mSeedAndKeyDLL, respId.Protection);

                        // Sets RUN and CAL but not DAQ; startMeasurements adds the DAQ bit after
                        // it has written the lists.
                        if (isAllowedRequest(CommandCode.SetSStatus))
                            SetStatus(SessionState.RUN | SessionState.CAL); // status DAQ can be set by sender demand

                        // Asked after SET_S_STATUS, so StatusResponse holds the status set.
                        if (isAllowedRequest(CommandCode.GetSStatus) && GetStatus(out RespGetSStatus _) != CmdResult.OK)
                        {
                            curState = false;
                            return;
                        }

                        // Optional: on failure no page answer is cached, and ActivePage stays
                        // NotSet.
                        if (isAllowedRequest(CommandCode.GetActiveCALPage))
                            _ = GetActiveCALPage(out RespGetActiveCALPage _);

                        // Clamps each source length to what the slave supports and stores its
                        // first PID before any measurement is configured.
                        requestDAQSize(true);
                        // Forces the DAQ lists to be written again on the next start, since a new
                        // session cannot rely on earlier list contents.
                        mConfigureMeasurements = true;
                    }                    
                }
                finally
                {
                    // The event is raised only on a real change of Connected. A connect that fails
                    // at setup leaves the master disconnected without raising it.
                    bool sendEvent = Connected != curState;
                    Connected = curState;
                    if (!Connected)
                    {
                        // Cached answers from the old session are dropped, so ActivePage,
                        // CanWrite, Version and the other response properties fall back to their
                        // defaults.
                        lock (mResponseDict)
                            mResponseDict.Clear();
                    }
                    if (sendEvent)
                        RaiseConnectionStateChanged();
                }
            }
        }

        

        /// <summary>
        /// Matches a frame to its DAQ list by CAN identifier and to its ODT by the PID in the first
        /// data byte. A frame carrying the list's first PID closes the previous cycle: the cached
        /// data is taken, passed to listeners with the new timestamp, and the frame then starts the
        /// next cycle. Frames are ignored while disconnected, while no measurement runs, or when no
        /// list or cache matches.
        /// </summary>
        public override void onDAQFrameReceived(CCPFrame ccpFrame)
        {
            DAQList daq;
            lock (DAQs)
            {
                // The checks and the list lookup happen under the DAQs lock; the rest runs outside
                // it, so configureMeasurements can clear DAQs while a frame is still being stored.
                if (!Connected || !mIsDAQRunning)
                    return;

                daq = DAQs.FirstOrDefault(x => x.CANId == ccpFrame.ID);
                if (daq == null || daq.DAQCache == null)
                    return;
            }

            if (!daq.ODTs.TryGetValue(ccpFrame.Data[0], out ODTList odt))
                return;

            if (odt.PID == daq.FirstPID)
            {
                // One timestamp is shared by the DAQ time base and the list, and it marks the
                // start of the cycle whose frames follow.
                TimeBase.DAQLastTimestamp = daq.LastReceivedRelSecs = TimeBase.ElapsedDAQSeconds;
                // the first valid timestamp of this DAQ list
                byte[] daqValues = daq.DAQCache.getData();
                // Null means the cache holds no complete data, as on the very first first-PID
                // frame after a start.
                if (daqValues is not null)
                {
                    RaiseOnValuesReceived(daq.DAQNo, TimeBase.DAQLastTimestamp, daqValues);
                    daq.onValuesComplete(TimeBase.DAQLastTimestamp, daqValues, ChangeEndianess);
                }
            }

            // LastReceivedRelSecs stays NaN until the first frame with the first PID, so ODTs
            // received before the start of a cycle are dropped.
            if (double.IsNaN(daq.LastReceivedRelSecs))
                return;   // first timestamp not yet received, so ignore DAQ data since its timingstamp would be unknown.

            // The first data byte is the PID, so the payload starts at index 1; the bytes after
            // the ODT's data are unused.
            int pos = odt.DataLength + 1;	// first byte is ODT no
            // Example: an 8-byte frame with an ODT data length of 7 gives pos 8 and 0 unused
            // bytes; with a data length of 4 it gives 3 unused bytes.
            int unusedBytes = ccpFrame.Data.Length - pos;
            daq.DAQCache.Add(ccpFrame.Data, 1, unusedBytes);
        }

        /// <summary>
        /// Returns false at once when the slave is not connected. An address of uint.MaxValue means
        /// reading from the current MTA without setting it. Otherwise the address is mapped,
        /// optionally translated for the active page, and read either with one SHORT_UP or with
        /// SET_MTA followed by UPLOADs. On failure, data holds whatever was uploaded before the
        /// failing command.
        /// </summary>
        public override bool readSync(int len, byte addressExtension, uint address, out byte[] data, EventHandler<ProgressArgs> progressHandler = null)
        {
            data = null;
            if (!SlaveConnected)
                return false;

            lock (mReadWriteLock)
            {
                // address == 0xFFFFFFFF   --> no mta required
                address = mapAddress(address);
                if (address != uint.MaxValue)
                {
                    ECUPage page = ActivePage;

                    if (Settings.Default.CCPAddressTranslation)
                        address = mCCPIf.computeAddress(addressExtension, address, page);
                }

                data = null;
                CmdResult res = CmdResult.OK;

                // SHORT_UP carries its own address and returns up to 5 bytes, so it is used only
                // when there is an address, at most 5 bytes are needed and the slave allows the
                // command.
                if (address != uint.MaxValue && len <= 5 && isAllowedRequest(CommandCode.ShortUp))
                {
                    res = ShortUp((byte)len, addressExtension, address, out data);
                }
                else
                {
                    if (address != uint.MaxValue)
                        res = SetMTA(0, addressExtension, address);
                    if (res == CmdResult.OK)
                    {
                        List<byte> uploadedData = new List<byte>();

                        // Progress is reported about every len/1024 bytes, and at least after
                        // every byte. Example: for 2048 bytes the first report comes after 5 bytes
                        // and then roughly every 2 bytes more, which means at each 5-byte UPLOAD.
                        int iter = Math.Max(1, len / 1024);
                        int progessSum = 0;
                        int progressToTransmit = len;
                        while (progressToTransmit > 0)
                        {
                            // An UPLOAD returns at most 5 bytes, so 12 bytes are read as 5, 5 and
                            // 2.
                            byte toRead = (byte)(progressToTransmit > 5 ? 5 : progressToTransmit);
                            res = Upload(toRead, out byte[] bytes);
                            if (res != CmdResult.OK)
                                break;
                            uploadedData.AddRange(bytes);
                            progressToTransmit -= toRead;
                            progessSum += toRead;
                            if (progressHandler is not null && progessSum > iter)
                            {
                                ProgressArgs e = new ProgressArgs((int)(progessSum * 100.0 / len));
                                progressHandler(this, e);
                                // A cancel from the handler returns false with the bytes read so
                                // far, and skips the final 100 percent report.
                                if (e.Cancel)
                                {
                                    data = uploadedData.ToArray();
                                    return false;
                                }
                                iter += Math.Max(1, len / 1024);
                            }
                        }
                        data = uploadedData.ToArray();
                    }
                }

                // Sent after both success and failure, so a progress bar always ends at 100.
                if (progressHandler is not null)
                    progressHandler(this, new ProgressArgs(100));

                return res == CmdResult.OK;
            }
        }

        /// <summary>
        /// Shared by writeSync (DOWNLOAD) and programSync (PROGRAM). A plain write is refused while
        /// the active page is Flash; a NotSet page lets it through. Up to 5 bytes with no address
        /// go in one command at the current MTA. Otherwise MTA0 is set and the data is sent in
        /// blocks of 6 bytes when the 6-byte command is allowed, or else 5 bytes. An exception
        /// thrown by a command ends in false, and the finally block reports 100 percent on every
        /// path, including cancel.
        /// </summary>
        private bool writeSyncImpl(byte addressExtension, uint address, byte[] data, bool useProgram,
            EventHandler<ProgressArgs> progressHandler)
        {
            if (!SlaveConnected)
                return false;

            lock (mReadWriteLock)
            {
                ECUPage page = ActivePage;
                if (!useProgram && page == ECUPage.Flash)
                    return false;

                address = mapAddress(address);

                if (address != uint.MaxValue && Settings.Default.CCPAddressTranslation)
                    address = mCCPIf.computeAddress(addressExtension, address, page);

                CmdResult res = CmdResult.OK;

                try
                {
                    if (address == uint.MaxValue && data.Length <= 5)
                    {
                        res = useProgram ? Program(data, out RespDownload _) : Download(data, out RespDownload _);
                    }
                    else
                    {
                        if (address != uint.MaxValue)
                        {
                            res = SetMTA(0, addressExtension, address);
                            if (res != CmdResult.OK)
                                return false;
                        }

                        int maxBytesPerFrame = isAllowedRequest(useProgram ? CommandCode.Program6 : CommandCode.Dnload6) ? 6 : 5;
                        int iter = Math.Max(1, data.Length / 100);
                        int progess = 0;
                        while (progess < data.Length)
                        {
                            // Example with 6-byte commands: 13 bytes go out as 6, 6 and 1; the
                            // last block is sent with the normal command because only a block of
                            // exactly 6 bytes uses DNLOAD_6 or PROGRAM_6.
                            int blkLen = data.Length - progess > maxBytesPerFrame ? maxBytesPerFrame : data.Length - progess;
                            byte[] blk = new byte[blkLen];
                            Buffer.BlockCopy(data, progess, blk, 0, blkLen);

                            if (blk.Length == 6)
                                res = useProgram ? Program6(blk, out RespDownload _) : Download6(blk, out RespDownload _);
                            else
                                res = useProgram ? Program(blk, out RespDownload _) : Download(blk, out RespDownload _);

                            if (res != CmdResult.OK)
                                break;

                            progess += blk.Length;
                            // The first report comes after about 1 percent of the data, and later
                            // reports come about every 0.1 percent.
                            if (progressHandler is not null && progess > iter)
                            {
                                ProgressArgs e = new ProgressArgs((int)(progess * 100.0 / data.Length));
                                progressHandler(this, e);
                                if (e.Cancel)
                                    return false;
                                iter += Math.Max(1, data.Length / 1000);
                            }
                        }
                    }
                    return res == CmdResult.OK;
                }
                catch
                {
                }
                finally
                {
                    progressHandler?.Invoke(this, new ProgressArgs(100));
                }
                return false;
            }
        }

        public override bool writeSync(byte addressExtension, uint address, byte[] data, EventHandler<ProgressArgs> progressHandler = null)
        {
            return writeSyncImpl(addressExtension, address, data, false, progressHandler);
        }

        public override bool programSync(byte addressExtension, uint address, byte[] data, EventHandler<ProgressArgs> progressHandler = null, XCPPrgParams modes = null)
        {
            return writeSyncImpl(addressExtension, address, data, true, progressHandler);
        }

        /// <summary>
        /// Copies memory with MOVE from the first defined page of the source kind to the first
        /// defined page of the destination kind. Flash stands for any page with the ROM or FLASH
        /// bit, and any other value stands for RAM. MTA0 is the source and MTA1 is the destination,
        /// and the length copied is the smaller of the two page lengths. Returns false when the
        /// command is not allowed or a page kind is not defined.
        /// </summary>
        public override bool copyPage2Page(ECUPage srcPage, ECUPage dstPage)
        {
            if (!SlaveConnected || !isAllowedRequest(CommandCode.Move))
                return false;

            CCP_MEMORY_PAGE_TYPE romFlash = CCP_MEMORY_PAGE_TYPE.ROM | CCP_MEMORY_PAGE_TYPE.FLASH;
            CCP_MEMORY_PAGE_TYPE ram = CCP_MEMORY_PAGE_TYPE.RAM;
            List<A2LCCP_DEFINED_PAGES> pages = mCCPIf.getPages(srcPage == ECUPage.Flash ? romFlash : ram);
            if (pages.Count < 1)
                return false;

            A2LCCP_DEFINED_PAGES src = pages[0];
            pages = mCCPIf.getPages(dstPage == ECUPage.Flash ? romFlash : ram);
            if (pages.Count < 1)
                return false;

            A2LCCP_DEFINED_PAGES dst = pages[0];

            CmdResult res;
            if ((res = SetMTA(0, src.AddressExt, src.Address)) != CmdResult.OK)
                return false;

            if ((res = SetMTA(1, dst.AddressExt, dst.Address)) != CmdResult.OK)
                return false;

            return (res = Move(Math.Min(src.Length, dst.Length))) == CmdResult.OK;
        }

        public override bool setPage(ECUPage page)
        {
            if (!SlaveConnected || !isAllowedRequest(CommandCode.SelectCALPage))
                return false;

            // Also true when nothing needs to be sent because the slave already reports the wanted
            // page.
            if (ActivePage == page)
                return true;

            // quick get
            if (!mResponseDict.TryGetValue(CommandCode.GetActiveCALPage, out RespBase respGetActCALPage))
                return false;
            RespGetActiveCALPage resp = (RespGetActiveCALPage)respGetActCALPage;

            // get addresses for setting (select) page
            A2LCCP_DEFINED_PAGES actPage = mCCPIf.findCALPage(resp.Extension, resp.Address, page, out uint _);
            if (actPage is null)
                return false;

            // reset actual state
            lock (mResponseDict)
                mResponseDict.Remove(CommandCode.GetActiveCALPage);

            CmdResult res;
            if ((res = SetMTA(0, actPage.AddressExt, actPage.Address)) != CmdResult.OK)
                return false;

            if ((res = SelectCALPage()) != CmdResult.OK)
                return false;

            // The new answer is cached by onValidResponseReceived, so ActivePage then shows the
            // page the slave actually selected.
            return GetActiveCALPage(out RespGetActiveCALPage _) == CmdResult.OK;
        }

        public override uint mapAddress(uint address)
        {
            // Uses the address mapping of the parent module's MOD_PAR when one exists; otherwise
            // the address comes back unchanged.
            uint? mappedAddr = mCCPIf.getParent<A2LMODULE>()?.RefModPar?.mapAddress(address, false, false);
            return mappedAddr ?? address;
        }
        
        /// <summary>
        /// Seed and key unlock
        /// </summary>
        public CmdResult unlockECU(NativeSKDLL seedAndKeyDLL, ResourceType resource)
        {
            // A missing DLL, a DLL without the Seed type, or a slave that does not allow GET_SEED
            // gives InvalidArgument before anything is sent.
            if (seedAndKeyDLL is null || (seedAndKeyDLL.Type & NativeSKDLL.DLLType.Seed) == 0 || !isAllowedRequest(CommandCode.GetSeed))
                return CmdResult.InvalidArgument;

            if (!SlaveConnected)
                return CmdResult.Timeout;

            if (resource == ResourceType.None)
                return CmdResult.OK;

            CmdResult res;
            if ((res = GetSeed(resource, out RespGetSeed seedResp, out byte[] seed)) != CmdResult.OK)
                return res;

            // when protection resource is not "protected"
            if (seedResp.ProtectionState == 0)
                return CmdResult.OK;    // already unlocked

            byte[] key = default;

            seedAndKeyDLL.ComputeKeyFromSeed(seed, ref key);
            if (key == null || key.Length == 0)
                return CmdResult.InvalidArgument;

            // One UNLOCK frame takes at most 4 key bytes. Example: a 6-byte key sends only its
            // first 4 bytes.
            int bytesPerFrame = Math.Min(4, key.Length);
            byte[] keyBlock = new byte[bytesPerFrame];
            Buffer.BlockCopy(key, 0, keyBlock, 0, bytesPerFrame);
            if ((res = Unlock(keyBlock, out RespUnlock _)) != CmdResult.OK)
                return res;

            // check protect status
            _ = ExchangeID(out RespExchangeID respId);

            if (respId is null || (respId.Protection & resource) != 0)
                return CmdResult.Generic;	// failed unlock
            return CmdResult.OK;
        }

        /// <summary>
        /// Tries DAQ, then CAL, then PGM, each with its own DLL and only when the bit is set in
        /// resource. Every step is attempted even after an earlier failure. The result is the code
        /// of the last step that failed, or OK. Example: DAQ failing with Timeout and CAL
        /// succeeding gives Timeout.
        /// </summary>
        public CmdResult unlockECU(NativeSKDLL seedAndKeyDAQDLL, NativeSKDLL seedAndKeyCALDLL, NativeSKDLL seedAndKeyPGMDLL, ResourceType resource)
        {
            if (resource == ResourceType.None)
                return CmdResult.OK;

            CmdResult res = CmdResult.OK;

            // first request DAQ, because with this resource a client could argue no RAM exists!
            CmdResult u = CmdResult.OK;
            if ((resource & ResourceType.DAQ) > 0)
                u = unlockECU(seedAndKeyDAQDLL, ResourceType.DAQ);
            if (u != CmdResult.OK)
                res = u;

            // second request CAL
            u = CmdResult.OK;
            if ((resource & ResourceType.CAL) > 0)
                u = unlockECU(seedAndKeyCALDLL, ResourceType.CAL);
            if (u != CmdResult.OK)
                res = u;

            // last request PGM
            u = CmdResult.OK;
            if ((resource & ResourceType.PGM) > 0)
                u = unlockECU(seedAndKeyPGMDLL, ResourceType.PGM);
            if (u != CmdResult.OK)
                res = u;

            if (u != CmdResult.OK)
                res = u;

            return res;
        }

        /// <summary>
        /// Rebuilds the DAQ lists from the source and raster map and the measurement list, and
        /// marks them for writing on the next start. This is done under the DAQs lock, so frame
        /// handling and starting never see a half-built dictionary.
        /// </summary>
        public override void configureMeasurements(IList<DAQMeasurement> measurements)
        {
            lock (DAQs)
            {
                DAQs.Clear();
                mConfigureMeasurements = true;
                ((DAQDictCCP)DAQs).configure(SourceAndRasterMap, measurements);
            }
        }

        /// <summary>
        /// Writes one DAQ list to the slave with SET_DAQ_PTR and WRITE_DAQ for each entry. ODT
        /// numbers count every ODT in dictionary order, empty ones included, so an empty ODT still
        /// takes up its number. Entry indices start again at 0 in each ODT. The first failing
        /// command stops the write and returns false.
        /// </summary>
        private bool configureDAQList(DAQList daqList)
        {
            byte dynamicODT = 0;
            foreach (ODTList odt in daqList.ODTs.Values)
            {
                if (odt.Count > 0)
                {
                    byte odtEntry = 0;
                    foreach (ODTEntry ent in odt)
                    {
                        byte daqNo = (byte)daqList.DAQNo;
                        byte odtNo = dynamicODT;
                        byte odtIndex = odtEntry++;
                        CmdResult res;
                        if ((res = SetDAQPtr(daqNo, odtNo, odtIndex)) != CmdResult.OK)
                            return false;

                        byte adrExtension = (byte)ent.Measurement.AddressExtension;
                        if ((res = WriteDAQ(ent.Size, adrExtension, ent.Address)) != CmdResult.OK)
                            return false;
                    }
                }
                dynamicODT++;
            }
            return true;
        }

        /// <summary>
        /// Returns false when not connected or when a measurement is already running. With no DAQ
        /// lists it returns true without starting anything, and IsDAQRunning stays false. Any
        /// failure returns false with the running flag unchanged, and mConfigureMeasurements stays
        /// set when writing the lists failed, so the next start tries again.
        /// </summary>
        public override bool startMeasurements(bool doSynchronized)
        {
            IList<DAQList> daqLists;
            lock (DAQs)
            {                
                if (!Connected || mIsDAQRunning)
                    return false;

                DAQs.clearData();
                

                daqLists = DAQs.ToList();
                if (daqLists.Count == 0)
                    return true;
            }

            TimeBase.resetDAQTime();
            CmdResult res;

            if (mConfigureMeasurements)
            {
                RespGetSStatus respStatus = null;
                // The DAQ bit of the session status is cleared while the lists are rewritten and
                // set again afterwards, but only when the slave allows both GET_S_STATUS and
                // SET_S_STATUS.
                if (isAllowedRequest(CommandCode.GetSStatus) && isAllowedRequest(CommandCode.SetSStatus) &&
                    GetStatus(out respStatus) == CmdResult.OK)
                    SetStatus(respStatus.SessionState & ~SessionState.DAQ);


                foreach (DAQList daqList in daqLists)
                {
                    // the size information is used to check the configuration!
                    requestDAQSize(false, daqList.DAQNo);

                    if (!configureDAQList(daqList))
                        return false;
                }
                if(respStatus is not null)
                    SetStatus(respStatus.SessionState | SessionState.DAQ);

                mConfigureMeasurements = false;
            }

            // if not allowed, code flow fall through and run DAQ_LISTS individually
            doSynchronized = doSynchronized && isAllowedRequest(CommandCode.StartStopAll);
            bool isDAQRunning = false;
            foreach (DAQList daqList in daqLists)
            {
                // get raster
                A2LCCP_RASTER raster = SourceAndRasterMap[daqList.DAQNo].Raster;
                // Lists without ODTs are not started. The last ODT number sent is ODTs.Count - 1,
                // the event channel comes from the list's raster, and the prescaler is 1.
                if (daqList.ODTs.Count > 0)
                {
                    isDAQRunning = true;
                    // In synchronized mode each list is only selected here, and one START_STOP_ALL
                    // below starts all of them at once.
                    StartStopMode mode = doSynchronized ? StartStopMode.Select : StartStopMode.Start;
                    if ((res = StartStop(mode, (byte)daqList.DAQNo, (byte)(daqList.ODTs.Count - 1),
                        raster.EvtChnNo.Value, 1)) != CmdResult.OK)
                        return false;
                }
            }

            if (doSynchronized && isDAQRunning)
            {
                // start/stop (synchronized) all selected daq lists
                if ((res = StartStopAll(StartStopMode.Start)) != CmdResult.OK)
                    return false;
            }

            // True only if at least one list with ODTs was started.
            mIsDAQRunning = isDAQRunning;
            mLogger.Debug($"{daqLists.Count} DAQLists running");
            return true;
        }

        /// <summary>
        /// Sends nothing when no measurement is running. Uses one START_STOP_ALL stop when the
        /// slave allows it; otherwise it stops each list that has ODTs, with the same parameters
        /// used to start it. doSynchronized is not used.
        /// </summary>
        public override bool stopMeasurements(bool doSynchronized)
        {
            try
            {
                IList<DAQList> daqLists;
                lock (DAQs)
                {
                    daqLists = DAQs.ToList();
                    // If no measurement is running, nothing is sent. The finally block clears the
                    // running flag even when stopping fails, so received frames are then ignored.
                    if (!mIsDAQRunning)
                        return true;
                }

                if (isAllowedRequest(CommandCode.StartStopAll))
                {
                    if (StartStopAll(StartStopMode.Stop) != CmdResult.OK)
                        return false;
                }
                else
                {
                    foreach (DAQList daqList in daqLists)
                    {
                        if (daqList.ODTs.Count == 0)
                            continue;
                        A2LCCP_RASTER raster = SourceAndRasterMap[daqList.DAQNo].Raster;
                        if (StartStop(StartStopMode.Stop, (byte)daqList.DAQNo, (byte)(daqList.ODTs.Count - 1),
                            raster.EvtChnNo.Value, 1) != CmdResult.OK)
                            return false;
                    }
                }

                mLogger.Debug($"{daqLists.Count} DAQ lists stopped");
                return true;
            }
            finally
            {
                // Runs on every path, including failure, so later DAQ frames are ignored even when
                // the slave may still be sending.
                mIsDAQRunning = false;
            }
        }

        /// <summary>
        /// Sets MTA0 and asks the slave for a BUILD_CHKSUM over size bytes. The result is masked to
        /// the width the slave reports. Example: a reported size of 2 and a checksum of 0x12345678
        /// give 0x5678. Any other size keeps all 32 bits.
        /// </summary>
        public override bool getChecksum(byte addressExtension, uint address, uint size, out uint checksum)
        {
            lock (mReadWriteLock)
            {
                checksum = 0;
                if (SetMTA(0, addressExtension, address) != CmdResult.OK)
                    return false;

                if (BuildChecksum(size, out RespBuildChecksum resp) != CmdResult.OK)
                    return false;

                switch (resp.Size)
                {
                    case 1:
                        checksum = resp.Checksum & 0xFFu;
                        break;
                    case 2:
                        checksum = resp.Checksum & 0xFFFFu;
                        break;
                    default:
                        checksum = resp.Checksum;
                        break;
                }
                return true;
            }
        }

        #endregion methods
    }

    /// <summary>
    /// Passed with CCPErrorReceived: the error code the slave returned and the command that caused
    /// it.
    /// </summary>
    public sealed class CCPErrorArgs : EventArgs
    {
        public readonly CmdResult ErrorCode;
        public readonly CommandCode Command;
        internal CCPErrorArgs(CmdResult errorCode, CommandCode code)
        {
            this.ErrorCode = errorCode;
            this.Command = code;
        }
    }

    /// <summary>
    /// Passed with CCPEventReceived; ErrorCode is the second byte of the event frame.
    /// </summary>
    public sealed class CCPEventArgs : EventArgs
    {
        public readonly CmdResult ErrorCode;
        internal CCPEventArgs(CmdResult errorCode)
        {
            this.ErrorCode = errorCode;
        }
    }
}
