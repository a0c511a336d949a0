// Stand-in for an XCP slave (ECU) on a CAN bus: puts the XcpSlave protocol engine on a CAN
// interface (e.g. the LoopbackCANProvider bus) at the ids of the A2L's XCP_ON_CAN. A command packet
// is the payload of a frame on CAN_ID_MASTER, without header; responses go out on CAN_ID_SLAVE and
// the DTOs of a DAQ list on its FIXED id (DAQ_LIST_CAN_ID), else on CAN_ID_SLAVE. With CAN_FD the
// frames are CAN FD frames up to MAX_DLC bytes, else classic frames of 8 bytes.
using System;
using System.Collections.Generic;
using bravelia.ASAP2.XCP;
using bravelia.Comm.CAN;

namespace bravelia.Stubs
{
    public sealed class XcpSlaveOnCAN : IDisposable
    {
        public readonly XcpSlave Slave;
        private readonly ICANProvider mBus;
        private readonly uint mRespId;
        private readonly bool mClassicCAN;
        private readonly int mMaxLen;
        private readonly Dictionary<int, uint> mDaqIds = new Dictionary<int, uint>();

        public XcpSlaveOnCAN(XcpSlave slave, ICANProvider bus, A2LXCP_ON_CAN xcpCAN)
        {
            Slave = slave;
            mBus = bus;
            mRespId = xcpCAN.CANIDResp;
            var fd = xcpCAN.getNode<A2LXCP_CAN_FD>(false);
            mClassicCAN = fd == null;
            mMaxLen = fd?.MaxDLC ?? 8;
            foreach (A2LXCP_DAQ_LIST_CAN_ID daqId in xcpCAN.getNodeList<A2LXCP_DAQ_LIST_CAN_ID>(false))
                if (daqId.CANIdFixed != uint.MaxValue)
                    mDaqIds[daqId.DAQNo] = daqId.CANIdFixed;
            slave.Send = (packet, daq) =>
                mBus.sendMsg(daq >= 0 && mDaqIds.TryGetValue(daq, out uint id) ? id : mRespId, packet, mClassicCAN, mMaxLen, 0);
            mBus.registerClient(xcpCAN.CANIDCmd, onFrame);
        }

        private void onFrame(object sender, CANEventArgs e) => Slave.onPacket(e.Frame.Data);

        public void Dispose()
        {
            mBus.unregisterClient(onFrame);
            Slave.Dispose();
        }
    }
}
