/*
 * Keeps one TCP connection to the slave's endpoint and turns its byte stream into packets. A
 * connection is opened by reset or by the first send that finds none. Each open starts a
 * background thread that reads only the socket it was created with and passes each received chunk
 * to dataReceived. mSync guards mSocket and mReceiveThread, which open, close and the reading
 * thread all change. A connect failure in reset is swallowed, so the next send tries again.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using bravelia.ASAP2.XCP;
using bravelia.Helpers;

namespace bravelia.Comm.XCP
{
    /// <summary>
    /// XCP on TCP: a byte stream of packets, each behind the LEN/CTR header. The connection is
    /// opened on reset (before CONNECT) and when sending without one.
    /// </summary>
    internal sealed class XCPonTCP : XCPCommunicator
    {
        /// <summary>
        /// 0x10000 is 65536 bytes, which is both the buffer size given to the socket and the size
        /// of each Receive chunk.
        /// </summary>
        private const int ConnectTimeoutMs = 2000, BufferSize = 0x10000, Ttl = 64;
        private readonly IPEndPoint mRemote;
        private readonly XCPReceiveBuffer mReceiveBuffer = new XCPReceiveBuffer(XCP_HEADER_LEN.CTR_WORD);
        private readonly object mSync = new object();
        /// <summary>
        /// Null means there is no connection. It is set by open and cleared by close, or by the
        /// reading thread when its socket ends.
        /// </summary>
        private Socket mSocket;
        private Thread mReceiveThread;

        internal XCPonTCP(XCPMaster master, IPAddress address, int port)
            : base(master, XCP_HEADER_LEN.CTR_WORD)
        {
            mRemote = new IPEndPoint(address, port);
            SourceAddress = mRemote.ToString();
        }

        internal override int send(byte[] data)
        {
            try
            {
                // The socket is taken under the lock, but Send runs outside it, so a slow send
                // does not hold up reset or close. A failed open throws and also returns -1.
                Socket socket;
                lock (mSync)
                    socket = mSocket ?? open();
                return socket.Send(data);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        protected override bool getFrameFromData(XCPType type, string source, byte[] data, out XCPFrame frame)
        {
            return mReceiveBuffer.getFrameFromData(type, source, data, out frame);
        }

        internal override void reset()
        {
            lock (mSync)
            {
                // Shuts down the old socket and its thread before the new connection replaces
                // them.
                close();
                try
                {
                    open();
                }
                catch (SocketException)
                {
                    // the next send tries again
                }
            }
        }

        /// <summary>
        /// Caller holds mSync.
        /// </summary>
        private Socket open()
        {
            mReceiveBuffer.reset();
            // The lambda captures this local socket, so the thread keeps reading it even after
            // mSocket has moved on to a newer one.
            var socket = new TcpSocketWithTimeout(mRemote, ConnectTimeoutMs, BufferSize, Ttl);
            mSocket = socket;
            mReceiveThread = new Thread(() => receive(socket)) { IsBackground = true, Name = "XCPonTCP " + SourceAddress };
            mReceiveThread.Start();
            return socket;
        }

        private void receive(Socket socket)
        {
            var buffer = new byte[BufferSize];
            try
            {
                int count;
                while ((count = socket.Receive(buffer)) > 0)
                {
                    // Copied because buffer is overwritten by the next Receive.
                    var data = new byte[count];
                    Buffer.BlockCopy(buffer, 0, data, 0, count);
                    dataReceived(SourceAddress, data);
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            // The slave closed the connection: the next send opens a new one.
            lock (mSync)
            {
                // Only the thread's own socket is cleared, so a newer connection opened meanwhile
                // is kept.
                if (mSocket == socket)
                    mSocket = null;
            }
            socket.Close();
        }

        protected override void close()
        {
            Socket socket;
            Thread thread;
            lock (mSync)
            {
                socket = mSocket;
                thread = mReceiveThread;
                // The fields are cleared under the lock, but the socket is shut down and the
                // thread is joined outside it.
                mSocket = null;
                mReceiveThread = null;
            }
            if (socket is null)
                return;
            try { socket.Shutdown(SocketShutdown.Both); } catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException) { }
            socket.Close();
            // A thread waiting on itself could only run into the timeout, so the wait is skipped
            // when close runs on the reading thread.
            if (thread != Thread.CurrentThread)
                thread?.Join(1000);
        }
    }
}
