// Stand-in for an XCP slave (ECU). XcpSlave is the transport-independent protocol engine: it
// takes one command packet (CTO) at a time and hands its response packets and the DTOs of its
// running DAQ lists to Send (with the DAQ list number, -1 for responses). Its memory image has one
// calibration segment (0) with a flash reference page (0, written only by PROGRAM) and a RAM
// working page (1), and a RAM area for measurements. It does the commands for real: connect,
// status, seed & key with the key rule of the seed & key library stand-in (seedkey.c), upload and
// download (short, block modes), checksum, pages, flash programming, dynamic DAQ lists sampled on
// its event channels, and the error codes of the XCP standard. XcpSlaveUdp and XcpSlaveTcp put it
// on 127.0.0.1 with the LEN/CTR header of XCP on Ethernet.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using bravelia.ASAP2.Helpers;

namespace bravelia.Stubs
{
    public sealed class XcpSlave : IDisposable
    {
        // error codes
        public const byte ERR_CMD_SYNCH = 0x00, ERR_DAQ_ACTIVE = 0x11, ERR_CMD_UNKNOWN = 0x20, ERR_CMD_SYNTAX = 0x21,
            ERR_OUT_OF_RANGE = 0x22, ERR_WRITE_PROTECTED = 0x23, ERR_ACCESS_DENIED = 0x24, ERR_ACCESS_LOCKED = 0x25,
            ERR_PAGE_NOT_VALID = 0x26, ERR_MODE_NOT_VALID = 0x27, ERR_SEGMENT_NOT_VALID = 0x28, ERR_SEQUENCE = 0x29,
            ERR_MEMORY_OVERFLOW = 0x30;
        // resources
        public const byte CAL_PAG = 0x01, DAQ = 0x04, PGM = 0x10;
        // identification field types
        public const int IdAbsolute = 0, IdByte = 1, IdWord = 2, IdAligned = 3;

        private sealed class DaqList
        {
            public readonly List<List<(byte Size, uint Address)>> ODTs = new List<List<(byte, uint)>>();
            public byte Mode, Prescaler = 1, PrescalerCtr;
            public ushort Event;
            public bool Running, Selected;
        }

        public readonly uint CalBase, RamBase;
        /// <summary>Page 0: flash (reference), page 1: RAM (working).</summary>
        public readonly byte[][] CalPages;
        public readonly byte[] Ram;

        // settings
        public bool BigEndian;
        public byte MaxCto = 64;
        public ushort MaxDto = 256;
        public bool SlaveBlockMode;
        /// <summary>MAX_BS of the master block mode; 0: no master block mode.</summary>
        public byte MaxBS;
        public byte MinST;
        public ChecksumType ChecksumType = ChecksumType.ADD_44;
        /// <summary>Resources protected by seed &amp; key (CAL_PAG, DAQ, PGM).</summary>
        public byte Protection;
        public int IdField = IdAbsolute;
        /// <summary>Timestamp bytes (DWORD, 1 µs ticks) of the first ODT in timestamp mode.</summary>
        public int TimestampSize = 4;
        public int MaxOdtEntriesTotal = 255;
        public byte MaxOdtEntrySize = 8;
        /// <summary>Cycle times of the event channels 0, 1, ... in ms.</summary>
        public int[] EventCycleMs = { 10, 20 };
        /// <summary>When set, the slave answers nothing.</summary>
        public volatile bool Silent;

        /// <summary>A packet to the master and the DAQ list number of a DTO (-1: CTO).</summary>
        public Action<byte[], int> Send;

        private readonly object mSync = new object();
        private readonly Stopwatch mClock = Stopwatch.StartNew();
        private readonly Thread mDaqThread;
        private readonly Random mRandom = new Random(1);
        private volatile bool mDisposed;
        private bool mConnected, mPgmActive;
        private byte mUnlocked, mEcuPage = 1, mXcpPage = 1;
        private uint mMTA;
        private byte[] mSeed;
        private byte mSeedResource;
        private int mSeedSent;
        private readonly List<byte> mKey = new List<byte>();
        private int mBlockRemaining;
        private byte mBlockCmd;
        private readonly List<DaqList> mDaqLists = new List<DaqList>();
        private int mDaqAllocState;
        private (int Daq, int Odt, int Entry) mDaqPtr = (-1, 0, 0);

        public XcpSlave(uint calBase, int calSize, uint ramBase, int ramSize)
        {
            CalBase = calBase;
            RamBase = ramBase;
            CalPages = new[] { new byte[calSize], new byte[calSize] };
            Ram = new byte[ramSize];
            mDaqThread = new Thread(runDaq) { IsBackground = true, Name = "XcpSlave DAQ" };
            mDaqThread.Start();
        }

        public bool Connected { get { lock (mSync) return mConnected; } }
        public int XcpPage { get { lock (mSync) return mXcpPage; } }

        /// <summary>
        /// Power cycle: the session ends, DAQ lists are lost, the RAM page is loaded from flash.
        /// </summary>
        public void restart()
        {
            lock (mSync)
            {
                mConnected = mPgmActive = false;
                mUnlocked = 0;
                mEcuPage = mXcpPage = 1;
                mDaqLists.Clear();
                mDaqAllocState = 0;
                Buffer.BlockCopy(CalPages[0], 0, CalPages[1], 0, CalPages[0].Length);
            }
        }

        /// <summary>
        /// Writes the memory like the ECU does (RAM area or the page the ECU uses).
        /// </summary>
        public void write(uint address, byte[] data)
        {
            lock (mSync)
            {
                if (!locate(address, data.Length, mEcuPage, out byte[] mem, out int offset))
                    throw new ArgumentOutOfRangeException(nameof(address));
                Buffer.BlockCopy(data, 0, mem, offset, data.Length);
            }
        }

        private bool locate(uint address, int len, int page, out byte[] mem, out int offset)
        {
            mem = null;
            offset = 0;
            if (address >= CalBase && address + (ulong)len <= CalBase + (ulong)CalPages[0].Length)
            {
                mem = CalPages[page];
                offset = (int)(address - CalBase);
            }
            else if (address >= RamBase && address + (ulong)len <= RamBase + (ulong)Ram.Length)
            {
                mem = Ram;
                offset = (int)(address - RamBase);
            }
            return mem != null;
        }

        #region byte order

        private ushort u16(byte[] p, int i) => BigEndian ? (ushort)(p[i] << 8 | p[i + 1]) : (ushort)(p[i] | p[i + 1] << 8);
        private uint u32(byte[] p, int i) => BigEndian
            ? (uint)(p[i] << 24 | p[i + 1] << 16 | p[i + 2] << 8 | p[i + 3])
            : (uint)(p[i] | p[i + 1] << 8 | p[i + 2] << 16 | p[i + 3] << 24);
        private byte[] bytes(ulong value, int len)
        {
            var b = new byte[len];
            for (int i = 0; i < len; i++)
                b[BigEndian ? len - 1 - i : i] = (byte)(value >> (8 * i));
            return b;
        }

        #endregion

        private static byte[] b(params byte[] data) => data;
        /// <summary>A positive response: PID FF and the parts.</summary>
        private static byte[] res(params byte[][] parts) => new byte[] { 0xFF }.Concat(parts.SelectMany(x => x)).ToArray();
        private static byte[] err(byte code) => new byte[] { 0xFE, code };

        /// <summary>
        /// Handles one command packet.
        /// </summary>
        public void onPacket(byte[] cto)
        {
            if (Silent || cto.Length == 0)
                return;
            lock (mSync)
            {
                if (!mConnected && cto[0] != 0xFF)
                    return; // a slave not connected answers CONNECT only
                byte[] response;
                try
                {
                    response = handle(cto);
                }
                catch (IndexOutOfRangeException)
                {
                    response = err(ERR_CMD_SYNTAX);
                }
                if (response != null)
                    Send?.Invoke(response, -1);
            }
        }

        private bool locked(byte resource) => (Protection & ~mUnlocked & resource) != 0;

        private static bool isDaqCommand(byte cmd) => (cmd >= 0xD3 && cmd <= 0xE3 && cmd != 0xDC) || cmd == 0xC7;

        /// <summary>
        /// The response to the command; null when it is answered otherwise or not at all.
        /// </summary>
        private byte[] handle(byte[] p)
        {
            byte cmd = p[0];
            if (cmd != 0xEF && cmd != 0xCA && mBlockRemaining > 0)
            {
                mBlockRemaining = 0;
                return err(ERR_SEQUENCE);
            }
            if (isDaqCommand(cmd) && locked(DAQ))
                return err(ERR_ACCESS_LOCKED);
            DaqList list;
            switch (cmd)
            {
                // The mode byte of CONNECT is not read, so normal and user-defined mode connect
                // the same way. RESOURCE always offers CAL_PAG, DAQ and PGM, whatever Protection
                // holds, and both version bytes are fixed at 1.
                case 0xFF: // CONNECT
                    mConnected = true;
                    mUnlocked = 0;
                    byte commModeBasic = (byte)((BigEndian ? 0x01 : 0) | (SlaveBlockMode ? 0x40 : 0) | 0x80);
                    return res(b(CAL_PAG | DAQ | PGM, commModeBasic, MaxCto), bytes(MaxDto, 2), b(1, 1));
                case 0xFE: // DISCONNECT
                    mConnected = false;
                    foreach (var l in mDaqLists)
                        l.Running = false;
                    return res();
                case 0xFD: // GET_STATUS
                    // Only the DAQ-running bit of the session status is ever set, and the session
                    // configuration ID is always 0, since SET_REQUEST is not handled here.
                    return res(b((byte)(mDaqLists.Any(l => l.Running) ? 0x40 : 0), (byte)(Protection & ~mUnlocked), 0), bytes(0, 2));
                case 0xFC: // SYNCH
                    return err(ERR_CMD_SYNCH);
                case 0xFB: // GET_COMM_MODE_INFO
                    return res(b(0, (byte)(MaxBS > 0 ? 0x01 : 0), 0, MaxBS, MinST, 0, 0x10));
                case 0xF8: return getSeed(p[1], p[2]);
                case 0xF7: return unlock(p);
                // SET_MTA, SHORT_UPLOAD and SHORT_DOWNLOAD read the address from bytes 4 to 7 and
                // ignore the address extension in byte 3, so every extension reaches the same
                // memory.
                case 0xF6: // SET_MTA
                    mMTA = u32(p, 4);
                    return res();
                case 0xF5: return upload(p[1]);
                case 0xF4: // SHORT_UPLOAD
                    if (p[1] > MaxCto - 1)
                        return err(ERR_OUT_OF_RANGE);
                    mMTA = u32(p, 4);
                    return upload(p[1]);
                case 0xF3: return buildChecksum(u32(p, 4));
                case 0xF0: // DOWNLOAD
                case 0xEF: // DOWNLOAD_NEXT
                case 0xD0: // PROGRAM
                case 0xCA: // PROGRAM_NEXT
                    return download(cmd, p[1], p.Skip(2).ToArray());
                case 0xEE: // DOWNLOAD_MAX
                case 0xC9: // PROGRAM_MAX
                    return download(cmd, (byte)(MaxCto - 1), p.Skip(1).ToArray());
                case 0xED: // SHORT_DOWNLOAD
                    if (p[1] > MaxCto - 8)
                        return err(ERR_OUT_OF_RANGE);
                    mMTA = u32(p, 4);
                    return download(cmd, p[1], p.Skip(8).ToArray());
                case 0xEB: // SET_CAL_PAGE
                    if (locked(CAL_PAG))
                        return err(ERR_ACCESS_LOCKED);
                    if (p[2] != 0 && (p[1] & 0x80) == 0)
                        return err(ERR_SEGMENT_NOT_VALID);
                    if (p[3] > 1)
                        return err(ERR_PAGE_NOT_VALID);
                    if ((p[1] & 0x03) == 0)
                        return err(ERR_MODE_NOT_VALID);
                    if ((p[1] & 0x01) != 0)
                        mEcuPage = p[3];
                    if ((p[1] & 0x02) != 0)
                        mXcpPage = p[3];
                    return res();
                case 0xEA: // GET_CAL_PAGE
                    if (p[2] != 0)
                        return err(ERR_SEGMENT_NOT_VALID);
                    if (p[1] != 0x01 && p[1] != 0x02)
                        return err(ERR_MODE_NOT_VALID);
                    return res(b(0, 0, p[1] == 0x01 ? mEcuPage : mXcpPage));
                case 0xE9: // GET_PAG_PROCESSOR_INFO
                    return res(b(1, 0));
                case 0xE4: // COPY_CAL_PAGE
                    if (locked(CAL_PAG))
                        return err(ERR_ACCESS_LOCKED);
                    if (p[1] != 0 || p[3] != 0)
                        return err(ERR_SEGMENT_NOT_VALID);
                    if (p[2] > 1 || p[4] > 1)
                        return err(ERR_PAGE_NOT_VALID);
                    if (p[4] == 0)
                        return err(ERR_WRITE_PROTECTED);
                    Buffer.BlockCopy(CalPages[p[2]], 0, CalPages[p[4]], 0, CalPages[0].Length);
                    return res();
                case 0xDC: // GET_DAQ_CLOCK
                    return res(b(0, 0, 0), bytes(timestamp(), 4));
                case 0xDA: // GET_DAQ_PROCESSOR_INFO: dynamic, prescaler, timestamps
                    return res(b(0x13), bytes(0xFFFF, 2), bytes((ulong)EventCycleMs.Length, 2), b(0, (byte)(IdField << 6)));
                case 0xD9: // GET_DAQ_RESOLUTION_INFO: 1 µs ticks
                    return res(b(1, MaxOdtEntrySize, 1, MaxOdtEntrySize, (byte)(0x30 | TimestampSize)), bytes(1, 2));
                case 0xD6: // FREE_DAQ
                    if (mDaqLists.Any(l => l.Running))
                        return err(ERR_DAQ_ACTIVE);
                    mDaqLists.Clear();
                    mDaqAllocState = 1;
                    return res();
                case 0xD5: // ALLOC_DAQ
                    if (mDaqAllocState != 1)
                        return err(ERR_SEQUENCE);
                    for (int i = u16(p, 2); i > 0; i--)
                        mDaqLists.Add(new DaqList());
                    mDaqAllocState = 2;
                    return res();
                case 0xD4: // ALLOC_ODT
                    if (mDaqAllocState != 2 && mDaqAllocState != 3)
                        return err(ERR_SEQUENCE);
                    if (u16(p, 2) >= mDaqLists.Count)
                        return err(ERR_OUT_OF_RANGE);
                    for (int i = p[4]; i > 0; i--)
                        mDaqLists[u16(p, 2)].ODTs.Add(new List<(byte, uint)>());
                    mDaqAllocState = 3;
                    return res();
                case 0xD3: // ALLOC_ODT_ENTRY
                    if (mDaqAllocState != 3 && mDaqAllocState != 4)
                        return err(ERR_SEQUENCE);
                    if (u16(p, 2) >= mDaqLists.Count || p[4] >= mDaqLists[u16(p, 2)].ODTs.Count)
                        return err(ERR_OUT_OF_RANGE);
                    if (mDaqLists.Sum(l => l.ODTs.Sum(o => o.Capacity)) + p[5] > MaxOdtEntriesTotal)
                        return err(ERR_MEMORY_OVERFLOW);
                    mDaqLists[u16(p, 2)].ODTs[p[4]].Capacity = p[5];
                    mDaqAllocState = 4;
                    return res();
                case 0xE3: // CLEAR_DAQ_LIST
                    if (u16(p, 2) >= mDaqLists.Count)
                        return err(ERR_OUT_OF_RANGE);
                    foreach (var odt in mDaqLists[u16(p, 2)].ODTs)
                        odt.Clear();
                    return res();
                case 0xE2: // SET_DAQ_PTR
                    if (u16(p, 2) >= mDaqLists.Count || p[4] >= mDaqLists[u16(p, 2)].ODTs.Count || p[5] > mDaqLists[u16(p, 2)].ODTs[p[4]].Count)
                        return err(ERR_OUT_OF_RANGE);
                    if (mDaqLists[u16(p, 2)].Running)
                        return err(ERR_DAQ_ACTIVE);
                    mDaqPtr = (u16(p, 2), p[4], p[5]);
                    var entries = mDaqLists[mDaqPtr.Daq].ODTs[mDaqPtr.Odt];
                    // Under the XCP standard, SET_DAQ_PTR only moves the pointer and WRITE_DAQ
                    // overwrites the entry there. This stub instead removes every entry of the ODT
                    // from the pointer on, so rewriting an earlier entry drops the entries that
                    // followed it.
                    entries.RemoveRange(p[5], entries.Count - p[5]);
                    return res();
                case 0xE1: // WRITE_DAQ
                    // The bit offset in byte 1 and the address extension in byte 3 are not read,
                    // so an entry with a bit mask samples whole bytes.
                    return writeDaq(p[2], u32(p, 4)) ?? res();
                case 0xC7: // WRITE_DAQ_MULTIPLE: n entries of bitOffset size addr32 ext r
                    // Each element's bit offset and address extension are skipped here too; only
                    // its size and 32-bit address are used.
                    for (int i = 0; i < p[1]; i++)
                    {
                        byte[] e = writeDaq(p[3 + 8 * i], u32(p, 4 + 8 * i));
                        if (e != null)
                            return e;
                    }
                    return res();
                case 0xE0: // SET_DAQ_LIST_MODE
                    if (u16(p, 2) >= mDaqLists.Count || u16(p, 4) >= EventCycleMs.Length)
                        return err(ERR_OUT_OF_RANGE);
                    list = mDaqLists[u16(p, 2)];
                    if (list.Running)
                        return err(ERR_DAQ_ACTIVE);
                    // The priority in byte 7 is not read, and GET_DAQ_LIST_MODE always reports
                    // priority 0.
                    list.Mode = p[1];
                    list.Event = u16(p, 4);
                    list.Prescaler = Math.Max((byte)1, p[6]);
                    return res();
                case 0xDF: // GET_DAQ_LIST_MODE
                    if (u16(p, 2) >= mDaqLists.Count)
                        return err(ERR_OUT_OF_RANGE);
                    list = mDaqLists[u16(p, 2)];
                    return res(b((byte)(list.Mode | (list.Selected ? 0x01 : 0) | (list.Running ? 0x40 : 0)), 0, 0), bytes(list.Event, 2), b(list.Prescaler, 0));
                case 0xDE: // START_STOP_DAQ_LIST
                    if (u16(p, 2) >= mDaqLists.Count)
                        return err(ERR_OUT_OF_RANGE);
                    if (p[1] > 2)
                        return err(ERR_MODE_NOT_VALID);
                    list = mDaqLists[u16(p, 2)];
                    if (p[1] != 0 && (list.ODTs.Count == 0 || list.ODTs.Any(o => o.Count == 0)))
                        return err(0x2A); // ERR_DAQ_CONFIG
                    list.Running = p[1] == 1;
                    list.Selected = p[1] == 2;
                    // FIRST_PID: with absolute ODT numbers the PIDs run on over the lists
                    return res(b((byte)(IdField == IdAbsolute ? mDaqLists.TakeWhile(l => l != list).Sum(l => l.ODTs.Count) : 0)));
                case 0xDD: // START_STOP_SYNCH: 0 stop all, 1 start selected, 2 stop selected
                    if (p[1] > 2)
                        return err(ERR_MODE_NOT_VALID);
                    foreach (var l in mDaqLists)
                    {
                        if (p[1] == 0 || (p[1] == 2 && l.Selected))
                            l.Running = false;
                        else if (p[1] == 1 && l.Selected)
                            l.Running = true;
                        l.Selected = false;
                    }
                    return res();
                case 0xD2: // PROGRAM_START
                    if (locked(PGM))
                        return err(ERR_ACCESS_LOCKED);
                    if (mDaqLists.Any(l => l.Running))
                        return err(ERR_DAQ_ACTIVE);
                    mPgmActive = true;
                    return res(b(0, (byte)(MaxBS > 0 ? 0x01 : 0), MaxCto, MaxBS, MinST, 0));
                // Only absolute access mode (0) is done; the functional access mode of
                // PROGRAM_CLEAR gets ERR_MODE_NOT_VALID.
                case 0xD1: // PROGRAM_CLEAR (absolute access)
                    if (!mPgmActive)
                        return err(ERR_SEQUENCE);
                    if (p[1] != 0)
                        return err(ERR_MODE_NOT_VALID);
                    uint range = u32(p, 4);
                    if (mMTA < CalBase || mMTA + (ulong)range > CalBase + (ulong)CalPages[0].Length)
                        return err(ERR_OUT_OF_RANGE);
                    for (uint i = 0; i < range; i++)
                        CalPages[0][mMTA - CalBase + i] = 0xFF;
                    return res();
                case 0xCF: // PROGRAM_RESET: answered, then the ECU restarts
                    Send?.Invoke(res(), -1);
                    restart();
                    return null;
                default:
                    // Commands without a case above, among them GET_ID, SET_REQUEST and
                    // GET_DAQ_EVENT_INFO, get ERR_CMD_UNKNOWN, as XCP asks of a slave that lacks
                    // an optional command.
                    return err(ERR_CMD_UNKNOWN);
            }
        }

        private byte[] getSeed(byte mode, byte resource)
        {
            if (resource != CAL_PAG && resource != DAQ && resource != PGM)
                return err(ERR_OUT_OF_RANGE);
            if (mode == 0)
            {
                if (!locked(resource))
                    return res(b(0));
                mSeed = new byte[4];
                // Seeds come from a Random started with the fixed value 1, so every new XcpSlave
                // hands out the same sequence of seeds.
                mRandom.NextBytes(mSeed);
                mSeedResource = resource;
                mSeedSent = 0;
                mKey.Clear();
            }
            else if (mSeed == null || mSeedResource != resource || mSeedSent >= mSeed.Length)
                return err(ERR_SEQUENCE);
            // the length counts the whole seed in the first part, the rest in the next parts
            int length = mSeed.Length - mSeedSent;
            byte[] part = mSeed.Skip(mSeedSent).Take(MaxCto - 2).ToArray();
            mSeedSent += part.Length;
            return res(b((byte)length), part);
        }

        /// <summary>
        /// The key is that of the seed &amp; key library for the resource as level; a wrong key
        /// ends the session.
        /// </summary>
        private byte[] unlock(byte[] p)
        {
            if (mSeed == null || mSeedSent < mSeed.Length)
                return err(ERR_SEQUENCE);
            int remaining = p[1];
            byte[] key = SeedKeyLibrary.computeKey(mSeed, mSeedResource);
            if (remaining != key.Length - mKey.Count)
                return err(ERR_SEQUENCE);
            mKey.AddRange(p.Skip(2).Take(Math.Min(remaining, MaxCto - 2)));
            if (mKey.Count < key.Length)
                return res(b((byte)(Protection & ~mUnlocked)));
            bool valid = mKey.SequenceEqual(key);
            mSeed = null;
            if (!valid)
            {
                mConnected = false;
                return err(ERR_ACCESS_LOCKED);
            }
            mUnlocked |= mSeedResource;
            return res(b((byte)(Protection & ~mUnlocked)));
        }

        private byte[] upload(byte n)
        {
            if (n > MaxCto - 1 && !SlaveBlockMode)
                return err(ERR_OUT_OF_RANGE);
            if (!locate(mMTA, n, mXcpPage, out byte[] mem, out int offset))
                return err(ERR_ACCESS_DENIED);
            mMTA += n;
            // in slave block mode the data goes out in packets of MAX_CTO
            for (int pos = 0; pos < n; pos += MaxCto - 1)
            {
                byte[] packet = res(mem.Skip(offset + pos).Take(Math.Min(n - pos, MaxCto - 1)).ToArray());
                if (pos + MaxCto - 1 >= n)
                    return packet;
                Send?.Invoke(packet, -1);
            }
            return res();
        }

        private byte[] buildChecksum(uint size)
        {
            if (!locate(mMTA, (int)size, mXcpPage, out byte[] mem, out int offset))
                return err(ERR_ACCESS_DENIED);
            uint checksum = Checksum.buildChecksum(ChecksumType, mem, offset, (int)size, out byte _);
            mMTA += size;
            return res(b((byte)ChecksumType, 0, 0), bytes(checksum, 4));
        }

        /// <summary>
        /// DOWNLOAD and PROGRAM with their _NEXT and _MAX forms and SHORT_DOWNLOAD; n elements of
        /// which the packet carries the first (master block mode: the rest in _NEXT packets).
        /// PROGRAM writes the flash page like flash: bits are only cleared.
        /// </summary>
        private byte[] download(byte cmd, byte n, byte[] data)
        {
            bool program = cmd == 0xD0 || cmd == 0xCA || cmd == 0xC9;
            if (program ? !mPgmActive : locked(CAL_PAG))
                return err(program ? ERR_SEQUENCE : ERR_ACCESS_LOCKED);
            if (cmd == 0xEF || cmd == 0xCA)
            {
                if (mBlockRemaining == 0 || cmd != (mBlockCmd == 0xF0 ? 0xEF : 0xCA) || n != mBlockRemaining)
                {
                    mBlockRemaining = 0;
                    return err(ERR_SEQUENCE);
                }
            }
            else if (n > MaxCto - 2 && (cmd == 0xF0 || cmd == 0xD0))
            {
                if (MaxBS == 0 || n > MaxBS * (MaxCto - 2))
                    return err(ERR_OUT_OF_RANGE);
            }
            int len = Math.Min(n, data.Length);
            byte[] mem;
            int offset;
            if (program)
            {
                if (mMTA < CalBase || mMTA + (ulong)len > CalBase + (ulong)CalPages[0].Length)
                    return err(ERR_ACCESS_DENIED);
                mem = CalPages[0];
                offset = (int)(mMTA - CalBase);
                for (int i = 0; i < len; i++)
                    mem[offset + i] &= data[i];
            }
            else
            {
                if (!locate(mMTA, len, mXcpPage, out mem, out offset))
                    return err(ERR_ACCESS_DENIED);
                if (mem == CalPages[0])
                    return err(ERR_WRITE_PROTECTED);
                Buffer.BlockCopy(data, 0, mem, offset, len);
            }
            mMTA += (uint)len;
            mBlockRemaining = n - len;
            mBlockCmd = cmd == 0xEF ? (byte)0xF0 : cmd == 0xCA ? (byte)0xD0 : cmd;
            return mBlockRemaining > 0 ? null : res();
        }

        private byte[] writeDaq(byte size, uint address)
        {
            if (mDaqPtr.Daq < 0 || mDaqPtr.Daq >= mDaqLists.Count)
                return err(ERR_SEQUENCE);
            var entries = mDaqLists[mDaqPtr.Daq].ODTs[mDaqPtr.Odt];
            if (entries.Count >= entries.Capacity || mDaqLists[mDaqPtr.Daq].Running)
                return err(ERR_OUT_OF_RANGE);
            if (size == 0 || size > MaxOdtEntrySize)
                return err(ERR_OUT_OF_RANGE);
            if (!locate(address, size, 0, out byte[] _, out int _))
                return err(ERR_ACCESS_DENIED);
            entries.Add((size, address));
            return null;
        }

        private uint timestamp() => (uint)(mClock.ElapsedTicks * 1000000 / Stopwatch.Frequency);

        /// <summary>
        /// Samples the running lists of each event channel at its cycle.
        /// </summary>
        private void runDaq()
        {
            var next = new long[EventCycleMs.Length];
            while (!mDisposed)
            {
                Thread.Sleep(1);
                long now = mClock.ElapsedMilliseconds;
                for (int evt = 0; evt < next.Length; evt++)
                {
                    if (now < next[evt])
                        continue;
                    next[evt] = now + EventCycleMs[evt];
                    var dtos = new List<(byte[], int)>();
                    lock (mSync)
                    {
                        if (!mConnected)
                            continue;
                        for (int daq = 0; daq < mDaqLists.Count; daq++)
                        {
                            DaqList list = mDaqLists[daq];
                            if (!list.Running || list.Event != evt || ++list.PrescalerCtr < list.Prescaler)
                                continue;
                            list.PrescalerCtr = 0;
                            int firstPid = mDaqLists.Take(daq).Sum(l => l.ODTs.Count);
                            uint ts = timestamp();
                            for (int odt = 0; odt < list.ODTs.Count; odt++)
                                dtos.Add((dto(list, daq, odt, firstPid, ts), daq));
                        }
                    }
                    foreach (var (packet, daq) in dtos)
                        Send?.Invoke(packet, daq);
                }
            }
        }

        /// <summary>
        /// Identification field, the timestamp in the first ODT (timestamp mode), then the entries.
        /// </summary>
        private byte[] dto(DaqList list, int daq, int odt, int firstPid, uint ts)
        {
            var packet = new List<byte>();
            switch (IdField)
            {
                case IdAbsolute: packet.Add((byte)(firstPid + odt)); break;
                case IdByte: packet.AddRange(b((byte)odt, (byte)daq)); break;
                case IdWord: packet.Add((byte)odt); packet.AddRange(bytes((ulong)daq, 2)); break;
                default: packet.AddRange(b((byte)odt, 0)); packet.AddRange(bytes((ulong)daq, 2)); break;
            }
            if (odt == 0 && (list.Mode & 0x10) != 0)
                packet.AddRange(bytes(ts, TimestampSize));
            foreach (var (size, address) in list.ODTs[odt])
            {
                locate(address, size, mEcuPage, out byte[] mem, out int offset);
                packet.AddRange(mem.Skip(offset).Take(size));
            }
            return packet.ToArray();
        }

        public void Dispose()
        {
            mDisposed = true;
            mDaqThread.Join(1000);
        }
    }

    /// <summary>
    /// Frames of XCP on Ethernet: LEN and CTR words (Intel) before each packet.
    /// </summary>
    public abstract class XcpSlaveEthernet : IDisposable
    {
        public readonly XcpSlave Slave;
        private readonly List<byte> mReceived = new List<byte>();
        private ushort mCtr;
        protected readonly object mSendSync = new object();

        protected XcpSlaveEthernet(XcpSlave slave)
        {
            Slave = slave;
            slave.Send = (packet, daq) =>
            {
                lock (mSendSync)
                {
                    var frame = new byte[4 + packet.Length];
                    frame[0] = (byte)packet.Length;
                    frame[1] = (byte)(packet.Length >> 8);
                    frame[2] = (byte)mCtr;
                    frame[3] = (byte)(mCtr++ >> 8);
                    Buffer.BlockCopy(packet, 0, frame, 4, packet.Length);
                    try { send(frame); }
                    catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is IOException) { }
                }
            };
        }

        public abstract int Port { get; }

        protected abstract void send(byte[] frame);

        /// <summary>
        /// Takes the packets out of received bytes (a datagram or a piece of the stream).
        /// </summary>
        protected void received(byte[] data, int count)
        {
            mReceived.AddRange(data.Take(count));
            while (mReceived.Count >= 4 && mReceived.Count >= 4 + (mReceived[0] | mReceived[1] << 8))
            {
                int len = mReceived[0] | mReceived[1] << 8;
                byte[] packet = mReceived.Skip(4).Take(len).ToArray();
                mReceived.RemoveRange(0, 4 + len);
                Slave.onPacket(packet);
            }
        }

        protected void resetReceived() => mReceived.Clear();

        public virtual void Dispose() => Slave.Dispose();
    }

    /// <summary>
    /// The XCP slave on UDP at 127.0.0.1 (free port); it answers the last sender.
    /// </summary>
    public sealed class XcpSlaveUdp : XcpSlaveEthernet
    {
        private readonly UdpClient mSocket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly Thread mThread;
        private IPEndPoint mMaster;

        public XcpSlaveUdp(XcpSlave slave) : base(slave)
        {
            mThread = new Thread(run) { IsBackground = true, Name = "XcpSlaveUdp" };
            mThread.Start();
        }

        public override int Port => ((IPEndPoint)mSocket.Client.LocalEndPoint).Port;

        protected override void send(byte[] frame)
        {
            if (mMaster != null)
                mSocket.Send(frame, frame.Length, mMaster);
        }

        private void run()
        {
            var remote = new IPEndPoint(IPAddress.Any, 0);
            while (true)
            {
                try
                {
                    byte[] data = mSocket.Receive(ref remote);
                    lock (mSendSync)
                        mMaster = remote;
                    resetReceived();
                    received(data, data.Length);
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { return; }
            }
        }

        public override void Dispose()
        {
            mSocket.Close();
            mThread.Join(1000);
            base.Dispose();
        }
    }

    /// <summary>
    /// The XCP slave on TCP at 127.0.0.1 (free port); a new connection replaces the former one.
    /// </summary>
    public sealed class XcpSlaveTcp : XcpSlaveEthernet
    {
        private readonly TcpListener mListener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Thread mThread;
        private Socket mClient;

        public XcpSlaveTcp(XcpSlave slave) : base(slave)
        {
            mListener.Start();
            mThread = new Thread(run) { IsBackground = true, Name = "XcpSlaveTcp" };
            mThread.Start();
        }

        public override int Port => ((IPEndPoint)mListener.LocalEndpoint).Port;

        protected override void send(byte[] frame) => mClient?.Send(frame);

        private void run()
        {
            var buffer = new byte[0x10000];
            while (true)
            {
                Socket client;
                try
                {
                    client = mListener.AcceptSocket();
                }
                catch (Exception) { return; }
                lock (mSendSync)
                {
                    mClient?.Close();
                    mClient = client;
                }
                resetReceived();
                try
                {
                    int count;
                    while ((count = client.Receive(buffer)) > 0)
                        received(buffer, count);
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException) { }
                client.Close();
            }
        }

        public override void Dispose()
        {
            mListener.Stop();
            lock (mSendSync)
                mClient?.Close();
            mThread.Join(1000);
            base.Dispose();
        }
    }
}
