using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using bravelia.ASAP2.XCP;
using bravelia.Helpers;

namespace bravelia.Comm.XCP
{
    public abstract partial class XCPMasterBase
    {
        /// <summary>
        /// One command at a time: a request and its response are not interleaved with another
        /// thread's.
        /// </summary>
        private readonly object mSendSync = new object();

        internal CmdResult sendFrame<T>(byte[] frame, out T resp, int useTimeout = -1) where T : RespBase, new()
        {
            return sendFrame(frame, out resp, out byte[] _, useTimeout);
        }

        /// <summary>
        /// Sends a command frame (with transport header) and waits for its response.
        /// </summary>
        /// <param name="resp">the positive response decoded as T (in host byte order)</param>
        /// <param name="respData">the response bytes following T</param>
        /// <param name="useTimeout">ms to wait; -1 = T1 of the protocol layer, 0 = do not wait</param>
        /// <param name="noOfElements">elements (AG units) of an upload response, which a slave in
        /// block mode sends in several packets</param>
        internal CmdResult sendFrame<T>(byte[] frame, out T resp, out byte[] respData, int useTimeout = -1, int noOfElements = 0) where T : RespBase, new()
        {
            resp = null;
            respData = null;
            if (!(Communicator is XCPCommunicator communicator))
                return CmdResult.ERR_SEND_FAILED;
            var request = new XCPFrame(Type, SlaveAddress, frame, true, mFrameFmt);
            var code = (CommandCode)request.Data[XCPFrame.CmdIndex];
            List<byte> bytes;
            lock (mSendSync)
            {
                communicator.prepareResponse();
                if (communicator.send(frame) <= 0)
                    return CmdResult.ERR_SEND_FAILED;
                increaseCtr(request.getRawFrameLength());
                XCPFrameQueue.Instance.enqueueFrame(request);
                int timeout = useTimeout < 0 ? Timings[0] : useTimeout;
                if (timeout == 0)
                    return CmdResult.OK;
                int bytesToWait = noOfElements > 0 ? getPaddingSize(mAG) + noOfElements * Math.Max(1, mAG) : 0;
                if (!communicator.waitForResponse(timeout, bytesToWait, out bytes) || bytes.Count == 0)
                    return CmdResult.ERR_TIMEOUT;
            }
            byte[] pdu = bytes.ToArray();
            var result = CmdResult.OK;
            if (pdu[XCPFrame.ResponseIndex] == (byte)PIDSlaveMaster.ERR)
            {
                result = pdu.Length > 1 ? (CmdResult)pdu[1] : CmdResult.ERR_GENERIC;
                // SYNCH is answered by ERR_CMD_SYNCH on success.
                if (code != CommandCode.Sync || result != CmdResult.ERR_CMD_SYNCH)
                {
                    onErrorReceived(result, code);
                    return result;
                }
                result = CmdResult.OK;
            }
            resp = toResponse<T>(pdu, out respData);
            // The connect response is swapped by setConnectionState, which learns the byte order
            // from it.
            if (ChangeEndianess && code != CommandCode.Connect)
                resp.changeEndianness();
            LastResponse = new XCPFrame(Type, SlaveAddress, pdu, false, XCP_HEADER_LEN.NotInU_XCP_PDU);
            onValidResponseReceived(code, resp);
            return result;
        }

        /// <summary>
        /// Marshals the response bytes into T; missing trailing bytes read as 0.
        /// </summary>
        private static T toResponse<T>(byte[] pdu, out byte[] respData) where T : RespBase, new()
        {
            int size = Marshal.SizeOf(typeof(T));
            byte[] bytes = new byte[Math.Max(size, pdu.Length)];
            Buffer.BlockCopy(pdu, 0, bytes, 0, pdu.Length);
            respData = new byte[Math.Max(0, pdu.Length - size)];
            Buffer.BlockCopy(pdu, pdu.Length - respData.Length, respData, 0, respData.Length);
            bytes.convertToReference(out T resp);
            return resp;
        }
    }
}
