/*
 * Runs a DoIP entity on the loopback address in front of a UdsServer and drives it with
 * DoIPClient, both directly and as the transport of UDSClient. One Entity fixture is built for the
 * whole class, so every test talks to the same server and entity. Any DID a test sets stays in
 * place for the tests that run after it. The tests cover routing activation and entity queries,
 * UDS services carried over DoIP, suppressed positive responses, a long reply, negative
 * acknowledgements and vehicle discovery over UDP. A client activates routing before it sends
 * diagnostic messages; Nacks shows the refusal when it does not.
 */
using bravelia.ASAP2.Properties;
using bravelia.Diagnose.Comm;
using bravelia.Diagnose.Comm.DoIp;
using bravelia.Diagnose.Comm.UDS;
using bravelia.Stubs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace bravelia.Tests
{
    // the entity listens on the fixed DoIP port 13400, so all DoIP tests share one and run in sequence
    // DoIP's connect and query timeouts are short (200 ms): run apart from the other classes
    [CollectionDefinition(nameof(DoIPTests), DisableParallelization = true)]
    public class DoIPCollection { }

    [Collection(nameof(DoIPTests))]
    public class DoIPTests : IClassFixture<DoIPTests.Entity>
    {
        /// <summary>
        /// Shared by all tests of the class through IClassFixture: created once before the first
        /// test and disposed after the last.
        /// </summary>
        public sealed class Entity : IDisposable
        {
            public readonly UdsServer Server = new UdsServer(0x8000, 0x2000);
            public readonly DoIPEntity DoIP;

            public Entity()
            {
                // Timeout is static, so this value holds for every DoIPBase in the process for the
                // rest of the run; Dispose does not reset it.
                DoIPBase.Timeout = 2000; // response timeout of the DoIP requests, bounded waits under load
                // DID 0xF190 answers with the VIN, which the discovery test also expects as the
                // entity's vehicle identification.
                Server.Dids[0xF190] = VIN;
                // The entity's logical address is 0x1000. Tests reach it without setting DstAdr,
                // while Nacks sets 0x2000 to hit an address the entity does not own.
                DoIP = new DoIPEntity(Server, 0x1000, Encoding.ASCII.GetString(VIN));
            }

            public void Dispose() => DoIP.Dispose();
        }

        static readonly byte[] VIN = Encoding.ASCII.GetBytes("TESTVIN0000000002");
        static readonly IPAddress Lo = IPAddress.Loopback;
        readonly Entity mEntity;

        public DoIPTests(Entity entity) => mEntity = entity;

        /// <summary>
        /// Polls every 10 ms for at most 5 seconds and returns silently on timeout, leaving the
        /// assertions after it to report the failure.
        /// </summary>
        static void WaitFor(Func<bool> condition)
        {
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < 5000)
                Thread.Sleep(10);
        }

        [Fact]
        public void RoutingActivation_EntityStatus_PowerMode()
        {
            using (var client = new DoIPClient(Lo, Lo))
            {
                Assert.Equal(ResponseState.Ok, client.RoutingActivation(out RoutingActivationResponse ra));
                Assert.Equal(ActivationCode.RoutingActivated, ra.ActivationResult);

                Assert.Equal(ResponseState.Ok, client.EntityStatus(out EntityStatusResponse status));
                // The entity reports itself as a node that allows 4 sockets and messages of up to
                // 0xFFFF bytes.
                Assert.Equal((NodeType.Node, (byte)4, 0xFFFFu), (status.NodeType, status.MaxSockets, status.MaxDataSize));
                // A range rather than an exact count: this client holds at least one socket, and
                // the shared entity may still hold sockets from earlier tests.
                Assert.InRange(status.OpenSockets, 1, 4);

                Assert.Equal(ResponseState.Ok, client.DiagnosticPowerMode(out DiagnosticPowerModeResponse power));
                Assert.Equal(PowerMode.Ready, power.PowerMode);

                // The frame queue is a process-wide singleton, so the log can hold frames of other
                // tests. The checks only look for frames this exchange must have produced.
                var log = DoIPFrameQueue.Instance.getFrames();
                // A master frame is one the tester sent; this one must carry the client's default
                // tester address as its source.
                Assert.Contains(log, f => f.IsMasterFrame && f.Type == DoIPType.RoutingActivationRequest && ((SrcFrame)f).SrcAdr == DoIPClient.DefaultTesterAdr);
                Assert.Contains(log, f => !f.IsMasterFrame && f.Type == DoIPType.DiagnosticPowerModeResponse);
            }
        }

        [Fact]
        public void Uds_OverDoIP()
        {
            var doip = new DoIPClient(Lo, Lo);
            Assert.Equal(ResponseState.Ok, doip.RoutingActivation(out _));
            using (var uds = new UDSClient(doip, 1000, 1000))
            {
                Assert.Equal(MsgState.Success, uds.ReadDataByIdentifier(out RespData vin, 0xF190));
                Assert.Equal(new byte[] { 0xF1, 0x90 }.Concat(VIN), vin.Data);

                byte[] data = Enumerable.Range(0, 3000).Select(i => (byte)(i * 13)).ToArray();
                // 3000 bytes in blocks of at most 1024 take three write requests of 1024, 1024 and
                // 952 bytes; 0 is the success result.
                Assert.Equal(0, uds.writeMemory(0x8000, data, 1024));
                Assert.Equal(0, uds.readMemory(0x8000, data.Length, 1024, out byte[] back));
                Assert.Equal(data, back);

                Assert.Equal(MsgState.Success, uds.RoutineControl(out RespRoutineControl rc, RoutineControlType.StartRoutine, 0x0202,
                    new byte[] { 0, 0, 0x80, 0, 0, 0, 0x0B, 0xB8 }));
                uint sum = (uint)data.Sum(b => b);
                Assert.Equal(new[] { (byte)(sum >> 24), (byte)(sum >> 16), (byte)(sum >> 8), (byte)sum }, rc.RoutineStatusRecord);

                // An unknown DID still ends in Success because a reply arrived; the negative
                // response code is placed in ErrorCode.
                Assert.Equal(MsgState.Success, uds.ReadDataByIdentifier(out RespData unknown, 0x1234));
                Assert.Equal(0x31, unknown.ErrorCode);
            }
        }

        [Fact]
        public void SuppressedPositiveResponse_AckEndsWait()
        {
            var doip = new DoIPClient(Lo, Lo);
            Assert.Equal(ResponseState.Ok, doip.RoutingActivation(out _));
            using (var uds = new UDSClient(doip, 1000, 1000))
            {
                // 3E 80: the entity sends only the diagnostic message ACK, which ends the wait
                Assert.Equal(MsgState.Success, uds.TesterPresent(out _, awaitResponse: false));
                // 11 87: the ACK, then a negative response, which is not awaited
                Assert.Equal(MsgState.Success, uds.EcuReset(out _, (ResetType)0x07, awaitResponse: false));
                // the request after it gets its own reply, not the 7F 11 12 that came before its ACK
                Assert.Equal(MsgState.Success, uds.TesterPresent(out RespSFBase tp));
                // SubFunction 0 is the echo of this 3E 00; a reply left over from the reset would
                // not pass this check.
                Assert.Equal(0, tp.SubFunction);
            }
        }

        [Fact]
        public void LongReply_InTwoTcpWrites()
        {
            var doip = new DoIPClient(Lo, Lo);
            Assert.Equal(ResponseState.Ok, doip.RoutingActivation(out _));
            using (var uds = new UDSClient(doip, 5000, 1000))
            {
                // the longest reply: 62 F1 A0 and the data fill MaxMsgLen; the ACK comes with its first half
                byte[] data = Enumerable.Range(0, (int)uds.MaxMsgLen - 3).Select(i => (byte)(i * 7)).ToArray();
                // The DID is set on the shared fixture server and stays there for later tests of
                // the class.
                mEntity.Server.Dids[0xF1A0] = data;
                Assert.Equal(MsgState.Success, uds.ReadDataByIdentifier(out RespData read, 0xF1A0));
                Assert.Equal(new byte[] { 0xF1, 0xA0 }.Concat(data), read.Data);
            }
        }

        [Fact]
        public void Nacks()
        {
            using (var client = new DoIPClient(Lo, Lo))
            {
                // rx is reused for both refused requests, and the final Assert.Empty shows that
                // neither NACK added reply bytes.
                var rx = new List<byte>();
                // diagnostic message before routing activation: source address not activated
                Assert.Equal(MsgState.ErrGeneric, client.DiagnoseRequest(1000, new List<byte> { 0x3E, 0x00 }, rx));
                Assert.Equal(DiagMsgNackCode.InvalidSA, client.LastDiagNackCode);

                // A reply to an unsupported activation type still counts as Ok, and the refusal is
                // in ActivationResult. The plain activation that follows must succeed on the same
                // connection.
                Assert.Equal(ResponseState.Ok, client.RoutingActivation(out RoutingActivationResponse denied, Activation.CentralSecurity));
                Assert.Equal(ActivationCode.DeniedUnsupportedActivationType, denied.ActivationResult);
                Assert.Equal(ResponseState.Ok, client.RoutingActivation(out _));

                // 0x2000 differs from the entity's logical address 0x1000, so the entity rejects
                // it as an unknown target address.
                client.DstAdr = 0x2000;
                Assert.Equal(MsgState.ErrGeneric, client.DiagnoseRequest(1000, new List<byte> { 0x3E, 0x00 }, rx));
                Assert.Equal(DiagMsgNackCode.UnknownTA, client.LastDiagNackCode);
                Assert.Empty(rx);
            }
        }

        [Fact]
        public void Discovery_AnnouncementAndVehicleIdRequest()
        {
            // Binding port 0 lets the operating system pick a free UDP port. The probe socket is
            // closed again so the listener can bind that port.
            int port;
            using (var probe = new UdpClient(new IPEndPoint(Lo, 0)))
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            var announced = new List<EntityData>();
            // The event can be raised on another thread, so additions to the list are locked.
            EventHandler<AnnoncementEventArgs> handler = (s, e) => { lock (announced) announced.Add(e.Entity); };
            // The broadcast mask is a global setting, so it is kept here and restored in finally
            // for the tests that follow.
            string mask = Settings.Default.DoIPV4BroadcastMask;
            DoIPClient.EntityAnnounced += handler;
            try
            {
                DoIPClient.StartListenToEntityAnnouncement(Lo, (ushort)port);
                // The entity announces itself to that port, and the handler must see exactly one
                // entity carrying the fixture's VIN, logical address and EID.
                mEntity.DoIP.announce(port);
                WaitFor(() => announced.Count > 0);
                EntityData ed = Assert.Single(announced);
                Assert.Equal(Encoding.ASCII.GetString(VIN), ed.VehicleId.VIN);
                Assert.Equal((ushort)0x1000, ed.VehicleId.LogicalAdr);
                Assert.Equal(mEntity.DoIP.EID, ed.VehicleId.EID);
                Assert.Equal(PowerMode.Ready, ed.PowerMode.PowerMode);
                Assert.Equal(NodeType.Node, ed.EntityStatus.NodeType);
                // Entities is keyed by the vehicle id's Key and holds the same object the event
                // carried; stopping the listener empties it.
                Assert.Same(ed, DoIPClient.Entities[ed.VehicleId.Key]);
                DoIPClient.StopListenToEntityAnnouncement();
                Assert.Empty(DoIPClient.Entities);

                // identification request; the mask keeps the broadcast address on loopback
                Settings.Default.DoIPV4BroadcastMask = "0.0.0.0";
                DoIPClient.StartListenToEntityAnnouncement(Lo, (ushort)port);
                // The answer to this VIN request raises EntityAnnounced again, adding a second
                // entry whose frame carries the requested protocol version.
                DoIPClient.VehicleIdRequest(ProtocolVersion.ISO_13400_2012, Encoding.ASCII.GetString(VIN));
                WaitFor(() => announced.Count > 1);
                Assert.Equal(2, announced.Count);
                Assert.Equal(ProtocolVersion.ISO_13400_2012, announced[1].VehicleId.Frame.Version);
                // The discovered entity's Client can be used directly: routing activation over it
                // succeeds.
                Assert.Equal(ResponseState.Ok, announced[1].Client.RoutingActivation(out RoutingActivationResponse ra));
                Assert.Equal(ActivationCode.RoutingActivated, ra.ActivationResult);
            }
            finally
            {
                // Unsubscribing and stopping the listener in finally keep the static event and
                // listener out of later tests, even when an assertion fails.
                DoIPClient.EntityAnnounced -= handler;
                DoIPClient.StopListenToEntityAnnouncement();
                Settings.Default.DoIPV4BroadcastMask = mask;
            }
        }
    }
}
