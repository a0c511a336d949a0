/*
 * Sends one diagnostic request over CAN or CAN FD with ISO-TP segmentation and collects the reply.
 * sendRequest drives the IsoTpFSM in mMsg: it takes each next frame from the state machine,
 * transmits it, and waits on mStateChanged while flow control or a reply is pending. onReceived
 * feeds frames with the response ID into the same state machine and sets the event when its state
 * changes. The two methods share mMsg under mSyncObject, and the request and the reply are each
 * queued once to UDSFrameQueue.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using bravelia.Comm.CAN;
using bravelia.Diagnose.Comm.UDS;
using bravelia.Helpers;

namespace bravelia.Diagnose.Comm
{
    public sealed class IsoTp : IDisposable
    {
        /// <summary>
        /// OR-ed into the second request byte when no response is awaited; in a UDS request that is
        /// the sub-function byte, whose top bit asks the server to suppress a positive reply.
        /// </summary>
        public const byte NO_RESPONSE_MASK = 0x80;

        /// <summary>
        /// Request in progress; while it is null, onReceived rejects every frame.
        /// </summary>
        private IsoTpFSM mMsg;
        /// <summary>
        /// The sender releases this lock before waiting, so onReceived can process frames
        /// meanwhile.
        /// </summary>
        private readonly object mSyncObject = new object();
        private AutoResetEvent mStateChanged = new AutoResetEvent(false);

        public IsoTp(uint cmdId, uint rspId, bool useCANFD = false, uint p2Client = 50, uint p3Client = 50, bool useFillByte = true, byte fillByte = 0xFF)
        {
            CmdId = cmdId;
            RspId = rspId;
            Type = useCANFD ? IsoTpType.CANFD : IsoTpType.CAN;
            P2Client = p2Client;
            P3Client = p3Client;
            UseFillByte = useFillByte;
            FillByte = fillByte;
            // 4095 is the most the 12-bit length of a classic ISO-TP first frame can carry; CAN FD
            // allows a 32-bit length.
            MaxMsgLen = useCANFD ? uint.MaxValue : 4095;
        }

        public IsoTpType Type { get; private set; }
        public uint CmdId { get; set; }
        public uint RspId { get; set; }
        public ushort TA { get; set; }
        public ushort SA { get; set; }
        public long MaxMsgLen { get; }
        public uint P2Client { get; set; }
        public uint P3Client { get; set; }
        public bool UseFillByte { get; set; }
        public byte FillByte { get; set; }

        public MsgState sendRequest(ICANProvider canProvider, List<byte> reqData, List<byte> resData = null, bool awaitResponse = true)
        {
            // For example, a 5000-byte request on classic CAN is refused before any frame goes
            // out.
            if (reqData.Count > MaxMsgLen)
                return MsgState.ErrRequestLenExceeded;

            lock (this)
            {
                // Changes the caller's list in place, so a reused request list keeps the bit set.
                if (!awaitResponse && reqData.Count > 1)
                    reqData[1] |= NO_RESPONSE_MASK;

                bool canfd = Type == IsoTpType.CANFD;
                mMsg = new IsoTpFSM(reqData, awaitResponse, (byte)(canfd ? 64 : 8));
                bool udsFrameAdded = false;

                mStateChanged?.Reset();

                // Negative states are pending; any non-negative state, success or error, ends the
                // loop.
                while (mMsg.State < 0)
                {
                    mMsg.processRequest(out List<byte> data);

                    int delay_ms = 0;

                    lock (mSyncObject)
                    {
                        if (data != null)
                        {
                            // create  new uds frame, so uds listeners can be informed
                            byte[] bdata = data.ToArray();
                            if (bdata.Length != canProvider.sendMsg(CmdId, bdata, !canfd, canfd ? 64 : 8, FillByte))
                                return MsgState.ErrSendRequest;

                            MsgState msgState = mMsg.State;
                            // Queues the whole request once, as soon as sending is finished or the
                            // machine waits for flow control or the reply.
                            if ((msgState == MsgState.Success || msgState == MsgState.PendingRcv || msgState == MsgState.PendingRcvFC) && !udsFrameAdded)
                            {
                                udsFrameAdded = true;
                                UDSFrameQueue.Instance.enqueueFrame(new UDSFrame(CmdId, reqData.ToArray(), true));
                            }
                        }

                        switch (mMsg.State)
                        {
                            case MsgState.Success:
                                if (!awaitResponse)
                                {
                                    delay_ms = (int)P2Client;   // wait p2Client until busy repeat for responseless messages is done
                                }
                                break;
                            case MsgState.PendingRcvFC:
                            case MsgState.PendingRcv:
                                // Without a result list, only transmission matters, so Success is
                                // returned once every request byte has gone out.
                                if (resData == null && mMsg.SentDataBytes == reqData.Count)
                                    return MsgState.Success;
                                delay_ms = (int)P2Client;
                                break;
                            case MsgState.PendingSnd:
                                // Between consecutive frames, pauses for the separation time from
                                // the receiver's flow control.
                                if (mMsg.State != MsgState.Success && mMsg.RequestType == FrameType.CF && mMsg.RequestSTMin > 0)
                                    TimeBase.BlockForMicroSecs(mMsg.RequestSTMin);
                                break;
                        }
                    }

                    // Waits up to P2Client milliseconds for a state change; the timeout is an
                    // error only when a response is awaited, so for a responseless request the
                    // wait is a plain delay.
                    if ((delay_ms > 0 && !mStateChanged.WaitOne((int)P2Client)) & awaitResponse)
                        return MsgState.ErrTimeout;
                }

                MsgState state = mMsg.State;
                if (state == MsgState.Success && resData != null)
                    resData.AddRange(mMsg.Response);

                mMsg = null;
                return state;
            }
        }
        /// <summary>
        /// Returns true for any frame with the response ID while a request is active, even when the
        /// state machine is not receiving and the frame is dropped.
        /// </summary>
        public bool onReceived(CANFrame frame)
        {
            lock (mSyncObject)
            {
                if (mMsg == null || frame.ID != RspId)
                    return false;
                MsgState state = mMsg.State;

                if (state == MsgState.PendingRcv || state == MsgState.PendingRcvFC)
                {
                    MsgState retState = mMsg.onReceived(frame.Data);
                    if (retState == MsgState.Success)
                    {
                        UDSFrame udsRsp = new UDSFrame(frame.ID, mMsg.Response.ToArray(), false);
                        UDSFrameQueue.Instance.enqueueFrame(udsRsp);
                    }
                    // Only a state transition wakes the sender.
                    if (retState != state)
                        mStateChanged?.Set();
                }
                return true;
            }
        }

        public void Dispose()
        {
            // Both methods use ?. on the event, so Reset and Set are skipped after disposal.
            mStateChanged?.Dispose();
            mStateChanged = null;
        }
    }
}
