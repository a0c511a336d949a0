// Stand-in for a UDS ECU (ISO 14229-1 server): UdsServer answers requests from a memory image, a
// DID table and a DTC list, with negative responses for wrong requests; UdsEcu puts it on a CAN
// bus with ISO-TP (ISO 15765-2) segmentation and flow control in both directions. SeedKeyLibrary
// builds the seed & key library stand-in (seedkey.c) whose keys the server checks.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using bravelia.Comm.CAN;

namespace bravelia.Stubs
{
    /// <summary>
    /// Builds the seed &amp; key library stand-in (stubs/seedkey.c) with gcc and knows its key rule.
    /// </summary>
    public static class SeedKeyLibrary
    {
        /// <summary>
        /// Key byte i = rotate-left-1(seed[i] ^ 0x5A) + level, as in seedkey.c.
        /// </summary>
        public static byte[] computeKey(byte[] seed, int level)
        {
            return seed.Select(s => { int b = s ^ 0x5A; return (byte)(((b << 1) | (b >> 7)) + level); }).ToArray();
        }

        /// <summary>
        /// Compiles seedkey.c into outDir and returns the library's path.
        /// </summary>
        public static string build(string outDir) => compile(outDir, "seedkey.c", "libseedkey.so");

        /// <summary>
        /// Compiles a C stand-in of stubs/ into the shared library outDir/library and returns its path.
        /// </summary>
        public static string compile(string outDir, string source, string library)
        {
            string lib = Path.Combine(outDir, library);
            string src = Path.Combine(Path.GetDirectoryName(sourceFile()), source);
            var psi = new ProcessStartInfo("gcc", $"-shared -fPIC -o \"{lib}\" \"{src}\"") { UseShellExecute = false, RedirectStandardError = true };
            using (var p = Process.Start(psi))
            {
                string err = p.StandardError.ReadToEnd();
                if (!p.WaitForExit(60000) || p.ExitCode != 0)
                    throw new InvalidOperationException("gcc failed: " + err);
            }
            return lib;
        }

        private static string sourceFile([CallerFilePath] string path = null) => path;
    }

    public sealed class UdsServer
    {
        public const int MaxBlockLength = 130;
        public readonly uint MemoryBase;
        public readonly byte[] Memory;
        public readonly Dictionary<ushort, byte[]> Dids = new Dictionary<ushort, byte[]>();
        /// <summary>DTC number to status byte.</summary>
        public readonly SortedDictionary<uint, byte> Dtcs = new SortedDictionary<uint, byte>();
        public byte Session { get; private set; } = 1;
        public bool Unlocked { get; private set; }
        public bool DTCSettingOn { get; private set; } = true;
        public byte CommunicationControl { get; private set; }

        private readonly Random mRandom = new Random();
        private byte[] mSeed;
        private byte mSeedLevel;
        private byte mTransfer;              // 0x34 download, 0x35 upload, 0 none
        private uint mTransferAdr, mTransferEnd;
        private byte mBlockCounter;
        private byte[] mChecksumResult;

        public UdsServer(uint memoryBase, int memorySize)
        {
            MemoryBase = memoryBase;
            Memory = new byte[memorySize];
        }

        /// <summary>
        /// The response to a request, null when the positive response is suppressed.
        /// </summary>
        public byte[] handle(byte[] req)
        {
            if (req.Length == 0)
                return null;
            try { return service(req[0], req); }
            catch (IndexOutOfRangeException) { return neg(req[0], 0x13); }
        }

        private static byte[] neg(byte sid, byte nrc) => new byte[] { 0x7F, sid, nrc };

        private static byte[] pos(byte[] req, params byte[] data) => new[] { (byte)(req[0] | 0x40) }.Concat(data).ToArray();

        /// <summary>Positive response with echoed sub function, null if bit 7 suppresses it.</summary>
        private static byte[] posSF(byte[] req, params byte[] data) =>
            (req[1] & 0x80) != 0 ? null : pos(req, new[] { (byte)(req[1] & 0x7F) }.Concat(data).ToArray());

        private static uint num(byte[] d, ref int idx, int len)
        {
            uint v = 0;
            for (int i = 0; i < len; i++)
                v = (v << 8) | d[idx++];
            return v;
        }

        private bool inMemory(uint adr, uint size) => adr >= MemoryBase && (long)adr + size <= (long)MemoryBase + Memory.Length;

        private byte[] service(byte sid, byte[] req)
        {
            int idx = 1;
            byte sf = req.Length > 1 ? (byte)(req[1] & 0x7F) : (byte)0;
            switch (sid)
            {
                case 0x10: // DiagnosticSessionControl
                    if (sf < 1 || sf > 3) return neg(sid, 0x12);
                    // Changing session here leaves DTCSettingOn and CommunicationControl as they
                    // were; under ISO 14229-1 a transition to the default session restores normal
                    // communication and DTC setting.
                    Session = sf; Unlocked = false; mSeed = null;
                    return posSF(req, 0x00, 0x32, 0x01, 0xF4);
                case 0x11: // ECUReset
                    if (sf < 1 || sf > 3) return neg(sid, 0x12);
                    // ECUReset likewise keeps those two settings, though after a real reset the
                    // server is back at their defaults.
                    Session = 1; Unlocked = false; mSeed = null; mTransfer = 0;
                    return posSF(req);
                case 0x3E: // TesterPresent
                    return sf != 0 ? neg(sid, 0x12) : posSF(req);
                case 0x27: // SecurityAccess
                    if (Session == 1) return neg(sid, 0x7F);
                    // A fresh random seed is sent even when the level is already unlocked; ISO
                    // 14229-1 has the server answer a request for an unlocked level with an
                    // all-zero seed.
                    if ((sf & 1) == 1)
                    {
                        mSeed = new byte[4];
                        mRandom.NextBytes(mSeed);
                        mSeedLevel = sf;
                        return posSF(req, mSeed);
                    }
                    // There is no failed-attempt counter or delay timer, so this stub never
                    // answers 0x36 or 0x37 and a wrong key can be retried at once, where a real
                    // server may lock out after too many attempts.
                    if (mSeed == null || sf != mSeedLevel + 1) return neg(sid, 0x24);
                    bool ok = req.Skip(2).SequenceEqual(SeedKeyLibrary.computeKey(mSeed, mSeedLevel));
                    mSeed = null;
                    if (!ok) return neg(sid, 0x35);
                    Unlocked = true;
                    return posSF(req);
                case 0x22: // ReadDataByIdentifier
                    {
                        if (req.Length < 3 || req.Length % 2 == 0) return neg(sid, 0x13);
                        var res = new List<byte>();
                        while (idx < req.Length)
                        {
                            ushort did = (ushort)num(req, ref idx, 2);
                            if (!Dids.TryGetValue(did, out byte[] val)) return neg(sid, 0x31);
                            res.Add((byte)(did >> 8)); res.Add((byte)did); res.AddRange(val);
                        }
                        return pos(req, res.ToArray());
                    }
                case 0x2E: // WriteDataByIdentifier
                    {
                        if (req.Length < 4) return neg(sid, 0x13);
                        ushort did = (ushort)num(req, ref idx, 2);
                        if (!Dids.ContainsKey(did)) return neg(sid, 0x31);
                        if (!Unlocked) return neg(sid, 0x33);
                        Dids[did] = req.Skip(3).ToArray();
                        return pos(req, req[1], req[2]);
                    }
                case 0x23: // ReadMemoryByAddress
                case 0x3D: // WriteMemoryByAddress
                    {
                        int fmt = req[idx++];
                        uint adr = num(req, ref idx, fmt & 0xF), size = num(req, ref idx, fmt >> 4);
                        if ((fmt & 0xF) == 0 || (fmt >> 4) == 0 || (sid == 0x3D ? req.Length - idx != size : req.Length != idx))
                            return neg(sid, 0x13);
                        if (!inMemory(adr, size)) return neg(sid, 0x31);
                        if (sid == 0x23)
                            return pos(req, Memory.Skip((int)(adr - MemoryBase)).Take((int)size).ToArray());
                        Buffer.BlockCopy(req, idx, Memory, (int)(adr - MemoryBase), (int)size);
                        return pos(req, req.Skip(1).Take(idx - 1).ToArray());
                    }
                case 0x31: // RoutineControl
                    {
                        if (sf < 1 || sf > 3) return neg(sid, 0x12);
                        idx = 2;
                        ushort rid = (ushort)num(req, ref idx, 2);
                        byte[] rc = { req[2], req[3] };
                        if (rid == 0xFF00) // erase memory: start and end address
                        {
                            if (sf != 1) return neg(sid, 0x12);
                            if (!Unlocked) return neg(sid, 0x33);
                            uint start = num(req, ref idx, 4), end = num(req, ref idx, 4);
                            if (end < start || !inMemory(start, end - start + 1)) return neg(sid, 0x31);
                            for (uint a = start; a <= end; a++) Memory[a - MemoryBase] = 0xFF;
                            return posSF(req, rc[0], rc[1], 0x00);
                        }
                        if (rid == 0x0202) // additive checksum: address and length
                        {
                            if (sf == 2) return neg(sid, 0x24);
                            if (sf == 3)
                                return mChecksumResult == null ? neg(sid, 0x24) : posSF(req, rc.Concat(mChecksumResult).ToArray());
                            uint adr = num(req, ref idx, 4), len = num(req, ref idx, 4);
                            if (!inMemory(adr, len)) return neg(sid, 0x31);
                            uint sum = 0;
                            for (uint a = adr; a < adr + len; a++) sum += Memory[a - MemoryBase];
                            mChecksumResult = new byte[] { 0x00, (byte)(sum >> 24), (byte)(sum >> 16), (byte)(sum >> 8), (byte)sum };
                            return posSF(req, rc.Concat(mChecksumResult).ToArray());
                        }
                        return neg(sid, 0x31);
                    }
                case 0x34: // RequestDownload
                case 0x35: // RequestUpload
                    {
                        idx = 2;
                        // The dataFormatIdentifier in req[1] is skipped unchecked, so compressed
                        // or encrypted formats are taken as plain; a real server rejects a format
                        // it does not support with 0x31.
                        int fmt = req[idx++];
                        uint adr = num(req, ref idx, fmt & 0xF), size = num(req, ref idx, fmt >> 4);
                        if (req.Length != idx || (fmt & 0xF) == 0 || (fmt >> 4) == 0) return neg(sid, 0x13);
                        if (sid == 0x34 && !Unlocked) return neg(sid, 0x33);
                        if (mTransfer != 0) return neg(sid, 0x22);
                        if (!inMemory(adr, size)) return neg(sid, 0x31);
                        mTransfer = sid; mTransferAdr = adr; mTransferEnd = adr + size; mBlockCounter = 1;
                        return pos(req, 0x20, MaxBlockLength >> 8, MaxBlockLength & 0xFF);
                    }
                case 0x36: // TransferData
                    {
                        if (mTransfer == 0) return neg(sid, 0x24);
                        // A repeated block counter is refused with 0x73, while ISO 14229-1 lets a
                        // server answer a repeat of the last block positively without writing it
                        // again.
                        if (req[1] != mBlockCounter) return neg(sid, 0x73);
                        int len = mTransfer == 0x34 ? req.Length - 2 : (int)Math.Min(MaxBlockLength - 2, mTransferEnd - mTransferAdr);
                        if (mTransferAdr + len > mTransferEnd || len > MaxBlockLength - 2) return neg(sid, 0x71);
                        int off = (int)(mTransferAdr - MemoryBase);
                        byte[] data = new byte[0];
                        if (mTransfer == 0x34)
                            Buffer.BlockCopy(req, 2, Memory, off, len);
                        else
                            data = Memory.Skip(off).Take(len).ToArray();
                        mTransferAdr += (uint)len;
                        mBlockCounter++;
                        return pos(req, new[] { req[1] }.Concat(data).ToArray());
                    }
                case 0x37: // RequestTransferExit
                    if (mTransfer == 0) return neg(sid, 0x24);
                    mTransfer = 0;
                    return pos(req);
                case 0x19: // ReadDTCInformation
                    {
                        if (sf != 1 && sf != 2) return neg(sid, 0x12);
                        byte mask = req[2];
                        var dtcs = Dtcs.Where(d => (d.Value & mask) != 0).ToList();
                        if (sf == 1)
                            return posSF(req, 0xFF, 0x01, (byte)(dtcs.Count >> 8), (byte)dtcs.Count);
                        return posSF(req, new byte[] { 0xFF }.Concat(dtcs.SelectMany(d =>
                            new[] { (byte)(d.Key >> 16), (byte)(d.Key >> 8), (byte)d.Key, d.Value })).ToArray());
                    }
                case 0x14: // ClearDiagnosticInformation
                    {
                        if (req.Length != 4) return neg(sid, 0x13);
                        uint group = num(req, ref idx, 3);
                        if (group == 0xFFFFFF) Dtcs.Clear();
                        else if (!Dtcs.Remove(group)) return neg(sid, 0x31);
                        return pos(req);
                    }
                case 0x28: // CommunicationControl
                    if (sf > 5) return neg(sid, 0x12);
                    if (req.Length < 3) return neg(sid, 0x13);
                    // The mode is only recorded; UdsEcu keeps sending on txId whatever it is,
                    // unlike an ECU that stops the selected messages.
                    CommunicationControl = sf;
                    return posSF(req);
                case 0x85: // ControlDTCSetting
                    if (sf != 1 && sf != 2) return neg(sid, 0x12);
                    // The flag is only stored; nothing in UdsServer reads it.
                    DTCSettingOn = sf == 1;
                    return posSF(req);
                default:
                    return neg(sid, 0x11);
            }
        }
    }

    /// <summary>
    /// A UdsServer on a CAN bus: receives on rxId, answers on txId.
    /// </summary>
    public sealed class UdsEcu : IDisposable
    {
        public readonly UdsServer Server;
        /// <summary>Block size and STmin (ms) this ECU announces in its flow control frames.</summary>
        public byte BlockSize = 4, STmin = 0;
        /// <summary>Requests received as complete ISO-TP messages.</summary>
        public readonly List<byte[]> Requests = new List<byte[]>();

        private readonly ICANProvider mBus;
        private readonly uint mRxId, mTxId;
        private readonly int mFrameLen;
        private List<byte> mRx;
        private int mRxExpected, mRxBlock;
        private byte mRxSn;
        private byte[] mTx;
        private int mTxPos;
        private byte mTxSn;

        public UdsEcu(ICANProvider bus, uint rxId, uint txId, UdsServer server, bool canFD = false)
        {
            mBus = bus; mRxId = rxId; mTxId = txId; Server = server;
            mFrameLen = canFD ? 64 : 8;
            bus.registerClient(rxId, onFrame);
        }

        private void sendFrame(IEnumerable<byte> data) => mBus.sendMsg(mTxId, data.ToArray(), mFrameLen == 8, mFrameLen, 0xAA);

        private void onFrame(object sender, CANEventArgs e)
        {
            byte[] d = e.Frame.Data;
            switch (d[0] >> 4)
            {
                case 0: // single frame
                    {
                        int len = d[0] & 0xF, off = 1;
                        if (len == 0) { len = d[1]; off = 2; }
                        process(d.Skip(off).Take(len).ToArray());
                        break;
                    }
                case 1: // first frame
                    {
                        int off = 2, len = ((d[0] & 0xF) << 8) | d[1];
                        if (len == 0) { len = (d[2] << 24) | (d[3] << 16) | (d[4] << 8) | d[5]; off = 6; }
                        mRx = d.Skip(off).ToList();
                        mRxExpected = len; mRxSn = 1; mRxBlock = BlockSize;
                        sendFrame(new byte[] { 0x30, BlockSize, STmin });
                        break;
                    }
                case 2: // consecutive frame
                    // There is no N_Cr timer: a stalled reception stays in mRx until the next
                    // first frame replaces it or a mismatching sequence number drops it.
                    if (mRx == null) break;
                    if ((d[0] & 0xF) != mRxSn) { mRx = null; break; }
                    mRxSn = (byte)((mRxSn + 1) & 0xF);
                    mRx.AddRange(d.Skip(1));
                    if (mRx.Count >= mRxExpected)
                    {
                        byte[] req = mRx.Take(mRxExpected).ToArray();
                        mRx = null;
                        process(req);
                    }
                    else if (BlockSize > 0 && --mRxBlock == 0)
                    {
                        mRxBlock = BlockSize;
                        sendFrame(new byte[] { 0x30, BlockSize, STmin });
                    }
                    break;
                case 3: // flow control for our first frame
                    // A wait frame leaves the transfer pending with no N_Bs timer, so the unsent
                    // rest stays in mTx until a later flow control or a new response replaces it;
                    // a real ISO-TP sender gives up after N_Bs.
                    if (mTx == null || (d[0] & 0xF) == 1) break;    // wait
                    if ((d[0] & 0xF) != 0) { mTx = null; break; }   // overflow
                    for (int n = 0; mTx != null && (d[1] == 0 || n < d[1]); n++)
                    {
                        // STmin values 0xF1 to 0xF9 mean 100 to 900 µs in ISO 15765-2, but this
                        // stub sends such frames without any pause.
                        if (d[2] > 0 && d[2] <= 0x7F) Thread.Sleep(d[2]);
                        int len = Math.Min(mFrameLen - 1, mTx.Length - mTxPos);
                        sendFrame(new[] { (byte)(0x20 | mTxSn) }.Concat(mTx.Skip(mTxPos).Take(len)));
                        mTxSn = (byte)((mTxSn + 1) & 0xF);
                        mTxPos += len;
                        if (mTxPos >= mTx.Length) mTx = null;
                    }
                    break;
            }
        }

        private void process(byte[] req)
        {
            lock (Requests) Requests.Add(req);
            byte[] rsp = Server.handle(req);
            if (rsp == null)
                return;
            int sfMax = mFrameLen == 8 ? 7 : mFrameLen - 2;
            if (rsp.Length <= sfMax)
            {
                sendFrame((rsp.Length <= 7 ? new[] { (byte)rsp.Length } : new byte[] { 0, (byte)rsp.Length }).Concat(rsp));
                return;
            }
            byte[] pci = rsp.Length <= 4095
                ? new[] { (byte)(0x10 | (rsp.Length >> 8)), (byte)rsp.Length }
                : new byte[] { 0x10, 0, (byte)(rsp.Length >> 24), (byte)(rsp.Length >> 16), (byte)(rsp.Length >> 8), (byte)rsp.Length };
            mTx = rsp; mTxPos = mFrameLen - pci.Length; mTxSn = 1;
            sendFrame(pci.Concat(rsp.Take(mTxPos)));
        }

        public void Dispose()
        {
            mBus.unregisterClient(onFrame);
        }
    }
}
