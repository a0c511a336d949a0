/*
 * Runs a UDSClient against a simulated ECU, UdsEcu answering from a UdsServer, over an in-process
 * loopback CAN bus. Each test gets a new instance, and with it a new bus, server, ECU and client.
 * The constructor seeds the server with DIDs and with DTCs of known status, and Dispose tears
 * these down client first. The tests cover sessions and unlock through a native seed-key library,
 * segmented DID reads and writes, memory, download and upload, negative responses, timeouts, DTC
 * and control services, cyclic ODX-decoded identifiers, the frame log and CAN FD.
 */
using bravelia.Diagnose.Comm;
using bravelia.Diagnose.Comm.UDS;
using bravelia.Diagnose.ODX;
using bravelia.Helpers;
using bravelia.Stubs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace bravelia.Tests
{
    public class UdsTests : IDisposable
    {
        /// <summary>
        /// Request and response CAN identifiers of the ECU under test; the client and the UdsEcu
        /// must use the same pair to hear each other.
        /// </summary>
        const uint Req = 0x7E0, Rsp = 0x7E8;
        static readonly byte[] VIN = Encoding.ASCII.GetBytes("TESTVIN0000000001");
        readonly string mDir = Path.Combine(Path.GetTempPath(), "udstest_" + Guid.NewGuid().ToString("N"));
        readonly LoopbackCANProvider mBus = new LoopbackCANProvider();
        readonly UdsServer mServer = new UdsServer(0x8000, 0x1000);
        readonly UdsEcu mEcu;
        readonly UDSClient mUds;

        public UdsTests()
        {
            Directory.CreateDirectory(mDir);
            mServer.Dids[0xF190] = VIN;
            mServer.Dids[0xF18C] = new byte[] { 1, 2, 3, 4 };
            mServer.Dids[0x0100] = new byte[] { 0x12, 0x34 };
            // The status bytes are chosen so that masks pick different subsets. 0x09 and 0x08
            // carry the confirmed bit 0x08, 0x09 also carries test failed 0x01, and 0x24 carries
            // pending 0x04.
            mServer.Dtcs[0x123456] = 0x09;
            mServer.Dtcs[0xC10000] = 0x08;
            mServer.Dtcs[0x0A1B2C] = 0x24;
            mEcu = new UdsEcu(mBus, Req, Rsp, mServer);
            mUds = new UDSClient(mBus, Req, Rsp, p2Client: 1000, p3Client: 1000);
        }

        public void Dispose()
        {
            // The client and the ECU both run on mBus, so the bus is disposed last.
            mUds.Dispose();
            mEcu.Dispose();
            mBus.Dispose();
            try { Directory.Delete(mDir, true); } catch (IOException) { } // library still mapped
        }

        /// <summary>
        /// Builds the native seed-key library into this test's directory on each call; the caller
        /// disposes the returned wrapper.
        /// </summary>
        NativeSKDLL SeedKey() => new NativeSKDLL(SeedKeyLibrary.build(mDir));

        /// <summary>
        /// Gives n bytes of i * 7 for i counting from seed, cut to a byte, so Bytes(3, 1) is 7, 14,
        /// 21. Values wrap past 255: the last byte of Bytes(300, 3) is 302 * 7 mod 256 = 66.
        /// </summary>
        static byte[] Bytes(int n, int seed) => Enumerable.Range(seed, n).Select(i => (byte)(i * 7)).ToArray();

        /// <summary>
        /// Asserts that the switch succeeded, so a refused session stops the test at its start.
        /// </summary>
        void Session(DiagnosticSessionType type) => Assert.Equal(MsgState.Success, mUds.DiagnosticSessionControl(out _, type));

        [Fact]
        public void SessionDidsAndUnlock()
        {
            Assert.Equal(MsgState.Success, mUds.DiagnosticSessionControl(out RespSession session, DiagnosticSessionType.ExtendedDiagnostic));
            Assert.Equal(0, session.ErrorCode);
            // The session reply carries the server's timing: 50 for P2 and 5000 for the extended
            // P2.
            Assert.Equal(50, session.P2ServerMax);
            Assert.Equal(5000u, session.P2ExServerMax);
            // The client keeps track of the active session from the positive reply.
            Assert.Equal((byte)DiagnosticSessionType.ExtendedDiagnostic, mUds.CurrentDiagSession);

            // 20 byte response: first frame, flow control, consecutive frames
            Assert.Equal(MsgState.Success, mUds.ReadDataByIdentifier(out RespData vin, 0xF190));
            Assert.Equal(new byte[] { 0xF1, 0x90 }.Concat(VIN), vin.Data);

            using (var sk = SeedKey())
            {
                Assert.Equal(NativeSKDLL.DLLType.Seed | NativeSKDLL.DLLType.GenerateKey, sk.Type);
                Assert.Equal(0, mUds.unlock(1, sk));
            }
            Assert.True(mServer.Unlocked);

            // 43 byte request: the ECU's block size 4 makes the client wait for a second flow control
            byte[] value = Bytes(40, 1);
            // The request is 2E, the two DID bytes and 40 data bytes. Writing this DID is refused
            // while locked, as NegativeResponses shows with 0x33.
            Assert.Equal(MsgState.Success, mUds.WriteDataByIdentifier(out RespIdentfier written, 0xF18C, value));
            Assert.Equal(((byte)0, (ushort)0xF18C), (written.ErrorCode, written.Identifier));
            // Two DIDs in one read: the reply lists each DID followed by its data, in request
            // order.
            Assert.Equal(MsgState.Success, mUds.ReadDataByIdentifier(out RespData read, 0xF18C, 0x0100));
            Assert.Equal(new byte[] { 0xF1, 0x8C }.Concat(value).Concat(new byte[] { 0x01, 0x00, 0x12, 0x34 }), read.Data);
        }

        [Fact]
        public void MemoryAndRoutine()
        {
            byte[] data = Bytes(300, 3);
            var progress = new List<int>();
            // 300 bytes in blocks of 100 take three writes, reported as 33, 66 and 100 percent,
            // followed by one more report of 100.
            Assert.Equal(0, mUds.writeMemory(0x8010, data, 100, (s, e) => progress.Add(e.Percent)));
            Assert.Equal(data, mServer.Memory.Skip(0x10).Take(300));
            Assert.Equal(new[] { 33, 66, 100, 100 }, progress);

            Assert.Equal(0, mUds.readMemory(0x8010, 300, 100, out byte[] back));
            Assert.Equal(data, back);
            // Reading back in blocks of 100 takes three 0x23 requests, counted from the ECU's
            // request log.
            Assert.Equal(3, mEcu.Requests.Count(r => r[0] == 0x23));

            // address 2 bytes, size 1 byte: the echo is decoded by the format's nibbles
            Assert.Equal(MsgState.Success, mUds.WriteMemoryByAddress(out RespWriteMemoryByAddress wr, 0x8000, 2, new byte[] { 9, 8 }));
            Assert.Equal((0x8000ul, 2ul), (wr.MemoryAddress, wr.MemorySize));

            Assert.Equal(MsgState.Success, mUds.RoutineControl(out RespRoutineControl rc, RoutineControlType.StartRoutine, 0x0202,
                new byte[] { 0, 0, 0x80, 0x10, 0, 0, 0x01, 0x2C }));
            uint sum = (uint)data.Sum(b => b);
            Assert.Equal(((ushort)0x0202, (byte)0), (rc.RoutineIdentifier, rc.RoutineInfo));
            Assert.Equal(new[] { (byte)(sum >> 24), (byte)(sum >> 16), (byte)(sum >> 8), (byte)sum }, rc.RoutineStatusRecord);
        }

        [Fact]
        public void DownloadAndUpload()
        {
            // The programming session here, and the unlock after it, appear as the first three
            // requests in the sequence checked below.
            Session(DiagnosticSessionType.Programming);
            using (var sk = SeedKey())
                Assert.Equal(0, mUds.unlock(1, sk));

            byte[] image = Bytes(600, 5);
            int last = 0;
            // 600 bytes in 128-byte blocks make four full blocks and one of 88.
            Assert.Equal(0, mUds.download(0x8100, image, progressHandler: (s, e) => last = e.Percent));
            Assert.Equal(100, last);
            Assert.Equal(image, mServer.Memory.Skip(0x100).Take(600));
            // erase routine, request, 5 blocks of 128 bytes (block length 130), exit
            byte[] sids = mEcu.Requests.Select(r => r[0]).Where(sid => sid != 0x3E).ToArray(); // without tester present
            // The sequence reads: session 10, seed and key 27 27, erase routine 31, request
            // download 34, five transfers 36 and exit 37.
            Assert.Equal(new byte[] { 0x10, 0x27, 0x27, 0x31, 0x34, 0x36, 0x36, 0x36, 0x36, 0x36, 0x37 }, sids);

            Assert.Equal(0, mUds.upload(0x8100, 600, out byte[] uploaded));
            Assert.Equal(image, uploaded);

            // cancelled by the progress handler: 254, and the transfer is still closed
            Assert.Equal(254, mUds.download(0x8100, image, progressHandler: (s, e) => e.Cancel = true));
            // The last request other than tester present is the 0x37 transfer exit, sent despite
            // the cancel. The download that follows starts from a closed transfer.
            Assert.Equal(0x37, mEcu.Requests.Last(r => r[0] != 0x3E)[0]);
            Assert.Equal(0, mUds.download(0x8100, image));
        }

        [Fact]
        public void NegativeResponses()
        {
            // default session: security access not supported
            using (var sk = SeedKey())
                Assert.Equal(0x7F, mUds.unlock(1, sk));

            // The exchange succeeds although the reply is negative: ErrorCode 0x33 and ServiceID
            // name the rejected service, and the server's DID keeps its old value.
            Assert.Equal(MsgState.Success, mUds.WriteDataByIdentifier(out RespIdentfier w, 0xF18C, new byte[] { 1 }));
            Assert.Equal(0x33, w.ErrorCode);
            Assert.Equal(SID.WriteDataByIdentifier, w.ServiceID);
            Assert.Equal("securityAccessDenied", mUds.getNegResCode(w.ErrorCode));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, mServer.Dids[0xF18C]);

            Assert.Equal(MsgState.Success, mUds.ReadDataByIdentifier(out RespData r, 0xF191));
            Assert.Equal(0x31, r.ErrorCode);
            Assert.Null(r.Data);
            // readMemory returns the negative response code 0x31 as its result and hands back no
            // data.
            Assert.Equal(0x31, mUds.readMemory(0x9000, 4, 100, out byte[] none));
            Assert.Null(none);
            Assert.Equal(MsgState.Success, mUds.RequestTransferExit(out RespData exit));
            // A transfer exit with no transfer open is refused with 0x24.
            Assert.Equal(0x24, exit.ErrorCode);

            // caller texts replace the standard ones
            using (var own = new UDSClient(mBus, Req, Rsp, p2Client: 1000, errorCodes: new Dictionary<byte, string> { [0x31] = "no such DID" }))
                Assert.Equal("no such DID", own.getNegResCode(0x31));
        }

        [Fact]
        public void SilentEcu_TimesOut()
        {
            // No ECU listens on 0x7E1 and 0x7E9, so nothing ever answers; p2Client sets the wait
            // for a reply to 100 ms.
            using (var client = new UDSClient(mBus, 0x7E1, 0x7E9, p2Client: 100))
            {
                var sw = Stopwatch.StartNew();
                Assert.Equal(MsgState.ErrTimeout, client.TesterPresent(out RespSFBase resp));
                Assert.Null(resp);
                // a long request stops after the first frame when no flow control comes
                Assert.Equal(MsgState.ErrTimeout, client.WriteDataByIdentifier(out _, 0xF18C, Bytes(20, 0)));
                // Both calls wait before giving up, so together they take at least 150 ms; the
                // upper bound only guards against a hang.
                Assert.InRange(sw.ElapsedMilliseconds, 150, 5000);
            }
        }

        [Fact]
        public void DtcsAndControlServices()
        {
            // Only 0x09 and 0x08 carry the confirmed bit 0x08, so the count is 2; 0x24 does not
            // carry it.
            Assert.Equal(MsgState.Success, mUds.ReadDTCInformationCount(out RespDTCCount count, ReportDTCType.ReportNumberOfDTCByStatusMask, DTCStatusMaskType.ConfirmedDTC));
            Assert.Equal(((ushort)2, DTCFormatIdentifier.ISO14229_1), (count.Count, count.FormatIdentifier));

            Assert.Equal(MsgState.Success, mUds.ReadDTCInformationRecords(out RespDTCRecords recs, ReportDTCType.ReportDTCByStatusMask, DTCStatusMaskType.TestFailed | DTCStatusMaskType.PendingDTC));
            // The mask is test failed 0x01 or pending 0x04. 0x09 & 0x05 = 0x01 and 0x24 & 0x05 =
            // 0x04 match, while 0x08 does not. 0x0A1B2C comes first.
            Assert.Equal(new[] { (0x0A1B2Cu, (DTCStatusMaskType)0x24), (0x123456u, (DTCStatusMaskType)0x09) }, recs.DTCs.Select(d => (d.DTC, d.StatusOfDTC)));

            Assert.Equal(MsgState.Success, mUds.ClearDiagnosticInformation(out RespBase clear, 0x123456));
            Assert.Equal(0, clear.ErrorCode);
            // The first clear removes one DTC; the second, with no group given, clears the rest.
            Assert.Equal(MsgState.Success, mUds.ClearDiagnosticInformation(out clear));
            Assert.Empty(mServer.Dtcs);

            Assert.Equal(MsgState.Success, mUds.ControlDTCSetting(out RespControlDTCSetting dtcSetting, DTCSettingType.Off));
            Assert.Equal(DTCSettingType.Off, dtcSetting.Type);
            Assert.False(mServer.DTCSettingOn);
            Assert.Equal(MsgState.Success, mUds.CommunicationControl(out _, CommunicationControlType.disableRxANDTx, 1, 0));
            // disableRxANDTx reaches the server as control type 3.
            Assert.Equal(3, mServer.CommunicationControl);

            Session(DiagnosticSessionType.ExtendedDiagnostic);
            Assert.Equal(MsgState.Success, mUds.EcuReset(out RespReset reset, ResetType.SoftReset));
            Assert.Equal(ResetType.SoftReset, (ResetType)reset.SubFunction);
            // After the reset the ECU is back in the default session, and the client's tracked
            // session follows.
            Assert.Equal((byte)DiagnosticSessionType.Default, mUds.CurrentDiagSession);

            // suppressed positive response: the sub function carries bit 7 and no answer is awaited
            Assert.Equal(MsgState.Success, mUds.TesterPresent(out RespSFBase tp, awaitResponse: false));
            Assert.Null(tp);
            var sw = Stopwatch.StartNew();
            // The request is sent without waiting for a reply, so the test polls the ECU's log for
            // up to 3 s until a 3E request arrives.
            while (mEcu.Requests.Last()[0] != 0x3E && sw.ElapsedMilliseconds < 3000)
                Thread.Sleep(10);
            Assert.Equal(new byte[] { 0x3E, 0x80 }, mEcu.Requests.Last());
        }

        [Fact]
        public void SuppressedPositiveResponse_SessionFollows()
        {
            Session(DiagnosticSessionType.ExtendedDiagnostic);
            // 11 81 and 10 83: no reply, the client follows the ECU's session all the same
            Assert.Equal(MsgState.Success, mUds.EcuReset(out _, ResetType.HardReset, awaitResponse: false));
            Assert.Equal((byte)DiagnosticSessionType.Default, mUds.CurrentDiagSession);
            Assert.Equal(MsgState.Success, mUds.DiagnosticSessionControl(out _, DiagnosticSessionType.ExtendedDiagnostic, awaitResponse: false));
            Assert.Equal((byte)DiagnosticSessionType.ExtendedDiagnostic, mUds.CurrentDiagSession);
        }

        [Fact]
        public void PolledIdentifier_DecodedFromOdxRecord()
        {
            // A 16-bit unsigned coded type. cc turns it into 8 bits for position 0 by replacing
            // "16<" with "8<".
            const string std16 = "<DIAG-CODED-TYPE xsi:type='STANDARD-LENGTH-TYPE' BASE-DATA-TYPE='A_UINT32'><BIT-LENGTH>16</BIT-LENGTH></DIAG-CODED-TYPE>";
            // Builds a constant parameter from a byte position and a value: position 0 holds the
            // one-byte service ID, position 1 the two-byte DID 0x100.
            Func<int, int, string> cc = (pos, v) => $"<PARAM xsi:type='CODED-CONST'><SHORT-NAME>C{pos}</SHORT-NAME><BYTE-POSITION>{pos}</BYTE-POSITION><CODED-VALUE>{v}</CODED-VALUE>" +
                (pos == 0 ? std16.Replace("16<", "8<") : std16) + "</PARAM>";
            // One base variant with one service: request 22 01 00 and positive response 62 01 00.
            // The response is followed by the 16-bit Speed at byte 3, passed through unchanged by
            // IDENTICAL.
            string odx = "<ODX MODEL-VERSION='2.2.0' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'><DIAG-LAYER-CONTAINER ID='C'><SHORT-NAME>C</SHORT-NAME>" +
                "<BASE-VARIANTS><BASE-VARIANT ID='BV'><SHORT-NAME>ECU</SHORT-NAME><DIAG-DATA-DICTIONARY-SPEC><DATA-OBJECT-PROPS><DATA-OBJECT-PROP ID='D16'><SHORT-NAME>D16</SHORT-NAME>" +
                "<COMPU-METHOD><CATEGORY>IDENTICAL</CATEGORY></COMPU-METHOD>" + std16 + "<PHYSICAL-TYPE BASE-DATA-TYPE='A_UINT32'/></DATA-OBJECT-PROP></DATA-OBJECT-PROPS></DIAG-DATA-DICTIONARY-SPEC>" +
                "<DIAG-COMMS><DIAG-SERVICE ID='DS'><SHORT-NAME>Speed</SHORT-NAME><REQUEST-REF ID-REF='RQ'/><POS-RESPONSE-REFS><POS-RESPONSE-REF ID-REF='PR'/></POS-RESPONSE-REFS></DIAG-SERVICE></DIAG-COMMS>" +
                "<REQUESTS><REQUEST ID='RQ'><SHORT-NAME>RQ</SHORT-NAME><PARAMS>" + cc(0, 0x22) + cc(1, 0x100) + "</PARAMS></REQUEST></REQUESTS>" +
                "<POS-RESPONSES><POS-RESPONSE ID='PR'><SHORT-NAME>PR</SHORT-NAME><PARAMS>" + cc(0, 0x62) + cc(1, 0x100) +
                "<PARAM xsi:type='VALUE'><SHORT-NAME>Speed</SHORT-NAME><BYTE-POSITION>3</BYTE-POSITION><DOP-REF ID-REF='D16'/></PARAM></PARAMS></POS-RESPONSE></POS-RESPONSES>" +
                "</BASE-VARIANT></BASE-VARIANTS></DIAG-LAYER-CONTAINER></ODX>";
            // The service is looked up by service ID 0x22 and DID 0x100, and it must hold exactly
            // one identifier record.
            var record = ODXFile.open(new MemoryStream(Encoding.UTF8.GetBytes(odx))).ODX.getService(0x22, (ushort)0x100).Identifiers.Single();

            var speed = record.ResponseParamInfo.Single(p => p.Name == "Speed");
            var sw = Stopwatch.StartNew();
            // Adding the record starts repeated reads in the background; Speed stays null until
            // the first reply is decoded.
            mUds.addIdentifier(record, 20);
            while (speed.Value == null && sw.ElapsedMilliseconds < 3000)
                Thread.Sleep(10);
            // The reply 62 01 00 12 34 gives Speed 0x1234 = 4660 from its last two bytes.
            Assert.Equal((double)0x1234, speed.Value);
            Assert.Equal(new byte[] { 0x01, 0x00, 0x12, 0x34 }, mUds.getResponse(0x100).LastResponse.Data);

            // Changing the server's DID shows that the reads continue: a later reply turns Speed
            // into 7.
            mServer.Dids[0x0100] = new byte[] { 0x00, 0x07 };
            while (!Equals(speed.Value, 7d) && sw.ElapsedMilliseconds < 3000)
                Thread.Sleep(10);
            Assert.Equal(7d, speed.Value);
            mUds.removeIdentifier(record);
            Assert.Null(mUds.getResponse(0x100));
        }

        [Fact]
        public void FrameLog_RecordsRequestAndResponse()
        {
            Assert.Equal(MsgState.Success, mUds.ReadDataByIdentifier(out _, 0xF190));

            // The frame log is a process-wide singleton, so frames are filtered to this ECU's IDs
            // and the last request and reply are taken.
            var frames = UDSFrameQueue.Instance.getFrames().Where(f => f.ID == Req || f.ID == Rsp).ToArray();
            var req = frames.Last(f => f.IsMasterFrame);
            var rsp = frames.Last(f => !f.IsMasterFrame);
            Assert.Equal((Req, SID.ReadDataByIdentifier, "22 F1 90"), (req.ID, req.Service, req.getDataStr()));
            // The logged response length is 20: 62, F1 90 and the 17-byte VIN.
            Assert.Equal((Rsp, SID.ReadDataByIdentifier, 20u), (rsp.ID, rsp.Service, rsp.Len));
            Assert.True(req.Time <= rsp.Time);

            string[] csv = File.ReadAllLines(UDSFrameQueue.Instance.saveCSV(mDir));
            Assert.Equal(UDSFrameQueue.Instance.LogFileCSVHeader, csv[0]);
            // 0x54 is the VIN's first character 'T'. The last column prints printable bytes as
            // text and others as dots: 62 shows as 'b', while F1 and 90 show as dots.
            Assert.Contains(csv, l => l.Contains("\"<- 0x7E8\";20;\"ReadDataByIdentifier\";;\"62 F1 90 54") && l.EndsWith("\"b..TESTVIN0000000001\""));
        }

        [Fact]
        public void CanFD_UsesLongFrames()
        {
            // Both ends use the same identifiers with bit 31 set and CAN FD on. This second ECU
            // shares mServer, so the write lands in the memory checked below.
            var ecu = new UdsEcu(mBus, 0x18DA10F1u | 0x80000000, 0x18DAF110u | 0x80000000, mServer, canFD: true);
            using (var fd = new UDSClient(mBus, 0x18DA10F1u | 0x80000000, 0x18DAF110u | 0x80000000, useCANFD: true, p2Client: 1000))
            {
                Assert.Equal(MsgState.Success, fd.ReadDataByIdentifier(out RespData vin, 0xF190));
                Assert.Equal(new byte[] { 0xF1, 0x90 }.Concat(VIN), vin.Data);
                Assert.Equal(0, fd.writeMemory(0x8000, Bytes(200, 1), 200));
                Assert.Equal(Bytes(200, 1), mServer.Memory.Take(200));
            }
            // Only the extra ECU is disposed here; the instance's own ECU and bus go in Dispose.
            ecu.Dispose();
        }
    }
}
