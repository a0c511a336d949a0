using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using bravelia.Helpers;

namespace bravelia.MDF.V3
{
    /// <summary>
    /// Channel Group Block (specified for version 3.x)
    /// </summary>
    public sealed class CGBLOCK : BLOCKBASE, ICGBLOCK, IMDFComment
    {
        #region Fields

        /// <summary>
        /// Pointer to next channel group block (CGBLOCK) (can be NULL)
        /// </summary>
        internal uint pointerToNextChannelGroup; // uint32_t [4=LINK] Pointer to next channel group block (CGBLOCK)
        private uint pointerToFirstChannel; // uint32_t [4=LINK] Pointer to first channel block (CNBLOCK) (can be NULL)
        private uint pointerToFirstSampleReductionBlock; // uint32_t [4=LINK] Pointer to first sample reduction block (SRBLOCK) (can be NULL)
        private uint pointerToComment; // uint32_t [4=LINK] Pointer to acquisition name and comment (TXBLOCK) (can be NULL)

        readonly ulong recordID = 0; // uint16_t [2=UINT] Record ID, i.e. value of identifier for this channel group in the data records.
        private uint recordSize = 0; // uint16_t [2=UINT] Size of record (data bytes only, excluding record ID)

        ulong recordCount = 0; // uint32_t [4=UINT] No of records (total number of data records for this channel group)

        private string comment;

        /// <summary>
        /// List of sample reduction blocks
        /// </summary>
        private readonly List<ISRBLOCK> data = new List<ISRBLOCK>();

        #endregion

        /// <summary>
        /// Reads a channel group and follows the chains of its channels and sample reduction
        /// blocks; every channel is also registered in blocks under its file position.
        /// </summary>
        internal CGBLOCK(IDGBLOCK dgBlock, BinaryReader br, IDictionary<long, IMDFBlock> blocks,
            Helpers.BYTEORDER_TYPE byteorder_type)
        {
            this.Parent = dgBlock;

            long startPos = br.BaseStream.Position;

            readData(br); // Id & Size

            // uint32_t [4=BLOCK ID] Channel group block identification (always "CG")
            // uint16_t [2=BLOCKSIZE] Length of block in bytes

            this.pointerToNextChannelGroup = br.ReadUInt32(); // uint32_t [4=LINK] Pointer to next channel group block (CGBLOCK, can be NULL)
            this.pointerToFirstChannel = br.ReadUInt32(); // uint32_t [4=LINK] Pointer to first channel block (CNBLOCK)
            this.pointerToComment = br.ReadUInt32(); // uint32_t [4=LINK] Pointer to acquisition name and comment (TXBLOCK, can be NULL)                       
            this.recordID = br.ReadUInt16(); // uint16_t [2=UINT] Record ID, i.e. value of identifier for this channel group in the data records.            
            br.ReadUInt16(); // uint16_t [2=UINT] Number of channels (ignored)
            // Stored as 16 bit in the file, so record sizes above 65535 bytes cannot be
            // represented.
            this.RecordSize = br.ReadUInt16(); // uint16_t [2=UINT] Size of record (data bytes only, excluding record ID)
            this.RecordCount = br.ReadUInt32(); // uint32_t [4=UINT] No of records (total number of data records for this channel group)
            // version 3.1
            if (br.BaseStream.Position - startPos < this.BlockSize)
                this.pointerToFirstSampleReductionBlock = br.ReadUInt32(); // uint32_t [4=LINK] Pointer to first sample reduction block (SRBLOCK) (can be NULL)                       


            var visited = new HashSet<uint>();
            uint nextPointer = this.pointerToFirstChannel;
            // visited stops the loop when a damaged chain points back to a block it has already
            // read; without it a cycle would loop forever.
            while (nextPointer > 0 && visited.Add(nextPointer)) // more channels
            {
                br.BaseStream.Position = nextPointer;
                var cnblock = new CNBLOCK(this, br, byteorder_type);
                blocks[nextPointer] = cnblock;
                CNBlocks.Add(cnblock);
                nextPointer = cnblock.pointerToNextChannelBlock;
            }
            // Sorted by start byte, AddOffset plus BitOffset / 8. Example: BitOffset 19 with
            // AddOffset 2 sorts at byte 4. List.Sort is not stable, so channels with the same
            // start byte may change order.
            CNBlocks.Sort((left, right) => (left.AddOffset + (left.BitOffset / 8)).CompareTo(right.AddOffset + (right.BitOffset / 8))); // sorted by AddOffset and BitOffset

            this.Comment = new TXBLOCK(br, pointerToComment).Text;

            visited.Clear();
            nextPointer = this.pointerToFirstSampleReductionBlock;
            while (nextPointer > 0 && visited.Add(nextPointer)) // more blocks
            {
                br.BaseStream.Position = nextPointer;
                var dt = new SRBLOCK(br);
                SRBlocks.Add(dt);
                nextPointer = dt.pointerToNext;
            }
        }

        /// <summary>
        /// Builds an empty group for writing; RecordSize and RecordCount stay 0 until set.
        /// </summary>
        public CGBLOCK(IDGBLOCK dgBlock, string comment = null)
            : base(Constants.ID_CG, Constants.cg_Size)
        {
            this.Parent = dgBlock;
            this.Comment = comment;
        }

        /// <summary>
        /// Writes the channel group with its channels, sample reduction blocks and comment.
        /// </summary>
        /// <param name="bw"></param>
        /// <param name="isLast"></param>
        /// <returns></returns>
        public override long writeBlock(BinaryWriter bw, bool isLast = true)
        {
            long startPos = bw.BaseStream.Position;
            bw.BaseStream.Position += BlockSize;

            // Channels are written right after the reserved header, so the first channel starts at
            // the current position; 0 marks an empty list.
            pointerToFirstChannel = (uint)((this.CNBlocks.Count > 0) ? bw.BaseStream.Position : 0);

            for (int i = 0; i < this.CNBlocks.Count; i++)
                ((IMDFBlock)this.CNBlocks[i]).writeBlock(bw, i == (CNBlocks.Count - 1));

            pointerToFirstSampleReductionBlock = (uint)((SRBlocks.Count > 0) ? bw.BaseStream.Position : 0);

            for (int i = 0; i < this.SRBlocks.Count; i++)
                ((IMDFBlock)this.SRBlocks[i]).writeBlock(bw, i == (SRBlocks.Count - 1));

            if (!string.IsNullOrEmpty(Comment))
                pointerToComment = (uint)new TXBLOCK(this.Comment).writeBlock(bw, true);
            else
                pointerToComment = 0;

            long lastPos = bw.BaseStream.Position;

            if (!isLast)
                this.pointerToNextChannelGroup = (uint)lastPos;
            else
                this.pointerToNextChannelGroup = 0;

            bw.BaseStream.Position = startPos; // jump back

            base.writeBlock(bw, true);

            bw.Write(pointerToNextChannelGroup);
            bw.Write(pointerToFirstChannel);
            bw.Write(pointerToComment);

            bw.Write((ushort)RecordID);
            // The channel count is always taken from the list, not from any value read in.
            bw.Write((ushort)CNBlocks.Count);
            bw.Write((ushort)RecordSize);
            bw.Write((uint)RecordCount);
            // version 3.1
            if (bw.BaseStream.Position - startPos < this.BlockSize)
                bw.Write(pointerToFirstSampleReductionBlock);

            bw.BaseStream.Position = lastPos; // restore last position

            return startPos;
        }

        [Category("Data")]
        [DisplayName("Record Id")]
        [ReadOnly(true)]
        public ulong RecordID { get { return recordID; } }

        /// <summary>
        /// Size of record (data bytes only, excluding record ID) in # of bytes
        /// </summary>
        [Category("Data")]
        [DisplayName("Record size")]
        [ReadOnly(true)]
        public uint RecordSize
        {
            get => recordSize;
            set
            {
                recordSize = value;
            }
        }
       
        /// <summary>
        /// Number of records
        /// </summary>                  
        [Category("Data")]
        [DisplayName("Record count")]
        [ReadOnly(true)]
        public ulong RecordCount
        {
            get => recordCount;
            set
            {
                recordCount = value;
            }
        }

        /// <summary>
        /// Link to the parent data group
        /// </summary>
        [Category("Navigation")]
        public IDGBLOCK DGBlock { get { return (IDGBLOCK)Parent; } internal set { Parent = value; } }

        /// <summary>
        /// Acquisition name and comment
        /// </summary>
        [Category("Data")]
        public string Comment
        {
            get { return comment; }
            set { comment = value; }
        }

        /// <summary>
        /// Contains the sample reduction blocks of the channel group
        /// </summary>
        [Category("Data.Link")]
        public List<ISRBLOCK> SRBlocks { get { return data; } }

        /// <summary>
        /// List of channelblocks
        /// </summary>
        private readonly List<ICNBLOCK> channels = new List<ICNBLOCK>();

        /// <summary>
        /// List of channelblocks
        /// </summary>
        [Browsable(false)]
        public List<ICNBLOCK> CNBlocks { get { return channels; } }

        [Browsable(false)]
        public override string Name { get { return Constants.cgName; } }

        long ICGBLOCK.getRecordSize()
        {
            uint size = RecordSize;
            var recIdType = this.DGBlock.RecordIDType;

            // Adds the bytes a record ID takes in each record. Example: RecordSize 8 with 2-byte
            // IDs gives 10; the single-byte ID stored before and after the data gives 8 + 2 = 10.
            if (recIdType == RecordIDType.Before8Bit)
                size += sizeof(byte);
            else if (recIdType == RecordIDType.Before16Bit)
                size += sizeof(ushort);
            else if (recIdType == RecordIDType.Before32Bit)
                size += sizeof(uint);
            else if (recIdType == RecordIDType.Before64Bit)
                size += sizeof(ulong);
            else if (recIdType == RecordIDType.BeforeAndAfter8Bit)
                size += 2 * sizeof(byte); // record ID before and after the data bytes

            return size;
        }
    }
}
