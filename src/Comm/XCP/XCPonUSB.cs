/*
 * Drives an XCP slave over USB bulk transfers through P/Invoke into libusb-1.0. reset creates a
 * context, opens the device by VID/PID, claims the interface and selects its alternate setting,
 * then starts a reading thread. If any step fails, everything is released, so the next reset
 * starts from scratch. The thread polls the IN endpoint with short timeouts so that it notices
 * mClosed. On any other error it releases the device itself. send and release are serialized by
 * mSync, and close stops the thread before releasing.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using bravelia.ASAP2;
using bravelia.ASAP2.XCP;

namespace bravelia.Comm.XCP
{
    /// <summary>
    /// XCP on USB through libusb-1.0: the packets, each behind the A2L's LEN/CTR header, go out on
    /// the endpoint of OUT_EP_CMD_STIM; responses, errors, events and DAQ packets come in on the
    /// endpoint of IN_EP_RESERR_DAQ_EVSERV. The device (VID/PID of the A2L) is opened on reset
    /// (before CONNECT).
    /// </summary>
    internal sealed class XCPonUSB : XCPCommunicator
    {
        private const string LibUsb = "libusb-1.0";
        private const uint ReadTimeoutMs = 100, SendTimeoutMs = 1000;
        /// <summary>
        /// The libusb code for a transfer timeout.
        /// </summary>
        private const int LIBUSB_ERROR_TIMEOUT = -7;
        private readonly A2LXCP_ON_USB mXcpUSB;
        private readonly byte mOutEP, mInEP;
        private readonly ushort mInPktSize;
        private readonly XCPReceiveBuffer mReceiveBuffer;
        private readonly object mSync = new object();
        /// <summary>
        /// IntPtr.Zero means not opened. release sets both back to zero.
        /// </summary>
        private IntPtr mContext, mHandle;
        private Thread mReceiveThread;
        private volatile bool mClosed;

        internal XCPonUSB(XCPMaster master, A2LXCP_ON_USB xcpUSB)
            : base(master, xcpUSB.HeaderLen)
        {
            mXcpUSB = xcpUSB;
            var inEP = xcpUSB.getNode<A2LXCP_IN_EP_RESERR_DAQ_EVSERV>(false);
            // endpoint addresses: bit 7 set for IN
            mOutEP = (byte)(xcpUSB.getNode<A2LXCP_OUT_EP_CMD_STIM>(false).EPNo & 0x7F);
            // Bit 7 marks the direction: EPNo 1 gives 0x01 for OUT and 0x81 for IN.
            mInEP = (byte)(inEP.EPNo | 0x80);
            // One read takes at most one maximum-size IN packet.
            mInPktSize = inEP.MaxPktSize;
            mReceiveBuffer = new XCPReceiveBuffer(xcpUSB.HeaderLen, inEP.Alignment);
            SourceAddress = xcpUSB.ToString();
        }

        internal override int send(byte[] data)
        {
            lock (mSync)
            {
                // Without an open handle nothing is sent. On success the count of bytes actually
                // transferred is returned.
                if (mHandle == IntPtr.Zero || libusb_bulk_transfer(mHandle, mOutEP, data, data.Length, out int sent, SendTimeoutMs) < 0)
                    return -1;
                return sent;
            }
        }

        protected override bool getFrameFromData(XCPType type, string source, byte[] data, out XCPFrame frame)
        {
            return mReceiveBuffer.getFrameFromData(type, source, data, out frame);
        }

        /// <summary>
        /// Called on every connect: opens the device if it is not yet and drops bytes of a former
        /// session.
        /// </summary>
        internal override void reset()
        {
            // Runs on every call, even when the device is already open.
            mReceiveBuffer.reset();
            lock (mSync)
            {
                // An open device is kept as it is. If libusb_init fails, there is nothing to
                // release.
                if (mHandle != IntPtr.Zero || libusb_init(out mContext) < 0)
                    return;
                mHandle = libusb_open_device_with_vid_pid(mContext, mXcpUSB.VendorId, mXcpUSB.ProductId);
                if (mHandle == IntPtr.Zero
                    || libusb_claim_interface(mHandle, mXcpUSB.InterfaceNo) < 0
                    || libusb_set_interface_alt_setting(mHandle, mXcpUSB.InterfaceNo, mXcpUSB.AlternateSettingNo) < 0)
                {
                    // the next connect tries again
                    release();
                    // mContext and mHandle are both zero again here.
                    return;
                }
                // A former close left this set, so it must be cleared before the new thread starts
                // its loop.
                mClosed = false;
                mReceiveThread = new Thread(receive) { IsBackground = true, Name = "XCPonUSB " + SourceAddress };
                mReceiveThread.Start();
            }
        }

        private void receive()
        {
            var buffer = new byte[mInPktSize];
            while (!mClosed)
            {
                // The 100 ms timeout bounds how long the loop waits before it checks mClosed
                // again.
                int result = libusb_bulk_transfer(mHandle, mInEP, buffer, buffer.Length, out int count, ReadTimeoutMs);
                // A timeout only means that no data came.
                if (result == LIBUSB_ERROR_TIMEOUT)
                    continue;
                if (result < 0)
                {
                    // the device is gone: the next connect opens it again
                    lock (mSync)
                        release();
                    // The handle and context are zero after release, so send returns -1 until a
                    // reset reopens the device.
                    return;
                }
                // Only count bytes are valid, and buffer is reused by the next read.
                var data = new byte[count];
                Buffer.BlockCopy(buffer, 0, data, 0, count);
                dataReceived(SourceAddress, data);
            }
        }

        protected override void close()
        {
            // The thread is stopped first, so that release does not close the handle while a read
            // on it is still running.
            mClosed = true;
            mReceiveThread?.Join(1000);
            lock (mSync)
                release();
        }

        /// <summary>
        /// Caller holds mSync.
        /// </summary>
        private void release()
        {
            // Safe to call twice: every step checks for zero, and the last line zeroes both.
            if (mHandle != IntPtr.Zero)
            {
                libusb_release_interface(mHandle, mXcpUSB.InterfaceNo);
                libusb_close(mHandle);
            }
            if (mContext != IntPtr.Zero)
                libusb_exit(mContext);
            mHandle = mContext = IntPtr.Zero;
        }

        /// <summary>
        /// Each int result below is negative for a libusb error.
        /// </summary>
        [DllImport(LibUsb)] private static extern int libusb_init(out IntPtr context);
        [DllImport(LibUsb)] private static extern void libusb_exit(IntPtr context);
        [DllImport(LibUsb)] private static extern IntPtr libusb_open_device_with_vid_pid(IntPtr context, ushort vendorId, ushort productId);
        [DllImport(LibUsb)] private static extern void libusb_close(IntPtr handle);
        [DllImport(LibUsb)] private static extern int libusb_claim_interface(IntPtr handle, int interfaceNo);
        [DllImport(LibUsb)] private static extern int libusb_release_interface(IntPtr handle, int interfaceNo);
        [DllImport(LibUsb)] private static extern int libusb_set_interface_alt_setting(IntPtr handle, int interfaceNo, int alternateSetting);
        /// <summary>
        /// The direction comes from bit 7 of endpoint. transferred gets the byte count even when a
        /// timeout occurs.
        /// </summary>
        [DllImport(LibUsb)] private static extern int libusb_bulk_transfer(IntPtr handle, byte endpoint, byte[] data, int length, out int transferred, uint timeoutMs);
    }
}
