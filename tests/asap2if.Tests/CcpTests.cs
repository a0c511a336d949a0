/*
 * Integration tests that drive CCPMaster against a CcpSlave over a LoopbackCANProvider, with both
 * configured from the TP_BLOB parsed out of the embedded A2L. The constructor gives each test a
 * fresh bus, slave and master. Static fields share the temporary directory, the lazily built seed
 * and key library, and the flash image across tests. Each test first calls connect, optionally
 * installing the seed and key library. It then checks connection data, the frame log, page
 * handling, downloads and uploads, checksum and programming, DAQ measurement, or error reporting.
 * Checks run against both the master's state and the slave's memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using bravelia.ASAP2;
using bravelia.ASAP2.CCP;
using bravelia.ASAP2.Properties;
using bravelia.Comm;
using bravelia.Comm.CCP;
using bravelia.Helpers;
using bravelia.Stubs;
using Xunit;

namespace bravelia.Tests
{
    /// <summary>
    /// CCP master on the loopback CAN bus against the CCP slave stand-in; the slave's byte order
    /// is Motorola, so every multi-byte parameter is swapped.
    /// </summary>
    public class CcpTests : IDisposable
    {
        /// <summary>
        /// The logged CONNECT frame shows master frames on 0x600, slave frames on 0x601 and station
        /// 0x39. DEFINED_PAGES put the reference flash page at 0x10000 and the working RAM page at
        /// 0x20000, each 0x100 bytes. ADDRESS_MAPPING maps 0x30000 onto 0x20000, so 0x30011 reaches
        /// 0x20011.
        /// </summary>
        private const string A2L = @"ASAP2_VERSION 1 71
/begin PROJECT P """"
/begin MODULE M """"
/begin MOD_COMMON """" BYTE_ORDER MSB_FIRST /end MOD_COMMON
/begin MOD_PAR """"
  /begin MEMORY_SEGMENT Work """" DATA RAM INTERN 0x30000 0x100 -1 -1 -1 -1 -1
    /begin IF_DATA ASAP1B_CCP ADDRESS_MAPPING 0x30000 0x20000 0x100 /end IF_DATA
  /end MEMORY_SEGMENT
/end MOD_PAR
/begin MEASUREMENT speed """" UWORD NO_COMPU_METHOD 0 0 0 65535 ECU_ADDRESS 0x20010 /end MEASUREMENT
/begin MEASUREMENT temp """" ULONG NO_COMPU_METHOD 0 0 0 4294967295 ECU_ADDRESS 0x20020 /end MEASUREMENT
/begin MEASUREMENT load """" ULONG NO_COMPU_METHOD 0 0 0 4294967295 ECU_ADDRESS 0x20030 /end MEASUREMENT
/begin IF_DATA ASAP1B_CCP
  /begin SOURCE ""10ms"" 4 1 /begin QP_BLOB 0 LENGTH 4 CAN_ID_FIXED 0x602 FIRST_PID 0 RASTER 1 /end QP_BLOB /end SOURCE
  /begin RASTER ""10ms"" ""10ms"" 1 4 1 /end RASTER
  /begin TP_BLOB 0x201 0x205 0x600 0x601 0x39 1 BAUDRATE 500000
    OPTIONAL_CMD 0x08 OPTIONAL_CMD 0x09 OPTIONAL_CMD 0x0C OPTIONAL_CMD 0x0D OPTIONAL_CMD 0x0E OPTIONAL_CMD 0x0F OPTIONAL_CMD 0x11
    OPTIONAL_CMD 0x12 OPTIONAL_CMD 0x13 OPTIONAL_CMD 0x18 OPTIONAL_CMD 0x19 OPTIONAL_CMD 0x22 OPTIONAL_CMD 0x23
    /begin DEFINED_PAGES 1 ""Reference"" 0 0x10000 0x100 FLASH /end DEFINED_PAGES
    /begin DEFINED_PAGES 2 ""Working"" 0 0x20000 0x100 RAM RAM_INIT_BY_ECU /end DEFINED_PAGES
  /end TP_BLOB
/end IF_DATA
/end MODULE
/end PROJECT
";
        /// <summary>
        /// Because this is static, all tests share one directory for the seed and key library, the
        /// temporary A2L files and the CSV log.
        /// </summary>
        private static readonly string mDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ccp_" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// Lazy builds the library on the first unlocking connect and reuses it afterwards.
        /// </summary>
        private static readonly Lazy<string> mSeedKeyLib = new Lazy<string>(() => SeedKeyLibrary.build(mDir));
        // a permutation of 0..255: its 16 bit sum is 0x7F80
        private static readonly byte[] mFlash = Enumerable.Range(0, 0x100).Select(i => (byte)(i * 3)).ToArray();

        private readonly A2LPROJECT mProject;
        private readonly A2LCCP_TP_BLOB mTp;
        private readonly LoopbackCANProvider mBus = new LoopbackCANProvider();
        private readonly CcpSlave mSlave;
        private readonly CCPMaster mMaster;
        /// <summary>
        /// Filled by the master's error callback; the error test clears it before the step it
        /// checks.
        /// </summary>
        private readonly List<CCPErrorArgs> mErrors = new List<CCPErrorArgs>();

        /// <summary>
        /// The A2L passes through a temporary file because parse takes a path, and the file is
        /// deleted once parsed. mFlash is loaded at 0x10000, the reference page, so the copy and
        /// checksum tests work on known contents.
        /// </summary>
        public CcpTests()
        {
            lock (Settings.Default) // Mono's first write loads the settings unlocked, racing other classes' first read
                Settings.Default.CCPTimeoutFact = 40; // the 25 ms CRM timeout of CCP 2.1 becomes 1 s
            string path = Path.Combine(mDir, Guid.NewGuid().ToString("N") + ".a2l");
            File.WriteAllText(path, A2L);
            var parser = new A2LParser();
            parser.parse(path);
            File.Delete(path);
            mProject = parser.Project;
            // mTp is parsed anew for each instance, so a test that removes optional commands
            // leaves the other tests unaffected.
            mTp = mProject.getNode<A2LMODULE>(false).getCCPInterface();
            mSlave = new CcpSlave(mBus, mTp);
            mSlave.setMemory(0x10000, mFlash);
            // With Manual behaviour, each test opens the connection itself through connect.
            mMaster = new CCPMaster(ConnectBehaviourType.Manual, mTp, mBus, null, null, (s, e) => mErrors.Add(e));
        }

        /// <summary>
        /// The master goes first, then the slave; the bus, which is passed to both, is disposed
        /// last.
        /// </summary>
        public void Dispose()
        {
            mMaster.Dispose();
            mSlave.Dispose();
            mBus.Dispose();
        }

        /// <summary>
        /// Without unlock no seed and key library is installed, so the slave's resources stay
        /// locked, which the error test relies on.
        /// </summary>
        private void connect(bool unlock = true)
        {
            if (unlock)
                mMaster.SeedAndKeyDLL = new NativeSKDLL(mSeedKeyLib.Value);
            Assert.True(mMaster.internalConnect());
        }

        [Fact]
        public void ConnectUnlocksAndLogsFrames()
        {
            // Clearing the shared queue makes the CONNECT request and its reply the first two CSV
            // rows after the header.
            CCPFrameQueue.Instance.clear();
            connect();
            Assert.Equal(("2.1", CcpSlave.Id), (mMaster.Version, mMaster.ExchangeIDStr)); // id uploaded without SET_MTA
            // After seed and key unlocking, no resource is protected in the slave, and the
            // exchange id response reports the same.
            Assert.Equal((ResourceType.None, ResourceType.None), (mSlave.Protection, mMaster.ExchangeIDResponse.Protection));
            Assert.True(mMaster.CanWrite);
            Assert.Equal((byte)(SessionState.RUN | SessionState.CAL), mSlave.SessionStatus);
            Assert.Equal(ECUPage.Flash, mMaster.ActivePage);

            string[] csv = File.ReadAllLines(CCPFrameQueue.Instance.saveCSV(mDir));
            Assert.Equal(CCPFrameQueue.Instance.LogFileCSVHeader, csv[0]);
            // CONNECT goes to 0x600 as command 0x01, counter 0, then station 0x39 with its low
            // byte first.
            Assert.EndsWith(";\"-> 0x600\";8;0;\"Connect\";\"01 00 39 00 00 00 00 00\";\"..9.....\"", csv[1]);
            // The reply on 0x601 starts with 0xFF followed by code 0, which the log shows as
            // ERR(OK).
            Assert.EndsWith(";\"<- 0x601\";8;0;\"ERR(OK)\";\"FF 00 00 00 00 00 00 00\";\"........\"", csv[2]);

            Assert.True(mMaster.Disconnect());
            Assert.False(mMaster.Connected);
            // Disconnecting restores protection of all three resources.
            Assert.Equal(ResourceType.CAL | ResourceType.DAQ | ResourceType.PGM, mSlave.Protection);
        }

        [Fact]
        public void PageSwitchAndReadWrite()
        {
            connect();
            // The active page is still Flash after connect, so this write is refused.
            Assert.False(mMaster.writeSync(0, 0x20010, new byte[] { 1 })); // refused on the flash page
            Assert.True(mMaster.copyPage2Page(ECUPage.Flash, ECUPage.RAM));
            // The copy moves the reference page at 0x10000 onto the working page at 0x20000.
            Assert.Equal(mFlash, mSlave.memory(0x20000, 0x100));
            Assert.True(mMaster.setPage(ECUPage.RAM));
            Assert.Equal((ECUPage.RAM, 0x20000u), (mMaster.ActivePage, mSlave.ActivePage));

            // These are 13 bytes, 0xA1 to 0xAD; 13 = 6 + 6 + 1 gives the three downloads below.
            byte[] data = Enumerable.Range(1, 13).Select(i => (byte)(0xA0 + i)).ToArray();
            Assert.True(mMaster.writeSync(0, 0x20010, data)); // DNLOAD_6, DNLOAD_6, DNLOAD
            Assert.Equal(data, mSlave.memory(0x20010, 13));
            Assert.True(mMaster.readSync(13, 0, 0x20010, out byte[] read)); // SET_MTA, UPLOAD
            Assert.Equal(data, read);
            Assert.True(mMaster.readSync(3, 0, 0x30011, out read)); // SHORT_UP at the mapped address 0x20011
            // 0x20011 is one byte past the write start, so the read returns data[1..3].
            Assert.Equal(data.Skip(1).Take(3), read);
        }

        [Fact]
        public void StatusAndWritingWithoutPageCommands()
        {
            // neither GET_ACTIVE_CAL_PAGE nor SELECT_CAL_PAGE listed (both optional)
            mTp.OptionalCmds.Remove((byte)CommandCode.GetActiveCALPage);
            // With both commands removed before connect, the active page stays unknown, yet
            // writing and reading still work.
            mTp.OptionalCmds.Remove((byte)CommandCode.SelectCALPage);
            connect();
            Assert.Equal(SessionState.RUN | SessionState.CAL, mMaster.StatusResponse.SessionState); // asked after SET_S_STATUS
            Assert.Equal(ECUPage.NotSet, mMaster.ActivePage); // not known, not Flash

            byte[] data = { 0x11, 0x22, 0x33 };
            Assert.True(mMaster.writeSync(0, 0x20010, data));
            Assert.Equal(data, mSlave.memory(0x20010, 3));
            Assert.True(mMaster.readSync(3, 0, 0x20010, out byte[] read));
            Assert.Equal(data, read);
        }

        [Fact]
        public void ChecksumAndFlashProgram()
        {
            connect();
            // mFlash is a permutation of 0..255, so the sum over the 0x100 reference bytes is
            // 0+1+...+255 = 32640 = 0x7F80.
            Assert.True(mMaster.getChecksum(0, 0x10000, 0x100, out uint checksum));
            Assert.Equal(0x7F80u, checksum);

            // These are 11 bytes, 0x40 to 0x4A, split 6 + 5; the progress callback must end at 100
            // percent.
            byte[] code = Enumerable.Range(0, 11).Select(i => (byte)(0x40 + i)).ToArray();
            var progress = new List<int>();
            Assert.True(mMaster.programSync(0, 0x10040, code, (s, e) => progress.Add(e.Percent))); // PROGRAM_6, PROGRAM
            Assert.Equal(code, mSlave.memory(0x10040, 11));
            Assert.Equal(100, progress.Last());
        }

        [Fact]
        public void DaqMeasurement()
        {
            connect();
            // Values are written high byte first to match MSB_FIRST.
            mSlave.setMemory(0x20010, new byte[] { 0x12, 0x34 });
            mSlave.setMemory(0x20020, new byte[] { 0x89, 0xAB, 0xCD, 0xEF });
            mSlave.setMemory(0x20030, new byte[] { 0x00, 0x01, 0x00, 0x02 });
            var meas = new[] { "speed", "temp", "load" }.Select(n => mProject.MeasDict[n]).ToList();
            // 2 + 4 bytes fill the first ODT, load goes to the second
            mMaster.configureMeasurements(meas.Select(m => new DAQMeasurement(m)).ToList());
            // The wait is bounded at 5 s, so a missing DAQ frame fails the test instead of hanging
            // it.
            using (var received = new ManualResetEventSlim())
            {
                mMaster.OnValuesReceived += (s, e) => received.Set();
                Assert.True(mMaster.startMeasurements(true)); // START_STOP select, START_STOP_ALL
                Assert.True(received.Wait(5000));
            }
            // the values are stored after the event is raised
            Assert.True(SpinWait.SpinUntil(() => mMaster.getDAQRawValue(meas[0], out double v) && !double.IsNaN(v), 5000));
            // Read high byte first: 12 34 gives 0x1234, 89 AB CD EF gives 0x89ABCDEF, and 00 01 00
            // 02 gives 0x10002.
            Assert.Equal(new double[] { 0x1234, 0x89ABCDEF, 0x10002 }, meas.Select(m => mMaster.getDAQRawValue(m, out double v) ? v : double.NaN));
            Assert.True(mMaster.stopMeasurements(true));
            // stopMeasurements must also stop DAQ in the slave.
            Assert.False(mSlave.DaqRunning);
        }

        [Fact]
        public void SlaveErrorAndTimeoutReachTheCaller()
        {
            mSlave.Station = 0x40; // CONNECT to 0x39 stays unanswered
            Assert.False(mMaster.internalConnect());
            Assert.Equal(CmdResult.Timeout, mMaster.LastErrorEnum);

            // Restoring the configured station address lets the next connect succeed.
            mSlave.Station = mTp.StationAddress;
            connect(unlock: false); // without seed & key library the resources stay locked
            Assert.False(mMaster.CanWrite);
            // Page selection succeeds while resources are locked; only the download below is
            // refused.
            Assert.True(mMaster.setPage(ECUPage.RAM));
            // Clearing the last error and the error list drops the timeout from the first connect,
            // so exactly one AccessLocked error for Dnload remains.
            mMaster.resetLastError();
            mErrors.Clear();
            Assert.False(mMaster.writeSync(0, 0x20010, new byte[] { 1, 2 }));
            Assert.Equal(CmdResult.AccessLocked, mMaster.LastErrorEnum);
            var error = Assert.Single(mErrors);
            Assert.Equal((CmdResult.AccessLocked, CommandCode.Dnload), (error.ErrorCode, error.Command));
        }
    }
}
