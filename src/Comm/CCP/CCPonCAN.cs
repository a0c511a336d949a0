/*
 * Connects a CCP master to a CAN interface. The constructor subscribes onCANFrame to the DTO id
 * and to each nonzero DAQ list id. Before each command the master calls prepareResponse and then
 * send, which puts the CRO on the CRO id. waitForResponse then blocks until onCANFrame has stored
 * a CRM (PID 0xFF) and signalled ResponseReceived. Event and DAQ frames go straight to the master,
 * and close unsubscribes the handler.
 */
using System;
using System.Collections.Generic;
using bravelia.ASAP2.CCP;
using bravelia.Comm.CAN;

namespace bravelia.Comm.CCP
{
    /// <summary>
    /// CCP transport on a CAN interface: CROs go out on the CRO id, CRMs, event and DAQ messages
    /// come in on the DTO id and on the ids of the DAQ lists (QP_BLOB).
    /// </summary>
    internal sealed class CCPonCAN : Communicator
    {
        private readonly CCPMaster mMaster;
        private readonly ICANProvider mCANProvider;
        private readonly uint mCROId;
        private byte[] mLastCRM;

        internal CCPonCAN(CCPMaster master, ICANProvider canProvider, A2LCCP_TP_BLOB ccpIf)
        {
            mMaster = master;
            mCANProvider = canProvider;
            mCROId = ccpIf.CANIdCRO;
            SourceAddress = canProvider.ToString();
            // The set makes each id register once, even when a DAQ list uses the DTO id.
            var ids = new HashSet<uint> { ccpIf.CANIdDTO };
            foreach (SourceAndRaster sr in ccpIf.SourceAndRasterMap.Values)
            {
                A2LCCP_QP_BLOB qp = sr.Source?.getNode<A2LCCP_QP_BLOB>(false);
                if (qp != null && qp.CANId != 0)
                    ids.Add(qp.CANId);
            }
            foreach (uint id in ids)
                mCANProvider.registerClient(id, onCANFrame);
        }

        internal override int send(byte[] data)
        {
            try
            {
                // Sends a classic CAN frame of at most 8 bytes, padded with 0.
                return mCANProvider.sendMsg(mCROId, data, true, 8, 0);
            }
            catch (Exception)
            {
                // Any exception from the provider counts as nothing sent, so the master returns
                // Generic.
                return -1;
            }
        }

        internal override void prepareResponse()
        {
            base.prepareResponse();
            // Clears the stored CRM so a reply to an earlier command cannot satisfy the next wait.
            lock (this)
                mLastCRM = null;
        }

        /// <summary>
        /// Waits for the CRM carrying the counter of the CRO; CRMs of other counters are skipped.
        /// </summary>
        internal bool waitForResponse(byte ctr, int timeout, out byte[] crm)
        {
            int end = Environment.TickCount + timeout;
            // Waits only for the time left until the deadline. For example, with a 25 ms timeout
            // and 30 ms already gone, it waits 0 ms.
            while (ResponseReceived.WaitOne(Math.Max(0, end - Environment.TickCount)))
            {
                lock (this)
                    crm = mLastCRM;
                // Byte 2 is the CRM counter. A late reply with another counter keeps the loop
                // waiting.
                if (crm != null && crm.Length > 2 && crm[2] == ctr)
                    return true;
            }
            crm = null;
            return false;
        }

        private void onCANFrame(object sender, CANEventArgs e)
        {
            string busID = SourceAddress;
            var frame = new CCPFrame(ref busID, e.Frame.ID, e.Frame.Data, false);
            // Empty frames are dropped before Data[0] is read.
            if (frame.Len == 0)
                return;
            CCPFrameQueue.Instance.enqueueFrame(frame);
            mMaster.increaseReceivedFrames(frame.getRawFrameLength());
            switch ((PIDSlaveMaster)frame.Data[0])
            {
                case PIDSlaveMaster.ERR:
                    lock (this)
                        mLastCRM = frame.Data;
                    ResponseReceived.Set();
                    break;
                case PIDSlaveMaster.EV:
                    mMaster.onEventReceived(frame);
                    break;
                default:
                    mMaster.onDAQFrameReceived(frame);
                    break;
            }
        }

        protected override void close()
        {
            mCANProvider.unregisterClient(onCANFrame);
        }
    }
}
