/*
 * Singleton log queue for UDS frames that applies the settings for showing requests and responses
 * before it stores a frame.
 */
using System;
using bravelia.ASAP2.Properties;
using bravelia.Comm;
using bravelia.ASAP2;

namespace bravelia.Diagnose.Comm.UDS
{
    public sealed class UDSFrameQueue : FrameQueue<UDSFrame>
    {
        private static UDSFrameQueue mInstance;

        public override String LogFileName { get { return "UDSLog.csv"; } }
        public override String LogFileCSVHeader { get { return "Time[s];Source;Len;Service;Subfunction;Payload;ASCII"; } }

        /// <summary>
        /// Created lazily on first access, without locking.
        /// </summary>
        public static UDSFrameQueue Instance { get { return mInstance ?? (mInstance = new UDSFrameQueue()); } }

        public void
        enqueueFrame(UDSFrame frame)
        {
            // Requests and responses are filtered separately, by the IsMasterFrame flag.
            if (!Settings.Default.UDSLogShowCMD && frame.IsMasterFrame) return;
            if (!Settings.Default.UDSLogShowRES && !frame.IsMasterFrame) return;
            base.addFrame(frame);
        }
    }
}
