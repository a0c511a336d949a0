using System.IO;
using System.Collections.Generic;

namespace bravelia.MDF.V4
{
    public sealed class DLBLOCKV4 : BLOCKBASEV4
    {
        /// <summary>
        /// Link to the next DL block in the list; on write it is set to the byte just past this
        /// block unless this block is the last one.
        /// </summary>
        internal long nextDLLink;
        private BinaryReader reader;
        private List<long> linkList;
        private readonly DataBlockFlags blockFlags;
        private readonly uint blockCount;
        private ulong equalLength;

        /// <summary>
        /// Reads the DL header, then loads each DT or DZ block it links to. The data reader reference is
        /// created on the first DZ block, so a caller that passes null gets back a live instance
        /// when compressed data is present.
        /// </summary>
        internal DLBLOCKV4(BinaryReader br, ref DataReader dataReader)
        {
            reader = br;
            readData(br, out long[] links);
            nextDLLink = links[0];
            blockFlags = (DataBlockFlags)br.ReadByte();
            br.ReadUInt16/*referenceCount*/();
            br.ReadByte/*reserved*/();
            blockCount = br.ReadUInt32/*N*/();
            EqualLength = br.ReadUInt64();
            // Link 0 is the next-DL link, so data block links start at index 1. Zero or negative
            // links are skipped, and so are blocks that are neither DT nor DZ.
            for (int n = 1; n < links.Length; n++)
            {
                long link = links[n];
                if (link <= 0) continue;

                // The position is set again after reading the generic header because each concrete
                // block constructor reads its header from the block start.
                br.BaseStream.Position = link;
                BLOCKBASEV4 block = new BLOCKBASEV4(br);
                br.BaseStream.Position = link;
                switch (block.Id)
                {
                    case DT:
                        {
                            DTBLOCKV4 dtblock = new DTBLOCKV4(br);
                            DataBlocks.Add(dtblock);
                            dataReader?.Add(dtblock, br);
                            break;
                        }
                    case DZ:
                        {
                            DZBLOCKV4 dzblock = new DZBLOCKV4(br, out byte[] dzdata);
                            DataBlocks.Add(dzblock);
                            dataReader = dataReader ?? new DataReader();
                            dataReader.Add(dzblock, dzdata);
                            break;
                        }
                    default:
                        continue;
                }
            }
        }

        private readonly List<DataRange> ranges = new List<DataRange>();
        private readonly List<BLOCKBASEV4> dataBlocks = new List<BLOCKBASEV4>();
        /// <summary>
        /// The comparer returns 0 when two ranges overlap. A one-byte probe range therefore matches
        /// the block that contains it, which lets BinarySearch act as a containment lookup.
        /// </summary>
        private struct DataRange : System.IComparable<DataRange> { internal long Start, End; internal DTBLOCKV4 Block; int System.IComparable<DataRange>.CompareTo(DataRange other) { if (End >= other.Start) return Start <= other.End ? 0 : 1; else return -1; } };

        /// <summary>
        /// The block size grows by one link slot per data block, plus one slot for the next-DL
        /// link.
        /// </summary>
        public DLBLOCKV4(DataBlockFlags flags, int count) : base(MDFKeywordsV4.DL, (uint)Length.DLBlock + (uint)LinksLength.DLBlock * count, 1 + count)
        {
            blockCount = (uint)count;
            blockFlags = flags;
            linkList = new List<long>();
        }

        public DataBlockFlags Flags => blockFlags;
        public uint Count => blockCount;
        public ulong EqualLength { get => equalLength; private set => equalLength = value; }
        public List<BLOCKBASEV4> DataBlocks => dataBlocks;
        /// <summary>
        /// Data bytes in this list's blocks, known once getReader has built the range table.
        /// </summary>
        internal long DataSize => ranges.Count > 0 ? ranges[ranges.Count - 1].End + 1 : 0;

        /// <summary>
        /// The links have to be supplied here before writeBlock is called, because the constructor
        /// only creates an empty list.
        /// </summary>
        internal void setDataLinks(ulong equallength, ref long[] links)
        {
            EqualLength = equallength;
            linkList.AddRange(links);
        }
        /// <summary>
        /// Header fields are written in file order: next link, data links, flags, reference count,
        /// reserved, count, equal length.
        /// </summary>
        public override long writeBlock(BinaryWriter bw, bool isLast = true)
        {
            long pos = bw.BaseStream.Position;
            // no need to optimize DLBLOCK links (to write directly after DLBLOCK header) because
            // 16bytes DL block header are necessary anyway and it's invisible to user
            if (!isLast) nextDLLink = bw.BaseStream.Position + BlockSize;
            base.writeBlock(bw);
            bw.Write(nextDLLink);
            foreach (long link in linkList) bw.Write(link);
            bw.Write((byte)Flags);
            bw.Write((ushort)0); // reference count
            bw.Write((byte)0); // reserved
            bw.Write(Count);
            bw.Write(EqualLength);
            return pos; // old
        }

        /// <summary>
        /// Maps a logical record offset to the reader, positioned inside the DT block that holds
        /// it. The length returned is the number of bytes left in that block. For example, with
        /// blocks of 100 and 50 bytes, offset 120 lands in the second block with 30 bytes left.
        /// </summary>
        internal BinaryReader getReader(long recordPos, out long datastreamLength)
        {
            datastreamLength = 0; // helper to simplify code
            if (DataBlocks.Count == 0) return null;
            // The range table is built once on the first call and cached. It assumes every data
            // block is a DT block, so the cast fails if any DZ block was loaded.
            if (DataBlocks.Count > 0 && ranges.Count == 0)
            { // create hashmap to find data block quickly
                long startPos = 0;
                for (int index = 0; index < DataBlocks.Count; )
                {
                    DTBLOCKV4 dt = (DTBLOCKV4)DataBlocks[index++];
                    // End is inclusive, so the next range starts at End + 1.
                    long endPos = startPos + dt.Size - 1;
                    ranges.Add(new DataRange() { Start = startPos, End = endPos, Block = dt });
                    startPos += dt.Size;
                }
                ranges.Sort();
            }
            // search for datablock length
            int n = ranges.BinarySearch(new DataRange() { Start = recordPos, End = recordPos });
            // Returns null when the offset lies beyond the last data byte.
            if (n < 0) return null; // should never happen!

            DataRange range = ranges[n];
            datastreamLength = range.End + 1 - recordPos;
            reader.BaseStream.Position = range.Block.BasePosition + (recordPos - range.Start);
            return reader;
        }
    }
}
