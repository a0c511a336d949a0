/*
 * Reads and writes the data side of MDF version 4 files: a data-group block that owns
 * channel-group blocks and a data section, the list blocks that chain pieces of that section, and
 * the plain and zipped data blocks. While parsing, the container base class follows the data link
 * and collects DT, DL, HL, RD or DZ blocks, handing a shared DataReader to list blocks and adding
 * zipped payloads to it. Later reads go through getReader, which turns a logical offset into a
 * positioned reader. Data groups whose records carry IDs are split by CreateCGBlocks into one
 * group per channel group. Writers reserve a block's header, write its children, then seek back to
 * fill in the links.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using bravelia.ASAP2.Properties;
using bravelia.Helpers;

namespace bravelia.MDF.V4
{
    /// <summary>
    /// DT – Data Block
    /// DV – Data Values Block
    /// DI – Invalidation Data Block
    /// DZ – Zipped Data Block
    /// SD – Sample Data Block
    /// </summary>
    public abstract class DataContainerV4 : BLOCKBASEV4, IDataContainer
    {
        /// <summary>
        /// File position of the next block in the chain, taken from link 0 when parsing;
        /// DGBLOCKV4.writeBlock overwrites it with the following group's position or 0.
        /// </summary>
        internal long nextDataBlock;
        /// <summary>
        /// Reader kept from parsing; getReader seeks it directly when the data is one DT block and
        /// no DataReader exists.
        /// </summary>
        internal protected BinaryReader mBr = null;

        readonly List<BLOCKBASEV4> blocks = new();
        /// <summary>
        /// Combined reader built from list or zipped blocks, or taken from a CGDataProvider; when
        /// set, getReader serves every offset from it and ignores Blocks.
        /// </summary>
        internal DataReader masterDataProvider;

        protected internal DataContainerV4(string id, long structSize, int noLinks)
            : base(id, structSize, noLinks)
        {
        }
        protected internal DataContainerV4()
        {
        }

        /// <summary>
        /// Used for groups split out of a group with record IDs: the provider's reader becomes the
        /// data source, so Blocks stays empty and reads never reach the block branch of getReader.
        /// </summary>
        internal DataContainerV4(CGDataProvider provider)
        {
            masterDataProvider = provider.Reader;
        }

        /// <summary>
        /// Reads the block header, then walks the data link at dataLinkIdx. Only a DL block
        /// continues the walk, through nextDLLink; every other ID ends it after one block, and an
        /// unknown ID adds nothing. The visited set stops at a link already seen, so a DL chain
        /// that loops back still terminates.
        /// </summary>
        protected void readDataContainer(BinaryReader br, out long[] linkList, int dataLinkIdx)
        {
            mBr = br;
            readData(br, out linkList);
            nextDataBlock = linkList[0];
            long ll = linkList[dataLinkIdx];

            // Saved so the finally block returns the stream to just after this block's links; the
            // caller, e.g. the DG constructor, goes on reading its own fields from there.
            long pos = br.BaseStream.Position;
            HashSet<long> visitedLinks = new();
            try
            {
                while (ll > 0 && visitedLinks.Add(ll))
                {
                    br.BaseStream.Position = ll;
                    // The probe only reads the header to learn the ID; the position is reset so
                    // the concrete block's constructor parses from the block start.
                    BLOCKBASEV4 probe = new BLOCKBASEV4(br);
                    br.BaseStream.Position = ll;
                    string id = probe.Id;
                    if (id == Resources.strDT)
                    {
                        ll = 0;
                        Blocks.Add(new DTBLOCKV4(br));
                    }
                    else if (id == Resources.strRD)
                    {
                        ll = 0;
                        Blocks.Add(new RDSDBLOCKV4(br, ll));
                    }
                    else if (id == Resources.strHL)
                    {
                        ll = 0;
                        Blocks.Add(new HLBLOCKV4(br, ref masterDataProvider));
                    }
                    else if (id == Resources.strDL)
                    {
                        DLBLOCKV4 dl = new DLBLOCKV4(br, ref masterDataProvider);
                        Blocks.Add(dl);
                        ll = dl.nextDLLink;
                    }
                    else if (id == Resources.strDZ)
                    {
                        ll = 0;
                        DZBLOCKV4 dz = new DZBLOCKV4(br, out byte[] input);
                        Blocks.Add(dz);
                        // Created lazily on the first zipped block, so a container with only DT
                        // data keeps a null provider and uses the DT path of getReader.
                        masterDataProvider ??= new DataReader();
                        masterDataProvider.Add(dz, input);
                    }
                    else
                    {
                        ll = 0;
                    }
                }
                // Called once after all pieces are collected; with no list or zipped block the
                // provider may still be null and nothing happens.
                masterDataProvider?.createReader(true);
            }
            finally
            {
                br.BaseStream.Position = pos;
            }
        }

        [Category("Data.Link")]
        public List<BLOCKBASEV4> Blocks
        { get { return blocks; } }

        /// <summary>
        /// Returns a reader at the logical data offset and, in masSize, the byte count that reader
        /// covers. With a DataReader, masSize is the whole stream length and an offset past it
        /// yields null. Otherwise Blocks[0] decides: DT seeks the parsing reader to payload start
        /// plus offset and reports the payload size, DL and HL search their list chain, and any
        /// other ID throws NotSupportedException.
        /// </summary>
        protected internal BinaryReader getReader(long offset, out long masSize)
        {
            masSize = 0;
            if (masterDataProvider != null)
            {
                masSize = masterDataProvider.Reader.BaseStream.Length;
                if (offset > masterDataProvider.Reader.BaseStream.Length)
                    return null;
                masterDataProvider.Position = offset;
                return masterDataProvider.Reader;
            }

            string id = Blocks[0].Id;
            if (id == Resources.strDT)
            {
                DTBLOCKV4 dt = (DTBLOCKV4)Blocks[0];
                mBr.BaseStream.Position = dt.BasePosition + offset;
                masSize = dt.Size > 0 ? dt.Size : 0;
                return mBr;
            }
            if (id == Resources.strDL)
                return getReader(Blocks.Cast<DLBLOCKV4>(), offset, out masSize);
            if (id == Resources.strHL)
                return getReader(((HLBLOCKV4)Blocks[0]).DLBlocks, offset, out masSize);
            throw new NotSupportedException(id);
        }

        /// <summary>
        /// Finds the list of a DL chain that holds the offset; each list holds the data after the
        /// lists before it.
        /// </summary>
        private static BinaryReader getReader(IEnumerable<DLBLOCKV4> chain, long offset, out long masSize)
        {
            masSize = 0;
            foreach (var dl in chain)
            {
                var reader = dl.getReader(offset, out masSize);
                if (reader != null)
                    return reader;
                // A list that does not hold the offset shifts it back by its data size; with two
                // 1000-byte lists and offset 1500, if the first returns null the second is asked
                // for 500.
                offset -= dl.DataSize;
            }
            return null;
        }

        /// <summary>
        /// Fills buffer from the logical offset. If the first reader covers fewer bytes than
        /// requested, the rest comes from a second lookup at offset plus that size; e.g. 100
        /// available for a 150-byte buffer reads 100, then 50 from offset + 100. With nothing
        /// available the buffer is left untouched.
        /// </summary>
        void IDataContainer.readData(long offset, byte[] buffer)
        {
            BinaryReader br = getReader(offset, out long availableSize);
            if (buffer.Length <= availableSize)
            {
                br?.Read(buffer, 0, buffer.Length);
            }
            else if (availableSize > 0)
            {
                br?.Read(buffer, 0, (int)availableSize);

                // new reader has to be searched
                offset += availableSize;
                br = getReader(offset, out _);
                br?.Read(buffer, (int)availableSize, buffer.Length - (int)availableSize);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Releases the shared DataReader and clears the field, so a second Dispose does nothing.
        /// </summary>
        void IDisposable.Dispose()
        {
            masterDataProvider?.Dispose();
            masterDataProvider = null;
        }

        #endregion
    }
    
    /// <summary>
    /// DG – Data Group Block
    /// </summary>
    public sealed class DGBLOCKV4 : DataContainerV4, IDGBLOCK
    {
        /// <summary>
        /// Creates an empty group for writing, with a 0x40-byte block and four links.
        /// </summary>
        public DGBLOCKV4() : base(Resources.strDG, 0x40, 4)
        {
        }

        /// <summary>
        /// Raised from writeBlock after the channel groups are written; its handler writes the raw
        /// records, whose start becomes the data link. Without a handler the data link stays 0.
        /// </summary>
        public event EventHandler<WriteRawDataEventArgs> OnWriteRawData;
        readonly RecordIDType recordIDType;
        readonly string comment;

        /// <summary>
        /// Builds a group holding one channel group from a provider filled by CreateCGBlocks: it
        /// keeps the source's record ID type, links the channel group back to itself and uses a
        /// formatted message with the record ID as comment.
        /// </summary>
        private DGBLOCKV4(DGBLOCKV4 clone, CGDataProvider dp) : base(dp)
        {
            recordIDType = clone.RecordIDType;
            CGBlocks.Add(dp.CGBlock);
            ((CGBLOCKV4)dp.CGBlock).DGBlock = this;
            comment = string.Format(Resources.strMDFResortMsg, dp.CGBlock.RecordID);
        }

        readonly List<ICGBLOCK> cgBlocks = new();

        /// <summary>
        /// Link 1 is the first channel group, link 2 the data (passed to readDataContainer) and
        /// link 3 the comment. The record ID type byte is read right after readDataContainer,
        /// relying on it restoring the stream position.
        /// </summary>
        internal DGBLOCKV4(IMDFBlock parent, BinaryReader br, IDictionary<long, IMDFBlock> mdfBlockLookUp)
        {
            Parent = parent;
            mBr = br;
            readDataContainer(br, out long[] links, 2);

            long cgNext = 0;
            long comment = 0;
            for (int i = 1; i < links.Length; i++)
            {
                if (i == 1)
                    cgNext = links[i];
                else if (i == 3)
                    comment = links[i];
            }

            // Read data
            recordIDType = (RecordIDType)br.ReadByte();

            // CGBlocks
            long cgLink = cgNext;
            HashSet<long> visitedLinks = new();
            // Each channel group is registered in the lookup under its file offset; the visited
            // set stops a chain that loops.
            while (cgLink > 0 && visitedLinks.Add(cgLink))
            {
                br.BaseStream.Position = cgLink;
                CGBLOCKV4 cgBlock = new CGBLOCKV4(this, br, mdfBlockLookUp);
                mdfBlockLookUp[cgLink] = cgBlock;
                CGBlocks.Add(cgBlock);
                cgLink = cgBlock.nextCGLink;
            }

            this.comment = new TXBLOCKV4(br, comment).Text;
        }

        [Category("Data")]
        public RecordIDType RecordIDType
        {
            get { return recordIDType; }
        }

        [Category("Data")]
        public string Comment
        {
            get { return comment; }
        }

        public override string Name { get { return Resources.strDG; } }

        [Browsable(false)]
        public List<ICGBLOCK> CGBlocks
        { get { return cgBlocks; } }

        /// <summary>
        /// Reserves BlockSize bytes, writes the comment, channel groups and raw data behind them,
        /// then seeks back to fill in the header and returns to the end. With isLast false the
        /// next-group link is the end position, so the next group must be written immediately
        /// after.
        /// </summary>
        public override long writeBlock(BinaryWriter bw, bool isLast = true)
        {
            long startingPos = bw.BaseStream.Position;

            bw.BaseStream.Position += BlockSize;

            long dataStart = 0, comment = 0;
            if (!string.IsNullOrEmpty(Comment))
                comment = new TXBLOCKV4(Comment, false).writeBlock(bw, true);

            // CG - BLOCK
            long cgStart = CGBlocks.Count > 0 ? bw.BaseStream.Position : 0;
            for (int i = 0; i < CGBlocks.Count; i++)
                ((IMDFBlock)CGBlocks[i]).writeBlock(bw, i == (CGBlocks.Count - 1));

            // DATA
            if (OnWriteRawData != null)
            {
                dataStart = bw.BaseStream.Position;
                OnWriteRawData(this, new WriteRawDataEventArgs(this, bw));
            }

            long endPos = bw.BaseStream.Position;

            nextDataBlock = isLast ? 0 : endPos;

            //return to DG - Block
            bw.BaseStream.Position = startingPos;
            base.writeBlock(bw, true);

            // Link order matches the reader: next group, first channel group, data, comment, then
            // the record ID type byte.
            bw.Write(nextDataBlock);
            bw.Write(cgStart);
            bw.Write(dataStart);
            bw.Write(comment);
            bw.Write((byte)RecordIDType);

            // return to end of file
            bw.BaseStream.Position = endPos;

            return startingPos;
        }

        /// <summary>
        /// Splits a group whose records carry IDs into one group per channel group. With fewer than
        /// two channel groups or no record ID, the group itself is returned. Otherwise record
        /// counts are reset, each record is routed by its ID to that channel group's
        /// CGDataProvider, and only providers reporting IsFull produce a new group.
        /// </summary>
        internal IEnumerable<DGBLOCKV4> CreateCGBlocks()
        {
            List<DGBLOCKV4> newDGBlocks = new();

            int recIdSize = (int)RecordIDType;
            if (CGBlocks.Count < 2 || recIdSize == 0)
            {
                newDGBlocks.Add(this);
                return newDGBlocks;
            }

            // map CGBlocks to their recordIDs
            Dictionary<ulong, CGDataProvider> ids_cgBlock = new Dictionary<ulong, CGDataProvider>();
            try
            {
                foreach (CGBLOCKV4 cgBlock in CGBlocks.Cast<CGBLOCKV4>())
                {
                    ids_cgBlock[cgBlock.RecordID] = new CGDataProvider(cgBlock);
                    cgBlock.RecordCount = 0;
                }

                long length;
                BinaryReader rdr = getReader(0, out length);
                long readerPos = 0;

                // Loops while more than recIdSize bytes remain; with length 100 and a 1-byte ID
                // the last record may start at offset 98.
                while (length - recIdSize > readerPos)
                {
                    ulong recID = 0;
                    long pos = rdr.BaseStream.Position;

                    // The ID type value is used as the ID width in bytes; any other value leaves
                    // recID at 0.
                    switch (recIdSize)
                    {
                        case 1:
                            recID = rdr.ReadByte();
                            break;
                        case 2:
                            recID = rdr.ReadUInt16();
                            break;
                        case 4:
                            recID = rdr.ReadUInt32();
                            break;
                        case 8:
                            recID = rdr.ReadUInt64();
                            break;
                    }

                    // An ID that belongs to no channel group ends the scan, since its record
                    // length is unknown.
                    if (!ids_cgBlock.TryGetValue(recID, out CGDataProvider dp))
                        break;

                    // Variable-length records are skipped: the ID is followed by a 4-byte length
                    // and that many bytes, so a 1-byte ID and length 20 advance readerPos by 1 + 4
                    // + 20 = 25.
                    if ((((CGBLOCKV4)dp.CGBlock).Flags & ChannelGroupFlags.VLSD) > 0)
                    {
                        uint length2 = rdr.ReadUInt32();
                        readerPos += recIdSize + 4;
                        if (!BitConverter.IsLittleEndian)
                            length2 = Extensions.changeEndianess(length2);
                        rdr.BaseStream.Position += length2;
                        readerPos += length2;
                        continue;
                    }

                    long cgLength = dp.CGBlock.getRecordSize();
                    // Rewinds to the record start so the provider copies cgLength bytes beginning
                    // at the record ID; a failed Add stops the scan.
                    rdr.BaseStream.Position = pos;
                    if (!dp.Add(rdr, cgLength))
                        break;
                    readerPos += cgLength;
                }
            }
            catch (IOException) { }

            // An IOException only ends the scan; groups are still built from what was collected.
            foreach (CGDataProvider dp in ids_cgBlock.Values)
            {
                if (!dp.IsFull())
                    continue;

                newDGBlocks.Add(new DGBLOCKV4(this, dp));
            }

            return newDGBlocks;
        }
    }

    /// <summary>
    /// HL – Data List Block
    /// </summary>
    public sealed class HLBLOCKV4 : BLOCKBASEV4
    {
        readonly DataBlockFlags flags;
        readonly ZipType zipType;
        readonly List<DLBLOCKV4> dlBlocks = new List<DLBLOCKV4>();

        /// <summary>
        /// Reads flags and zip type after the links, then follows the DL chain from link 0, passing
        /// the shared DataReader to each list; a repeated link ends the chain.
        /// </summary>
        internal HLBLOCKV4(BinaryReader br, ref DataReader masterDataProvider)
        {
            readData(br, out long[] links);
            flags = (DataBlockFlags)br.ReadUInt16();
            zipType = (ZipType)br.ReadByte();

            long nextDL = links[0];
            HashSet<long> visitedLinks = new();
            while (nextDL > 0 && visitedLinks.Add(nextDL))
            {
                br.BaseStream.Position = nextDL;
                DLBLOCKV4 dlBlock = new DLBLOCKV4(br, ref masterDataProvider);
                DLBlocks.Add(dlBlock);
                nextDL = dlBlock.nextDLLink;
            }
        }

        public HLBLOCKV4(ZipType zipType, DataBlockFlags flags = DataBlockFlags.EqualLength) : base(Resources.strHL, 0x28, 1)
        {
            this.zipType = zipType;
            this.flags = flags;
        }
        
        [Category("Data")]
        public DataBlockFlags Flags
        { get { return flags; } }

        [Category("Data")]
        public ZipType ZipType
        { get { return zipType; } }

        [Category("Data.Link")]
        public List<DLBLOCKV4> DLBlocks
        { get { return dlBlocks; } }

        /// <summary>
        /// The first-list link is the position right after this block, so the first DL block has to
        /// be written directly behind it. Five reserved bytes follow the zip type.
        /// </summary>
        public override long writeBlock(BinaryWriter bw, bool isLast = true)
        {
            long startingPos = bw.BaseStream.Position;
            base.writeBlock(bw, isLast);
            bw.Write(startingPos + BlockSize);// First DL-Block
            bw.Write((UInt16)Flags);
            bw.Write((byte)ZipType);
            bw.Write((byte)0);
            bw.Write((UInt32)0);
            return startingPos;
        }
    }

    /// <summary>
    /// DT – Data Block
    /// </summary>
    public sealed class DTBLOCKV4 : BLOCKBASEV4
    {
        /// <summary>
        /// Stream position right after the header, where the payload starts.
        /// </summary>
        readonly long basePos;

        internal DTBLOCKV4(BinaryReader br)
        {
            readData(br, out _);
            basePos = br.BaseStream.Position;
        }

        /// <summary>
        /// Block size is the 0x18-byte header plus the payload length.
        /// </summary>
        internal DTBLOCKV4(long length) : base(Resources.strDT, 0x18 + length, 0)
        {
        }

        /// <summary>
        /// Payload length is the block size minus the 0x18-byte header; BlockSize 0x418 gives 0x400
        /// bytes.
        /// </summary>
        public long Size
        {
            get { return BlockSize - 0x18; }
        }

        public long BasePosition
        {
            get { return basePos; }
        }
    }

    /// <summary>
    /// DZ – Zipped Data Block
    /// </summary>
    public sealed class DZBLOCKV4 : BLOCKBASEV4
    {
        readonly string blockType;
        readonly ZipType zipType;
        readonly uint zipParameter;
        readonly long size;
        readonly ulong length;

        /// <summary>
        /// Reads the two-character block type, zip type, a reserved byte, the parameter,
        /// uncompressed size and compressed length, then returns the compressed bytes in result.
        /// Only the two deflate types are accepted; others throw NotSupportedException.
        /// </summary>
        internal DZBLOCKV4(BinaryReader br, out byte[] result)
        {
            readData(br, out _);
            blockType = Encoding.ASCII.GetString(br.ReadBytes(2));
            zipType = (ZipType)br.ReadByte();
            br.ReadByte();  //reserved
            zipParameter = br.ReadUInt32();
            size = br.ReadInt64();
            length = br.ReadUInt64();

            switch (ZipType)
            {
                case ZipType.Deflate:
                case ZipType.TransposeAndDeflate:
                    long available = Math.Max(0L, br.BaseStream.Length - br.BaseStream.Position);
                    // Takes at most Length bytes, no more than remain in the stream and no more
                    // than int.MaxValue; with Length 5000 and 3000 bytes left, 3000 are returned.
                    ulong toRead = Math.Min(Length, (ulong)Math.Min(available, (long)int.MaxValue));
                    result = br.ReadBytes((int)toRead);
                    break;
                default:
                    throw new NotSupportedException(ZipType.ToString());
            }
        }

        /// <summary>
        /// Block size is the 0x30-byte header plus the compressed size; blockType defaults to a DT
        /// payload.
        /// </summary>
        public DZBLOCKV4(ulong compressedSize, long uncompressedSize, ZipType zipType, uint zipParameter, string blockType = "DT")
            : base(Resources.strDZ, 0x30 + (long)compressedSize, 0)
        {
            size = uncompressedSize;
            length = compressedSize;
            this.blockType = blockType;
            this.zipType = zipType;
            this.zipParameter = zipParameter;
        }

        [Category("Data")]
        private string BlockType
        {
            get { return blockType; }
        }

        [Category("Data")]
        public ZipType ZipType
        {
            get { return zipType; }
        }

        [Category("Data")]
        public uint ZipParameter
        {
            get { return zipParameter; }
        }

        public long Size
        {
            get { return size; }
        }

        [Category("Data")]
        public ulong Length
        {
            get { return length; }
        }

        public override long writeBlock(BinaryWriter bw, bool isLast = true)
        {
            long startingPos = bw.BaseStream.Position;
            base.writeBlock(bw, isLast);
            bw.Write(Encoding.ASCII.GetBytes(BlockType));
            bw.Write((byte)ZipType);
            // Skips the reserved byte rather than writing it.
            bw.BaseStream.Position += 1;
            bw.Write(ZipParameter);
            bw.Write(Size);
            bw.Write(Length);
            return startingPos;
        }
    }
}
