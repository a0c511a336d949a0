using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using bravelia.ASAP2;
using bravelia.ASAP2.XCP;
using bravelia.Comm;
using bravelia.Comm.CAN;
using bravelia.Comm.XCP;
using bravelia.Stubs;
using Xunit;

namespace bravelia.Tests
{
    /// <summary>
    /// The USB test sets the process environment for the device stand-in, which other threads
    /// read (e.g. when starting gcc), so these tests run apart from the parallel classes.
    /// </summary>
    [CollectionDefinition(nameof(XcpTransportTests), DisableParallelization = true)]
    public class XcpTransportCollection { }

    /// <summary>
    /// XCP on CAN (FD), on SxI and on USB against the XCP slave stand-in: connect, read and write memory,
    /// one DAQ measurement.
    /// </summary>
    [Collection(nameof(XcpTransportTests))]
    public class XcpTransportTests
    {
        /// <summary>
        /// newSlave puts the slave's calibration region (0x400 bytes) at CalBase and its RAM (0x100
        /// bytes) at RamBase. The ECU_ADDRESSes of mByte (0x20000) and mLong (0x20010) fall inside
        /// that RAM.
        /// </summary>
        private const uint CalBase = 0x10000, RamBase = 0x20000;

        /// <summary>
        /// COEFFS_LINEAR 0.5 -10 gives physical = 0.5 * raw - 10, which yields the 490 and 990
        /// expected in runJobs. The general PROTOCOL_LAYER allows 8 byte CTO/DTO and the CAN one
        /// allows 64, which is the pairing newSlave's callers follow.
        /// </summary>
        private const string A2L = @"ASAP2_VERSION 1 71
/begin PROJECT P """"
/begin MODULE M """"
/begin COMPU_METHOD Lin """" LINEAR ""%6.2"" """" COEFFS_LINEAR 0.5 -10 /end COMPU_METHOD
/begin MEASUREMENT mByte """" UBYTE NO_COMPU_METHOD 0 0 0 255 ECU_ADDRESS 0x20000 /end MEASUREMENT
/begin MEASUREMENT mLong """" ULONG Lin 0 0 -10 1e9 ECU_ADDRESS 0x20010 /end MEASUREMENT
/begin IF_DATA XCP
  /begin PROTOCOL_LAYER 0x0100 300 300 0 0 0 0 0 8 8 BYTE_ORDER_MSB_LAST ADDRESS_GRANULARITY_BYTE /end PROTOCOL_LAYER
  /begin DAQ DYNAMIC 1 1 0 OPTIMISATION_TYPE_DEFAULT ADDRESS_EXTENSION_FREE IDENTIFICATION_FIELD_TYPE_ABSOLUTE
    GRANULARITY_ODT_ENTRY_SIZE_DAQ_BYTE 8 NO_OVERLOAD_INDICATION
    /begin EVENT ""10ms"" ""10ms"" 0 DAQ 1 10 6 0 /end EVENT
  /end DAQ
  /begin XCP_ON_CAN 0x0100 CAN_ID_MASTER 0x7E0 CAN_ID_SLAVE 0x7E1 BAUDRATE 500000
    /begin DAQ_LIST_CAN_ID 0 FIXED 0x7E2 /end DAQ_LIST_CAN_ID
    /begin CAN_FD MAX_DLC 64 CAN_FD_DATA_TRANSFER_BAUDRATE 2000000 MAX_DLC_REQUIRED /end CAN_FD
    /begin PROTOCOL_LAYER 0x0100 300 300 0 0 0 0 0 64 64 BYTE_ORDER_MSB_LAST ADDRESS_GRANULARITY_BYTE /end PROTOCOL_LAYER
  /end XCP_ON_CAN
  /begin XCP_ON_SxI 0x0100 115200 HEADER_LEN_CTR_WORD CHECKSUM_BYTE
    /begin FRAMING 0x01 0x00 /end FRAMING
  /end XCP_ON_SxI
  /begin XCP_ON_USB 0x0100 0x1234 0x5678 0 HEADER_LEN_CTR_WORD
    /begin OUT_EP_CMD_STIM 0x01 BULK_TRANSFER 0x40 0 MESSAGE_PACKING_SINGLE ALIGNMENT_8_BIT /end OUT_EP_CMD_STIM
    /begin IN_EP_RESERR_DAQ_EVSERV 0x81 BULK_TRANSFER 0x40 0 MESSAGE_PACKING_SINGLE ALIGNMENT_8_BIT /end IN_EP_RESERR_DAQ_EVSERV
  /end XCP_ON_USB
/end IF_DATA
/end MODULE
/end PROJECT
";

        /// <summary>
        /// The parser takes a file path, so the text goes through a uniquely named temp file. The
        /// finally block deletes that file even when parsing throws.
        /// </summary>
        private static readonly Lazy<A2LPROJECT> mProject = new Lazy<A2LPROJECT>(() =>
        {
            string path = Path.Combine(Path.GetTempPath(), "xcpt_" + Guid.NewGuid().ToString("N") + ".a2l");
            File.WriteAllText(path, A2L);
            try
            {
                var parser = new A2LParser();
                parser.parse(path);
                return parser.Project;
            }
            finally { File.Delete(path); }
        });

        /// <summary>
        /// Single throws unless the module holds exactly one interface of type T. The A2L has one
        /// each for CAN, SxI and USB.
        /// </summary>
        private static T medium<T>() where T : A2LXCP_MEDIA => mProject.Value.getNode<A2LMODULE>(false).getXCPInterfaces().OfType<T>().Single();

        /// <summary>
        /// maxCto and maxDto must match the PROTOCOL_LAYER the master reads for that transport: 64
        /// for CAN FD, 8 for SxI and USB.
        /// </summary>
        private static XcpSlave newSlave(byte maxCto, ushort maxDto) => new XcpSlave(CalBase, 0x400, RamBase, 0x100) { MaxCto = maxCto, MaxDto = maxDto };

        /// <summary>
        /// Connect, write and read back 100 bytes (several packets), measure two values and see a
        /// change of the slave's memory arrive, stop, disconnect.
        /// </summary>
        private static void runJobs(XCPMaster master, XcpSlave slave)
        {
            // Each test builds the master with ConnectBehaviourType.Manual, so the connection is
            // opened here explicitly.
            Assert.True(master.internalConnect());
            Assert.True(master.Connected);

            // holds 0x00 and 0x01, the ESC and SYNC bytes of the SxI framing
            byte[] data = Enumerable.Range(0, 100).Select(x => (byte)(x * 7 + 1)).ToArray();
            // 100 bytes is more than one 8 or 64 byte packet allows, so both the write and the
            // read below are split into several transfers.
            Assert.True(master.writeSync(0, RamBase + 0x40, data));
            Assert.Equal(data, slave.Ram.Skip(0x40).Take(100));
            // These two bytes start right after the written block (0x40 + 100 = 0xA4). Reading 102
            // bytes therefore also covers memory the master never wrote.
            slave.write(RamBase + 0xA4, new byte[] { 0x5A, 0xA5 });
            Assert.True(master.readSync(102, 0, RamBase + 0x40, out byte[] read));
            Assert.Equal(data.Concat(new byte[] { 0x5A, 0xA5 }), read);

            // Both are looked up by name in the shared parsed project.
            A2LMEASUREMENT mByte = mProject.Value.MeasDict["mByte"], mLong = mProject.Value.MeasDict["mLong"];
            int samples = 0;
            // The handler may run on a receive thread, so the count is kept with Interlocked.
            master.OnValuesReceived += (s, e) => Interlocked.Increment(ref samples);
            // The raw values are set before DAQ starts so the first samples are known. mByte has
            // no conversion, so its raw 42 is checked directly; mLong raw 1000 gives 0.5 * 1000 -
            // 10 = 490.
            slave.write(RamBase, new byte[] { 42 });
            slave.write(RamBase + 0x10, BitConverter.GetBytes(1000u));
            master.configureMeasurements(new[] { new DAQMeasurement(mByte), new DAQMeasurement(mLong) });
            Assert.True(master.startMeasurements(false));
            Assert.True(waitFor(() => master.getDAQPhysValue(mLong, out double v) && v == 490));
            Assert.True(master.getDAQRawValue(mByte, out double raw) && raw == 42);
            // Changing the slave's memory while DAQ runs must show up as 0.5 * 2000 - 10 = 990.
            slave.write(RamBase + 0x10, BitConverter.GetBytes(2000u));
            Assert.True(waitFor(() => master.getDAQPhysValue(mLong, out double v) && v == 990));
            Assert.True(master.stopMeasurements(false));
            // If DAQ kept running after the stop, the count would grow during the 60 ms pause.
            int stopped = Volatile.Read(ref samples);
            Thread.Sleep(60);
            Assert.Equal(stopped, Volatile.Read(ref samples));

            Assert.True(master.Disconnect());
            // Disconnecting the master must also leave the slave disconnected.
            Assert.False(slave.Connected);
        }

        /// <summary>
        /// Polls the condition every 5 ms and returns false once the deadline passes. The condition
        /// is checked at least once, even with a zero timeout.
        /// </summary>
        private static bool waitFor(Func<bool> condition, int timeoutMs = 3000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                    return false;
                Thread.Sleep(5);
            }
            return true;
        }

        [Fact]
        public void CanFDConnectReadWriteDaq()
        {
            var can = medium<A2LXCP_ON_CAN>();
            can.getSettings(out var pl, out var chk, out var pag, out var daq, out var pgm);
            using (var bus = new LoopbackCANProvider())
            using (var slave = new XcpSlaveOnCAN(newSlave(64, 64), bus, can))
            {
                // MAX_DLC_REQUIRED: every command frame has MAX_DLC bytes
                var cmdLengths = new List<int>();
                // Records the data length of every frame sent on CAN_ID_MASTER. The lock is needed
                // because the callback may run on another thread.
                bus.registerClient(0x7E0, (s, e) => { lock (cmdLengths) cmdLengths.Add(e.Frame.Data.Length); });
                // The master is disposed before the check below, so no more command frames arrive
                // while it runs.
                using (var master = new XCPMaster(ConnectBehaviourType.Manual, can, bus, pl, chk, pag, daq, pgm))
                    runJobs(master, slave.Slave);
                // Assert.All also passes on an empty list, so this check depends on runJobs having
                // sent commands.
                lock (cmdLengths)
                    Assert.All(cmdLengths, x => Assert.Equal(64, x));
            }
        }

        [Fact]
        public void CanGetDAQIDInTheSlavesByteOrder()
        {
            var can = medium<A2LXCP_ON_CAN>();
            can.getSettings(out var pl, out var chk, out var pag, out var daq, out var pgm);
            var slaveBE = newSlave(64, 64);
            // Because the slave reports big-endian, the master must send the 16-bit DAQ list
            // number high byte first.
            slaveBE.BigEndian = true;
            using (var bus = new LoopbackCANProvider())
            using (var slave = new XcpSlaveOnCAN(slaveBE, bus, can))
            using (var master = new XCPMaster(ConnectBehaviourType.Manual, can, bus, pl, chk, pag, daq, pgm))
            {
                var cmds = new List<byte[]>();
                bus.registerClient(0x7E0, (s, e) => { lock (cmds) cmds.Add(e.Frame.Data); });
                Assert.True(master.internalConnect());
                // The outputs are discarded. Only the bytes of the command frame are checked.
                master.GetDAQID(0x0102, out _, out _);
                lock (cmds)
                    Assert.Equal(new byte[] { 0xF2, 0xFE, 0x01, 0x02 }, cmds.Last().Take(4)); // TRANSPORT_LAYER_CMD GET_DAQ_ID, list 0x0102 big-endian
            }
        }

        /// <summary>
        /// With the A2L's LEN/CTR words and with a one byte LEN and CTR.
        /// </summary>
        [Theory]
        [InlineData(XCP_HEADER_LEN.CTR_WORD)]
        [InlineData(XCP_HEADER_LEN.CTR_BYTE)]
        public void SxIConnectReadWriteDaq(XCP_HEADER_LEN header)
        {
            // A new A2LXCP_ON_SxI is built from the parsed one and its HeaderLen is set there. The
            // object held by the shared project is left unchanged, so other tests still see the
            // A2L's CTR_WORD.
            var sxi = new A2LXCP_ON_SxI(medium<A2LXCP_ON_SxI>()) { HeaderLen = header };
            sxi.getSettings(out var pl, out var chk, out var pag, out var daq, out var pgm);
            using (var port = new SxIProviderStub("COM9", sxi, newSlave(8, 8)))
            using (var master = new XCPMaster(ConnectBehaviourType.Manual, sxi, port, pl, chk, pag, daq, pgm))
                runJobs(master, port.Slave);
        }

        /// <summary>
        /// XCP on USB: the device stand-in (usbxcp.c, loaded in place of libusb-1.0) carries the
        /// bulk transfers to the slave on UDP.
        /// </summary>
        [Fact]
        public void UsbConnectReadWriteDaq()
        {
            var usb = medium<A2LXCP_ON_USB>();
            usb.getSettings(out var pl, out var chk, out var pag, out var daq, out var pgm);
            // Builds usbxcp.c under the name libusb-1.0.so.0 in the directory of the XCPMaster
            // assembly.
            SeedKeyLibrary.compile(Path.GetDirectoryName(typeof(XCPMaster).Assembly.Location), "usbxcp.c", "libusb-1.0.so.0");
            using (var slave = new XcpSlaveUdp(newSlave(8, 8)))
            {
                // The variable is process-wide, which is why this class runs apart from parallel
                // classes. With the A2L's IDs it reads "1234:5678:" followed by the slave's UDP
                // port.
                Environment.SetEnvironmentVariable("XCP_USB_STUB", $"{usb.VendorId:X}:{usb.ProductId:X}:{slave.Port}");
                using (var master = new XCPMaster(ConnectBehaviourType.Manual, usb, pl, chk, pag, daq, pgm))
                    runJobs(master, slave.Slave);
            }
        }

        /// <summary>
        /// With 32 bit alignment (an XCP on USB endpoint) each frame is followed by the fill bytes
        /// up to the next multiple of four, and the frames after it come out whole.
        /// </summary>
        [Fact]
        public void AlignedFramesSkipTheirFillBytes()
        {
            // Each frame has a 2-byte little-endian LEN and a 2-byte CTR, then its data, then fill
            // bytes up to a multiple of four. Frame one is 02 00 | 00 00 | FF 01 plus 2 fill
            // bytes. Frame two is 03 00 | 01 00 | FF 02 03 plus 1 fill byte. Frame three is 01 00
            // | 02 00 | FF plus 3 fill bytes. That makes 24 bytes in total.
            var buffer = new XCPReceiveBuffer(XCP_HEADER_LEN.CTR_WORD, XCP_ALIGNMENT._32_BIT);
            var data = new byte[] { 2, 0, 0, 0, 0xFF, 1, 0, 0, 3, 0, 1, 0, 0xFF, 2, 3, 0, 1, 0, 2, 0, 0xFF, 0, 0, 0 };
            var frames = new List<XCPFrame>();
            // The data is passed only on the first call. Later calls pass null to take the frames
            // already buffered, and the loop ends when getFrameFromData returns false.
            while (buffer.getFrameFromData(XCPType.USB, "usb", frames.Count == 0 ? data : null, out XCPFrame frame))
                frames.Add(frame);
            Assert.Equal(new[] { "0:FF-01", "1:FF-02-03", "2:FF" }, frames.Select(f => f.Ctr + ":" + BitConverter.ToString(f.Data)));
        }

        /// <summary>
        /// A response with a wrong checksum is dropped: the command times out, and the next
        /// framed response (after a fresh SYNC) is taken again.
        /// </summary>
        [Fact]
        public void SxIFrameWithWrongChecksumIsDropped()
        {
            var sxi = medium<A2LXCP_ON_SxI>();
            sxi.getSettings(out var pl, out var chk, out var pag, out var daq, out var pgm);
            using (var port = new SxIProviderStub("COM9", sxi, newSlave(8, 8)))
            using (var master = new XCPMaster(ConnectBehaviourType.Manual, sxi, port, pl, chk, pag, daq, pgm))
            {
                Assert.True(master.internalConnect());
                port.Slave.write(RamBase, new byte[] { 1, 2, 3, 4 });
                // Only the next response is corrupted: the first read must fail by timeout, and
                // the repeated read must return the real memory.
                port.CorruptNextChecksum = true;
                Assert.False(master.readSync(4, 0, RamBase, out _));
                Assert.True(master.readSync(4, 0, RamBase, out byte[] read));
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, read);
            }
        }
    }
}
