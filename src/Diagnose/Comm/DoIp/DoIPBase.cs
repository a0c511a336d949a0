/*
 * Implements a DoIP tester client that uses one UDP and one TCP socket per target, plus
 * process-wide discovery of DoIP entities. The static part keeps a list of usable local IP
 * addresses that is refreshed on network change events. It also listens on a broadcast socket for
 * vehicle identification responses, and for each newly seen entity it builds a client, queries the
 * entity's status and power mode, and raises EntityAnnounced. Instance calls pick a socket through
 * GetComm, which reopens a closed TCP connection and runs routing activation before the socket is
 * used again. Incoming frames reach OnResponseReceived, which answers diagnostic messages and
 * alive checks itself and signals comm.Event with Ok, Ack or Nack for the pending request.
 * DiagnoseRequest then maps that outcome to an ISO-TP style MsgState.
 */
using bravelia.Helpers;
using bravelia.Comm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net;
using System.Text;
using System.Net.Sockets;
using System.Windows.Forms;
using bravelia.Diagnose.Comm.UDS;

namespace bravelia.Diagnose.Comm.DoIp 
{
    #region VIN/GID FURTHER ACTION
    /// <summary>
    ///     further action types for Vehicle Identification Requests
    /// </summary>
    public enum ActionType : byte
    {
        NoFurtherActionRequired = 0x00,
        RoutingActivationRequired = 0x10,
        /// <summary>
        /// Not a wire value; VehicleIdResponse.FurtherAction returns it when the payload is too
        /// short to hold the further-action byte.
        /// </summary>
        Unknown = 255
    }
    #endregion

    #region RESPONSE CODES
    // response codes for DoIP message 


    // Diagnostic message response codes
    // based on Table 18 of [5]
    public enum DiagMsgNackCode : byte
    {
        InvalidSA = 0x02,
        UnknownTA = 0x03,
        MessageTooLarge = 0x04,
        OutOfMemory = 0x05,
        TargetUnreachable = 0x06,
        UnknownNetwork = 0x07,
        TpError = 0x08,
        None = 0xFF
    }
    #endregion

    /// <summary>
    ///     Request routing activation types.  
    ///     Default, WWH-OBD, or CentralSecurity
    /// </summary>
    public enum Activation : byte
    {
        /// <summary>
        /// The chosen value becomes the first byte of the routing activation payload.
        /// </summary>
        Default = 0x00,
        WWH_OBD = 0x01,
        CentralSecurity = 0xE0
    }

    // Codes returned by vehicle in routing activation response
    // based on Table 25 of [5]
    public enum ActivationCode : byte
    {
        UnknowSource = 0x00,
        DeniedSocketsExceeded = 0x01,
        DeniedDifferentSA = 0x02,
        DeniedRegisteredSA = 0x03,
        DeniedMissingAuth = 0x04,
        DeniedRejectedConfirmation = 0x05,
        DeniedUnsupportedActivationType = 0x06,
        DeniedActivationTypeRequiresASecureSocket = 0x07,
        /// <summary>
        /// When GetComm reopens the TCP connection, it counts only this result as success; any
        /// other code closes the new socket again.
        /// </summary>
        RoutingActivated = 0x10,
        RoutingActivationConfirmationRequired = 0x11
    }

    /// <summary>
    /// Client for one DoIP entity, addressed by RemoteEp and the logical DstAdr, plus the static
    /// discovery state that all instances share.
    /// </summary>
    public sealed class DoIPClient : DoIPBase
    {
        /// <summary>
        /// Default tester logical address. Discovery hands out this value plus the number of
        /// already known entities, so the client for the third entity found uses 0x0E82.
        /// </summary>
        public const ushort DefaultTesterAdr = 0x0E80;
        /// <summary>
        /// Entity logical address that the remote-IP constructor uses when none is given.
        /// </summary>
        public const ushort DefaultEntityAdr = 0x1000;

        /// <summary>
        /// Current broadcast listener: null before StartListenToEntityAnnouncement and after
        /// StopListenToEntityAnnouncement. It is replaced only under mAnnouncementSync; the receive
        /// callback's catch block compares against it to decide whether to post another receive.
        /// </summary>
        private static Communicator mVehicleAnnouncemnts;
        private static readonly object mAnnouncementSync = new object();
        /// <summary>
        /// Usable local addresses, keyed by a display string. Access is guarded by locking the
        /// dictionary itself, because network change events refresh it from other threads. Since
        /// the dictionary is sorted, keys are listed in string order.
        /// </summary>
        public static readonly IDictionary<String, Tuple<IPAddress, System.Net.NetworkInformation.NetworkInterface>> Interfaces = new SortedDictionary<string, Tuple<IPAddress, System.Net.NetworkInformation.NetworkInterface>>();
        /// <summary>
        /// Discovered entities, keyed by VehicleIdResponse.Key (sender endpoint plus logical
        /// address); every access in this file locks the dictionary.
        /// </summary>
        public static readonly IDictionary<String, EntityData> Entities = new Dictionary<String, EntityData>();

        /// <summary>
        /// Raised after every refresh of Interfaces, with a null sender.
        /// </summary>
        public static event EventHandler NetworkInterfaceChanged;
        /// <summary>
        /// Raised once per newly stored entity, after its status and power mode were queried; the
        /// sender is the listening Communicator.
        /// </summary>
        public static event EventHandler<AnnoncementEventArgs> EntityAnnounced;

        #region NETWORKINTERFACE

        /// <summary>
        /// Fills Interfaces before first use and refreshes it on every network availability change
        /// or address change.
        /// </summary>
        static DoIPClient()
        {
            UpdateInterfaces();

            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
        }

        private static void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            UpdateInterfaces();
        }

        private static void NetworkChange_NetworkAvailabilityChanged(object sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
        {
            UpdateInterfaces();
        }

        /// <summary>
        /// Collects the unicast IPv4 and IPv6 addresses of interfaces that are up and not loopback,
        /// keyed by address. Addresses whose duplicate address detection state is anything other
        /// than Preferred, such as tentative or duplicate addresses, are skipped.
        /// </summary>
        private static IDictionary<IPAddress, System.Net.NetworkInformation.NetworkInterface> getEthernetInterfaces()
        {
            var result = new Dictionary<IPAddress, System.Net.NetworkInformation.NetworkInterface>();

            foreach (System.Net.NetworkInformation.NetworkInterface ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
            {
                if (ni.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                if (ni.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;

                System.Net.NetworkInformation.IPInterfaceProperties props = ni.GetIPProperties();
                if (props == null)
                {
                    continue;
                }

                foreach (System.Net.NetworkInformation.UnicastIPAddressInformation unicast in props.UnicastAddresses)
                {
                    System.Net.NetworkInformation.DuplicateAddressDetectionState dad;
                    // Some runtimes do not implement this property; in that case the address is
                    // treated as Preferred so it is still listed.
                    try { dad = unicast.DuplicateAddressDetectionState; }
                    catch (NotImplementedException) { dad = System.Net.NetworkInformation.DuplicateAddressDetectionState.Preferred; } // Mono
                    if (dad != System.Net.NetworkInformation.DuplicateAddressDetectionState.Preferred)
                    {
                        continue;
                    }
                    AddressFamily af = unicast.Address.AddressFamily;
                    if (af != AddressFamily.InterNetwork && af != AddressFamily.InterNetworkV6)
                    {
                        continue;
                    }
                    // A repeated address keeps its first interface instead of aborting the whole refresh.
                    if (!result.ContainsKey(unicast.Address))
                    {
                        result.Add(unicast.Address, ni);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Rebuilds Interfaces from scratch while holding its lock, so readers never see a
        /// half-filled list; the change event is raised only after the lock is released.
        /// </summary>
        private static void UpdateInterfaces()
        {
            lock (Interfaces)
            {
                Interfaces.Clear();
                foreach (KeyValuePair<IPAddress, System.Net.NetworkInformation.NetworkInterface> p in getEthernetInterfaces())
                {
                    String family = p.Key.AddressFamily == AddressFamily.InterNetwork ? "IPv4" : "IPv6";
                    Interfaces[$"{p.Value.Name} - {family} - ({p.Key})"] = new Tuple<IPAddress, System.Net.NetworkInformation.NetworkInterface>(p.Key, p.Value);
                }
            }

            NetworkInterfaceChanged?.Invoke(null, EventArgs.Empty);
        }
        #endregion

        /// <summary>
        /// Logical address of the target entity. It is settable, so requests can be redirected
        /// without opening a new connection; responses are also logged under this address.
        /// </summary>
        public ushort DstAdr { get; set; }
        /// <summary>
        /// Remote endpoint used by both sockets and as the destination of UDP requests.
        /// </summary>
        public readonly IPEndPoint RemoteEp;
        public readonly IPAddress LocalIp;
        public readonly ushort SrcAdr;
        public readonly Activation ActivationType;

        /// <summary>
        /// The values double as indexes into mComms, so they must match the order in which
        /// createSockets adds the communicators: UDP first (0), then TCP (1).
        /// </summary>
        private enum SockType
        {
            Udp,
            Tcp
        }

        /// <summary>
        /// Connects to an entity by IP address on DefaultPort. RemoteEp must be set before
        /// createSockets runs, because createSockets reads its address family and endpoint.
        /// </summary>
        public DoIPClient(IPAddress remoteIp,
                          IPAddress localIp,
                          Activation activationType = Activation.Default,
                          ushort srcAdr = DoIPClient.DefaultTesterAdr,
                          ushort dstAdr = DoIPClient.DefaultEntityAdr,
                          ProtocolVersion version = ProtocolVersion.ISO_13400_2019) : base(version)
        {
            LocalIp = localIp;
            ActivationType = activationType;
            SrcAdr = srcAdr;
            DstAdr = dstAdr;
            // The default port is fixed here; the announcement constructor takes the port from the
            // sender instead.
            RemoteEp = new IPEndPoint(remoteIp, DefaultPort);
            createSockets(localIp);
        }

        /// <summary>
        /// Builds a client from a vehicle identification response. The protocol version, remote
        /// endpoint and DstAdr all come from the announcing frame, so the entity's sending port
        /// becomes the remote port.
        /// </summary>
        public DoIPClient(IPAddress localIp,
                          AnnoncementEventArgs announcement,
                          Activation activationType = Activation.Default,
                          ushort srcAdr = DoIPClient.DefaultTesterAdr) : base(announcement.Entity.VehicleId.Frame.Version)
        {
            LocalIp = localIp;
            ActivationType = activationType;
            SrcAdr = srcAdr;
            DstAdr = announcement.Entity.VehicleId.LogicalAdr;
            RemoteEp = (IPEndPoint)announcement.Entity.VehicleId.Frame.Sender;
            createSockets(localIp);
        }

        /// <summary>
        /// Opens the UDP communicator bound to localIp on a system-chosen port (port 0), then the
        /// TCP connection to RemoteEp; both deliver data to the base class receive callback.
        /// Wherever the TCP socket is reopened, the same TcpSocketWithTimeout arguments are
        /// repeated.
        /// </summary>
        private void createSockets(IPAddress localIp)
        {
            Socket udpsock = new Socket(RemoteEp.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            mComms.Add(new Communicator(udpsock,  
                                        receive, 
                                        new IPEndPoint(localIp, 0), 
                                        true));

            TcpSocketWithTimeout tcpsock = new TcpSocketWithTimeout(RemoteEp, 200, 65536, 32);
            mComms.Add(new Communicator(tcpsock, 
                                        receive, 
                                        null,
                                        true));
        }

        /// <summary>
        /// Returns the communicator for the given socket type. A null socket is reopened to the
        /// stored TcpRemoteEP, and routing activation runs before the communicator is returned.
        /// RoutingActivation itself calls GetComm for TCP, which by then finds the new socket and
        /// returns immediately. If activation does not yield RoutingActivated, or if opening
        /// throws, Socket ends up null, so callers must check it.
        /// </summary>
        private Communicator GetComm(SockType type)
        {
            Communicator comm = mComms[(int)type];
            if (comm.Socket == null)
            {
                // create new socket
                try
                {
                    comm.Socket = new TcpSocketWithTimeout(comm.TcpRemoteEP, 200, 65536, 32);
                    // Receiving starts before activation so that the activation response can be
                    // picked up.
                    comm.beginReceive(receive);
                    if (RoutingActivation(out RoutingActivationResponse response, ActivationType) != ResponseState.Ok || response.ActivationResult != ActivationCode.RoutingActivated)
                    {
                        comm.Socket?.Dispose();
                        comm.Socket = null;
                    }
                }
                catch
                {
                    // Socket could not create, wait for timeout
                }
            }
            return comm;
        }

        /// <summary>
        /// Runs the base handling first, then either signals the pending request through comm.Event
        /// or answers the entity directly. Vehicle identification responses and incoming routing
        /// activation requests signal nothing here.
        /// </summary>
        public override void OnResponseReceived(Communicator comm, EndPoint sender, BaseFrame frame)
        {
            base.OnResponseReceived(comm, sender, frame);

            switch (frame.Type)
            {
                case DoIPType.DiagnosticMessageAck:
                    comm.Event.OnReceived(ResponseState.Ack, frame);
                    break;

                case DoIPType.DiagnosticMessageNack:
                    comm.Event.OnReceived(ResponseState.Nack, frame);
                    break;

                case DoIPType.EntityStatusResponse:
                    comm.Event.OnReceived(ResponseState.Ok, frame);
                    break;

                case DoIPType.DiagnosticPowerModeResponse:
                    comm.Event.OnReceived(ResponseState.Ok, frame);
                    break;

                // A diagnostic message from the entity is acknowledged before the waiting request
                // is signalled. The ACK swaps source and target addresses via the copy constructor
                // and carries code 0x00, optionally followed by the received data. Example: a
                // 3-byte message yields a 1-byte ACK payload, or 4 bytes when
                // ReflectDiagMessageOnAcknowledge is set.
                case DoIPType.DiagnosticMessage:
                    SrcDstFrame diagMsg = (SrcDstFrame)frame;
                    List<byte> payload = new List<byte>();
                    payload.Add(0x00); // we acknowledge with NO error
                    if (ReflectDiagMessageOnAcknowledge)
                    {
                        payload.AddRange(frame.Data);
                    }
                    SrcDstFrame ackFrame = new SrcDstFrame(diagMsg, 
                                                           DoIPType.DiagnosticMessageAck,
                                                           comm.Socket.SocketType,
                                                           comm.Socket.LocalEndPoint,
                                                           payload.ToArray());
                    // Written straight to the socket, then logged as an outgoing frame.
                    comm.Socket.Send(ackFrame.ToArray());
                    DoIPFrameQueue.Instance.enqueueFrame(ackFrame);
                    comm.Event.OnReceived(ResponseState.Ok, frame);
                    break;

                case DoIPType.VehicleIdResponse:
                    VehicleIdResponse msg = new VehicleIdResponse() { Frame = frame };
                    break;

                case DoIPType.RoutingActivationResponse:
                    SrcDstFrame f = (SrcDstFrame)frame;
                    comm.Event.OnReceived(ResponseState.Ok, frame);
                    break;

                // Answers an alive check with an alive check response that carries SrcAdr and no
                // payload; the response is sent to RemoteEp and logged.
                case DoIPType.AliveCheckRequest:
                    {
                        SrcFrame alivecheck = new SrcFrame(mVersion, 
                                                           DoIPType.AliveCheckResponse, 
                                                           SrcAdr, 
                                                           comm.Socket.SocketType, 
                                                           sender,
                                                           null,
                                                           true);
                        comm.sendTo(alivecheck, RemoteEp);
                        DoIPFrameQueue.Instance.enqueueFrame(alivecheck);
                        break;
                    }

                case DoIPType.RoutingActivationRequest:
                    {
                        // this can come from remote
                        break;
                    }
            }
        }

        /// <summary>
        /// Reopens a closed TCP socket like GetComm does, but reports the outcome: Nack when
        /// routing activation does not return Ok, and Timeout when the socket cannot be opened.
        /// Only the response state is checked, not the activation code. With a live socket it goes
        /// straight to sendAndWait.
        /// </summary>
        private ResponseState sendAndWaitTcp<T>(Communicator comm, BaseFrame frame, int timeout, EndPoint remoteEp, out T response) where T : RespBase , new()
        {
            response = null;
            if (comm.Socket == null)
            {
                // create new socket
                try
                {
                    comm.Socket = new TcpSocketWithTimeout(comm.TcpRemoteEP, 200, 65536, 32);
                    comm.beginReceive(receive);
                    if (RoutingActivation(out _, ActivationType) != ResponseState.Ok)
                    {
                        return ResponseState.Nack;
                    }
                }
                catch
                {
                    // Socket could not create, wait for timeout
                    return ResponseState.Timeout;
                }
            }
            return sendAndWait(comm, frame, timeout, remoteEp, out response);
        }
        
        #region ENTITY ANNOUNCEMENT
        /// <summary>
        /// Static callback for the broadcast listener; all exceptions are swallowed so one bad
        /// datagram cannot end the listener thread, and receiving is posted again if it was not yet.
        /// </summary>
        private static void announcementReceiver(IAsyncResult ar)
        {
            // Records whether a new receive was already posted, so the catch block does not post a
            // second one.
            bool receivePosted = false;
            try
            {
                Communicator comm = (Communicator)ar.AsyncState;
                // Placeholder of the socket's address family; EndReceiveFrom replaces it with the
                // actual sender.
                EndPoint sender = new IPEndPoint(comm.Socket.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0);

                // Read data from the remote device.
                int newLen = comm.Socket.EndReceiveFrom(ar, ref sender);

                List<BaseFrame> recvFrames = new List<BaseFrame>();
                // A zero-length read neither processes frames nor posts a new receive.
                if (newLen > 0)
                {
                    // The byte count accumulates in comm.Len, and tryAcquire is called until it
                    // yields no further frame, so one datagram can produce several frames.
                    comm.Len += newLen;

                    while (DoIPBase.tryAcquire(comm, sender, out BaseFrame frame))
                    {
                        recvFrames.Add(frame);
                    }
                    // receive more data (only to remove late data)
                    comm.beginReceive(announcementReceiver);
                    receivePosted = true;
                }

                foreach (BaseFrame frame in recvFrames)
                {
                    // record frame
                    DoIPFrameQueue.Instance.enqueueFrame(frame);

                    // Only vehicle identification responses get further processing; all other
                    // frames are just logged.
                    if (frame.Type == DoIPType.VehicleIdResponse)
                    {
                        VehicleIdResponse response = new VehicleIdResponse() { Frame = frame };

                        lock (Entities)
                        {
                            // For an already known entity, only its latest identification is
                            // stored; no client is built and no event is raised.
                            if (Entities.TryGetValue(response.Key, out EntityData ed))
                            {
                                ed.VehicleId = response;
                                continue;
                            }
                            else
                            {
                                ed = new EntityData(response);
                            }

                            AnnoncementEventArgs ae = new AnnoncementEventArgs(ed);

                            // Interfaces stays locked while the new client queries the entity, so
                            // an interface refresh waits until both queries have finished.
                            lock (Interfaces)
                            {
                                // we have to request more information
                                try
                                {
                                    IPAddress localIp = ((IPEndPoint)comm.Socket.LocalEndPoint).Address;
                                    // The client reuses the listener's local address and gets a
                                    // tester address offset by the current entity count. Each of
                                    // the two queries can block this callback for up to Timeout.
                                    ed.Client = new DoIPClient(localIp, ae, Activation.Default, (ushort)(DefaultTesterAdr + Entities.Count));
                                    ResponseState rs = ed.Client.EntityStatus(out ed.EntityStatus, Timeout);
                                    ed.Client.DiagnosticPowerMode(out ed.PowerMode, Timeout);
                                }
                                catch
                                {
                                    // If building the client or a query throws, the entity is not
                                    // stored, so a later announcement from it starts discovery
                                    // again.
                                    continue;
                                }
                                Entities[ed.VehicleId.Key] = ed;
                            }
                            // Raised while the Entities lock is still held.
                            EntityAnnounced?.Invoke(comm, ae);
                        }
                    }
                }
            }
            catch
            {
                // Posts a new receive only if none was posted yet and this callback still belongs
                // to the active listener, so a stopped or replaced listener is not revived.
                Communicator listener = ar.AsyncState as Communicator;
                if (!receivePosted && listener != null && listener == mVehicleAnnouncemnts)
                {
                    try
                    {
                        listener.beginReceive(announcementReceiver);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Binds a broadcast socket to localIp and port and routes its datagrams to
        /// announcementReceiver. This must be called before VehicleIdRequest, whose responses
        /// arrive on this socket.
        /// </summary>
        public static void StartListenToEntityAnnouncement(IPAddress localIp, ushort port = DefaultPort)
        {
            lock (mAnnouncementSync)
            {
                mVehicleAnnouncemnts = new Communicator(createBroadcastSocket(localIp.AddressFamily),
                                                        announcementReceiver, 
                                                        new IPEndPoint(localIp, port), 
                                                        true);
            }
        }

        /// <summary>
        /// Disposes the listener first, so its pending callback no longer matches
        /// mVehicleAnnouncemnts and posts no further receive. It then disposes every discovered
        /// entity and empties the dictionary.
        /// </summary>
        public static void StopListenToEntityAnnouncement()
        {
            lock (mAnnouncementSync)
            {
                mVehicleAnnouncemnts?.Dispose();
                mVehicleAnnouncemnts = null;
                lock (Entities)
                {
                    foreach (EntityData ed in Entities.Values)
                    {
                        ed.Dispose();
                    }

                    Entities.Clear();
                }
            }
        }

        /// <summary>
        /// Broadcasts a vehicle identification request from the listener socket. The request type
        /// follows the arguments: a non-empty VIN takes precedence, then a non-null EID, otherwise
        /// a plain request with an empty payload. Throws InvalidOperationException when no listener
        /// is running.
        /// </summary>
        private static void VehicleIdRequest(ProtocolVersion version, ushort remotePort, string VIN = null, byte[] EID = null)
        {
            lock (mAnnouncementSync)
            {
                if (mVehicleAnnouncemnts == null)
                {
                    throw new InvalidOperationException("Missing prior call to StartListenToEntityAnnouncement");
                }
                DoIPType type;
                if (!string.IsNullOrEmpty(VIN))
                {
                    type = DoIPType.VehicleIdRequestVIN;
                }
                else if (EID != null)
                {
                    type = DoIPType.VehicleIdRequestEID;
                }
                else
                {
                    type = DoIPType.VehicleIdRequest;
                }

                List<byte> payload = new List<byte>();
                if (type == DoIPType.VehicleIdRequestVIN)
                {
                    // The VIN goes out as ASCII bytes as given, so 17 characters produce a 17-byte
                    // payload.
                    payload.AddRange(Encoding.ASCII.GetBytes(VIN));
                }
                else if (type == DoIPType.VehicleIdRequestEID)
                {
                    payload.AddRange(EID);
                }

                Communicator comm = mVehicleAnnouncemnts;
                // The frame is logged before it is sent. The broadcast address is derived from the
                // listener's local endpoint, and the answers come back through
                // announcementReceiver.
                BaseFrame frame = new BaseFrame(version, type, comm.Socket.SocketType, comm.Socket.LocalEndPoint, payload.ToArray(), true);

                DoIPFrameQueue.Instance.enqueueFrame(frame);

                comm.sendTo(frame, new IPEndPoint(getBroadcastIp((IPEndPoint)comm.Socket.LocalEndPoint), remotePort));
            }
        }
        public static void VehicleIdRequest(ProtocolVersion version, ushort remotePort = DefaultPort) => VehicleIdRequest(version, remotePort, null, null);

        public static void VehicleIdRequest(ProtocolVersion version, string VIN, ushort remotePort = DefaultPort) => VehicleIdRequest(version, remotePort, VIN, null);

        public static void VehicleIdRequest(ProtocolVersion version, byte[] EID, ushort remotePort = DefaultPort) => VehicleIdRequest(version, remotePort, null, EID);
        #endregion

        /// <summary>
        /// Queries the entity status over UDP; a timeout of 0 or less falls back to the Timeout
        /// property.
        /// </summary>
        public ResponseState EntityStatus(out EntityStatusResponse response, int timeout = 0)
        {
            Communicator comm = GetComm(SockType.Udp);
            BaseFrame frame = new BaseFrame(mVersion, DoIPType.EntityStatusRequest, comm.Socket.SocketType, comm.Socket.LocalEndPoint, null, true);
            return sendAndWait(comm, frame, timeout > 0 ? timeout : Timeout, RemoteEp, out response);
        }

        public ResponseState DiagnosticPowerMode(out DiagnosticPowerModeResponse response, int timeout = 0)
        {
            Communicator comm = GetComm(SockType.Udp);
            BaseFrame frame = new BaseFrame(mVersion, DoIPType.DiagnosticPowerModeRequest,  comm.Socket.SocketType, comm.Socket.LocalEndPoint, null, true);
            return sendAndWait(comm, frame, timeout > 0 ? timeout : Timeout, RemoteEp, out response);
        }

        /// <summary>
        /// Requests routing activation on the TCP connection. The payload is the activation type
        /// byte followed by the two 4-byte reserved fields, 9 bytes in all; with SrcAdr in front,
        /// the header's length field reads 11.
        /// </summary>
        public ResponseState RoutingActivation(out RoutingActivationResponse response, 
                                               Activation type = Activation.Default,
                                               uint reservedByIso = 0x00000000,
                                               uint reservedByOEM = 0x00000000,
                                               int timeout = 0)
        {
            List<byte> data = new List<byte>();
            data.Add((byte)type);
            data.AddRange(((long)reservedByIso).numToArray(4));
            data.AddRange(((long)reservedByOEM).numToArray(4));
            Communicator comm = GetComm(SockType.Tcp);
            SrcFrame actReq = new SrcFrame(mVersion,
                                           DoIPType.RoutingActivationRequest,
                                           SrcAdr,
                                           comm.Socket.SocketType,
                                           comm.Socket.LocalEndPoint, 
                                           data.ToArray(),
                                           true);
            return sendAndWait(comm, actReq, timeout > 0 ? timeout : Timeout, RemoteEp, out response);
        }

        #region BASIC COMMANDS
        /// <summary>
        /// Request and response are also logged to the UDS queue; resData is only appended to on
        /// success. Without resData (positive response suppressed) the diagnostic message ACK ends
        /// the wait; a reply that still follows it is dropped, as the next request takes only a
        /// diagnostic message that comes after its own ACK.
        /// </summary>
        public MsgState DiagnoseRequest(int p2Client, List<byte> reqData, List<byte> resData)
        {
            // Logged before any connection check, so the request appears in the UDS log even when
            // it is never sent.
            UDSFrameQueue.Instance.enqueueFrame(new UDSFrame(SrcAdr, reqData.ToArray(), true));
            Communicator comm = GetComm(SockType.Tcp);

            // GetComm leaves Socket null when reopening or activation failed, and this is reported
            // as a timeout.
            if (comm.Socket == null)
            {
                return MsgState.ErrTimeout;
            }

            SrcDstFrame req = new SrcDstFrame(mVersion, DoIPType.DiagnosticMessage, SrcAdr, DstAdr, comm.Socket.SocketType, comm.Socket.LocalEndPoint, reqData.ToArray(), true);

            // Set on every request, because the same communicator serves all requests.
            comm.Event.AckEnds = null == resData;
            ResponseState state = sendAndWaitTcp(comm, req, p2Client, RemoteEp, out DiagnosticMessage resp);

            switch (state)
            {
                case ResponseState.Ok:
                    {
                        byte[] bytes = resp.Frame.Data;
                        // The response data is logged with DstAdr as its sender.
                        UDSFrameQueue.Instance.enqueueFrame(new UDSFrame(DstAdr, bytes, false));
                        resData?.AddRange(bytes);
                        return MsgState.Success;
                    }
                // An Ack ends the wait only when no reply is awaited; otherwise it, like a Nack,
                // counts as a generic error.
                case ResponseState.Ack:
                    return null == resData ? MsgState.Success : MsgState.ErrGeneric;
                case ResponseState.Nack:
                    return MsgState.ErrGeneric;
                case ResponseState.Timeout:
                    return MsgState.ErrTimeout;
                case ResponseState.SendFailed:
                    return MsgState.ErrSendRequest;
                default:
                    throw new NotSupportedException(state.ToString());
            }
        }
        #endregion
    }
}
