using System;
using System.Collections.Generic;
using bravelia.ASAP2.XCP;
using bravelia.Comm.CAN;

namespace bravelia.Comm.XCP
{
    /// <summary>
    /// XCP transport on a CAN interface: the XCP packet is the CAN payload, without header.
    /// Commands go out on CAN_ID_MASTER; responses, events and services come in on CAN_ID_SLAVE,
    /// DTOs also on the fixed ids of the DAQ lists and events.
    /// </summary>
    internal sealed class XCPonCAN : XCPCommunicator
    {
        private readonly ICANProvider mCANProvider;
        private readonly uint mCmdId;
        private readonly bool mClassicCAN;
        private readonly int mMaxFrameLen;
        private readonly bool mMaxDLCRequired;

        internal XCPonCAN(XCPMaster master, ICANProvider canProvider, A2LXCP_ON_CAN xcpCAN)
            : base(master, XCP_HEADER_LEN.NotSet)
        {
            mCANProvider = canProvider;
            mCmdId = xcpCAN.CANIDCmd;
            var fd = xcpCAN.getNode<A2LXCP_CAN_FD>(false);
            mClassicCAN = fd == null;
            mMaxFrameLen = fd?.MaxDLC ?? 8;
            mMaxDLCRequired = xcpCAN.MaxDLCRequired || (fd?.MaxDLCRequired ?? false);
            SourceAddress = canProvider.ToString();
            var ids = new HashSet<uint> { xcpCAN.CANIDResp };
            foreach (A2LXCP_DAQ_LIST_CAN_ID daqId in xcpCAN.getNodeList<A2LXCP_DAQ_LIST_CAN_ID>(false))
                if (daqId.CANIdFixed != uint.MaxValue)
                    ids.Add(daqId.CANIdFixed);
            foreach (A2LXCP_EVENT_CAN_ID_LIST evtIds in xcpCAN.getNodeList<A2LXCP_EVENT_CAN_ID_LIST>(false))
                ids.UnionWith(evtIds.FixedIds);
            foreach (uint id in ids)
                mCANProvider.registerClient(id, onCANFrame);
        }

        /// <summary>
        /// With MAX_DLC_REQUIRED every frame is filled up to the maximum DLC (8, or MAX_DLC on
        /// CAN FD); the count returned is that of the packet bytes.
        /// </summary>
        internal override int send(byte[] data)
        {
            int len = data.Length;
            try
            {
                if (mMaxDLCRequired && len < mMaxFrameLen)
                    Array.Resize(ref data, mMaxFrameLen);
                return Math.Min(len, mCANProvider.sendMsg(mCmdId, data, mClassicCAN, mMaxFrameLen, 0));
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// One CAN frame holds exactly one packet, so only a new buffer gives a frame.
        /// </summary>
        protected override bool getFrameFromData(XCPType type, string source, byte[] data, out XCPFrame frame)
        {
            frame = data == null ? null : new XCPFrame(type, source, data, false, XCP_HEADER_LEN.NotSet);
            return frame != null;
        }

        private void onCANFrame(object sender, CANEventArgs e)
        {
            if (e.Frame.Data != null && e.Frame.Data.Length > 0)
                dataReceived(CANProvider.toCANIDString(e.Frame.ID), e.Frame.Data);
        }

        protected override void close()
        {
            mCANProvider.unregisterClient(onCANFrame);
        }
    }
}
