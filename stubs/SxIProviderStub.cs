// Stand-in for a serial line (UART) with an XCP slave (ECU) at its far end: an SxIProvider whose
// bytes go in memory to the XcpSlave protocol engine instead of through a serial port. The slave
// side takes the master's frames out of the byte stream as XCP on SxI lays them out with the A2L's
// XCP_ON_SxI (SYNC/ESC framing, LEN/CTR header, byte checksum) and answers framed the same way,
// delivering the bytes in small pieces from its own thread, as a serial receive thread does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using bravelia.ASAP2.XCP;
using bravelia.Comm.XCP.SxI;

namespace bravelia.Stubs
{
    public sealed class SxIProviderStub : SxIProvider
    {
        public readonly XcpSlave Slave;
        /// <summary>When set, the next response of the slave carries a wrong checksum.</summary>
        public volatile bool CorruptNextChecksum;

        private readonly A2LXCP_FRAMING mFraming;
        private readonly int mHeaderLen;
        private readonly int mChkLen;
        private readonly List<byte> mFromMaster = new List<byte>();
        private readonly object mToMasterSync = new object();
        private bool mInFrame, mEscaped;
        private ushort mCtr;
        private BlockingCollection<byte[]> mToMaster;
        private Thread mThread;

        public SxIProviderStub(string port, A2LXCP_ON_SxI sxi, XcpSlave slave) : base(port, sxi)
        {
            Slave = slave;
            mFraming = sxi.getNode<A2LXCP_FRAMING>(false);
            switch (sxi.HeaderLen)
            {
                case XCP_HEADER_LEN.BYTE: mHeaderLen = 1; break;
                case XCP_HEADER_LEN.CTR_BYTE:
                case XCP_HEADER_LEN.FILL_BYTE:
                case XCP_HEADER_LEN.WORD: mHeaderLen = 2; break;
                default: mHeaderLen = 4; break;
            }
            if (sxi.Checksum == ChecksumSxI.CHECKSUM_WORD)
                throw new NotSupportedException("CHECKSUM_WORD");
            mChkLen = (int)sxi.Checksum;
            slave.Send = toMaster;
        }

        private void toMaster(byte[] packet, int daq)
        {
            lock (mToMasterSync)
            {
                bool wrongChecksum = daq < 0 && CorruptNextChecksum;
                if (wrongChecksum)
                    CorruptNextChecksum = false;
                if (mToMaster != null)
                    mToMaster.Add(frame(packet, wrongChecksum));
            }
        }

        private bool wordLength => SxI.HeaderLen == XCP_HEADER_LEN.WORD || mHeaderLen == 4;

        public override bool open()
        {
            lock (mToMasterSync)
            {
                if (mToMaster != null)
                    return true;
                var queue = mToMaster = new BlockingCollection<byte[]>();
                mThread = new Thread(() => deliver(queue)) { IsBackground = true, Name = "SxIProviderStub " + Port };
                mThread.Start();
                return true;
            }
        }

        public override void close()
        {
            lock (mToMasterSync)
            {
                mToMaster?.CompleteAdding();
                mToMaster = null;
            }
            mThread?.Join(1000);
        }

        public override bool isAvailable() => mToMaster != null;

        /// <summary>
        /// Bytes written by the master: each complete frame with a valid checksum goes to the slave.
        /// </summary>
        public override int send(byte[] data)
        {
            if (mToMaster == null)
                return 0;
            lock (mFromMaster)
                foreach (byte b in data)
                {
                    if (mFraming != null)
                    {
                        if (!mInFrame)
                        {
                            mInFrame = b == mFraming.SYNC;
                            mFromMaster.Clear();
                            continue;
                        }
                        if (!mEscaped && b == mFraming.ESC)
                        {
                            mEscaped = true;
                            continue;
                        }
                        mEscaped = false;
                    }
                    mFromMaster.Add(b);
                    if (mFromMaster.Count < mHeaderLen)
                        continue;
                    int len = mFromMaster[0] | (wordLength ? mFromMaster[1] << 8 : 0);
                    if (mFromMaster.Count < mHeaderLen + len + mChkLen)
                        continue;
                    byte[] frameBytes = mFromMaster.ToArray();
                    mFromMaster.Clear();
                    mInFrame = false;
                    if (mChkLen == 0 || checksum(frameBytes, frameBytes.Length - 1) == frameBytes[frameBytes.Length - 1])
                        Slave.onPacket(frameBytes.Skip(mHeaderLen).Take(len).ToArray());
                }
            return data.Length;
        }

        private static byte checksum(byte[] data, int len) => (byte)data.Take(len).Sum(x => x);

        /// <summary>
        /// Header, packet, checksum, then SYNC and the escaped bytes.
        /// </summary>
        private byte[] frame(byte[] packet, bool wrongChecksum)
        {
            var bytes = new List<byte> { (byte)packet.Length };
            if (wordLength)
                bytes.Add((byte)(packet.Length >> 8));
            if (SxI.HeaderLen == XCP_HEADER_LEN.CTR_BYTE || SxI.HeaderLen == XCP_HEADER_LEN.CTR_WORD)
                bytes.Add((byte)mCtr);
            if (SxI.HeaderLen == XCP_HEADER_LEN.CTR_WORD)
                bytes.Add((byte)(mCtr >> 8));
            mCtr++;
            while (bytes.Count < mHeaderLen)
                bytes.Add(0);
            bytes.AddRange(packet);
            if (mChkLen > 0)
                bytes.Add((byte)(checksum(bytes.ToArray(), bytes.Count) ^ (wrongChecksum ? 0x5A : 0)));
            if (mFraming == null)
                return bytes.ToArray();
            var framed = new List<byte> { mFraming.SYNC };
            foreach (byte b in bytes)
            {
                if (b == mFraming.SYNC || b == mFraming.ESC)
                    framed.Add(mFraming.ESC);
                framed.Add(b);
            }
            return framed.ToArray();
        }

        private void deliver(BlockingCollection<byte[]> queue)
        {
            foreach (byte[] data in queue.GetConsumingEnumerable())
                for (int i = 0; i < data.Length; i += 7)
                    onSxIReceived(data.Skip(i).Take(7).ToArray());
        }

        public override void Dispose()
        {
            base.Dispose();
            Slave.Dispose();
        }
    }
}
