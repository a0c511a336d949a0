/*
 * Runs a UDS client over CAN or DoIP, adding background polling and block-wise memory transfers to
 * the service calls of UDSClientBase. Each instance registers in a static set. One shared task,
 * started by the first client and stopped when the last is disposed, polls every client about once
 * per millisecond. On each poll a client sends tester present if a non-default session has been
 * idle too long, and re-reads registered data identifiers whose cycle has elapsed; callers fetch
 * the stored results with getResponse. Transfers hold mSyncObject, so polling skips a busy client
 * instead of interleaving requests. The transfer methods return 0 on success, a MsgState byte for
 * local failures, the ECU's negative response code, or 254 on cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using bravelia.Comm.CAN;
using bravelia.Logging;
using bravelia.Diagnose.ODX;
using bravelia.Helpers;
using bravelia.Comm;
using bravelia.Diagnose.Comm.DoIp;

namespace bravelia.Diagnose.Comm.UDS
{
    /// <summary>
    /// ISO14229 unified diagnostic services UDS client
    /// </summary>
    public sealed class UDSClient : UDSClientBase
    {
        private static readonly ILog mLogger = LogManager.GetLogger(typeof(UDSClient));
        /// <summary>
        /// Static and shared by all clients. It is set only when the last client is disposed, which
        /// ends timerThread.
        /// </summary>
        private static readonly AutoResetEvent mCancelEvent = new AutoResetEvent(false);
        /// <summary>
        /// Registered clients. It is also the lock that guards starting and stopping mTimerTask.
        /// </summary>
        private static HashSet<UDSClient> mClients = new HashSet<UDSClient>();
        /// <summary>
        /// Minimum idle time, in ms, before tester present is sent in a non-default session.
        /// </summary>
        private const double TESTER_PRESENT_CYCLE = 2000; // [ms]

        /// <summary>
        /// One cyclically read data identifier: its record, its read period in ms, the tick count
        /// of the last successful read and the last response.
        /// </summary>
        public sealed class IdentifierRequest
        {
            public readonly IdentifierRecord Record;
            public int Cycle { get; set; }
            public int LastUpdate { get; private set; }
            public RespData LastResponse { get; private set; }

            public IdentifierRequest(IdentifierRecord record, int cycle)
            {
                Record = record;
                // Because the start time is the creation time, the first read happens one cycle
                // after registration, not at once.
                LastUpdate = Environment.TickCount;
                Cycle = cycle;
            }

            internal void addResponse(int tickCount, RespData response)
            {
                LastUpdate = tickCount;
                LastResponse = response;
                // The raw response bytes are handed to Record.toPhysical on each successful read.
                Record.toPhysical(response.Data);
            }
        }

        private static Task mTimerTask;
        private readonly object mSyncObject = new object();
        /// <summary>
        /// Keyed by data identifier, so each identifier is polled once. It has its own lock,
        /// separate from mSyncObject, so adding or removing entries doesn't wait for a running
        /// poll.
        /// </summary>
        private readonly SortedList<ushort, IdentifierRequest> mIdentifierRequests = new SortedList<ushort, IdentifierRequest>();
        /// <summary>
        /// Predefined error codes by norm, customer specific codes can be added when generating base class
        /// </summary>
        public Dictionary<byte, string> NegativeResponseCodes { get; private set; }
        /// <summary>
        /// If true, tester present is sent with the positive response suppressed
        /// </summary>
        public bool NoResponseTesterPresent { get; set; }

        public UDSClient(ICANProvider canProvider, uint cmdId, uint rspId,
            bool useCANFD = false, uint p2Client = 50, uint p3Client = 50,
            bool useFillByte = true, byte fillByte = (byte)0xFF, IDictionary<byte, string> errorCodes = null) :
            base(canProvider, cmdId, rspId, useCANFD, p2Client, p3Client, useFillByte, fillByte)
        {
            initialize(errorCodes);
            addClient();
        }

        public UDSClient(DoIPClient doIPClient, uint p2Client = 50, uint p3Client = 50, IDictionary<byte, string> errorCodes = null) :
            base(doIPClient, p2Client, p3Client)
        {
            initialize(errorCodes);
            addClient();
        }

        private void initialize(IDictionary<byte, string> errorCodes)
        {
            // Builds the code-to-name table from NegRespCode. The loop starts at 1, skipping the
            // first entry in value order. Entries in errorCodes add new codes or replace existing
            // names.
            byte[] codes = (byte[])Enum.GetValues(typeof(NegRespCode));
            string[] names = Enum.GetNames(typeof(NegRespCode));
            NegativeResponseCodes = new Dictionary<byte, string>();
            for (int i = 1; i < codes.Length; i++)
            {
                NegativeResponseCodes[codes[i]] = names[i];
            }
            if (errorCodes != null)
            {
                foreach (var code in errorCodes)
                    NegativeResponseCodes[code.Key] = code.Value;
            }
        }

        private void addClient()
        {
            lock (mClients)
            {
                // Only the first registered client starts the shared poll task; later clients join
                // it.
                if (mClients.Count == 0)
                {
                    mTimerTask = Task.Factory.StartNew(() => timerThread());
                }
                mClients.Add(this);
            }
        }

        private void handleTimer()
        {
            // Zero timeout: if a transfer or another poll holds mSyncObject, this poll is skipped
            // rather than queued.
            if (!Monitor.TryEnter(mSyncObject, 0))
                return;
            try
            {
                // Example: with P3Client 50 the threshold is max(2000, 50) = 2000 ms since
                // mLastHandledMessage. The call passes the inverse of NoResponseTesterPresent,
                // then resets the idle time.
                if (CurrentDiagSession != (int)DiagnosticSessionType.Default &&
                    Environment.TickCount - mLastHandledMessage > Math.Max(TESTER_PRESENT_CYCLE, P3Client))
                {
                    RespSFBase respSF;
                    TesterPresent(out respSF, !NoResponseTesterPresent);
                    mLastHandledMessage = Environment.TickCount;
                }
                // The list is copied under the lock and read outside it, so addIdentifier and
                // removeIdentifier aren't blocked by bus traffic. An entry removed during a pass
                // may still be read once from the copy.
                IdentifierRequest[] temp = null;
                lock (mIdentifierRequests)
                {
                    if (mIdentifierRequests.Count > 0)
                    {
                        temp = new IdentifierRequest[mIdentifierRequests.Count];
                        mIdentifierRequests.Values.CopyTo(temp, 0);
                    }
                }
                if (temp == null)
                    return;

                var currentTime = Environment.TickCount;
                foreach (var requestRecord in temp)
                {
                    RespData data;
                    // Elapsed time is int tick subtraction against one timestamp taken before the
                    // pass. Example: Cycle 100, LastUpdate 5000, currentTime 5100 triggers a read.
                    // A failed read leaves LastUpdate unchanged, so it is retried on the next
                    // poll.
                    if (currentTime - requestRecord.LastUpdate >= requestRecord.Cycle)
                    {
                        if (ReadDataByIdentifier(out data, requestRecord.Record.Identifier) == MsgState.Success && data.Data != null)
                            requestRecord.addResponse(currentTime, data);
                    }
                }
            }
            finally
            {
                Monitor.Exit(mSyncObject);
            }
        }

        /// <summary>
        /// WaitOne(1) paces the loop at about 1 ms and returns true once the cancel event is set,
        /// which ends the loop.
        /// </summary>
        private static void timerThread()
        {
            while (!mCancelEvent.WaitOne(1))
            {
                // TryEnter lets Dispose hold mClients while waiting for this task: this loop just
                // skips and sees the cancel event on its next wait. An exception from any client
                // ends the current pass silently, and the loop goes on.
                if (!Monitor.TryEnter(mClients, 0))
                    continue;
                try
                {
                    foreach (var client in mClients)
                    {
                        client.handleTimer();
                    }
                }
                catch { }
                finally
                {
                    Monitor.Exit(mClients);
                }
            }
        }

        /// <summary>
        /// Add identifier to server
        /// </summary>
        /// <param name="record">IdentifierRecord</param>
        /// <param name="updateCycle">Update cycle</param>
        public void addIdentifier(IdentifierRecord record, int updateCycle)
        {
            lock (mIdentifierRequests)
            {
                IdentifierRequest requestRecord;
                // Re-adding a known identifier only changes its cycle; the stored record and last
                // response are kept.
                if (mIdentifierRequests.TryGetValue(record.Identifier, out requestRecord))
                {
                    requestRecord.Cycle = updateCycle;
                }
                else
                {
                    mIdentifierRequests[record.Identifier] = new IdentifierRequest(record, updateCycle);
                }
            }
        }

        /// <summary>
        /// Remove identifier from server
        /// </summary>
        /// <param name="record">IdentifierRecord</param>
        public void removeIdentifier(IdentifierRecord record)
        {
            lock (mIdentifierRequests)
            {
                mIdentifierRequests.Remove(record.Identifier);
            }
        }

        /// <summary>
        /// Clear all added identifiers
        /// </summary>
        public void clearServices()
        {
            lock (mIdentifierRequests)
            {
                mIdentifierRequests.Clear();
            }
        }

        /// <summary>
        /// Get latest response data from identifier
        /// </summary>
        public IdentifierRequest getResponse(ushort identifier)
        {
            lock (mIdentifierRequests)
            {
                IdentifierRequest requestRecord;
                // Returns the live entry, whose LastResponse the poll task keeps replacing.
                if (mIdentifierRequests.TryGetValue(identifier, out requestRecord))
                    return requestRecord;
            }
            return null;
        }

        public string getNegResCode(byte errorCode)
        {
            string code;
            // Codes missing from the table fall back to a name. Values below 16 are read as
            // MsgState, because these methods return (byte)state for local failures; higher values
            // are named through NegRespCode, whose ToString gives the number for undefined values.
            if (!NegativeResponseCodes.TryGetValue(errorCode, out code))
            {                
                code = (errorCode < 16) ? ((MsgState)errorCode).ToString() : ((NegRespCode)errorCode).ToString();
            }
            return code;
        }

        /// <summary>
        /// Compute security access key and send to ECU
        /// </summary>
        /// <param name="requestSeedSf">Request call sub function</param>
        /// <param name="skDLL">Security Access DLL</param>
        /// <param name="variant">Optional variant to unlock</param>
        public byte unlock(byte requestSeedSf, NativeSKDLL skDLL, byte[] variant = null)
        {
            // The result is 0 when unlocked, a MsgState byte if a request fails locally, the ECU's
            // negative code if it refuses, or 16 if key computation fails. The key is sent with
            // sub-function requestSeedSf + 1, so seed request 0x01 pairs with send key 0x02. If
            // the seed is null, no key is sent and 0 is returned.
            byte result = 0x00;

            RespSecurityAccess respRequestSeed;
            MsgState state = this.SecurityAccessRequestSeed(out respRequestSeed, requestSeedSf);
            if (state != MsgState.Success || respRequestSeed.ErrorCode != 0x00)
            {
                result = state != MsgState.Success ? (byte)state : respRequestSeed.ErrorCode;
            }
            else if (respRequestSeed.SecuritySeed != null)
            {
                // Compute key from seed
                byte[] key;
                NativeSKDLL.VKeyGenResultEx res = skDLL.ComputeKeyFromSeed(requestSeedSf, variant, respRequestSeed.SecuritySeed, out key);
                if (res != 0)
                {
                    result = (byte)16;
                }
                else
                {
                    // Send key to ECU
                    RespSecurityAccess respSendKey;
                    state = this.SecurityAccessSendKey(out respSendKey, (byte)(requestSeedSf + 1), key, true);
                    if (state != MsgState.Success || respSendKey.ErrorCode != 0x00)
                    {
                        result = (state != MsgState.Success) ? (byte)state : respSendKey.ErrorCode;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Erases and programs a memory range in order: EraseMemoryStartDownloadSequence routine
        /// with start and end address (four bytes each), RequestDownload, TransferData blocks, then
        /// RequestTransferExit. Example: address 0x1000 with 256 bytes gives end address 0x10FF.
        /// </summary>
        public byte download(long address, byte[] data, byte adrAndLenFmt = 0, EventHandler<ProgressArgs> progressHandler = null)
        {
            lock (mSyncObject)
            {
                byte result = 0;
                List<Byte> payload = new List<byte>();
                payload.AddRange(((uint)address).numToArray(4));
                payload.AddRange(((uint)(address + data.Length - 1)).numToArray(4));
                RespRoutineControl respRoutine;
                var state = RoutineControl(out respRoutine, RoutineControlType.StartRoutine,
                    RoutineIdentifierType.EraseMemoryStartDownloadSequence, payload.ToArray(), true);
                if (state != MsgState.Success || respRoutine.ErrorCode != 0x00)
                {
                    return (state != MsgState.Success) ? (byte)state : respRoutine.ErrorCode;
                }
                RespRequestUpDownload respRequest;
                state = RequestDownload(out respRequest, address, data.Length, adrAndLenFmt);
                if (state != MsgState.Success || respRequest.ErrorCode != 0x00)
                {
                    return (state != MsgState.Success) ? (byte)state : respRequest.ErrorCode;
                }
                try
                {
                    // The ECU's block length includes the service id and the block sequence
                    // counter, leaving 2 fewer data bytes per block. Example: 1026 gives 1024.
                    int maxTransmitChars = (int)respRequest.MaxNumberOfBlockLength - 2;
                    int progress = Math.Max(1, data.Length / 100);
                    int processedChars = 0;
                    // The counter starts at 1 and, being a byte, wraps from 255 to 0. The ECU must
                    // echo it, otherwise wrongBlockSequenceCounter is returned.
                    byte blockCount = 1;
                    while (processedChars < data.Length)
                    {
                        int txChars = ((data.Length - processedChars) > maxTransmitChars) ? maxTransmitChars : (data.Length - processedChars);
                        byte[] tx = new byte[txChars];
                        Buffer.BlockCopy(data, processedChars, tx, 0, txChars);
                        RespTransferData respTransfer;
                        state = TransferData(out respTransfer, blockCount, tx);
                        if (state != MsgState.Success || respTransfer.ErrorCode != 0x00)
                        {
                            return (state != MsgState.Success) ? (byte)state : respTransfer.ErrorCode;
                        }
                        if (respTransfer.BlockSequenceCounter != blockCount)
                            return (byte)NegRespCode.wrongBlockSequenceCounter;

                        ++blockCount;
                        processedChars += txChars;
                        // The threshold stays fixed at 1% of the data, so every block after the
                        // first 1% reports progress. Cancelling returns 254, and the transfer exit
                        // in finally still runs.
                        if (progressHandler != null && processedChars > progress)
                        {
                            var arg = new ProgressArgs((int)((processedChars * 100.0) / data.Length));
                            progressHandler.Invoke(this, arg);
                            if (arg.Cancel)
                                return (byte)254;
                        }
                    }
                }
                finally
                {
                    // After a successful RequestDownload the exit is sent on every path, including
                    // errors and cancellation. An early return has already fixed its value, so an
                    // exit failure changes the result only when the loop completes.
                    RespData respTransferExit;
                    state = RequestTransferExit(out respTransferExit);
                    if (state != MsgState.Success || respTransferExit.ErrorCode != 0x00)
                    {
                        result = (state != MsgState.Success) ? (byte)state : respTransferExit.ErrorCode;
                    }
                }

                if (progressHandler != null)
                    progressHandler.Invoke(this, new ProgressArgs(100));
                return result;
            }
        }

        /// <summary>
        /// Reads len bytes using RequestUpload and TransferData, with the same counter, progress
        /// and exit rules as download. data is allocated only once the upload is accepted, and the
        /// last block is clipped to the remaining length.
        /// </summary>
        public byte upload(long address, long len, out byte[] data, byte adrAndLenFmt = 0, EventHandler<ProgressArgs> progressHandler = null)
        {
            lock (mSyncObject)
            {
                byte result = 0;
                data = null;
                RespRequestUpDownload respRequest;
                var state = RequestUpload(out respRequest, address, len, adrAndLenFmt);
                if (state != MsgState.Success || respRequest.ErrorCode != 0x00)
                {
                    return (state != MsgState.Success) ? (byte)state : respRequest.ErrorCode;
                }
                try
                {
                    long progress = Math.Max(1, len / 100);
                    long processedChars = 0;
                    byte blockCount = 1;
                    data = new byte[len];
                    while (processedChars < len)
                    {
                        RespTransferData respTransfer;
                        state = TransferData(out respTransfer, blockCount);
                        if (state != MsgState.Success || respTransfer.ErrorCode != 0x00)
                        {
                            return (state != MsgState.Success) ? (byte)state : respTransfer.ErrorCode;
                        }
                        if (respTransfer.BlockSequenceCounter != blockCount)
                            return (byte)NegRespCode.wrongBlockSequenceCounter;

                        long copyLen = Math.Min(respTransfer.UploadedData.Length, len - processedChars);
                        Array.Copy(respTransfer.UploadedData, 0, data, processedChars, copyLen);

                        ++blockCount;
                        processedChars += copyLen;

                        if (progressHandler != null && processedChars > progress)
                        {
                            var arg = new ProgressArgs((int)((processedChars * 100.0) / len));
                            progressHandler.Invoke(this, arg);
                            if (arg.Cancel)
                                return (byte)254;
                        }
                    }
                }
                finally
                {
                    RespData respTransferExit;
                    state = RequestTransferExit(out respTransferExit);
                    if (state != MsgState.Success || respTransferExit.ErrorCode != 0x00)
                    {
                        result = (state != MsgState.Success) ? (byte)state : respTransferExit.ErrorCode;
                    }
                }
                if (progressHandler != null)
                    progressHandler.Invoke(this, new ProgressArgs(100));
                return result;
            }
        }

        public byte writeMemory(long address, byte[] data, long maxLen, EventHandler<ProgressArgs> progressHandler = null)
        {
            lock (mSyncObject)
            {
                byte result = 0;
                // Each chunk holds at most min(maxLen, MaxMsgLen - 1) bytes. Example: 1000 bytes
                // with a chunk size of 255 go out as 255, 255, 255 and 235, each at address plus
                // bytes already written.
                long maxDataLenOfMsg = Math.Min(maxLen, MaxMsgLen - 1);

                long processedChars = 0;
                while (processedChars < data.Length)
                {
                    var respWriteMemory = new RespWriteMemoryByAddress();
                    long txChars = Math.Min(data.Length - processedChars, maxDataLenOfMsg);
                    byte[] tx = new byte[txChars];
                    Array.Copy(data, processedChars, tx, 0, txChars);
                    var state = WriteMemoryByAddress(out respWriteMemory, address + processedChars, txChars, tx);
                    if (state != MsgState.Success || respWriteMemory.ErrorCode != 0x00)
                    {
                        return (state != MsgState.Success) ? (byte)state : respWriteMemory.ErrorCode;
                    }

                    processedChars += txChars;
                    // Progress is reported after every chunk, and cancelling returns 254. This
                    // service needs no transfer exit.
                    if (progressHandler != null)
                    {
                        var arg = new ProgressArgs((int)((processedChars * 100.0) / data.Length));
                        progressHandler.Invoke(this, arg);
                        if (arg.Cancel)
                            return (byte)254;
                    }
                }
                if (progressHandler != null)
                    progressHandler.Invoke(this, new ProgressArgs(100));
                return result;
            }
        }    
        
        /// <summary>
        /// Reads len bytes with ReadMemoryByAddress in chunks of at most min(maxLen, MaxMsgLen -
        /// 1); tx only holds that chunk size. data stays null if the first read fails and is
        /// allocated to len bytes on the first success. Responses longer than the remaining length
        /// are clipped.
        /// </summary>
        public byte readMemory(long address, long len, long maxLen, out byte[] data, EventHandler<ProgressArgs> progressHandler = null)
        {
            lock (mSyncObject)
            {
                byte[] tx = new byte[Math.Min(maxLen, MaxMsgLen - 1)];
                byte result = 0;
                data = null;

                int processedChars = 0;
                while (processedChars < len)
                {
                    RespData respReadMemory = new RespData();
                    long txChars = Math.Min(len - processedChars, tx.Length);
                    var state = ReadMemoryByAddress(out respReadMemory, address + processedChars, txChars);
                    if (state != MsgState.Success || respReadMemory.ErrorCode != 0x00)
                    {
                        return (state != MsgState.Success) ? (byte)state : respReadMemory.ErrorCode;
                    }
                    if (data == null)
                        data = new byte[len];
                    int copyLen = (int)Math.Min(respReadMemory.Data.Length, len - processedChars);
                    Buffer.BlockCopy(respReadMemory.Data, 0, data, processedChars, copyLen);
                    processedChars += copyLen;
                    if (progressHandler != null)
                    {
                        var arg = new ProgressArgs((int)(processedChars * 100.0 / len));
                        progressHandler.Invoke(this, arg);
                        if (arg.Cancel)
                            return (byte)254;
                    }
                }
                if (progressHandler != null)
                    progressHandler.Invoke(this, new ProgressArgs(100));
                return result;
            }
        }

        /// <summary>
        /// Stops polling for this client. The last one out sets the cancel event and waits for the
        /// task while holding mClients, which works because timerThread only try-enters that lock.
        /// A client created later starts a new task through addClient.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            clearServices();
            lock (mClients)
            {
                mClients.Remove(this);
                if (mClients.Count == 0)
                {
                    mCancelEvent.Set();
                    mTimerTask.Wait();
                }
            }
        }
    }
}
