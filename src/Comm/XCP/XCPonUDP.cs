/*
 * Exchanges packets with the slave over UDP through one client bound to an ephemeral local port.
 * The client is created in the constructor, and a background thread started there reads datagrams
 * until close. Only datagrams whose sender equals the slave's endpoint are passed on. reset has no
 * connection to renew and only resets the packet buffer.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using bravelia.ASAP2.XCP;

namespace bravelia.Comm.XCP
{
    /// <summary>
    /// XCP on UDP: one datagram holds one or more packets, each behind the LEN/CTR header.
    /// </summary>
    internal sealed class XCPonUDP : XCPCommunicator
    {
        private readonly UdpClient mClient;
        private readonly IPEndPoint mRemote;
        private readonly XCPReceiveBuffer mReceiveBuffer = new XCPReceiveBuffer(XCP_HEADER_LEN.CTR_WORD);
        private readonly Thread mReceiveThread;
        private volatile bool mClosed;

        internal XCPonUDP(XCPMaster master, IPAddress address, int port)
            : base(master, XCP_HEADER_LEN.CTR_WORD)
        {
            mRemote = new IPEndPoint(address, port);
            SourceAddress = mRemote.ToString();
            // Port 0 lets the system pick the local port. An IPv6 slave gets an IPv6Any binding so
            // that the address families match.
            mClient = new UdpClient(new IPEndPoint(address.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
            mReceiveThread = new Thread(receive) { IsBackground = true, Name = "XCPonUDP " + SourceAddress };
            mReceiveThread.Start();
        }

        internal override int send(byte[] data)
        {
            try
            {
                return mClient.Send(data, data.Length, mRemote);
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
            mReceiveBuffer.reset();
        }

        private void receive()
        {
            // Overwritten by each Receive with the sender of that datagram.
            var remote = new IPEndPoint(IPAddress.Any, 0);
            while (!mClosed)
            {
                try
                {
                    // Blocks until a datagram arrives or the client is closed.
                    byte[] data = mClient.Receive(ref remote);
                    // Datagrams from other senders are not the slave's.
                    if (remote.Equals(mRemote))
                        dataReceived(SourceAddress, data);
                }
                catch (SocketException)
                {
                    // e.g. an ICMP port unreachable of an earlier datagram
                }
                catch (ObjectDisposedException)
                {
                    // Receive on the closed client ends the loop. A SocketException thrown on
                    // close is also left behind, because mClosed is checked next.
                    break;
                }
            }
        }

        protected override void close()
        {
            // The flag is set before Close, so whichever exception the blocked Receive throws, the
            // loop does not go on.
            mClosed = true;
            mClient.Close();
            mReceiveThread.Join(1000);
        }
    }
}
