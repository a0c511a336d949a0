using System;
using System.Linq;
using bravelia.ASAP2;
using bravelia.ASAP2.CCP;
using bravelia.ASAP2.Properties;
using bravelia.Helpers;

namespace bravelia.Comm.CCP
{
    /// <summary>
    /// The CCP 2.1 commands: each builds an 8 byte CRO (command code, counter, parameters, zero
    /// padding), sends it and waits for the CRM with the same counter. Multi-byte parameters are
    /// sent in the ECU's byte order, the station address in Intel order.
    /// </summary>
    public abstract class CCPMasterBase : CommMaster
    {
        private readonly object mCmdLock = new object();
        protected A2LCCP_TP_BLOB mCCPIf;
        internal byte Ctr;

        protected CCPMasterBase(ConnectBehaviourType connectBehavior, A2LCCP_TP_BLOB ccpIf)
            : base(connectBehavior, (A2LIF_DATA)ccpIf.Parent)
        {
            mCCPIf = ccpIf;
            SlaveAddress = ccpIf.ToString();
        }

        /// <summary>
        /// The last error code a slave returned, or the master's own failure.
        /// </summary>
        public CmdResult LastErrorResponse { get; private set; } = CmdResult.OK;
        public sealed override string LastErrorText => LastErrorResponse.ToString();
        public sealed override Enum LastErrorEnum => LastErrorResponse;
        public sealed override void resetLastError() => LastErrorResponse = CmdResult.OK;

        public override int getAliveCycleTime() => Settings.Default.CCPConnectionTestCycle;

        protected sealed internal override void increaseCtr(int bitLength)
        {
            base.increaseCtr(bitLength);
            Ctr++;
        }

        /// <summary>
        /// Sets the slave state only; the derived master decides on Connected after its setup.
        /// </summary>
        public override void setConnectionState<T>(T respConnect)
        {
            LastStateChange = DateTime.Now;
            SlaveConnected = respConnect != null;
            ChangeEndianess = BitConverter.IsLittleEndian == (mCCPIf.ByteOrder == BYTEORDER_TYPE.MSB_FIRST);
            if (SlaveConnected)
                FramesSent = FramesReceived = ErrorsReceived = EventsReceived = 0;
        }

        public virtual bool isAllowedRequest(CommandCode cmd) => true;

        public virtual void onEventReceived(CCPFrame ccpFrame)
        {
            EventsReceived++;
        }

        public virtual void onErrorReceived(CmdResult result, CommandCode code)
        {
            ErrorsReceived++;
            LastErrorResponse = result;
        }

        public virtual void onDAQFrameReceived(CCPFrame ccpFrame) { }

        internal virtual void onValidResponseReceived(CommandCode cmdCode, RespBase response)
        {
            LastReceivedTime = TimeBase.ElapsedTicks;
        }

        public override bool internalConnect()
        {
            base.internalConnect();
            return Connect(out RespBase _) == CmdResult.OK && Connected;
        }

        public override bool internalGetStatus()
        {
            return isAllowedRequest(CommandCode.GetSStatus)
                ? GetStatus(out RespGetSStatus _) == CmdResult.OK
                : GetCCPVersions(2, 1, out RespGetCCPVersion _) == CmdResult.OK;
        }

        public override bool Disconnect(int useTimeout = -1)
        {
            CmdResult res = CmdResult.OK;
            if (SlaveConnected)
            {
                // end of session (1), station address
                res = send(CommandCode.Disconnect, out RespBase _, out byte[] _, useTimeout, 1, 0, (byte)mCCPIf.StationAddress, (byte)(mCCPIf.StationAddress >> 8));
                setConnectionState((IResponse)null);
            }
            return res == CmdResult.OK;
        }

        /// <summary>
        /// Timeout to the CRM in ms per CCP 2.1, before the factor of the settings.
        /// </summary>
        private static int getTimeout(CommandCode cmd)
        {
            switch (cmd)
            {
                case CommandCode.BuildChksum:
                case CommandCode.ClearMemory:
                case CommandCode.Move:
                    return 30000;
                case CommandCode.Program:
                case CommandCode.Program6:
                    return 100;
                case CommandCode.DiagService:
                case CommandCode.ActionService:
                    return 500;
                default:
                    return 25;
            }
        }

        /// <summary>
        /// Sends the CRO and decodes the CRM into T; respData gets the CRM bytes after T. A slave
        /// error code is passed to onErrorReceived and returned. useTimeout -1 takes the command's
        /// timeout, 0 sends without waiting.
        /// </summary>
        private CmdResult send<T>(CommandCode cmd, out T resp, out byte[] respData, int useTimeout, params byte[] parameters) where T : RespBase, new()
        {
            resp = null;
            respData = null;
            if (!(Communicator is CCPonCAN comm))
                return CmdResult.Generic;
            lock (mCmdLock)
            {
                byte ctr = Ctr;
                byte[] cro = new byte[8];
                cro[0] = (byte)cmd;
                cro[1] = ctr;
                Buffer.BlockCopy(parameters, 0, cro, 2, parameters.Length);
                comm.prepareResponse();
                string busID = comm.SourceAddress;
                var frame = new CCPFrame(ref busID, mCCPIf.CANIdCRO, cro, true);
                CCPFrameQueue.Instance.enqueueFrame(frame);
                if (comm.send(cro) <= 0)
                    return LastErrorResponse = CmdResult.Generic;
                increaseCtr(frame.getRawFrameLength());
                int timeout = useTimeout < 0 ? getTimeout(cmd) * Settings.Default.CCPTimeoutFact : useTimeout;
                if (timeout == 0)
                    return CmdResult.OK;
                if (!comm.waitForResponse(ctr, timeout, out byte[] crm))
                    return LastErrorResponse = CmdResult.Timeout;
                var res = (CmdResult)crm[1];
                if (res != CmdResult.OK)
                {
                    onErrorReceived(res, cmd);
                    return res;
                }
                if (!CCPFrame.convertToReference(crm, out resp, out respData))
                    return LastErrorResponse = CmdResult.Generic;
                if (ChangeEndianess)
                    resp.changeEndianness();
                onValidResponseReceived(cmd, resp);
                return CmdResult.OK;
            }
        }

        private CmdResult send<T>(CommandCode cmd, out T resp, params byte[] parameters) where T : RespBase, new()
        {
            return send(cmd, out resp, out byte[] _, -1, parameters);
        }

        private CmdResult send(CommandCode cmd, params byte[] parameters)
        {
            return send(cmd, out RespBase _, out byte[] _, -1, parameters);
        }

        /// <summary>
        /// The value's bytes in the ECU's byte order.
        /// </summary>
        private byte[] toECU(uint value) => BitConverter.GetBytes(ChangeEndianess ? value.changeEndianess() : value);

        private byte[] toECU(ushort value) => BitConverter.GetBytes(ChangeEndianess ? value.changeEndianess() : value);

        private static byte[] join(byte[] head, byte[] tail)
        {
            return head.Concat(tail).ToArray();
        }

        #region Commands

        /// <summary>
        /// CONNECT to the station address of the A2L; sets the slave state from the result.
        /// </summary>
        public CmdResult Connect(out RespBase response)
        {
            CmdResult res = send(CommandCode.Connect, out response, (byte)mCCPIf.StationAddress, (byte)(mCCPIf.StationAddress >> 8));
            setConnectionState(res == CmdResult.OK ? response : null);
            return res;
        }

        public CmdResult GetCCPVersions(byte main, byte release, out RespGetCCPVersion response)
        {
            return send(CommandCode.GetCCPVersion, out response, main, release);
        }

        /// <summary>
        /// EXCHANGE_ID; the slave leaves MTA0 on its id of response.LengthOfID bytes.
        /// </summary>
        public CmdResult ExchangeID(out RespExchangeID response)
        {
            return send(CommandCode.ExchangeID, out response);
        }

        public CmdResult GetStatus(out RespGetSStatus response)
        {
            return send(CommandCode.GetSStatus, out response);
        }

        public CmdResult SetStatus(SessionState state)
        {
            return send(CommandCode.SetSStatus, (byte)state);
        }

        public CmdResult GetActiveCALPage(out RespGetActiveCALPage response)
        {
            return send(CommandCode.GetActiveCALPage, out response);
        }

        /// <summary>
        /// SELECT_CAL_PAGE: the page starting at MTA0 becomes active.
        /// </summary>
        public CmdResult SelectCALPage()
        {
            return send(CommandCode.SelectCALPage);
        }

        public CmdResult GetSeed(ResourceType resource, out RespGetSeed response, out byte[] seed)
        {
            return send(CommandCode.GetSeed, out response, out seed, -1, (byte)resource);
        }

        /// <summary>
        /// UNLOCK with up to 6 key bytes.
        /// </summary>
        public CmdResult Unlock(byte[] key, out RespUnlock response)
        {
            return send(CommandCode.Unlock, out response, key.Take(6).ToArray());
        }

        public CmdResult SetMTA(byte mtaNo, byte addressExtension, uint address)
        {
            return send(CommandCode.SetMTA, join(new[] { mtaNo, addressExtension }, toECU(address)));
        }

        /// <summary>
        /// UPLOAD of up to 5 bytes from MTA0.
        /// </summary>
        public CmdResult Upload(byte size, out byte[] data)
        {
            CmdResult res = send(CommandCode.Upload, out RespBase _, out data, -1, size);
            data = data?.Take(size).ToArray();
            return res;
        }

        /// <summary>
        /// SHORT_UP of up to 5 bytes from the address; MTA0 is left unchanged.
        /// </summary>
        public CmdResult ShortUp(byte size, byte addressExtension, uint address, out byte[] data)
        {
            CmdResult res = send(CommandCode.ShortUp, out RespBase _, out data, -1, join(new[] { size, addressExtension }, toECU(address)));
            data = data?.Take(size).ToArray();
            return res;
        }

        /// <summary>
        /// DNLOAD of up to 5 bytes to MTA0.
        /// </summary>
        public CmdResult Download(byte[] data, out RespDownload response)
        {
            return send(CommandCode.Dnload, out response, join(new[] { (byte)data.Length }, data));
        }

        /// <summary>
        /// DNLOAD_6 of exactly 6 bytes to MTA0.
        /// </summary>
        public CmdResult Download6(byte[] data, out RespDownload response)
        {
            return send(CommandCode.Dnload6, out response, data);
        }

        /// <summary>
        /// PROGRAM of up to 5 bytes to MTA0.
        /// </summary>
        public CmdResult Program(byte[] data, out RespDownload response)
        {
            return send(CommandCode.Program, out response, join(new[] { (byte)data.Length }, data));
        }

        public CmdResult Program6(byte[] data, out RespDownload response)
        {
            return send(CommandCode.Program6, out response, data);
        }

        /// <summary>
        /// MOVE of size bytes from MTA0 to MTA1.
        /// </summary>
        public CmdResult Move(uint size)
        {
            return send(CommandCode.Move, toECU(size));
        }

        /// <summary>
        /// BUILD_CHKSUM over size bytes from MTA0.
        /// </summary>
        public CmdResult BuildChecksum(uint size, out RespBuildChecksum response)
        {
            return send(CommandCode.BuildChksum, out response, toECU(size));
        }

        /// <summary>
        /// GET_DAQ_SIZE: clears the DAQ list and assigns it the CAN id.
        /// </summary>
        public CmdResult GetDAQSize(byte daqNo, uint canId, out RespGetDAQSize response)
        {
            return send(CommandCode.GetDAQSize, out response, join(new[] { daqNo, (byte)0 }, toECU(canId)));
        }

        public CmdResult SetDAQPtr(byte daqNo, byte odtNo, byte elementNo)
        {
            return send(CommandCode.SetDAQPtr, daqNo, odtNo, elementNo);
        }

        /// <summary>
        /// WRITE_DAQ: the element at the DAQ pointer samples size bytes from the address.
        /// </summary>
        public CmdResult WriteDAQ(byte size, byte addressExtension, uint address)
        {
            return send(CommandCode.WriteDAQ, join(new[] { size, addressExtension }, toECU(address)));
        }

        public CmdResult StartStop(StartStopMode mode, byte daqNo, byte lastODTNo, byte eventChannel, ushort prescaler)
        {
            return send(CommandCode.StartStop, join(new[] { (byte)mode, daqNo, lastODTNo, eventChannel }, toECU(prescaler)));
        }

        /// <summary>
        /// START_STOP_ALL: starts the selected DAQ lists or stops all.
        /// </summary>
        public CmdResult StartStopAll(StartStopMode mode)
        {
            return send(CommandCode.StartStopAll, (byte)mode);
        }

        #endregion Commands
    }
}
