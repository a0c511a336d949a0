/*
 * Implements the shared core of a DoIP endpoint: UDP broadcast sockets, cutting received bytes
 * into DoIP frames, and pairing a sent request with its reply. Each Communicator owns one socket,
 * a 64 KiB buffer with the Offset/Len pair marking parsed and filled bytes, and a ResponseEvent.
 * receive is the asynchronous read callback: it adds the new bytes to Len, lets tryAcquire cut off
 * complete frames, re-arms the read, and only then logs each frame and passes it to
 * OnResponseReceived. sendAndWait restarts the event, sends, and blocks until the event is
 * signalled or the timeout passes, so a reply must reach ResponseEvent.OnReceived on another
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using bravelia.ASAP2.Properties;
using bravelia.Comm;
using bravelia.Helpers;

namespace bravelia.Diagnose.Comm.DoIp
{
    public abstract class DoIPBase : IDisposable
    {
        /// <summary>
        /// 13400 is the standard DoIP port for both UDP and TCP.
        /// </summary>
        public const UInt16 DefaultPort = 13400;
        public const UInt16 DefaultTLSPort = 3496;
        /// <summary>
        /// The generic DoIP header is eight bytes: the version, its bitwise inverse, a 2-byte
        /// payload type and a 4-byte payload length.
        /// </summary>
        private const Int32 MinLength = 8;
        /// <summary>
        /// FF02::1 is the IPv6 link-local all-nodes multicast group, which IPv6 uses in place of
        /// broadcast.
        /// </summary>
        private static readonly IPAddress IpV6Broadcast = IPAddress.Parse("FF02::1");
        protected internal readonly ProtocolVersion mVersion;
        protected internal TcpListener mListener;
        /// <summary>
        /// Every communicator added here is disposed by Dispose.
        /// </summary>
        protected internal List<Communicator> mComms = new List<Communicator>();

        public static Int32 Timeout { get; set; } = 200;
        public Boolean ReflectDiagMessageOnAcknowledge { get; set; }
        public NackCode LastNackCode { get; set; } = NackCode.None;
        public DiagMsgNackCode LastDiagNackCode { get; set; } = DiagMsgNackCode.None;
        public DoIPBase(ProtocolVersion version) { mVersion = version; }

        /// <summary>
        /// Opens a UDP socket that may share its port with other sockets and may send broadcasts;
        /// IPv6 sockets also join the all-nodes group, refuse IPv4-mapped traffic and do not loop
        /// their own multicasts back.
        /// </summary>
        protected internal static Socket
        createBroadcastSocket(AddressFamily addressFamily)
        {
            var socket = new Socket(addressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
            if (addressFamily == AddressFamily.InterNetworkV6)
            {
                socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.MulticastLoopback, false);
                socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, true);
                socket.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.AddMembership, new IPv6MulticastOption(IpV6Broadcast));
            }
            return socket;
        }
        
        /// <summary>
        /// IPv4 uses the configured broadcast setting parsed directly as an address.
        /// </summary>
        protected internal static IPAddress
        getBroadcastIp(AddressFamily addressFamily)
        { return addressFamily != AddressFamily.InterNetworkV6 ? IPAddress.Parse(Settings.Default.DoIPV4BroadcastMask) : IpV6Broadcast; }

        protected internal static IPAddress
        getBroadcastIp(IPEndPoint endPoint)
        {
            if (endPoint.AddressFamily == AddressFamily.InterNetworkV6) return IpV6Broadcast;
            var ip = endPoint.Address.GetAddressBytes();
            // The setting must hold at least four dotted byte values, one for each IPv4 address
            // byte.
            var mask = Settings.Default.DoIPV4BroadcastMask.Split('.').Select(x => byte.Parse(x)).ToArray();
            for (Int32 i = 0; i < ip.Length; i++) ip[i] |= mask[i];
            return new IPAddress(ip);
        }

        /// <summary>
        /// Empty hook that derived classes may override.
        /// </summary>
        protected internal virtual void OnNackReceived(NackCode nack)
        { }

        /// <summary>
        /// The base class only records the NACK codes; both keep their last value until another
        /// NACK overwrites them.
        /// </summary>
        public virtual void OnResponseReceived(Communicator comm, EndPoint sender, BaseFrame frame)
        {
            switch (frame.Type)
            {
                case DoIPType.Nack:
                    // The first payload byte is the NACK code; an empty payload records 0xFF.
                    LastNackCode = (NackCode)(byte)(frame.Data.Length == 0 ? 0xFF : frame.Data[0]);
                    break;
                case DoIPType.DiagnosticMessageNack:
                    LastDiagNackCode = (DiagMsgNackCode)(byte)(frame.Data.Length == 0 ? 0xFF : frame.Data[0]);
                    break;
            }                
        }
        
        /// <summary>
        /// Cuts one complete frame from the buffer at Offset and advances Offset past it. A frame
        /// whose sender equals the socket's own local endpoint is still consumed, but the method
        /// then returns false.
        /// </summary>
        protected internal static Boolean
        tryAcquire(Communicator comm, EndPoint sender, out BaseFrame frame)
        {
            frame = null;
            // Fewer than eight unread bytes: nothing is consumed, and the caller waits for more
            // data.
            if (comm.Len - comm.Offset < MinLength) return false;
            var ver = comm.Buffer[comm.Offset];
            // Only versions 1 to 3 are accepted, and the second byte must be the inverse, so
            // version 0x02 needs 0xFD. On a mismatch the whole buffer is discarded, because there
            // is no way to find the next frame boundary.
            if (ver < 0x01 || ver > 0x03 || comm.Buffer[comm.Offset + 1] != (byte)~ver)
            {
                comm.Len = comm.Offset = 0;
                return false;
            }

            var offset = comm.Offset + 2;
            var type = (DoIPType)comm.Buffer.arrayToNum(ref offset, 2);
            var length = (UInt32)comm.Buffer.arrayToNum(ref offset, 4);
            // The payload is not complete yet; Offset is unchanged, so the same header is parsed
            // again once more bytes arrive.
            if (length > comm.Len - offset) return false;            
            switch (type)
            {
                case DoIPType.RoutingActivationRequest:
                case DoIPType.AliveCheckResponse:
                    // A payload shorter than the 2-byte source address leaves frame null and
                    // becomes a plain BaseFrame carrying the whole payload.
                    if (length < 2) break;
                    var srcAdr = (UInt16)comm.Buffer.arrayToNum(ref offset, 2);
                    frame = new SrcFrame((ProtocolVersion)ver, type, srcAdr, comm.Socket.SocketType, sender);
                    length -= 2;
                    break;
                case DoIPType.AliveCheckRequest: break;
                default:
                    // Routing activation responses and the diagnostic message types start with a
                    // source and a target address, which are taken out of Data.
                    if (length >= 4 && (type == DoIPType.RoutingActivationResponse || (type >= DoIPType.DiagnosticMessage && type <= DoIPType.DiagnosticMessageNack)))
                    {
                        var fromAdr = (UInt16)comm.Buffer.arrayToNum(ref offset, 2);
                        var toAdr = (UInt16)comm.Buffer.arrayToNum(ref offset, 2);
                        frame = new SrcDstFrame((ProtocolVersion)ver, type, fromAdr, toAdr, comm.Socket.SocketType, sender, (Byte[])null);
                        length -= 4;
                    }
                    break;
            }
            // Any other type, or a payload too short for its addresses, keeps its whole payload in
            // Data.
            if (frame == null) frame = new BaseFrame((ProtocolVersion)ver, type, comm.Socket.SocketType, sender);
            // Example: Len 20 holding a routing activation request with length 12. The header ends
            // at offset 8, the source address ends at 10, Data gets the remaining 10 bytes, and
            // Offset reaches 20, which equals Len, so both are reset to 0.
            frame.Data = new Byte[(Int32)length];
            if (frame.Data.Length > 0) Buffer.BlockCopy(comm.Buffer, offset, frame.Data, 0, frame.Data.Length);
            offset += frame.Data.Length;
            comm.Offset = offset;
            if (comm.Offset >= comm.Len) comm.Len = comm.Offset = 0;
            return !sender.Equals(comm.Socket.LocalEndPoint);
        }

        /// <summary>
        /// Completion callback for each asynchronous read started by Communicator.beginReceive.
        /// </summary>
        protected internal void
        receive(IAsyncResult ar)
        {
            var comm = (Communicator)ar.AsyncState;
            // Exceptions are swallowed. One thrown before beginReceive stops all further reads on
            // this communicator, while one thrown while dispatching frames does not.
            try
            {
                var list = new List<BaseFrame>();
                // UDP reads fill SentFrom with the datagram's sender; TCP reads use the connected
                // peer.
                var len = comm.Socket.SocketType == SocketType.Dgram ? comm.Socket.EndReceiveFrom(ar, ref comm.SentFrom) : comm.Socket.EndReceive(ar);
                var sentFrom = comm.Socket.SocketType == SocketType.Dgram ? comm.SentFrom : comm.Socket.RemoteEndPoint;
                // A zero-length read is not re-armed, which ends reading on a closed TCP
                // connection.
                if (len > 0)
                {
                    comm.Len += len;
                    // Frames are collected before the read is re-armed, so beginReceive compacts
                    // the buffer only after parsing, and the handlers run while the next read is
                    // already pending.
                    BaseFrame baseFrame;
                    while (tryAcquire(comm, sentFrom, out baseFrame)) list.Add(baseFrame);
                    comm.beginReceive(receive);
                }
                foreach (var frame in list)
                {
                    // With LogTo set, received frames are logged before they are dispatched.
                    if (comm.LogTo) DoIPFrameQueue.Instance.enqueueFrame(frame);
                    OnResponseReceived(comm, sentFrom, frame);
                }                
            }
            catch { }
        }

        /// <summary>
        /// Returns SendFailed or Timeout without looking at the event. Otherwise it returns the
        /// event's State and, for reply types, wraps the received frame in a new T. An ACK or NACK
        /// leaves response null.
        /// </summary>
        protected internal static ResponseState
        sendAndWait<T>(Communicator comm, BaseFrame frame, Int32 timeout, EndPoint remoteEp, out T response) where T : RespBase, new()
        {
            response = null;
            // Restart runs before the send so that a fast reply cannot arrive before the event has
            // been reset.
            comm.Event.Restart(frame);
            if (comm.LogTo) DoIPFrameQueue.Instance.enqueueFrame(frame);
            if (!comm.sendTo(frame, remoteEp)) return ResponseState.SendFailed;
            // timeout is in milliseconds, as WaitOne takes it.
            if (!comm.Event.Ev.WaitOne(timeout))  return ResponseState.Timeout;
            switch (comm.Event.Response.Type)
            {
                case DoIPType.VehicleIdResponse:                
                case DoIPType.RoutingActivationResponse:
                case DoIPType.AliveCheckResponse:
                case DoIPType.EntityStatusResponse:                
                case DoIPType.DiagnosticPowerModeResponse:
                case DoIPType.DiagnosticMessage:                    
                    var r = new T { Frame = comm.Event.Response };
                    response = r;
                    break;
                case DoIPType.DiagnosticMessageAck:
                case DoIPType.DiagnosticMessageNack:
                    break;
                
            }
            return comm.Event.State;
        }

        public virtual void
        Dispose()
        {
            foreach (var comm in mComms) comm.Dispose();
        }

        /// <summary>
        /// Rendezvous between a thread that sends and the receive thread: State and Response hold
        /// the frame that ended or last updated the wait.
        /// </summary>
        public sealed class ResponseEvent : IDisposable
        {
            public readonly ManualResetEvent Ev = new ManualResetEvent(false);
            public ResponseState State;
            /// <summary>Set when no reply is awaited, so the diagnostic message ACK ends the wait.</summary>
            public Boolean AckEnds;
            /// <summary>
            /// Set by the diagnostic message ACK of the request now waiting: the entity sends it before the
            /// reply, so a diagnostic message that comes before it belongs to an earlier request and is dropped.
            /// </summary>
            private Boolean mAcked;
            
            public BaseFrame Request { get; private set; }
            public BaseFrame Response { get; private set; }

            /// <summary>
            /// The lock is shared with OnReceived, so a late reply cannot be stored halfway through
            /// a reset.
            /// </summary>
            public void Restart(BaseFrame request) { lock (this) { Request = request; Response = null; mAcked = false; Ev.Reset(); } }
            public void OnReceived(ResponseState state, BaseFrame frame)
            {
                lock (this)
                {
                    if (state == ResponseState.Ack) mAcked = true;
                    else if (frame.Type == DoIPType.DiagnosticMessage && !mAcked) return;
                    // An ACK that does not end the wait is still stored as State, and a later
                    // reply overwrites it; a NACK or Ok always releases the waiter.
                    State = state; Response = frame; if (state == ResponseState.Nack || state == ResponseState.Ok || AckEnds && state == ResponseState.Ack) Ev.Set();
                }
            }
            public void Dispose() { Ev.Dispose(); }
        }
        
        /// <summary>
        /// Owns one socket, its receive buffer and its response event, and disposes the socket and
        /// the event together.
        /// </summary>
        public sealed class Communicator : IDisposable
        {
            public readonly EndPoint TcpRemoteEP;
            public readonly ResponseEvent Event;
            internal readonly Byte[] Buffer; internal Int32 Offset, Len;
            internal EndPoint SentFrom;
            internal readonly Boolean LogTo;
            public Socket Socket { get; internal set; }

            /// <summary>
            /// A stream socket must already be connected, because its remote endpoint is read here;
            /// a datagram socket is bound only when localEP is given. Reading begins before the
            /// constructor returns.
            /// </summary>
            public Communicator(Socket socket, AsyncCallback receive, IPEndPoint localEP = null, Boolean logTo = false)
            {
                LogTo = logTo;
                Socket = socket;
                Event = new ResponseEvent();
                Buffer = new Byte[64 * 1024];
                // Both socket buffers match the 64 KiB receive buffer.
                Socket.ReceiveBufferSize = Socket.SendBufferSize = 65536;
                switch (Socket.SocketType)
                {
                    case SocketType.Stream:
                        // Turns off Nagle's algorithm so that short DoIP messages go out at once.
                        Socket.NoDelay = true;
                        var rEP = (IPEndPoint)socket.RemoteEndPoint;
                        TcpRemoteEP = new IPEndPoint(rEP.Address, rEP.Port);
                        break;
                    case SocketType.Dgram:                        
                        if(localEP != null) Socket.Bind(localEP);
                        break;
                }
                beginReceive(receive);
            }

            internal void 
            beginReceive(AsyncCallback receive)
            {
                if (Socket.SocketType == SocketType.Dgram)
                {
                    // BeginReceiveFrom needs an endpoint of the socket's own address family, so
                    // SentFrom is reset to the matching Any address before every read; each
                    // datagram is read to the start of the buffer.
                    var ipAny = Socket.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any;
                    SentFrom = new IPEndPoint(ipAny, 0);
                    Socket.BeginReceiveFrom(Buffer, 0, Buffer.Length, SocketFlags.None, ref SentFrom, receive, this);
                }
                else
                {
                    // The partial message tryAcquire kept at Offset..Len moves to the front and the
                    // next read appends to it.
                    Array.Copy(Buffer, Offset, Buffer, 0, Len - Offset);
                    Len -= Offset; Offset = 0;
                    Socket.BeginReceive(Buffer, Len, Buffer.Length - Len, SocketFlags.None, receive, this);
                }
            }

            /// <summary>
            /// Returns true only when every byte was sent. On an exception the socket is disposed
            /// and cleared, so later calls fail through the same catch and return false.
            /// </summary>
            public Boolean
            sendTo(BaseFrame frame, EndPoint ep)
            {
                try
                {
                    var data = frame.ToArray();
                    return Socket.SendTo(data, ep) == data.Length;
                }
                catch { Socket?.Dispose(); Socket = null; }
                return false;
            }

            public void
            Dispose()
            {
                Socket?.Dispose();
                Event.Dispose();
            }
        }
    }

    /// <summary>
    /// Collects what is known about one discovered DoIP entity; Dispose releases only its client
    /// connection.
    /// </summary>
    public sealed class EntityData : IDisposable
    {
        public VehicleIdResponse VehicleId;
        public EntityStatusResponse EntityStatus;
        public DiagnosticPowerModeResponse PowerMode;
        public DoIPClient Client;

        public EntityData(VehicleIdResponse vehicleId) { VehicleId = vehicleId; }
        public void Dispose() { Client?.Dispose(); Client = null; }
        /// <summary>
        /// With logical address 0x1001 this gives the VIN followed by "[1001]".
        /// </summary>
        public override String ToString() { return string.Format("{0} [{1:X}]", VehicleId.VIN, VehicleId.LogicalAdr); }        
    }

    /// <summary>
    /// Event data that carries the EntityData of an announced entity.
    /// </summary>
    public sealed class AnnoncementEventArgs : EventArgs
    {
        public readonly EntityData Entity;
        internal AnnoncementEventArgs(EntityData entity) { Entity = entity; }
    }
}
