/*
 * Collects XCP frames for the log through one lazily created shared instance. Frames whose
 * category is switched off in the settings are dropped, and the rest are added under the XCP type.
 */
using bravelia.ASAP2.XCP;

#nullable enable
namespace bravelia.Comm.XCP
{
    public sealed class XCPFrameQueue : FrameQueue<XCPFrame>
    {
        private static XCPFrameQueue? mInstance;

        public override string LogFileName => "XCPLog.csv";

        /// <summary>
        /// Column order matches XCPFrame.toCSV.
        /// </summary>
        public override string LogFileCSVHeader => "Time[s];Source;Len;Ctr;Type;XCP payload;ASCII";

        public static XCPFrameQueue Instance
        {
            get
            {
                return mInstance ?? (mInstance = new XCPFrameQueue());
            }
        }

        public void enqueueFrame(XCPFrame frame)
        {
            bool isDAQ = frame.IsDAQ;

            // Master frames are never DAQ, so each frame falls under exactly one of the three
            // switches.
            if (!ASAP2.Properties.Settings.Default.XCPLogShowDAQ && isDAQ)
                return;

            if (!ASAP2.Properties.Settings.Default.XCPLogShowCMD && frame.IsMasterFrame)
                return;

            if (!ASAP2.Properties.Settings.Default.XCPLogShowRES && !frame.IsMasterFrame && !isDAQ)
                return;

            addFrame(frame, (ushort)E_TYPE.XCP);
        }
    }
}
#nullable disable
