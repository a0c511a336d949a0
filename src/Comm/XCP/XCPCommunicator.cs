/*
 * Base for XCP transports: subclasses turn raw bytes into frames and pass them to dataReceived,
 * which queues and counts each frame, then routes it by its first byte. Events and service frames
 * go to the master, responses and errors to a locked list that wakes waitForResponse, and
 * everything else counts as DAQ data. prepareResponse clears the signal and list before a request
 * so that stale replies are not collected.
 */
using System;
using System.Linq;
using System.Threading;
using bravelia.ASAP2.XCP;

namespace bravelia.Comm.XCP
{
    internal abstract class XCPCommunicator : Communicator
    {
        protected readonly XCPMaster mMaster;
        /// <summary>
        /// Set when the slave reports a pending command, which lets waitForResponse start another
        /// full timeout instead of failing.
        /// </summary>
        private readonly AutoResetEvent PendingReceived = new AutoResetEvent(false);
        /// <summary>
        /// Filled by the receive thread and drained by the waiting thread; each access locks on the
        /// list.
        /// </summary>
        private readonly System.Collections.Generic.IList<XCPFrame> mLastResponses = new System.Collections.Generic.List<XCPFrame>();

        public readonly XCP_HEADER_LEN FrameFmt;

        internal XCPCommunicator(XCPMaster master, XCP_HEADER_LEN frameFmt)
        {
            mMaster = master;
            FrameFmt = frameFmt;
        }

        internal override sealed void prepareResponse()
        {
            base.prepareResponse();
            PendingReceived.Reset();
            lock (mLastResponses) mLastResponses.Clear();
        }

        protected abstract bool getFrameFromData(XCPType type, string source, byte[] data, out XCPFrame frame);

        /// <summary>
        /// With cntBytesToWait 0 it returns the first response frame. Otherwise it appends frames,
        /// dropping the PID byte of each after the first, until the PID plus cntBytesToWait bytes
        /// are collected. For 10 bytes, frames of 8 and 6 give 8 + 5 = 13, trimmed to 11. An ERR
        /// frame returns at once.
        /// </summary>
        internal bool waitForResponse(int timeout, int cntBytesToWait, out System.Collections.Generic.List<byte> frameBytes)
        {
            frameBytes = new System.Collections.Generic.List<byte>();
            int byteToWait;
            while (true)
            {
                if (ResponseReceived.WaitOne(timeout) == false) //false means timed out - True means signal received from the producer thread.
                {
                    if (PendingReceived.WaitOne(0))
                        continue;
                    return false; // timed out
                }

                lock (mLastResponses)
                {
                    try
                    {
                        foreach (XCPFrame frame in mLastResponses)
                        {
                            frameBytes.AddRange(frameBytes.Count <= 0 ? frame.Data : frame.Data.Skip(1));
                            if (cntBytesToWait == 0 || frame.Data[0] == (byte)PIDSlaveMaster.ERR) return true; // true if the first response is expected. Return. Otherweise collect.
                        }
                    }
                    finally { mLastResponses.Clear(); }
                }

                byteToWait = cntBytesToWait + 1;
                if (frameBytes.Count >= byteToWait)
                    break;
            }

            if (frameBytes.Count > byteToWait)
                frameBytes.RemoveRange(byteToWait, frameBytes.Count - byteToWait);
            return true;
        }

        /// <summary>
        /// The buffer is passed only on the first call and nulled after, so the same bytes are not
        /// handed over twice; the loop ends when getFrameFromData returns false.
        /// </summary>
        protected void dataReceived(string source, byte[] buffer)
        {
            while (getFrameFromData(mMaster.Type, source, buffer, out XCPFrame frame))
            {
                XCPFrameQueue.Instance.enqueueFrame(frame);
                mMaster.increaseReceivedFrames(frame.getRawFrameLength());

                buffer = null;
                switch (frame.Data[0])
                {
                    case (byte)PIDSlaveMaster.EV:
                        if (frame.Data[1] == (byte)EventCodes.CmdPending)
                            PendingReceived.Set();
                        mMaster.onEventReceived(frame);
                        break;
                    case (byte)PIDSlaveMaster.SERV:
                        mMaster.onServiceReceived(frame);
                        break;
                    // Error and positive responses share one path, so waitForResponse returns on
                    // either.
                    case (byte)PIDSlaveMaster.ERR:
                    case (byte)PIDSlaveMaster.RES:
                        lock (mLastResponses) mLastResponses.Add(frame);
                        ResponseReceived.Set();
                        break;
                    default:
                        mMaster.onDAQFrameReceived(frame);
                        break;
                }
            }
        }

        public override void Dispose()
        {
            PendingReceived.Dispose();
            base.Dispose();
        }
    }
}
