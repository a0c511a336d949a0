using System;
using bravelia.ASAP2.XCP;
using bravelia.Comm.XCP.SxI;

namespace bravelia.Comm.XCP
{
    /// <summary>
    /// XCP transport on a serial interface: the provider adds checksum and SYNC/ESC framing to
    /// the packets (with their LEN/CTR header) and reassembles the received byte stream.
    /// </summary>
    internal sealed class XCPonSxI : XCPCommunicator
    {
        private readonly ISxIProvider mSxIProvider;

        internal XCPonSxI(XCPMaster master, ISxIProvider sxiProvider, A2LXCP_ON_SxI xcpSxI)
            : base(master, xcpSxI.HeaderLen)
        {
            mSxIProvider = sxiProvider;
            SourceAddress = sxiProvider.Port;
            mSxIProvider.SxIDataReceived += onSxIDataReceived;
        }

        internal override int send(byte[] data)
        {
            try
            {
                return mSxIProvider.sendMsg(data);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        protected override bool getFrameFromData(XCPType type, string source, byte[] data, out XCPFrame frame)
        {
            return mSxIProvider.getFrameFromData(type, source, data, out frame);
        }

        private void onSxIDataReceived(object sender, SxIEventArgs e)
        {
            dataReceived(SourceAddress, e.Data);
        }

        /// <summary>
        /// Called on every connect: opens the interface if it is not yet and drops bytes of a
        /// former session.
        /// </summary>
        internal override void reset()
        {
            if (!mSxIProvider.isAvailable())
                mSxIProvider.open();
            mSxIProvider.reset();
        }

        protected override void close()
        {
            mSxIProvider.SxIDataReceived -= onSxIDataReceived;
            mSxIProvider.close();
        }
    }
}
