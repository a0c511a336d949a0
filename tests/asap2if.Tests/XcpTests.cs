/*
 * Drives an XCP master against an in-process XCP slave reached over UDP or TCP on the loopback
 * address, configured from an A2L text written to a temp folder and parsed for each test. start
 * builds the slave with a patterned flash page, its transport and the A2L, then creates the master
 * from the module's IF_DATA settings. Tests then connect and cover memory transfers, checksum and
 * EPK, page switching, seed and key, flash programming, characteristics, the frame log, errors,
 * timeouts and DAQ. Per-test fields hold slave, transport, master and project. The singleton
 * XCPFrameQueue and Settings.Default are shared and are cleared or reset by the tests that use
 * them.
 */
using bravelia.ASAP2;
using bravelia.ASAP2.Properties;
using bravelia.ASAP2.XCP;
using bravelia.Comm;
using bravelia.Comm.XCP;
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

// the loopback stand-ins answer in time only when the test classes run one after another, not side by side
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace bravelia.Tests
{
    public class XcpTests : IDisposable
    {
        /// <summary>
        /// Cal is the calibration segment of 0x400 bytes from the A2L's MEMORY_SEGMENT, and Ram the
        /// area at 0x8000 where the measurements speed (0x8000) and temp (0x8010) live. EpkAddr
        /// lies inside the segment, which ADDR_EPK 0x800013E0 reaches through ADDRESS_MAPPING
        /// 0x80001000 -&gt; 0x1000.
        /// </summary>
        const uint Cal = 0x1000, Ram = 0x8000, EpkAddr = 0x13E0;
        const string Epk = "XCPSIM_EPK_1.0";
        const string A2L = @"ASAP2_VERSION 1 71
/begin PROJECT P """"
/begin MODULE M """"
/begin MOD_PAR """" EPK """ + Epk + @""" ADDR_EPK 0x800013E0
  /begin MEMORY_SEGMENT Cal """" DATA FLASH INTERN 0x1000 0x400 -1 -1 -1 -1 -1
    /begin IF_DATA XCP
      /begin SEGMENT 0 2 0 0 0
        /begin CHECKSUM XCP_ADD_44 MAX_BLOCK_SIZE 0xFFFF /end CHECKSUM
        /begin PAGE 0 ECU_ACCESS_WITH_XCP_ONLY XCP_READ_ACCESS_WITH_ECU_ONLY XCP_WRITE_ACCESS_NOT_ALLOWED /end PAGE
        /begin PAGE 1 ECU_ACCESS_WITH_XCP_ONLY XCP_READ_ACCESS_WITH_ECU_ONLY XCP_WRITE_ACCESS_WITH_ECU_ONLY /end PAGE
        /begin ADDRESS_MAPPING 0x80001000 0x1000 0x400 /end ADDRESS_MAPPING
      /end SEGMENT
    /end IF_DATA
  /end MEMORY_SEGMENT
/end MOD_PAR
/begin COMPU_METHOD CM_half """" LINEAR ""%6.1"" """" COEFFS_LINEAR 0.5 0 /end COMPU_METHOD
/begin RECORD_LAYOUT RL_SWORD FNC_VALUES 1 SWORD COLUMN_DIR DIRECT /end RECORD_LAYOUT
/begin RECORD_LAYOUT RL_AXIS AXIS_PTS_X 1 UBYTE INDEX_INCR DIRECT /end RECORD_LAYOUT
/begin MEASUREMENT speed """" UWORD CM_half 0 0 0 1000 ECU_ADDRESS 0x8000 /end MEASUREMENT
/begin MEASUREMENT temp """" ULONG NO_COMPU_METHOD 0 0 0 4000000000 ECU_ADDRESS 0x8010 /end MEASUREMENT
/begin CHARACTERISTIC curve """" CURVE 0x1100 RL_SWORD 0 NO_COMPU_METHOD -32768 32767
  /begin AXIS_DESCR COM_AXIS speed NO_COMPU_METHOD 4 0 255 AXIS_PTS_REF axis /end AXIS_DESCR
  MAX_REFRESH 3 10
/end CHARACTERISTIC
/begin AXIS_PTS axis """" 0x1200 speed RL_AXIS 0 NO_COMPU_METHOD 4 0 255 /end AXIS_PTS
/begin IF_DATA XCP
  /begin PROTOCOL_LAYER 0x0100 300 300 0 0 0 0 0 255 1024 BYTE_ORDER_MSB_LAST ADDRESS_GRANULARITY_BYTE
    OPTIONAL_CMD SHORT_UPLOAD OPTIONAL_CMD SHORT_DOWNLOAD OPTIONAL_CMD GET_COMM_MODE_INFO OPTIONAL_CMD DOWNLOAD_NEXT
    OPTIONAL_CMD PROGRAM_MAX OPTIONAL_CMD WRITE_DAQ_MULTIPLE OPTIONAL_CMD GET_SEED OPTIONAL_CMD UNLOCK
  /end PROTOCOL_LAYER
  /begin DAQ DYNAMIC 8 2 0 OPTIMISATION_TYPE_DEFAULT ADDRESS_EXTENSION_FREE IDENTIFICATION_FIELD_TYPE_@ID
    GRANULARITY_ODT_ENTRY_SIZE_DAQ_BYTE @SIZE NO_OVERLOAD_INDICATION PRESCALER_SUPPORTED
    /begin TIMESTAMP_SUPPORTED 1 SIZE_DWORD UNIT_1US /end TIMESTAMP_SUPPORTED
    /begin EVENT ""10ms"" ""10ms"" 0 DAQ 1 10 6 0 /end EVENT
    /begin EVENT ""20ms"" ""20ms"" 1 DAQ 1 20 6 0 /end EVENT
  /end DAQ
  /begin PAG 1 /end PAG
  /begin PGM PGM_MODE_ABSOLUTE 1 0 /end PGM
  /begin XCP_ON_UDP_IP 0x0100 5555 ADDRESS ""127.0.0.1"" /end XCP_ON_UDP_IP
/end IF_DATA
/end MODULE
/end PROJECT
";
        /// <summary>
        /// Unique per instance; it holds the written A2L, the built seed and key library and the
        /// CSV log.
        /// </summary>
        readonly string mDir = Path.Combine(Path.GetTempPath(), "xcptest_" + Guid.NewGuid().ToString("N"));
        XcpSlave mSlave;
        XcpSlaveEthernet mTransport;
        XCPMaster mMaster;
        A2LPROJECT mProject;

        public XcpTests() => Directory.CreateDirectory(mDir);

        public void Dispose()
        {
            mMaster?.Dispose();
            mTransport?.Dispose();
            // The master goes first so it stops talking to the transport before that transport is
            // disposed.
            try { Directory.Delete(mDir, true); } catch (IOException) { } // library still mapped
        }

        /// <summary>
        /// The project has one module, and start, epkCheck and getXCPSettings all read from it.
        /// </summary>
        A2LMODULE Module => mProject.getNode<A2LMODULE>(false);

        /// <summary>
        /// Slave with a flash page pattern (EPK included) copied to the RAM page, on UDP or TCP, and
        /// a master with the A2L's settings.
        /// </summary>
        XCPMaster start(XCPType type = XCPType.UDP, Action<XcpSlave> setup = null, ConnectBehaviourType behaviour = ConnectBehaviourType.Manual, string idField = "ABSOLUTE")
        {
            // Two calibration pages of 0x400 bytes at Cal, with page 0 read as flash and page 1 as
            // RAM in the tests, and 0x100 bytes at Ram.
            mSlave = new XcpSlave(Cal, 0x400, Ram, 0x100);
            // Pattern i * 7 + 3 (0x03, 0x0A, 0x11, ...) so copies and reads that go wrong show up
            // as mismatches.
            for (int i = 0; i < 0x400; i++)
                mSlave.CalPages[0][i] = (byte)(i * 7 + 3);
            // The EPK sits at offset 0x3E0 of the flash page, where epkCheck expects it.
            Encoding.ASCII.GetBytes(Epk).CopyTo(mSlave.CalPages[0], (int)(EpkAddr - Cal));
            mSlave.restart();
            // setup runs before the A2L is written, so a changed MaxOdtEntrySize reaches @SIZE and
            // master and slave agree.
            setup?.Invoke(mSlave);
            mTransport = type == XCPType.UDP ? new XcpSlaveUdp(mSlave) : (XcpSlaveEthernet)new XcpSlaveTcp(mSlave);

            string path = Path.Combine(mDir, "xcp.a2l");
            // @ID sets the DAQ identification field type and @SIZE the maximum ODT entry size.
            File.WriteAllText(path, A2L.Replace("@ID", idField).Replace("@SIZE", mSlave.MaxOdtEntrySize.ToString()));
            var parser = new A2LParser();
            Assert.True(parser.parse(path));
            mProject = parser.Project;
            var media = new List<A2LXCP_MEDIA>();
            // Collects transport media and the protocol layer, checksum, PAG, DAQ and PGM settings
            // from the module's XCP IF_DATA; these are what the master is built with.
            Assert.True(Module.getXCPSettings(ref media, out var layer, out var checksum, out var pag, out var daq, out var pgm));
            // The port comes from the transport, which picked a free one, so parallel test
            // processes do not clash.
            mMaster = new XCPMaster(behaviour, type, "127.0.0.1", mTransport.Port, layer, checksum, pag, daq, pgm);
            return mMaster;
        }

        /// <summary>
        /// Polls every 10 ms and fails the test with "timed out" once ms elapse, 5 s by default.
        /// </summary>
        static void waitFor(Func<bool> condition, int ms = 5000)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(sw.ElapsedMilliseconds < ms, "timed out");
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Address is made relative to Cal, so only addresses inside the calibration segment work
        /// here.
        /// </summary>
        byte[] slaveBytes(int page, uint address, int len) => mSlave.CalPages[page].Skip((int)(address - Cal)).Take(len).ToArray();

        [Fact]
        public void ConnectAutomaticReconnectAndDisconnect()
        {
            var states = new List<bool>();
            var master = start(behaviour: ConnectBehaviourType.Automatic);
            // The event fires on the master's kernel thread, so the list is locked against the
            // polling below.
            master.ConnectionStateChanged += (s, e) => { lock (states) states.Add(master.Connected); };
            waitFor(() => master.Connected);
            Assert.True(mSlave.Connected);
            // MAX_CTO is taken from the slave's connect response.
            Assert.Equal(64, master.MaxCTO);

            // the slave restarts: the kernel sees no status answer and connects again
            mSlave.restart();
            // Skips the leading true entries, then the false ones; any true left means a drop and
            // a later reconnect.
            waitFor(() => { lock (states) return states.SkipWhile(x => x).SkipWhile(x => !x).Any(); }, 10000);
            Assert.True(mSlave.Connected);

            // With Automatic left on, the kernel would reconnect right after Disconnect.
            master.ConnectBehaviour = ConnectBehaviourType.Manual;
            Assert.True(master.Disconnect());
            Assert.False(master.Connected);
            Assert.False(mSlave.Connected);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ReadWriteMemoryOfAnyLength(bool bigEndianWithBlockModes)
        {
            // TCP run: big-endian slave with MAX_CTO 16 and block modes at up to 4 blocks; UDP
            // run: little-endian, MAX_CTO 8, no block mode.
            var master = start(bigEndianWithBlockModes ? XCPType.TCP : XCPType.UDP, s =>
            {
                s.BigEndian = bigEndianWithBlockModes;
                s.MaxCto = (byte)(bigEndianWithBlockModes ? 16 : 8);
                s.SlaveBlockMode = bigEndianWithBlockModes;
                s.MaxBS = (byte)(bigEndianWithBlockModes ? 4 : 0);
                s.MinST = 1;
            });
            Assert.True(master.internalConnect());
            // Cleared after connect, so the counts below only see the transfers.
            XCPFrameQueue.Instance.clear();

            var data = Enumerable.Range(0, 300).Select(i => (byte)(i ^ 0x5A)).ToArray();
            Assert.True(master.writeSync(0, Cal + 0x10, data));
            Assert.Equal(data, slaveBytes(1, Cal + 0x10, 300));
            Assert.True(master.readSync(300, 0, Cal + 0x10, out byte[] read));
            Assert.Equal(data, read);
            // short transfers, addresses in the slave's byte order
            Assert.True(master.writeSync(0, Ram + 1, new byte[] { 1, 2, 3 }));
            Assert.True(master.readSync(4, 0, Ram, out read));
            Assert.Equal(new byte[] { 0, 1, 2, 3 }, read);

            // 300 bytes at MAX_CTO - 1 = 7 per UPLOAD take 43 commands, in block mode 255 + 45
            // take 2; the 4-byte read goes by SHORT_UPLOAD.
            var cmds = XCPFrameQueue.Instance.getFrames().Where(f => f.IsMasterFrame && f.Address.EndsWith(":" + mTransport.Port)).Select(f => (CommandCode)f.Data[0]).ToList();
            // a slave in block mode sends 255 bytes per UPLOAD, otherwise MAX_CTO - 1
            Assert.Equal(bigEndianWithBlockModes ? 2 : 43, cmds.Count(c => c == CommandCode.Upload));
            Assert.Equal(bigEndianWithBlockModes, cmds.Contains(CommandCode.DownloadNext));
            Assert.Contains(CommandCode.ShortUpload, cmds);
            // SHORT_DOWNLOAD carries MAX_CTO - 8 bytes
            Assert.Equal(bigEndianWithBlockModes, cmds.Contains(CommandCode.ShortDownload));
            // WRITE_DAQ_MULTIPLE fits no entry into MAX_CTO 8
            if (!bigEndianWithBlockModes)
            {
                // Runs on a task so a hanging call fails the test after 5 s instead of blocking
                // it.
                var write = System.Threading.Tasks.Task.Run(() => master.WriteDAQMultiple(new[] { new ODTEntry(null, null, 0, 0, 1) }));
                Assert.True(write.Wait(5000));
                Assert.Equal(CmdResult.ERR_INVALID_ARGUMENT, write.Result);
            }
        }

        [Fact]
        public void ChecksumAndEpkCheck()
        {
            var master = start();
            Assert.True(master.internalConnect());
            // The checksum covers the RAM page, which is active after connect, so expected is
            // built from page 1.
            Assert.True(master.getChecksum(0, Cal, 0x100, out uint checksum));
            uint expected = 0;
            for (int i = 0; i < 0x100; i += 4)
                expected += BitConverter.ToUInt32(mSlave.CalPages[1], i);
            Assert.Equal(expected, checksum);

            // epkCheck reads at ADDR_EPK from MOD_PAR and compares with the EPK string there.
            Assert.Equal(EPKCheckResult.Equal, master.epkCheck(Module.RefModPar, out string epk));
            Assert.Equal(Epk, epk);
            // Overwrites the first five EPK characters in the slave, so the next check reports
            // NotEqual.
            mSlave.write(EpkAddr, Encoding.ASCII.GetBytes("OTHER"));
            Assert.Equal(EPKCheckResult.NotEqual, master.epkCheck(Module.RefModPar, out epk));
        }

        [Fact]
        public void PagesCopyAndAddressMapping()
        {
            var master = start(XCPType.TCP);
            Assert.True(master.internalConnect());
            // 0x80001004 lies 4 bytes into the mapping source 0x80001000 and maps to 0x1004.
            Assert.Equal(0x1004u, master.mapAddress(0x80001004));
            Assert.True(master.writeSync(0, Cal, new byte[] { 0xAA, 0xBB }));
            Assert.Equal(ECUPage.RAM, master.ActivePage);

            Assert.True(master.setPage(ECUPage.Flash));
            Assert.Equal(0, mSlave.XcpPage);
            Assert.Equal(ECUPage.Flash, master.ActivePage);
            Assert.True(master.readSync(2, 0, Cal, out byte[] read));
            Assert.Equal(slaveBytes(0, Cal, 2), read);
            // Page 0 has XCP_WRITE_ACCESS_NOT_ALLOWED, so the slave refuses and the master keeps
            // the error code.
            Assert.False(master.writeSync(0, Cal, new byte[] { 1 }));
            Assert.Equal(CmdResult.ERR_WRITE_PROTECTED, master.LastErrorResponse);

            Assert.True(master.setPage(ECUPage.RAM));
            // Copying flash over RAM also undoes the 0xAA 0xBB written above, so both pages end up
            // equal.
            Assert.True(master.copyPage2Page(ECUPage.Flash, ECUPage.RAM));
            Assert.Equal(mSlave.CalPages[0], mSlave.CalPages[1]);
        }

        [Fact]
        public void SeedAndKeyUnlock()
        {
            // The slave locks calibration and paging, so writes fail until unlocked.
            var master = start(setup: s => s.Protection = XcpSlave.CAL_PAG);
            Assert.True(master.internalConnect());
            Assert.False(master.CanWrite);
            Assert.False(master.writeSync(0, Ram, new byte[] { 1 }));
            Assert.Equal(CmdResult.ERR_ACCESS_LOCKED, master.LastErrorResponse);

            // The library is built into mDir and stays loaded, which is why Dispose tolerates
            // IOException.
            var dll = new NativeSKDLL(SeedKeyLibrary.build(mDir));
            // Unlocks the resources the slave reported as protected at connect.
            Assert.Equal(CmdResult.OK, master.unlockECU(dll, master.ResourceProtection));
            Assert.True(master.CanWrite);
            Assert.True(master.writeSync(0, Ram, new byte[] { 1 }));

            // with the library set, connecting unlocks
            master.SeedAndKeyDLL = dll;
            // The reconnect below must unlock again by itself through SeedAndKeyDLL.
            Assert.True(master.Disconnect());
            Assert.True(master.internalConnect());
            Assert.True(master.CanWrite);
        }

        [Fact]
        public void ProgramFlash()
        {
            var master = start();
            Assert.True(master.internalConnect());
            var data = Enumerable.Range(0, 200).Select(i => (byte)(0xC0 - i)).ToArray();
            // Programs 200 bytes into the flash page at offset 0x80 under PGM_MODE_ABSOLUTE.
            Assert.True(master.programSync(0, Cal + 0x80, data, null, new XCPPrgParams()));
            // PROGRAM_RESET ends the session, the ECU starts with the new flash content
            Assert.False(master.Connected);
            // Page 0 is the flash page in this slave.
            Assert.Equal(data, slaveBytes(0, Cal + 0x80, 200));
            Assert.True(master.internalConnect());
            Assert.True(master.readSync(200, 0, Cal + 0x80, out byte[] read));
            Assert.Equal(data, read);
        }

        /// <summary>
        /// Minimal data file holding one segment that mirrors the calibration segment at Cal.
        /// </summary>
        sealed class DataFile : IDataFile, IDisposable
        {
            public readonly MemorySegment Segment = new MemorySegment(Cal, 0x400, MEMORYPRG_TYPE.DATA);
            public bool IsDirty { get; set; }
            public string SourceFilename => "test";
            /// <summary>
            /// Returns the segment only when the whole range fits; e.g. (0x13FF, 2) ends at 0x1401
            /// &gt; 0x1400 and gives null.
            /// </summary>
            public MemorySegment findMemSeg(uint address, int len = 1) => address >= Cal && address + len <= Cal + 0x400 ? Segment : null;
            public void Dispose() => Segment.Dispose();
        }

        [Fact]
        public void CharacteristicWithAxisAndAdaptiveRefresh()
        {
            var master = start();
            Assert.True(master.internalConnect());
            var curve = (A2LCHARACTERISTIC)mProject.CharDict["curve"];
            using (var df = new DataFile())
            {
                // Curve values are four SWORDs in little-endian order (1, 2, 3, 4), and the axis
                // at 0x1200 has four UBYTE points.
                df.Segment.setDataBytes(new byte[] { 1, 0, 2, 0, 3, 0, 4, 0 }, 0x1100);
                df.Segment.setDataBytes(new byte[] { 10, 20, 30, 40 }, 0x1200);
                // Writing the curve also writes its axis points, reached through AXIS_PTS_REF.
                Assert.True(master.writeCharacteristic(df, curve));
                Assert.Equal(new byte[] { 1, 0, 2, 0, 3, 0, 4, 0 }, slaveBytes(1, 0x1100, 8));
                Assert.Equal(new byte[] { 10, 20, 30, 40 }, slaveBytes(1, 0x1200, 4));

                // Changes the first curve value to 0x0909 and the first axis point to 11 in the
                // slave only.
                mSlave.write(0x1100, new byte[] { 9, 9 });
                mSlave.write(0x1200, new byte[] { 11 });
                // Reads curve and axis from the RAM page back into the data file.
                Assert.True(master.readCharacteristic(ECUPage.RAM, df, curve));
                Assert.Equal(new byte[] { 9, 9, 2, 0 }, df.Segment.getDataBytes(0x1100, 4));
                Assert.Equal(11, df.Segment.getDataBytes(0x1200, 1)[0]);

                // the kernel refreshes the curve (MAX_REFRESH 10 ms) while idle
                Settings.Default.RefreshCharacteristics = true;
                try
                {
                    master.addAdaptiveCharacteristics(mProject, new List<IDataFile> { df });
                    // Fourth curve value at offset 6 becomes 0x1234; only the refresh can bring it
                    // into df.
                    mSlave.write(0x1106, new byte[] { 0x34, 0x12 });
                    waitFor(() => df.Segment.getDataBytes(0x1106, 2).SequenceEqual(new byte[] { 0x34, 0x12 }));
                }
                finally
                {
                    Settings.Default.RefreshCharacteristics = false;
                    // Passing null clears the adaptive list so the kernel stops refreshing into
                    // df.
                    master.addAdaptiveCharacteristics(mProject, null);
                    mMaster.Dispose(); // leaves the kernel thread, which may still be refreshing into df
                    mMaster = null;
                }
            }
        }

        [Fact]
        public void FrameLogAsCsv()
        {
            var master = start();
            // Cleared before connect, so the CONNECT exchange is in the log.
            XCPFrameQueue.Instance.clear();
            Assert.True(master.internalConnect());
            string[] lines = File.ReadAllLines(XCPFrameQueue.Instance.saveCSV(mDir));
            Assert.Equal(XCPFrameQueue.Instance.LogFileCSVHeader, lines[0]);
            // Lines carry a direction arrow, transport and address, command name and payload in
            // hex.
            Assert.Contains(lines, l => l.Contains("\"-> UDP 127.0.0.1:") && l.Contains("\"Connect\";\"FF 00\""));
            Assert.Contains(lines, l => l.Contains("\"<- UDP 127.0.0.1:") && l.Contains("\"RES\";\"FF 15"));
        }

        [Fact]
        public void ErrorResponseReachesCaller()
        {
            var master = start();
            var errors = new List<XCPErrorArgs>();
            master.XCPErrorReceived += (s, e) => errors.Add(e);
            Assert.True(master.internalConnect());
            // 0x5000 is outside both slave areas; 4 bytes go by SHORT_UPLOAD, which the error
            // event names.
            Assert.False(master.readSync(4, 0, 0x5000, out _));
            Assert.Equal(CmdResult.ERR_ACCESS_DENIED, master.LastErrorResponse);
            Assert.Equal((CmdResult.ERR_ACCESS_DENIED, CommandCode.ShortUpload), (errors[0].ErrorCode, errors[0].Command));
            // an error packet instead of the upload data
            Assert.False(master.readSync(100, 0, 0x5000, out _));
            Assert.Equal(2, errors.Count);
        }

        [Fact]
        public void TimeoutWhenSlaveIsSilent()
        {
            var master = start();
            Assert.True(master.internalConnect());
            // The slave stops answering, so the status request runs into the master's timeout.
            mSlave.Silent = true;
            var sw = Stopwatch.StartNew();
            Assert.Equal(CmdResult.ERR_TIMEOUT, master.GetStatus(out _));
            // The range checks that a timeout came at all and neither at once nor after a long
            // hang.
            Assert.InRange(sw.ElapsedMilliseconds, 250, 3000);
            Assert.False(master.readSync(4, 0, Ram, out _));
        }

        [Theory]
        [InlineData("ABSOLUTE")]
        [InlineData("RELATIVE_BYTE")]
        public void DaqMeasurement(string idField)
        {
            var master = start(idField: idField);
            // The slave's packet identifier format must match the A2L's IDENTIFICATION_FIELD_TYPE.
            mSlave.IdField = idField == "ABSOLUTE" ? XcpSlave.IdAbsolute : XcpSlave.IdByte;
            // Raw 200 gives physical 100 through CM_half's factor 0.5.
            mSlave.write(Ram, BitConverter.GetBytes((ushort)200));
            mSlave.write(Ram + 0x10, BitConverter.GetBytes(123456u));
            Assert.True(master.internalConnect());
            var speed = mProject.MeasDict["speed"];
            var temp = mProject.MeasDict["temp"];
            // Speed goes to event 0 (10 ms) and temp to event 1 (20 ms); DAQListNo indexes
            // samples.
            master.configureMeasurements(new[] { new DAQMeasurement(speed, 0, new ushort[] { 0 }), new DAQMeasurement(temp, 0, new ushort[] { 1 }) });
            var samples = new int[2];
            var times = new List<double>();
            // Values arrive on the receive thread, so counters and times are shared under one
            // lock.
            master.OnValuesReceived += (s, e) => { lock (samples) { samples[e.DAQListNo]++; if (e.DAQListNo == 0) times.Add(e.Seconds); } };
            Assert.True(master.startMeasurements(false));
            waitFor(() => { lock (samples) return samples[0] > 2 && samples[1] > 2; });
            waitFor(() => master.getDAQPhysValue(speed, out double v) && v == 100);
            Assert.True(master.getDAQRawValue(temp, out double raw) && raw == 123456);

            // Raw 500 should reach the master as physical 250.
            mSlave.write(Ram, BitConverter.GetBytes((ushort)500));
            mSlave.write(Ram + 0x10, BitConverter.GetBytes(7u));
            waitFor(() => master.getDAQPhysValue(speed, out double v) && v == 250);
            waitFor(() => master.getDAQRawValue(temp, out double v) && v == 7);
            lock (samples)
                Assert.True(times.Zip(times.Skip(1), (a, b) => b - a).All(d => d > 0.002 && d < 0.5), "timestamps 10 ms apart");

            // More than nine samples, so the check below proves the list keeps more than the last
            // 9.
            waitFor(() => { lock (samples) return samples[0] > 9; });

            Assert.True(master.stopMeasurements(false));
            // Lets packets already in flight arrive before the count must stay still for 200 ms.
            Thread.Sleep(100);
            int count;
            lock (samples) count = samples[0] + samples[1];
            Thread.Sleep(200);
            lock (samples) Assert.Equal(count, samples[0] + samples[1]);
            // the list keeps every sample, not only the last 9
            var x = new List<double>();
            var y = new List<double>();
            // Fills x with times and y with physical values of every stored speed sample.
            master.DAQs.getODTEntry(speed).getData(ValueObjectFormat.Physical, x, y);
            lock (samples) Assert.Equal(samples[0], y.Count);
            // appending after the last value adds nothing, since no sample came after it
            master.DAQs.getODTEntry(speed).getData(ValueObjectFormat.Physical, x, y, append: true);
            lock (samples) Assert.Equal(samples[0], y.Count);
        }

        [Fact]
        public void DaqEntriesWithinMaxOdtEntrySize()
        {
            // A2L and slave: MAX_ODT_ENTRY_SIZE_DAQ 2; the slave refuses a larger entry with ERR_OUT_OF_RANGE
            var master = start(setup: s => s.MaxOdtEntrySize = 2);
            mSlave.write(Ram, BitConverter.GetBytes((ushort)200));
            mSlave.write(Ram + 0x10, BitConverter.GetBytes(0x12345678u));
            Assert.True(master.internalConnect());
            var speed = mProject.MeasDict["speed"];
            var temp = mProject.MeasDict["temp"];
            // Both on event 0, so temp's 4 bytes must be split into two entries of 2 bytes.
            master.configureMeasurements(new[] { new DAQMeasurement(speed, 0, new ushort[] { 0 }), new DAQMeasurement(temp, 0, new ushort[] { 0 }) });
            Assert.True(master.startMeasurements(false)); // speed in one entry, temp in two entries of 2 bytes
            // The two 2-byte entries must be put back together into 0x12345678.
            waitFor(() => master.getDAQRawValue(temp, out double v) && v == 0x12345678);
            Assert.True(master.getDAQRawValue(speed, out double raw) && raw == 200);
            Assert.True(master.stopMeasurements(false));
        }

        [Fact]
        public void DaqRejectedBySlave()
        {
            // The slave allows one ODT entry in total, but two measurements on two events need
            // more.
            var master = start(setup: s => s.MaxOdtEntriesTotal = 1);
            Assert.True(master.internalConnect());
            master.configureMeasurements(new[] { new DAQMeasurement(mProject.MeasDict["speed"], 0, new ushort[] { 0 }),
                new DAQMeasurement(mProject.MeasDict["temp"], 0, new ushort[] { 1 }) });
            Assert.False(master.startMeasurements(false));
            // The slave's refusal comes back as the master's last error.
            Assert.Equal(CmdResult.ERR_MEMORY_OVERFLOW, master.LastErrorResponse);
        }
    }
}
