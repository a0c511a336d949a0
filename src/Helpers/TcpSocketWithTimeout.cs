using System.Net;
using System.Net.Sockets;

namespace bravelia.Helpers
{
    /// <summary>
    /// A TCP socket connected to remote on return; the connect attempt is bounded by a timeout.
    /// </summary>
    public class TcpSocketWithTimeout : Socket
    {
        /// <exception cref="SocketException">Connecting failed or took longer than connectTimeoutMs.</exception>
        public TcpSocketWithTimeout(EndPoint remote, int connectTimeoutMs, int bufferSize, int ttl)
            : base(remote.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
        {
            ReceiveBufferSize = SendBufferSize = bufferSize;
            Ttl = (short)ttl;
            NoDelay = true;
            try
            {
                // non-blocking connect, completed when the socket gets writable
                Blocking = false;
                try { Connect(remote); }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.WouldBlock || e.SocketErrorCode == SocketError.InProgress) { }
                if (!Poll(connectTimeoutMs * 1000, SelectMode.SelectWrite))
                    throw new SocketException((int)SocketError.TimedOut);
                int error = (int)GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error);
                if (error != 0)
                    throw new SocketException(error);
                Blocking = true;
            }
            catch
            {
                Close();
                throw;
            }
        }
    }
}
