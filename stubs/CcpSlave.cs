// Stand-in for a CCP 2.1 slave (ECU) on a CAN bus: answers the 8 byte CROs on the A2L's CRO id
// with CRMs on its DTO id over a memory image made of the A2L's DEFINED_PAGES (RAM pages take
// DNLOAD, flash pages only PROGRAM) and a slave id, protects CAL, DAQ and PGM until UNLOCK
// brings the key of the seed & key library stand-in (seedkey.c), and sends the DTOs of the
// started DAQ lists (QP_BLOBs) every 10 ms. Multi-byte parameters use the A2L's byte order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using bravelia.ASAP2.CCP;
using bravelia.Comm.CAN;
using bravelia.Comm.CCP;
using bravelia.Helpers;

namespace bravelia.Stubs
{
    public sealed class CcpSlave : IDisposable
    {
        public const uint IdAddress = 0xFF0000;
        public const string Id = "CCPSIM";

        private sealed class Region
        {
            public byte Ext; public uint Address; public byte[] Data; public bool Flash; public bool ReadOnly;
            public bool contains(byte ext, uint addr, int len) => ext == Ext && addr >= Address && addr - Address + len <= Data.Length;
        }

        private sealed class DaqList
        {
            public byte FirstPID; public uint CanId; public byte LastODT; public byte Mode;
            public (byte Size, byte Ext, uint Address)[][] ODTs;
        }

        private readonly ICANProvider mBus;
        private readonly uint mDTOId;
        private readonly bool mBigEndian;
        private readonly List<Region> mRegions = new List<Region>();
        private readonly Dictionary<byte, DaqList> mDaqLists = new Dictionary<byte, DaqList>();
        private readonly (byte Ext, uint Address)[] mMTA = new (byte, uint)[2];
        private readonly Random mRandom = new Random();
        private readonly Timer mDaqTimer;
        private (byte Daq, byte ODT, byte Element) mDaqPtr;
        private byte[] mSeed;
        private ResourceType mSeedResource;
        private bool mConnected;

        public ushort Station { get; set; }
        public ResourceType Protection { get; private set; } = ResourceType.CAL | ResourceType.DAQ | ResourceType.PGM;
        public byte SessionStatus { get; private set; }
        /// <summary>Start address of the active calibration page; the first flash page at start.</summary>
        public uint ActivePage { get; private set; }
        public bool DaqRunning => mDaqLists.Values.Any(x => x.Mode == 1);

        public CcpSlave(ICANProvider bus, A2LCCP_TP_BLOB tp)
        {
            mBus = bus;
            mDTOId = tp.CANIdDTO;
            Station = tp.StationAddress;
            mBigEndian = tp.ByteOrder == BYTEORDER_TYPE.MSB_FIRST;
            foreach (var page in tp.getPages(CCP_MEMORY_PAGE_TYPE.kRAM | CCP_MEMORY_PAGE_TYPE.kProgram))
                mRegions.Add(new Region { Ext = page.AddressExt, Address = page.Address, Data = new byte[page.Length], Flash = (page.PageType & CCP_MEMORY_PAGE_TYPE.kRAM) == 0 });
            mRegions.Add(new Region { Address = IdAddress, Data = Encoding.ASCII.GetBytes(Id), ReadOnly = true });
            ActivePage = mRegions.First(x => x.Flash).Address;
            foreach (var sr in tp.SourceAndRasterMap)
            {
                var qp = sr.Value.Source.getNode<A2LCCP_QP_BLOB>(false);
                mDaqLists[(byte)sr.Key] = new DaqList { FirstPID = qp.FirstPID, CanId = qp.CANId, ODTs = new (byte, byte, uint)[qp.Length][] };
            }
            bus.registerClient(tp.CANIdCRO, onCRO);
            mDaqTimer = new Timer(_ => sendDaq(), null, 10, 10);
        }

        /// <summary>
        /// The bytes of the image at the address (the page holding it).
        /// </summary>
        public byte[] memory(uint address, int length)
        {
            lock (mRegions)
            {
                var r = mRegions.First(x => x.contains(0, address, length));
                return r.Data.Skip((int)(address - r.Address)).Take(length).ToArray();
            }
        }

        public void setMemory(uint address, byte[] data)
        {
            lock (mRegions)
            {
                var r = mRegions.First(x => x.contains(0, address, data.Length));
                Buffer.BlockCopy(data, 0, r.Data, (int)(address - r.Address), data.Length);
            }
        }

        private uint u32(byte[] d, int i) => mBigEndian
            ? (uint)(d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3])
            : (uint)(d[i] | d[i + 1] << 8 | d[i + 2] << 16 | d[i + 3] << 24);

        private byte[] bytes(uint v, int size)
        {
            var b = Enumerable.Range(0, size).Select(i => (byte)(v >> (8 * i))).ToArray();
            return mBigEndian ? Enumerable.Reverse(b).ToArray() : b;
        }

        private void reply(byte ctr, CmdResult crc, params byte[] data)
        {
            mBus.sendMsg(mDTOId, new byte[] { 0xFF, (byte)crc, ctr }.Concat(data).Take(8).ToArray(), true, 8, 0);
        }

        private void onCRO(object sender, CANEventArgs e)
        {
            byte[] d = e.Frame.Data;
            var cmd = (CommandCode)d[0];
            byte ctr = d[1];
            if (cmd == CommandCode.Connect)
            {
                // only the addressed station answers
                if (mConnected = (d[2] | d[3] << 8) == Station)
                    reply(ctr, CmdResult.OK);
                return;
            }
            if (!mConnected)
                return;
            lock (mRegions)
            {
                CmdResult res = execute(cmd, d, out byte[] data);
                reply(ctr, res, res == CmdResult.OK ? data : new byte[0]);
            }
            if (cmd == CommandCode.Disconnect && d[2] == 1)
                mConnected = false;
        }

        private static ResourceType resourceOf(CommandCode cmd)
        {
            switch (cmd)
            {
                case CommandCode.Dnload: case CommandCode.Dnload6: case CommandCode.Move: return ResourceType.CAL;
                case CommandCode.Program: case CommandCode.Program6: return ResourceType.PGM;
                case CommandCode.GetDAQSize: case CommandCode.SetDAQPtr: case CommandCode.WriteDAQ:
                case CommandCode.StartStop: case CommandCode.StartStopAll: return ResourceType.DAQ;
                default: return ResourceType.None;
            }
        }

        private CmdResult execute(CommandCode cmd, byte[] d, out byte[] data)
        {
            data = new byte[0];
            if ((resourceOf(cmd) & Protection) != 0)
                return CmdResult.AccessLocked;
            switch (cmd)
            {
                case CommandCode.GetCCPVersion:
                    data = new byte[] { 2, 1 };
                    return CmdResult.OK;
                case CommandCode.ExchangeID:
                    mMTA[0] = (0, IdAddress);
                    data = new byte[] { (byte)Id.Length, 0, (byte)(ResourceType.CAL | ResourceType.DAQ | ResourceType.PGM), (byte)Protection };
                    return CmdResult.OK;
                case CommandCode.GetSeed:
                    mSeedResource = (ResourceType)d[2];
                    mSeed = Enumerable.Range(0, 4).Select(_ => (byte)mRandom.Next(256)).ToArray();
                    data = new[] { (byte)((Protection & mSeedResource) != 0 ? 1 : 0) }.Concat(mSeed).ToArray();
                    return CmdResult.OK;
                case CommandCode.Unlock:
                    if (mSeed == null || !d.Skip(2).Take(4).SequenceEqual(SeedKeyLibrary.computeKey(mSeed, 0)))
                        return CmdResult.AccessLocked;
                    Protection &= ~mSeedResource;
                    mSeed = null;
                    data = new[] { (byte)(~Protection & (ResourceType.CAL | ResourceType.DAQ | ResourceType.PGM)) };
                    return CmdResult.OK;
                case CommandCode.SetSStatus:
                    SessionStatus = d[2];
                    return CmdResult.OK;
                case CommandCode.GetSStatus:
                    data = new byte[] { SessionStatus, 0 };
                    return CmdResult.OK;
                case CommandCode.SetMTA:
                    if (d[2] > 1)
                        return CmdResult.ParOutOfRange;
                    mMTA[d[2]] = (d[3], u32(d, 4));
                    return CmdResult.OK;
                case CommandCode.Upload:
                    return d[2] > 5 ? CmdResult.ParOutOfRange : read(mMTA[0].Ext, mMTA[0].Address, d[2], true, out data);
                case CommandCode.ShortUp:
                    return d[2] > 5 ? CmdResult.ParOutOfRange : read(d[3], u32(d, 4), d[2], false, out data);
                case CommandCode.Dnload:
                case CommandCode.Program:
                    return write(d.Skip(3).Take(d[2]).ToArray(), cmd == CommandCode.Program, out data);
                case CommandCode.Dnload6:
                case CommandCode.Program6:
                    return write(d.Skip(2).Take(6).ToArray(), cmd == CommandCode.Program6, out data);
                case CommandCode.Move:
                {
                    uint size = u32(d, 2);
                    var src = find(mMTA[0].Ext, mMTA[0].Address, (int)size);
                    var dst = find(mMTA[1].Ext, mMTA[1].Address, (int)size);
                    if (src == null || dst == null || dst.Flash || dst.ReadOnly)
                        return CmdResult.ParOutOfRange;
                    Buffer.BlockCopy(src.Data, (int)(mMTA[0].Address - src.Address), dst.Data, (int)(mMTA[1].Address - dst.Address), (int)size);
                    return CmdResult.OK;
                }
                case CommandCode.BuildChksum:
                {
                    uint size = u32(d, 2);
                    var r = find(mMTA[0].Ext, mMTA[0].Address, (int)size);
                    if (r == null)
                        return CmdResult.ParOutOfRange;
                    // 16 bit sum of the bytes
                    uint sum = (uint)r.Data.Skip((int)(mMTA[0].Address - r.Address)).Take((int)size).Sum(b => b) & 0xFFFF;
                    data = new byte[] { 2 }.Concat(bytes(sum, 2)).ToArray();
                    return CmdResult.OK;
                }
                case CommandCode.SelectCALPage:
                    if (!mRegions.Any(x => !x.ReadOnly && x.Ext == mMTA[0].Ext && x.Address == mMTA[0].Address))
                        return CmdResult.ParOutOfRange;
                    ActivePage = mMTA[0].Address;
                    return CmdResult.OK;
                case CommandCode.GetActiveCALPage:
                    data = new byte[] { 0 }.Concat(bytes(ActivePage, 4)).ToArray();
                    return CmdResult.OK;
                case CommandCode.GetDAQSize:
                {
                    if (!mDaqLists.TryGetValue(d[2], out var list))
                        return CmdResult.ParOutOfRange;
                    // clears and stops the list
                    list.Mode = 0;
                    list.CanId = u32(d, 4);
                    for (int i = 0; i < list.ODTs.Length; i++)
                        list.ODTs[i] = null;
                    data = new[] { (byte)list.ODTs.Length, list.FirstPID };
                    return CmdResult.OK;
                }
                case CommandCode.SetDAQPtr:
                    if (!mDaqLists.TryGetValue(d[2], out var l) || d[3] >= l.ODTs.Length || d[4] > 6)
                        return CmdResult.ParOutOfRange;
                    mDaqPtr = (d[2], d[3], d[4]);
                    return CmdResult.OK;
                case CommandCode.WriteDAQ:
                {
                    var odts = mDaqLists[mDaqPtr.Daq].ODTs;
                    var odt = odts[mDaqPtr.ODT] ?? (odts[mDaqPtr.ODT] = new (byte, byte, uint)[7]);
                    odt[mDaqPtr.Element] = (d[2], d[3], u32(d, 4));
                    return CmdResult.OK;
                }
                case CommandCode.StartStop:
                    if (!mDaqLists.TryGetValue(d[3], out var ls) || d[2] > 2 || d[4] >= ls.ODTs.Length)
                        return CmdResult.ParOutOfRange;
                    // The event channel (byte 5) and prescaler (bytes 6 and 7) are ignored here,
                    // and every started list goes out on one shared 10 ms timer. A CCP 2.1 slave
                    // instead samples each list on the event channel it names and divides that
                    // rate by the prescaler.
                    ls.Mode = d[2];
                    ls.LastODT = d[4];
                    return CmdResult.OK;
                case CommandCode.StartStopAll:
                    foreach (var list in mDaqLists.Values)
                        list.Mode = (byte)(d[2] == 1 && list.Mode == 2 ? 1 : d[2] == 1 ? list.Mode : 0);
                    return CmdResult.OK;
                case CommandCode.Disconnect:
                    if (d[2] == 1)
                    {
                        foreach (var list in mDaqLists.Values)
                            list.Mode = 0;
                        Protection = ResourceType.CAL | ResourceType.DAQ | ResourceType.PGM;
                    }
                    return CmdResult.OK;
                default:
                    return CmdResult.UnknownCommand;
            }
        }

        private Region find(byte ext, uint address, int length) => mRegions.FirstOrDefault(x => x.contains(ext, address, length));

        private CmdResult read(byte ext, uint address, byte size, bool moveMTA, out byte[] data)
        {
            data = new byte[0];
            var r = find(ext, address, size);
            if (r == null)
                return CmdResult.ParOutOfRange;
            data = r.Data.Skip((int)(address - r.Address)).Take(size).ToArray();
            if (moveMTA)
                mMTA[0].Address += size;
            return CmdResult.OK;
        }

        /// <summary>
        /// DNLOAD writes RAM, PROGRAM flash; the reply is MTA0 after the data.
        /// </summary>
        private CmdResult write(byte[] bytes, bool program, out byte[] data)
        {
            data = new byte[0];
            var r = find(mMTA[0].Ext, mMTA[0].Address, bytes.Length);
            if (r == null)
                return CmdResult.ParOutOfRange;
            if (r.ReadOnly || r.Flash != program)
                return CmdResult.AccessDenied;
            Buffer.BlockCopy(bytes, 0, r.Data, (int)(mMTA[0].Address - r.Address), bytes.Length);
            mMTA[0].Address += (uint)bytes.Length;
            data = new[] { mMTA[0].Ext }.Concat(this.bytes(mMTA[0].Address, 4)).ToArray();
            return CmdResult.OK;
        }

        /// <summary>
        /// One DTO per configured ODT of each started list: PID, then the elements' bytes.
        /// </summary>
        private void sendDaq()
        {
            lock (mRegions)
            {
                foreach (var list in mDaqLists.Values.Where(x => x.Mode == 1))
                    for (int o = 0; o <= list.LastODT; o++)
                    {
                        var dto = new List<byte> { (byte)(list.FirstPID + o) };
                        foreach (var el in (list.ODTs[o] ?? new (byte, byte, uint)[0]).Where(x => x.Size > 0))
                            dto.AddRange(read(el.Ext, el.Address, el.Size, false, out byte[] b) == CmdResult.OK ? b : new byte[el.Size]);
                        mBus.sendMsg(list.CanId, dto.Take(8).ToArray(), true, 8, 0);
                    }
            }
        }

        public void Dispose()
        {
            mDaqTimer.Dispose();
            mBus.unregisterClient(onCRO);
        }
    }
}
