// Stand-in for a DoIP entity (ISO 13400-2) on 127.0.0.1: TCP port 13400 for routing activation
// and diagnostic messages (acknowledged, then answered by the UdsServer of the UDS ECU stand-in;
// a reply over 4 KiB is written in two parts),
// UDP port 13400 for vehicle identification, entity status and diagnostic power mode, and
// vehicle announcements sent to a given loopback port.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace bravelia.Stubs
{
    public sealed class DoIPEntity : IDisposable
    {
        public const int Port = 13400;
        public readonly UdsServer Server;
        public readonly ushort LogicalAddress;
        public readonly string VIN;
        public readonly byte[] EID = { 0x02, 0x00, 0x00, 0x00, 0x00, 0x01 };

        private readonly TcpListener mListener;
        private readonly Socket mUdp;
        private readonly List<TcpClient> mConnections = new List<TcpClient>();

        public DoIPEntity(UdsServer server, ushort logicalAddress = 0x1000, string vin = "TESTVIN0000000001")
        {
            Server = server;
            LogicalAddress = logicalAddress;
            VIN = vin;
            mListener = new TcpListener(IPAddress.Loopback, Port);
            mListener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            mListener.Start();
            mUdp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            mUdp.Bind(new IPEndPoint(IPAddress.Loopback, Port));
            new Thread(acceptLoop) { IsBackground = true }.Start();
            new Thread(udpLoop) { IsBackground = true }.Start();
        }

        private static byte[] msg(byte ver, ushort type, IEnumerable<byte> payload)
        {
            byte[] p = payload.ToArray();
            return new byte[] { ver, (byte)~ver, (byte)(type >> 8), (byte)type,
                (byte)(p.Length >> 24), (byte)(p.Length >> 16), (byte)(p.Length >> 8), (byte)p.Length }.Concat(p).ToArray();
        }

        private static byte[] be16(int v) => new[] { (byte)(v >> 8), (byte)v };

        private static bool readFull(NetworkStream s, byte[] buf)
        {
            for (int n = 0, r; n < buf.Length; n += r)
                if ((r = s.Read(buf, n, buf.Length - n)) <= 0)
                    return false;
            return true;
        }

        private byte[] vehicleId() =>
            Encoding.ASCII.GetBytes(VIN).Concat(be16(LogicalAddress)).Concat(EID).Concat(EID).Concat(new byte[] { 0x00, 0x00 }).ToArray();

        /// <summary>
        /// Sends one vehicle announcement to 127.0.0.1:port.
        /// </summary>
        public void announce(int port)
        {
            // Announcements go out only when announce is called; an ISO 13400-2 entity sends its
            // vehicle announcements by itself after startup, without being asked.
            mUdp.SendTo(msg(3, 0x0004, vehicleId()), new IPEndPoint(IPAddress.Loopback, port));
        }

        private void acceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient c = mListener.AcceptTcpClient();
                    lock (mConnections) mConnections.Add(c);
                    new Thread(() => serve(c)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { } // listener stopped
        }

        private void serve(TcpClient c)
        {
            int? routedSA = null;
            byte[] hdr = new byte[8];
            try
            {
                NetworkStream s = c.GetStream();
                while (readFull(s, hdr))
                {
                    byte ver = hdr[0];
                    if ((byte)~ver != hdr[1])
                    {
                        s.Write(msg(ver, 0x0000, new byte[] { 0x00 }), 0, 9);
                        break;
                    }
                    ushort type = (ushort)((hdr[2] << 8) | hdr[3]);
                    // The payload length is taken as given, with no maximum; ISO 13400-2 answers
                    // an oversized message with generic header NACK code 0x02 instead.
                    byte[] p = new byte[(hdr[4] << 24) | (hdr[5] << 16) | (hdr[6] << 8) | hdr[7]];
                    if (!readFull(s, p))
                        break;
                    byte[] rsp = null;
                    int sa = p.Length >= 2 ? (p[0] << 8) | p[1] : 0;
                    switch (type)
                    {
                        case 0x0005: // routing activation: source, activation type, reserved
                            {
                                if (p.Length < 7) { rsp = msg(ver, 0x0000, new byte[] { 0x04 }); break; }
                                byte code = p[2] <= 0x01 ? (byte)0x10 : (byte)0x06;
                                if (code == 0x10) routedSA = sa;
                                rsp = msg(ver, 0x0006, be16(sa).Concat(be16(LogicalAddress)).Concat(new byte[] { code, 0, 0, 0, 0 }));
                                break;
                            }
                        case 0x8001: // diagnostic message: source, target, UDS request
                            {
                                int ta = (p[2] << 8) | p[3];
                                byte nack = routedSA != sa ? (byte)0x02 : ta != LogicalAddress ? (byte)0x03 : (byte)0x00;
                                byte[] head = be16(ta).Concat(be16(sa)).ToArray();
                                if (nack != 0)
                                {
                                    rsp = msg(ver, 0x8003, head.Concat(new[] { nack }));
                                    break;
                                }
                                byte[] ack = msg(ver, 0x8002, head.Concat(new byte[] { 0x00 }));
                                byte[] uds;
                                lock (Server) uds = Server.handle(p.Skip(4).ToArray());
                                if (uds != null)
                                    rsp = msg(ver, 0x8001, head.Concat(uds));
                                if (rsp == null || rsp.Length <= 4096)
                                {
                                    s.Write(ack, 0, ack.Length);
                                    break;
                                }
                                // a long reply arrives as a TCP stack may deliver it: the ACK with
                                // the reply's first half, then, in a later read, the rest
                                rsp = ack.Concat(rsp).ToArray();
                                s.Write(rsp, 0, rsp.Length / 2);
                                Thread.Sleep(100);
                                s.Write(rsp, rsp.Length / 2, rsp.Length - rsp.Length / 2);
                                rsp = null;
                                break;
                            }
                        case 0x8002: // tester acknowledges our diagnostic message
                        case 0x0008:
                            break;
                        default:
                            rsp = msg(ver, 0x0000, new byte[] { 0x01 });
                            break;
                    }
                    if (rsp != null)
                        s.Write(rsp, 0, rsp.Length);
                }
            }
            catch (Exception) { } // connection closed
            c.Close();
        }

        private void udpLoop()
        {
            byte[] buf = new byte[4096];
            try
            {
                while (true)
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int n = mUdp.ReceiveFrom(buf, ref from);
                    if (n < 8 || (byte)~buf[0] != buf[1])
                        continue;
                    byte ver = buf[0];
                    ushort type = (ushort)((buf[2] << 8) | buf[3]);
                    byte[] p = buf.Skip(8).Take(n - 8).ToArray();
                    byte[] rsp;
                    switch (type)
                    {
                        case 0x0001: rsp = msg(ver, 0x0004, vehicleId()); break;
                        case 0x0002: rsp = p.SequenceEqual(EID) ? msg(ver, 0x0004, vehicleId()) : null; break;
                        case 0x0003: rsp = Encoding.ASCII.GetString(p) == VIN ? msg(ver, 0x0004, vehicleId()) : null; break;
                        case 0x4001: // node type, max. sockets, open sockets, max. data size
                            int open;
                            lock (mConnections) open = mConnections.Count(c => c.Connected);
                            // Max. open sockets is reported as 4, but this stub accepts any number
                            // of TCP connections, whereas an ISO 13400-2 entity denies a routing
                            // activation beyond its socket limit with response code 0x01.
                            rsp = msg(ver, 0x4002, new byte[] { 0x01, 0x04, (byte)open, 0x00, 0x00, 0xFF, 0xFF });
                            break;
                        // The power mode is fixed at 0x01 (ready) here, whereas a real entity
                        // reports its current diagnostic power mode.
                        case 0x4003: rsp = msg(ver, 0x4004, new byte[] { 0x01 }); break;
                        default: rsp = msg(ver, 0x0000, new byte[] { 0x01 }); break;
                    }
                    if (rsp != null)
                        mUdp.SendTo(rsp, from);
                }
            }
            catch (Exception) { } // socket closed
        }

        public void Dispose()
        {
            mListener.Stop();
            mUdp.Close();
            lock (mConnections)
                foreach (var c in mConnections)
                    c.Close();
        }
    }
}
